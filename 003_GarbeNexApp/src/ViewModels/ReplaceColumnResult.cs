using GarbeNex.Core.Engine;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// One per-pattern result column of a file row in the main list: the 1-based pattern number,
/// the replace count, the text shown in the cell, the pattern's comment (column header) and
/// the outcome the text was built from.
/// </summary>
public sealed record ReplaceColumnResult
{
    public int PatternIndex { get; init; }
    public int ReplaceCount { get; init; }
    public string DisplayText { get; init; } = string.Empty;
    public string PatternComment { get; init; } = string.Empty;
    public ReplaceColumnOutcome Outcome { get; init; }
}
