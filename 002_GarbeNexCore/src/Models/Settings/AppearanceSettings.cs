/*
 * Holds the selected color theme, three optional custom palettes, whitespace and line-ending
 * marker switches, separate view toggles for file views and replace views, and color overrides
 * kept as strings.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class AppearanceSettings
{
    public ColorTheme ColorTheme { get; set; }
    public CustomTheme? CustomTheme1 { get; set; }
    public CustomTheme? CustomTheme2 { get; set; }
    public CustomTheme? CustomTheme3 { get; set; }

    /// <summary>
    /// Maps a theme to its palette slot, with Custom sharing slot 1 with Custom1. Any non-custom
    /// theme yields null, and so does a custom slot that was never filled in, so callers must
    /// handle null in both cases.
    /// </summary>
    public CustomTheme? GetCustomThemeFor(ColorTheme theme) => theme switch
    {
        ColorTheme.Custom1 => CustomTheme1,
        ColorTheme.Custom2 => CustomTheme2,
        ColorTheme.Custom3 => CustomTheme3,
        ColorTheme.Custom => CustomTheme1,
        _ => null,
    };

    public bool ShowHalfWidthSpaces { get; set; } = true;

    public bool ShowFullWidthSpaces { get; set; } = true;

    public bool ShowTabs { get; set; } = true;

    public bool ShowLineEndingMarkers { get; set; } = true;

    public bool ShowLineNumbersInFileViews { get; set; } = true;

    public bool ShowRulerInFileViews { get; set; } = true;

    public bool HighlightCurrentLineInFileViews { get; set; } = true;

    public bool ShowLineNumbersInReplaceViews { get; set; } = true;

    public bool ShowRulerInReplaceViews { get; set; } = true;

    public bool HighlightCurrentLineInReplaceViews { get; set; } = true;

    /// <summary>
    /// These five overrides start empty, while the marker colors below each start with a concrete
    /// color value.
    /// </summary>
    public string LineNumberFgOverride { get; set; } = string.Empty;

    public string RulerBgOverride { get; set; } = string.Empty;

    public string RulerFgOverride { get; set; } = string.Empty;

    public string CoordAccentOverride { get; set; } = string.Empty;

    public string SelectionBgOverride { get; set; } = string.Empty;

    /// <summary>
    /// MarkerColor and the five per-marker colors each have their own default, so changing one
    /// leaves the others as they are.
    /// </summary>
    public string MarkerColor { get; set; } = "#006400";

    /// <summary>色オーバーライド: 改行 CR+LF。</summary>
    public string MarkerColorCrLf { get; set; } = "#006400";

    /// <summary>色オーバーライド: 改行 CR。</summary>
    public string MarkerColorCr { get; set; } = "#006400";

    /// <summary>色オーバーライド: 改行 LF。</summary>
    public string MarkerColorLf { get; set; } = "#006400";

    /// <summary>色オーバーライド: 全角スペース。</summary>
    public string MarkerColorFullWidthSpace { get; set; } = "#006400";

    /// <summary>色オーバーライド: 半角スペース/TAB。</summary>
    public string MarkerColorHalfWidthTab { get; set; } = "#006400";

    public bool AlwaysShowScrollBars { get; set; } = true;
}
