/*
 * Manages the .tss pattern list files kept in a PatternList folder under the platform's user
 * config folder. Every operation builds its paths through GetTextListFolder, which creates the
 * folder on demand, and GetTextListPath, which adds the .tss extension to a bare name. Create,
 * delete, rename and copy check names with IsValidName first, so a bad name, a missing source or
 * an existing target gives false instead of an exception. Deletion tries the platform trash and
 * falls back to a trashbox subfolder, which the top-level scan does not list.
 */
namespace GarbeNex.Core.Tss;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarbeNex.Core.Localization;
using System.Text;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Validation;

/// <summary>
/// Operations for the pattern list (*.tss) folder %AppData%\GarbeNex\PatternList.
/// </summary>
public sealed class TextListService
{
    private readonly IPlatformService _platform;

    public TextListService(IPlatformService platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    /// <summary>Returns the fixed user folder %AppData%\GarbeNex\PatternList, creating it if absent.</summary>
    public string GetTextListFolder()
    {
        var folder = Path.Combine(_platform.GetUserConfigFolder(), "PatternList");
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Scans the names of *.tss in %AppData%\GarbeNex\PatternList and returns them sorted.</summary>
    public IReadOnlyList<string> ScanTextListNames()
    {
        var folder = GetTextListFolder();
        // GetTextListFolder has just created the folder if it was absent, so this normally passes
        // and an empty folder yields an empty list.
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        return Directory.EnumerateFiles(folder, "*.tss", SearchOption.TopDirectoryOnly)
            .Select(p => Path.GetFileNameWithoutExtension(p))
            .Where(n => !string.IsNullOrEmpty(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Returns the <c>.tss</c> path containing the specified name (an exception if the name is empty).</summary>
    public string GetTextListPath(string name)
    {
        // Callers that check IsValidName first never reach this throw; it guards direct callers.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("パターンリスト名を指定してください。", nameof(name));
        }
        return Path.Combine(GetTextListFolder(), name + ".tss");
    }

    /// <summary>
    /// Creates an empty pattern list; returns false if the name is invalid or the file already exists.
    /// </summary>
    public bool MakeTextList(string name)
    {
        if (!IsValidName(name)) return false;
        var path = GetTextListPath(name);
        // An existing list is never replaced; the caller gets false and the file is left as it
        // was.
        if (File.Exists(path)) return false;
        // Initial template: an empty pattern list.
        File.WriteAllText(path, "<GarbeNex-Patterns version=\"6.00\"/>", Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// Deletes a pattern list: moves it to the trash. If the platform trash is unavailable,
    /// falls back to the local trashbox under %AppData%\GarbeNex\PatternList.
    /// </summary>
    public async Task<bool> DeleteTextListAsync(string name)
    {
        if (!IsValidName(name)) return false;
        var path = GetTextListPath(name);
        if (!File.Exists(path)) return false;

        // A failure in the platform trash is not fatal; control drops to the local trashbox move.
        try
        {
            await _platform.MoveToTrashAsync(path);
            return true;
        }
        catch (Exception platformEx)
        {
            try
            {
                MoveToLocalTrashbox(path);
                return true;
            }
            catch (Exception localEx)
            {
                // Both causes are kept: the platform error first and the local move error second,
                // inside one AggregateException.
                throw new IOException(
                    UiLocaleHelper.Pick("パターンリストをごみ箱・trashbox のどちらにも移動できませんでした。", "Failed to move the pattern list to either the Trash or the trashbox."),
                    new AggregateException(platformEx, localEx));
            }
        }
    }

    private void MoveToLocalTrashbox(string path)
    {
        var textListFolder = GetTextListFolder();
        var trashbox = Path.Combine(textListFolder, "trashbox");
        Directory.CreateDirectory(trashbox);
        var fileName = Path.GetFileName(path);
        var destination = Path.Combine(trashbox, fileName);
        // Resolves name clashes in the trashbox. For example, if "foo.tss" is already there, this
        // tries "foo (1).tss", then "foo (2).tss", and so on up to 100000.
        if (File.Exists(destination))
        {
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            destination = string.Empty;
            for (var i = 1; i <= 100_000; i++)
            {
                var candidate = Path.Combine(trashbox, $"{baseName} ({i}){extension}");
                if (!File.Exists(candidate))
                {
                    destination = candidate;
                    break;
                }
            }
            // Reached only when all 100000 numbered names exist; a GUID suffix then gives a fresh
            // name.
            if (string.IsNullOrEmpty(destination))
            {
                destination = Path.Combine(trashbox, $"{baseName} ({Guid.NewGuid():N}){extension}");
            }
        }
        File.Move(path, destination);
    }

    public bool RenameTextList(string oldName, string newName)
    {
        if (!IsValidName(oldName) || !IsValidName(newName)) return false;
        // Names that differ only in letter case count as equal, so a case-only rename returns
        // false.
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) return false;

        var src = GetTextListPath(oldName);
        var dst = GetTextListPath(newName);
        if (!File.Exists(src)) return false;
        // File.Move would throw here, so an existing target is reported as false up front.
        if (File.Exists(dst)) return false;   // No overwrite

        File.Move(src, dst);
        return true;
    }

    public bool CopyTextList(string sourceName, string destName)
    {
        if (!IsValidName(sourceName) || !IsValidName(destName)) return false;
        if (string.Equals(sourceName, destName, StringComparison.OrdinalIgnoreCase)) return false;

        var src = GetTextListPath(sourceName);
        var dst = GetTextListPath(destName);
        if (!File.Exists(src)) return false;
        if (File.Exists(dst)) return false;

        // The explicit checks above already turn a missing source or an existing target into
        // false.
        File.Copy(src, dst, overwrite: false);
        return true;
    }

    public static bool IsValidName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.IndexOfAny(CrossPlatformFileName.InvalidChars) >= 0) return false;
        // GetTextListPath adds ".tss" itself, so this rule prevents a name like "a.tss" from
        // becoming "a.tss.tss".
        if (name.EndsWith(".tss", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
}
