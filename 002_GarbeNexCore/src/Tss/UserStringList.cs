/*
 * An immutable record for one parsed or written settings file; every field defaults to empty or
 * zero, so elements missing from the file yield these defaults.
 */
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Tss;

public sealed record UserStringList
{
    public string AppVersion { get; init; } = "";
    public string SrcFolder { get; init; } = "";
    public string SubFolder { get; init; } = "";
    public string TestFolder { get; init; } = "";
    public int BeginningOption1 { get; init; }
    public int BeginningOption2 { get; init; }
    public int BeginningOption3 { get; init; }
    public string TestString { get; init; } = "";
    public int TestAnsCodePage { get; init; }
    public IReadOnlyList<PatternEntry> Patterns { get; init; } = [];
}
