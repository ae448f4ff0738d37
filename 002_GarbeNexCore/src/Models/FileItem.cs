/*
 * Immutable record for one file's row of state: check flag, path, status, backup time, detected
 * code page and line ending, plus a list of replacement counts.
 */
using System;
using System.Collections.Generic;

namespace GarbeNex.Core.Models;

public sealed record FileItem
{
    public int No { get; init; }

    /// <summary>
    /// Defaults to true, so a newly built item starts selected unless the initializer says
    /// otherwise.
    /// </summary>
    public bool Checked { get; init; } = true;

    public string Path { get; init; } = "";

    public FileStatusKind Status { get; init; }

    public string StatusText { get; init; } = "";

    public DateTime? BackupTime { get; init; }

    public int CodePage { get; init; }

    public string CodePageName { get; init; } = "";

    public string LineEnding { get; init; } = "";

    /// <summary>置換結果の置換件数。</summary>
    public IReadOnlyList<int> ReplaceCounts { get; init; } = [];
}
