/*
 * Imports a CSV file list as new file rows, and exports the current rows, with their per-pattern
 * replace results, back to CSV. On import the whole file is decoded with the default code page and
 * parsed into (path, selected) pairs. Blank, rejected and already-listed paths are then dropped,
 * and kept rows become items numbered after the existing list. On export a header row is written
 * first, then one line per item, with one pattern column for the widest result list. Both
 * directions honour an optional pause token and cancellation, and report progress once per row
 * with completed and total counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    internal enum MediaTextKind
    {
        Metadata,
        Protected,
        Unsupported,
        Error,
    }

    // ファイル一覧（CSV）を読み、追加する行を組み立てる
    private async Task<(List<FileItemViewModel> Items, int Total)> ReadCsvFilesCore(string path, CancellationToken token,
        PauseToken? pauseToken = null, IProgress<ReplaceProgress>? progress = null)
    {
        // Cancellation is checked before and after the read, so a cancelled call returns an empty
        // list with total 0 and never looks at Files.
        if (token.IsCancellationRequested)
            return (new List<FileItemViewModel>(), 0);

        // The whole file is read into memory at once and decoded with the encoding the helper
        // returns for the default code page.
        var text = await File.ReadAllTextAsync(path, EncodingFallbackHelper.GetEncodingSafe(AppServices.DefaultCodePage));

        if (token.IsCancellationRequested)
            return (new List<FileItemViewModel>(), 0);

        var rows = ParseFileListCsvRows(text);
        if (rows.Count == 0)
            return (new List<FileItemViewModel>(), 0);

        // Paths already in the list are skipped
        var known = new HashSet<string>(
            Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).Select(f => f.FilePath),
            StringComparer.OrdinalIgnoreCase);

        // New numbers continue after the current list: with 5 existing rows, the first added item
        // gets No 6 and the next No 7, because items.Count only grows when a row is kept.
        var existingCount = Files.Count;
        // Total counts every parsed row, including rows skipped below, so progress still reaches
        // total when rows are filtered out.
        var total = rows.Count;
        var processed = 0;
        var items = new List<FileItemViewModel>(rows.Count);

        // The exclusion lists are loaded only when SkipExcludedFolders is set; otherwise empty
        // lists are passed to the checks.
        IReadOnlyList<string> excludedFolders = SkipExcludedFolders ? LoadExclusionFoldersBestEffort() : Array.Empty<string>();
        IReadOnlyList<string> excludedPatterns = SkipExcludedFolders ? LoadExclusionFilePatternsBestEffort() : Array.Empty<string>();

        foreach (var (filePath, isSelected) in rows)
        {
            try
            {
                // Cancellation while paused ends the loop and returns the items gathered so far
                // instead of throwing.
                pauseToken?.Wait(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (token.IsCancellationRequested)
                break;

            // The counter is incremented before any filter, so each row, kept or skipped, advances
            // progress exactly once.
            processed++;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = filePath ?? string.Empty });
                continue;
            }

            if (IsBakFile(filePath) || IsExcluded(filePath, excludedFolders) || IsExcludedFullPath(filePath, excludedPatterns))
            {
                progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = filePath });
                continue;
            }

            // The set holds the listed paths plus paths added earlier from this CSV, compared
            // case-insensitively, so duplicate rows within the file are dropped too.
            if (known.Contains(filePath))
            {
                progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = filePath });
                continue;
            }

            known.Add(filePath);

            var item = BuildFileItem(filePath);
            item.No = existingCount + items.Count + 1;
            // The CSV selection flag is applied only to files waiting for their run: Before, or
            // BackupSuccess when backed up on add. Other states keep whatever selection
            // BuildFileItem gave them.
            if (item.State is FileItemState.Before or FileItemState.BackupSuccess && !isSelected)
                item.IsSelected = false;

            items.Add(item);
            progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = filePath });
        }

        // The second value is the number of parsed rows, not the number of items added.
        return (items, total);
    }

    // ファイル一覧を置換結果の列ごと CSV へ書き出す
    private static async Task<int> WriteFileListCsvCoreAsync(IList<FileItemViewModel> snapshot, string path,
        PauseToken? pauseToken, CancellationToken token, IProgress<ReplaceProgress>? progress)
    {
        var total = snapshot.Count;
        var written = 0;

        var codePage = AppServices.DefaultCodePage;
        // Code page 65001 gets an explicit UTF8Encoding so that the BOM follows
        // DefaultCodePageWithBom; other code pages come from the helper.
        Encoding encoding = codePage == 65001
            ? new UTF8Encoding(AppServices.DefaultCodePageWithBom)
            : EncodingFallbackHelper.GetEncodingSafe(codePage);

        // An existing file at path is overwritten, not appended to.
        using var writer = new StreamWriter(path, false, encoding);

        // The column count is the largest result count of any item, so every line has the same
        // width; an empty list gives 0, because Max would throw on it.
        var patternColumns = snapshot.Count > 0 ? snapshot.Max(f => f.PerPatternResults?.Count ?? 0) : 0;
        // Pattern comments come from the first item that has any results; that item may have fewer
        // than patternColumns results, which the index check below allows for.
        var headerSource = snapshot.FirstOrDefault(f => (f.PerPatternResults?.Count ?? 0) > 0);

        var loc = Loc.Instance;
        // The first header is left empty because that column holds the ON/OFF selection flag.
        var header = new List<string>
        {
            "",
            "No",
            loc["MainWindow.Csv.Header.FileName.Text"],
            loc["MainWindow.Csv.Header.Status.Text"],
            loc["MainWindow.Csv.Header.Backup.Text"],
            loc["MainWindow.Csv.Header.CodePage.Text"],
            loc["MainWindow.Csv.Header.LineEnding.Text"],
        };

        for (var i = 0; i < patternColumns; i++)
        {
            var comment = headerSource?.PerPatternResults is null || i >= headerSource.PerPatternResults.Count
                ? string.Empty
                : headerSource.PerPatternResults[i].PatternComment ?? string.Empty;

            // Columns are numbered from 1, so the third pattern is formatted with index 3.
            header.Add(string.IsNullOrEmpty(comment)
                ? string.Format(loc["MainWindow.DataGrid.ReplaceHeader.Format"], i + 1)
                : string.Format(loc["MainWindow.DataGrid.ReplaceHeaderWithComment.Format"], i + 1, comment));
        }

        var headerLine = new StringBuilder();
        AppendCsvLine(headerLine, header.ToArray());
        await writer.WriteAsync(headerLine.ToString());

        foreach (var item in snapshot)
        {
            try
            {
                // Cancellation during the pause stops the loop and returns the count of lines
                // already written.
                pauseToken?.Wait(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Cancellation outside the pause wait throws instead, so the caller gets no partial
            // count in that case.
            token.ThrowIfCancellationRequested();

            var selected = item.IsSelected ? "ON" : "OFF";
            var no = item.No.ToString(CultureInfo.InvariantCulture);
            var filePath = item.FilePath ?? string.Empty;
            // Trim removes the leading space when StateIcon is empty.
            var status = (item.StateIcon + " " + item.StateLabel).Trim();
            var backup = item.BackupTime ?? string.Empty;
            var codePageText = item.Encoding ?? string.Empty;
            var lineEnding = item.CrLf ?? string.Empty;

            var fields = new List<string> { selected, no, filePath, status, backup, codePageText, lineEnding };
            for (var i = 0; i < patternColumns; i++)
            {
                var cell = item.PerPatternResults is null || i >= item.PerPatternResults.Count
                    ? string.Empty
                    : item.PerPatternResults[i].DisplayText ?? string.Empty;
                fields.Add(cell);
            }

            var line = new StringBuilder();
            AppendCsvLine(line, fields.ToArray());
            await writer.WriteAsync(line.ToString());

            written++;
            progress?.Report(new ReplaceProgress { CompletedFiles = written, TotalFiles = total, CurrentFile = filePath });
        }

        // The writer is flushed before the count is returned.
        await writer.FlushAsync();
        return written;
    }
}
