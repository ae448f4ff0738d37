/*
 * Syntax highlighting switches, a per-name enable map, and a two-level string map of custom
 * colors.
 */
using System.Collections.Generic;

namespace GarbeNex.Core.Models.Settings;

public sealed class SyntaxHighlightSettings
{
    public bool Enabled { get; set; } = true;
    public bool HighlightLargeFiles { get; set; }

    public Dictionary<string, bool> LanguageEnabled { get; set; } = new();

    public Dictionary<string, Dictionary<string, string>> CustomColors { get; set; } = new();
}
