using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.Services;

/// <summary>
/// Builds the encoding-selector footer label (two-line: engine state on top,
/// conflict-resolution state beneath). Kept string-only so unit tests drive
/// it without instantiating the status bar view.
/// </summary>
public static class EncodingFooterFormatter
{
    /// <summary>
    /// Returns the two-line footer label. Line 1 shows the detection engine
    /// (Auto shows its engine; Manual shows "Manual"). Line 2 is either the
    /// manual codepage or the conflict-resolution abbreviation.
    /// </summary>
    public static string Build(EncodingSettings encoding)
    {
        // A null settings object gives an empty label rather than throwing.
        if (encoding is null) return string.Empty;

        bool manualMode = encoding.DetectionMode == DetectionMode.Manual;
        // Undefined engine values fall back to "UTF", and undefined conflict values fall back to
        // "Meta > GarbeNex".
        string line1 = "🔍 " + (manualMode ? "Manual" : EngineAbbrev(encoding.DetectionEngine));
        string line2 = manualMode
            ? $"CP {encoding.ManualCodePage}"
            : (encoding.MetaTagEnabled
                ? ConflictAbbrev(encoding.MetaConflictResolution)
                : "GarbeNex only");
        return line1 + "\n" + line2;
    }

    private static string EngineAbbrev(DetectionEngineKind engine)
    {
        return engine switch
        {
            DetectionEngineKind.NkfManaged => "NKF",
            DetectionEngineKind.DobonExtended => "Jcode",
            DetectionEngineKind.UtfUnknown => "UTF",
            _ => "UTF",
        };
    }

    private static string ConflictAbbrev(MetaConflictResolution resolution)
    {
        return resolution switch
        {
            MetaConflictResolution.MetaThenGarbeNex => "Meta > GarbeNex",
            MetaConflictResolution.MetaOnly => "Meta",
            MetaConflictResolution.GarbeNexThenMeta => "GarbeNex > Meta",
            MetaConflictResolution.GarbeNexOnly => "GarbeNex",
            MetaConflictResolution.MetaEqualsGarbeNex => "GarbeNex = Meta",
            _ => "Meta > GarbeNex",
        };
    }
}
