/*
 * Record holding a list name and, per integer key, two flags and a string.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarbeNex.App;

public sealed record class PatternMatchSnapshot(
    string ListName,
    IReadOnlyDictionary<int, (bool Spots, bool Omit, string Include)> ByNo);
