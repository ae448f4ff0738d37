using System.Text.RegularExpressions;
using GarbeNex.App.Localization;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

// Exclusion checks, encoding labels and small helpers the list operations share.
public sealed partial class MainViewModel
{
    /// <summary>
    /// Excluded folders as full paths without a trailing separator; blank, invalid and repeated
    /// entries are dropped.
    /// </summary>
    internal static IReadOnlyList<string> NormalizeExclusionFolders(IReadOnlyList<string>? folders)
    {
        if (folders is null || folders.Count == 0)
            return Array.Empty<string>();
        var list = new List<string>(folders.Count);
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder))
                continue;
            string full;
            try
            {
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));
            }
            catch
            {
                continue;
            }
            if (!list.Contains(full, StringComparer.OrdinalIgnoreCase))
                list.Add(full);
        }
        return list;
    }

    /// <summary>True when <paramref name="path"/> lies inside one of the (normalized) excluded folders.</summary>
    internal static bool IsExcluded(string path, IReadOnlyList<string> folders)
    {
        if (string.IsNullOrEmpty(path) || folders.Count == 0)
            return false;
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return false;
        }
        foreach (var folder in folders)
        {
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                continue;
            // A root such as "C:\" keeps its separator; any other folder must be followed by one,
            // so "C:\data" does not exclude "C:\database".
            if (Path.EndsInDirectorySeparator(folder)
                || (full.Length > folder.Length && (full[folder.Length] == Path.DirectorySeparatorChar || full[folder.Length] == Path.AltDirectorySeparatorChar)))
                return true;
        }
        return false;
    }

    /// <summary>True when <paramref name="path"/> is one of the excluded files (full paths, case ignored).</summary>
    internal static bool IsExcludedFullPath(string path, IReadOnlyList<string> files)
    {
        if (string.IsNullOrEmpty(path) || files.Count == 0)
            return false;
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file))
                continue;
            if (string.Equals(path, file.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>The checked rows of the list, whose files the replace run works on.</summary>
    private List<string> EnumerateReplaceTargetPaths() =>
        Files.Where(f => f.IsSelected && !string.IsNullOrEmpty(f.FilePath))
            .Select(f => f.FilePath)
            .ToList();

    /// <summary>"932 - Shift-JIS" for a code page of the catalog, else the runtime's name; empty for none.</summary>
    private static string ResolveEncodingDisplayName(int codePage)
    {
        if (codePage <= 0)
            return string.Empty;
        var item = EncodingCatalog.GetAll().FirstOrDefault(i => i.CodePage == codePage);
        if (item is not null)
            return EncodingCatalog.FormatLabel(item);
        try
        {
            return $"{codePage} - {System.Text.Encoding.GetEncoding(codePage).WebName}";
        }
        catch
        {
            return codePage.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The list text of a detected encoding label. Labels keep the catalog's form in every
    /// language ("65001 - UTF-8 with BOM"), because the pickers and LabelHasBom read that form.
    /// </summary>
    private static string LocalizeEncodingLabel(string? raw) => raw?.Trim() ?? string.Empty;

    /// <summary>
    /// Re-detects the replaced files in the background, several at a time: each worker takes the
    /// next index, stores its result and marks it done for the UI loop that applies them in order.
    /// </summary>
    private static void PrecomputeRedetects(ReplaceApplyWork state)
    {
        void Worker()
        {
            while (true)
            {
                var i = Interlocked.Increment(ref state.nextIndex);
                if (i >= state.total)
                    return;
                try
                {
                    var (_, fr, hasOrigin) = state.work[i];
                    state.pre[i] = PrecomputeRedetect(fr, hasOrigin);
                }
                finally
                {
                    Volatile.Write(ref state.done[i], true);
                }
            }
        }

        var workers = new Task[Math.Max(1, state.degree)];
        for (var k = 0; k < workers.Length; k++)
            workers[k] = Task.Run(Worker);
        Task.WaitAll(workers);
    }

    /// <summary>The message, title key and icon of the dialog after deleting backup files.</summary>
    private static (string Message, string TitleKey, MessageDialogIcon Icon) BuildBackupDeleteResultMessage(
        bool sendTrash, bool cancelled, int deleted, int failed)
    {
        var loc = Loc.Instance;
        string message;
        MessageDialogIcon icon;
        if (failed > 0)
        {
            message = string.Format(loc["Status.Main.BackupDeleteFailed.Format"], deleted, failed);
            icon = MessageDialogIcon.Error;
        }
        else
        {
            var key = cancelled
                ? (sendTrash ? "MainWindow.BackupDelete.Status.Cancelled.ToTrash.Format" : "MainWindow.BackupDelete.Status.Cancelled.Physical.Format")
                : (sendTrash ? "MainWindow.BackupDelete.Status.Done.ToTrash.Format" : "MainWindow.BackupDelete.Status.Done.Physical.Format");
            message = string.Format(loc[key], deleted);
            icon = cancelled ? MessageDialogIcon.Warning : MessageDialogIcon.Information;
        }
        return (message, "MsgBox.Main.BackupDelete.Title.Text", icon);
    }
}

public sealed partial class MediaEditViewModel
{
    private static readonly Regex TrackTextRegex = new(@"^\d+(/\d+)?$", RegexOptions.CultureInvariant);

    /// <summary>A track or disc number: "5" or "5/12".</summary>
    private static bool IsValidTrackText(string text) => TrackTextRegex.IsMatch(text.Trim());
}
