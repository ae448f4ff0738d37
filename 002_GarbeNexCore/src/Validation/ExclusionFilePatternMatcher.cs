using System;
using System.Collections.Generic;

namespace GarbeNex.Core.Validation;

/// <summary>
/// Helpers for matching entries of the exclude-file list.
/// Entries are plain path strings; this class does no file IO.
/// </summary>
public static class ExclusionFilePatternMatcher
{
    /// <summary>
    /// Normalizes a raw exclude-file list for matching: drops null/whitespace entries and trims the
    /// rest. Returns an empty list when the input is <c>null</c> or empty.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string>? raw)
    {
        // Null and empty input both yield the shared empty array rather than a new list.
        if (raw is null || raw.Count == 0) return Array.Empty<string>();
        var list = new List<string>(raw.Count);
        foreach (var entry in raw)
        {
            // Entries that are null, empty or only whitespace are skipped, so the result can be
            // shorter than the input.
            if (string.IsNullOrWhiteSpace(entry)) continue;
            list.Add(entry.Trim());
        }
        return list;
    }

    /// <summary>
    /// v5 exclusion coupling: <c>true</c> when the concrete <paramref name="bakFullPath"/> is the
    /// backup of one of the <paramref name="excludeFullPaths"/> files (i.e. <c>exclude + ".bak"</c>).
    /// Comparison is ordinal-ignore-case to match path semantics on any platform; path normalization
    /// is the caller's responsibility.
    /// </summary>
    public static bool IsBakProtectedByExcludeFiles(string bakFullPath, IReadOnlyList<string> excludeFullPaths)
    {
        // An empty backup path or an empty exclude list can never match, so both return false
        // early.
        if (excludeFullPaths.Count == 0 || string.IsNullOrEmpty(bakFullPath))
            return false;

        var cmp = StringComparison.OrdinalIgnoreCase;
        foreach (var excl in excludeFullPaths)
        {
            // Empty entries are skipped so that a bare ".bak" path is not treated as protected.
            if (string.IsNullOrEmpty(excl)) continue;
            if (string.Equals(bakFullPath, excl + ".bak", cmp)) return true;
        }
        return false;
    }
}
