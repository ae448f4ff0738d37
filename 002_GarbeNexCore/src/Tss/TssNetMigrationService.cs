/*
 * Copies .tss pattern lists from a "ユーザー置換リスト" folder next to a given executable into the
 * PatternList folder managed by TextListService. ScanCandidates lists the source files and flags
 * each one whose name already exists in the target. The caller then passes the chosen files to
 * Migrate with a per-file overwrite flag. Migrate counts successes and failures and collects an
 * error text for each failure, continuing past them.
 */
namespace GarbeNex.Core.Tss;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>List item for the migration window.</summary>
public sealed record TssNetMigrationCandidate(string Name, string SourcePath, bool ExistsInTarget);

/// <summary>Result of a migration.</summary>
public sealed record TssNetMigrationOutcome(int Migrated, int Failed, IReadOnlyList<string> Errors);

/// <summary>Migrates pattern lists of the legacy GarbeNex.NET into the PatternList folder.</summary>
public sealed class TssNetMigrationService
{
    private readonly TextListService _textList;

    public TssNetMigrationService(TextListService textList)
    {
        _textList = textList ?? throw new ArgumentNullException(nameof(textList));
    }

    /// <summary>
    /// Source = <c>&lt;GarbeNex.NET の親フォルダ&gt;\ユーザー置換リスト</c>
    /// (<c>GarbeNex.NET.exe</c> sits in the same folder as that user list folder).
    /// </summary>
    public static string? ResolveSourceFolder(string? tssNetExePath)
    {
        // A null or blank path, or one with no parent directory, means there is no source folder.
        if (string.IsNullOrWhiteSpace(tssNetExePath)) return null;
        var parent = Path.GetDirectoryName(tssNetExePath);
        if (string.IsNullOrEmpty(parent)) return null;
        return Path.Combine(parent, "ユーザー置換リスト");
    }

    public IReadOnlyList<TssNetMigrationCandidate> ScanCandidates(string? tssNetExePath)
    {
        var src = ResolveSourceFolder(tssNetExePath);
        if (src is null || !Directory.Exists(src)) return Array.Empty<TssNetMigrationCandidate>();

        // Names are compared case-insensitively, the same way ScanTextListNames sorts them.
        var existing = new HashSet<string>(_textList.ScanTextListNames(), StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(src, "*.tss", SearchOption.TopDirectoryOnly)
            .Select(p => new { Path = p, Name = Path.GetFileNameWithoutExtension(p) })
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => new TssNetMigrationCandidate(x.Name, x.Path, existing.Contains(x.Name)))
            .ToList();
    }

    /// <summary>Copy to the pinned PatternList folder; overwrite only when Overwrite is set.</summary>
    public TssNetMigrationOutcome Migrate(IEnumerable<(string SourcePath, string Name, bool Overwrite)> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var migrated = 0;
        var failed = 0;
        var errors = new List<string>();
        // Makes sure the target folder exists before any copy.
        _ = _textList.GetTextListFolder();

        foreach (var req in requests)
        {
            try
            {
                // A blank name or path counts as a failure, and processing moves on to the next
                // request.
                if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.SourcePath))
                {
                    failed++;
                    errors.Add(req.Name + ": 無効な移行要求");
                    continue;
                }

                var dest = _textList.GetTextListPath(req.Name);
                // When the source already is the target file, the request is skipped. It counts as
                // neither migrated nor failed.
                if (string.Equals(Path.GetFullPath(req.SourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // With Overwrite false, an existing target makes File.Copy throw. The catch below
                // records that as a failure.
                File.Copy(req.SourcePath, dest, overwrite: req.Overwrite);
                migrated++;
            }
            catch (Exception ex)
            {
                // A single failed request does not stop the rest; its exception message goes into
                // Errors, prefixed with the name.
                failed++;
                errors.Add(req.Name + ": " + ex.Message);
            }
        }

        return new TssNetMigrationOutcome(migrated, failed, errors);
    }
}
