/*
 * Turns a selected ColorTheme, plus an optional CustomTheme, into a full set of named hex colors
 * and installs them as SolidColorBrush and BoxShadows resources on the Avalonia application. Apply
 * drives the path: it sets the requested theme variant, resolves Auto against the platform's dark
 * or light setting, and asks GetColorTokens for the palette. It then maps the tokens onto resource
 * keys and asks the syntax highlighter and the editor coordinate helper to refresh. GetColorTokens
 * starts from one fixed or user-supplied palette and fills each missing token with TryAdd, so
 * supplied values win over derived ones. ContrastFgHex is the shared luminance test that picks
 * dark or white text and, wherever its result is compared with white, decides whether a color
 * counts as dark.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.Theming;

/// <summary>
/// Apply user color theme (light/dark/followOS/custom).
/// </summary>
public static class ColorThemeResolver
{
    /// <summary>
    /// Holds the theme exactly as passed to Apply, before Auto is resolved; it is written only
    /// through the setter-only CurrentTheme property below.
    /// </summary>
    private static ColorTheme _currentTheme = ColorTheme.Light;

    /// <summary>
    /// Theme after Auto has been resolved to Dark or Light. Apply sets it before building tokens,
    /// so it changes even when the token step throws and the exception is swallowed.
    /// </summary>
    public static ColorTheme CurrentEffectiveTheme { get; private set; } = ColorTheme.Light;
    private static ColorTheme CurrentTheme { set => _currentTheme = value; }

    /// <summary>
    /// True when ContrastFgHex picks white text for the Bg token, meaning the weighted luminance of
    /// Bg is at most 0.5. For the Dark palette, Bg #1F1F1F scores 31/255, about 0.12, so this is
    /// true. It is set inside Apply's try block, so a failed token step leaves the previous value.
    /// </summary>
    public static bool CurrentBackgroundIsDark { get; private set; }
    /// <summary>
    /// Bg token of the last successfully applied palette, kept as the raw string from the token
    /// table; it stays white until Apply first succeeds.
    /// </summary>
    public static string CurrentBackgroundHex { get; private set; } = "#FFFFFF";

    /// <summary>
    /// Returns a new dictionary on every call, built in two phases: the switch picks one base
    /// palette, then the TryAdd steps below fill any key the palette lacks without touching keys it
    /// already defines. After this method, every key that Apply reads with the indexer is present
    /// for every branch, including the Btn hover and pressed variants.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetColorTokens(ColorTheme theme, CustomTheme? custom = null)
    {
        // The when guard covers the whole or-pattern, so a custom family with a null custom drops
        // to the discard arm and gets the light palette, as do Auto and any unlisted value. In the
        // custom arm, PrimaryBg is the accent with alpha byte 0x14 (20 of 255, about 8 percent)
        // put in front, so #0078D4 becomes #140078D4. The AccentBar tokens stay fixed, while
        // Success takes the custom Unsaved color.
        var dict = theme switch
        {
            ColorTheme.Dark => new Dictionary<string, string>
            {
                ["Bg"] = "#1F1F1F",
                ["Surface"] = "#2D2D2D",
                ["SurfaceAlt"] = "#262626",
                ["Text"] = "#FFFFFF",
                ["TextSecondary"] = "#FFFFFF",
                ["Accent"] = "#0078D4",
                ["SelectionBg"] = "#1A4A7A",
                ["Border"] = "#3F3F3F",
                ["BorderEmphasis"] = "#606060",
                ["Success"] = "#6BCB77",
                ["Warning"] = "#FFD166",
                ["Error"] = "#EF6461",
                ["Link"] = "#4FC3F7",
                ["AccentBarSearch"] = "#338C8C",
                ["AccentBarReplace"] = "#8C338C",
                ["AccentBarTest"] = "#338C33",
                ["StatusBarBg"] = "#2A5F8C",
                ["StatusBarBtnFg"] = "#0078D4",
                ["DiffModifiedBg"] = "#55491A",
                ["DiffInsertedBg"] = "#1F4426",
                ["DiffDeletedBg"] = "#4A2626",
                ["DiffPieceBg"] = "#8A6D1A",
                ["DiffSelectedBg"] = "#7A3230",
                ["DiffSelectedPieceBg"] = "#A84A44",
                ["LineNumberFg"] = "#7C7C7C",
                ["RulerBg"] = "#2B2B2B",
                ["RulerFg"] = "#B4B4B4",
                ["CoordAccent"] = "#FFB300",
            },
            ColorTheme.HcDark => new Dictionary<string, string>
            {
                ["Bg"] = "#000000",
                ["Surface"] = "#000000",
                ["SurfaceAlt"] = "#101010",
                ["Text"] = "#FFFFFF",
                ["TextSecondary"] = "#FFFFFF",
                ["Accent"] = "#FFFF00",
                ["SelectionBg"] = "#005500",
                ["Border"] = "#FFFFFF",
                ["BorderEmphasis"] = "#FFFF00",
                ["Success"] = "#00FF00",
                ["Warning"] = "#FFFF00",
                ["Error"] = "#FF0000",
                ["Link"] = "#FFFF00",
                ["AccentBarSearch"] = "#00FFFF",
                ["AccentBarReplace"] = "#FF00FF",
                ["AccentBarTest"] = "#00FF00",
                ["StatusBarBg"] = "#000000",
                ["StatusBarBtnFg"] = "#000000",
                ["DiffModifiedBg"] = "#6B5A00",
                ["DiffInsertedBg"] = "#005500",
                ["DiffDeletedBg"] = "#550000",
                ["DiffPieceBg"] = "#A38800",
                ["DiffSelectedBg"] = "#8A1A1A",
                ["DiffSelectedPieceBg"] = "#C43030",
                ["LineNumberFg"] = "#FFFFFF",
                ["RulerBg"] = "#000000",
                ["RulerFg"] = "#FFFFFF",
                ["CoordAccent"] = "#FFFF00",
            },
            ColorTheme.HcLight => new Dictionary<string, string>
            {
                ["Bg"] = "#FFFFFF",
                ["Surface"] = "#FFFFFF",
                ["SurfaceAlt"] = "#F0F0F0",
                ["Text"] = "#000000",
                ["TextSecondary"] = "#000000",
                ["Accent"] = "#0000FF",
                ["SelectionBg"] = "#000080",
                ["Border"] = "#000000",
                ["BorderEmphasis"] = "#000000",
                ["Success"] = "#007700",
                ["Warning"] = "#7A4F00",
                ["Error"] = "#CC0000",
                ["Link"] = "#0000FF",
                ["AccentBarSearch"] = "#0000FF",
                ["AccentBarReplace"] = "#FF00FF",
                ["AccentBarTest"] = "#008000",
                ["StatusBarBg"] = "#0000FF",
                ["StatusBarBtnFg"] = "#0000FF",
                ["GridSelFg"] = "#FFFFFF",
                ["DiffModifiedBg"] = "#FFFF99",
                ["DiffInsertedBg"] = "#99FF99",
                ["DiffDeletedBg"] = "#FFB3B3",
                ["DiffPieceBg"] = "#FFD700",
                ["DiffSelectedBg"] = "#FF8080",
                ["DiffSelectedPieceBg"] = "#FF4040",
                ["LineNumberFg"] = "#000000",
                ["RulerBg"] = "#FFFFFF",
                ["RulerFg"] = "#000000",
                ["CoordAccent"] = "#CC0000",
            },
            ColorTheme.Custom or ColorTheme.Custom1 or ColorTheme.Custom2 or ColorTheme.Custom3
            when custom != null => new Dictionary<string, string>
            {
                ["Bg"] = custom.Background,
                ["Surface"] = custom.Panel,
                ["SurfaceAlt"] = custom.Background,
                ["Text"] = custom.TextUi,
                ["TextMono"] = custom.TextMono,
                ["TextSearchReplace"] = custom.TextSearchReplace,
                ["TextSecondary"] = custom.TextSecondary,
                ["Accent"] = custom.Accent,
                ["SelectionBg"] = custom.SelectionBackground,
                ["Border"] = custom.Border,
                ["BorderEmphasis"] = custom.BorderEmphasis,
                ["Link"] = custom.Link,
                ["Saved"] = custom.Saved,
                ["Unsaved"] = custom.Unsaved,
                ["StateWarning"] = custom.Warning,
                ["StateError"] = custom.Error,
                ["Neutral"] = custom.Neutral,
                ["Success"] = custom.Unsaved,
                ["Warning"] = custom.Warning,
                ["Error"] = custom.Error,
                ["AccentBarSearch"] = "#80FFFF",
                ["AccentBarReplace"] = "#FFC0FF",
                ["AccentBarTest"] = "#80FF80",
                ["StatusBarBg"] = custom.StatusBarBg,
                ["StatusBarBtnFg"] = custom.StatusBarBtnFg,
                ["TextBoxBg"] = custom.TextBoxBg,
                ["TextBoxFg"] = custom.TextBoxFg,
                ["ButtonBg"] = custom.ButtonBg,
                ["ButtonFg"] = custom.ButtonFg,
                ["ButtonColoredFg"] = custom.ButtonColoredFg,
                ["GridHeaderBg"] = custom.GridHeaderBg,
                ["GridHeaderFg"] = custom.GridHeaderFg,
                ["GridDataBg"] = custom.GridDataBg,
                ["GridSelBg"] = custom.GridSelBg,
                ["GridSelFg"] = custom.GridSelFg,
                ["GridLine"] = custom.GridLine,
                ["CheckMark"] = custom.CheckMark,
                ["CheckBorder"] = custom.CheckBorder,
                ["DiffModifiedBg"] = custom.DiffModifiedBg,
                ["DiffPieceBg"] = custom.DiffPieceBg,
                ["DiffInsertedBg"] = custom.DiffInsertedBg,
                ["DiffDeletedBg"] = custom.DiffDeletedBg,
                ["DiffSelectedBg"] = custom.DiffSelectedBg,
                ["DiffSelectedPieceBg"] = custom.DiffSelectedPieceBg,
                ["PrimaryBg"] = "#14" + custom.Accent.Replace("#", ""),
            },
            _ => new Dictionary<string, string>
            {
                ["Bg"] = "#F3F3F3",
                ["Surface"] = "#FFFFFF",
                ["SurfaceAlt"] = "#FAFAFA",
                ["Text"] = "#000000",
                ["TextSecondary"] = "#000000",
                ["Accent"] = "#0078D4",
                ["SelectionBg"] = "#CCE6F7",
                ["Border"] = "#E5E5E5",
                ["BorderEmphasis"] = "#BDBDBD",
                ["Success"] = "#107C10",
                ["Warning"] = "#FFB900",
                ["Error"] = "#D13438",
                ["Link"] = "#0078D4",
                ["AccentBarSearch"] = "#80FFFF",
                ["AccentBarReplace"] = "#FFC0FF",
                ["AccentBarTest"] = "#80FF80",
                ["StatusBarBg"] = "#0078D4",
                ["StatusBarBtnFg"] = "#0078D4",
                ["DiffModifiedBg"] = "#FBF0A8",
                ["DiffInsertedBg"] = "#D8F0D8",
                ["DiffDeletedBg"] = "#F5DADA",
                ["DiffPieceBg"] = "#F2CE4A",
                ["DiffSelectedBg"] = "#F2928C",
                ["DiffSelectedPieceBg"] = "#E05C52",
                ["LineNumberFg"] = "#8A8A8A",
                ["RulerBg"] = "#F2F2F2",
                ["RulerFg"] = "#606060",
                ["CoordAccent"] = "#C62828",
            },
        };

        // Classifies the palette as dark by its Surface, since ContrastFgHex returns white for
        // dark colors. Dark's Surface #2D2D2D scores 45/255, about 0.18, so darkBg is true; the
        // light palette's #FFFFFF scores 1.0, so it is false. Among the shown palettes, only the
        // custom arm lacks any of the keys below, and it receives LineNumberFg, RulerBg, RulerFg
        // and CoordAccent from them.
        bool darkBg = ContrastFgHex(dict.TryGetValue("Surface", out var surfaceHex) ? surfaceHex : "#FFFFFF") == "#FFFFFF";
        dict.TryAdd("DiffModifiedBg", darkBg ? "#55491A" : "#FBF0A8");
        dict.TryAdd("DiffInsertedBg", darkBg ? "#1F4426" : "#D8F0D8");
        dict.TryAdd("DiffDeletedBg", darkBg ? "#4A2626" : "#F5DADA");
        dict.TryAdd("DiffPieceBg", darkBg ? "#8A6D1A" : "#F2CE4A");
        dict.TryAdd("DiffSelectedBg", darkBg ? "#7A3230" : "#F2928C");
        dict.TryAdd("DiffSelectedPieceBg", darkBg ? "#A84A44" : "#E05C52");
        dict.TryAdd("LineNumberFg", darkBg ? "#7C7C7C" : "#8A8A8A");
        dict.TryAdd("RulerBg", darkBg ? "#2B2B2B" : "#F2F2F2");
        dict.TryAdd("RulerFg", darkBg ? "#B4B4B4" : "#606060");
        dict.TryAdd("CoordAccent", darkBg ? "#FFB300" : "#C62828");
        // The built-in palettes define none of these four state colors, so each gets the same
        // fixed values whether light, dark or high contrast; the custom arm supplies its own.
        // These keys must exist before SetButtonTokensFromState runs, because it reads them with
        // the indexer.
        dict.TryAdd("Saved", "#0078D4");
        dict.TryAdd("Unsaved", "#107C10");
        dict.TryAdd("StateWarning", "#D68A25");
        dict.TryAdd("StateError", "#D13438");
        // Uses the same Surface test as darkBg to pick Neutral: grey #A6A6A6 on dark surfaces and
        // #5F5F5F on light ones. It only applies to palettes that do not define Neutral, which are
        // the built-in ones.
        bool neutralDark = ContrastFgHex(dict.TryGetValue("Surface", out var neutralSurfaceHex) ? neutralSurfaceHex : "#FFFFFF") == "#FFFFFF";
        dict.TryAdd("Neutral", neutralDark ? "#A6A6A6" : "#5F5F5F");

        // Writes BtnPrimary, BtnSaved, BtnSuccess, BtnWarning and BtnDanger with their Hover and
        // Pressed shades, overwriting any existing values. It must come after the state-color
        // TryAdds above, or the lookup of a missing key throws KeyNotFoundException.
        SetButtonTokensFromState(dict);

        // Every shown palette defines Text, so they never reach the #1F1F1F fallback. Built-in
        // palettes get TextMono and TextSearchReplace equal to Text; the custom arm keeps its own.
        string text = dict.TryGetValue("Text", out var textValue) ? textValue : "#1F1F1F";
        dict.TryAdd("TextMono", text);
        dict.TryAdd("TextSearchReplace", text);

        // These reads come after TextMono was added, so textMono resolves to the palette's own
        // TextMono or to Text. The literal fallbacks mirror the light palette and only matter if a
        // key were absent.
        string surface = dict.TryGetValue("Surface", out var surfaceValue) ? surfaceValue : "#FFFFFF";
        string surfaceAlt = dict.TryGetValue("SurfaceAlt", out var surfaceAltValue) ? surfaceAltValue : "#FAFAFA";
        string textSec = dict.TryGetValue("TextSecondary", out var textSecValue) ? textSecValue : "#5F5F5F";
        string textMono = dict.TryGetValue("TextMono", out var textMonoValue) ? textMonoValue : text;
        string border = dict.TryGetValue("Border", out var borderValue) ? borderValue : "#E5E5E5";
        string borderEmphasis = dict.TryGetValue("BorderEmphasis", out var borderEmphasisValue) ? borderEmphasisValue : "#BDBDBD";
        string accent = dict.TryGetValue("Accent", out var accentValue) ? accentValue : "#0078D4";
        string selBg = dict.TryGetValue("SelectionBg", out var selBgValue) ? selBgValue : "#CCE6F7";

        // Derives the input, button, grid and checkbox tokens from the base colors. The built-in
        // palettes lack all of these except HcLight's GridSelFg, which keeps white text on its
        // #000080 selection instead of black Text. Custom themes keep their own, since the custom
        // arm defines each key. For Dark this yields GridSelBg #1A4A7A with GridSelFg #FFFFFF and
        // CheckMark #0078D4.
        dict.TryAdd("TextBoxBg", surface);
        dict.TryAdd("TextBoxFg", textMono);
        dict.TryAdd("ButtonBg", surface);
        dict.TryAdd("ButtonFg", text);
        // White unless the palette sets ButtonColoredFg. Apply also uses this token for checkbox
        // and radio glyphs and for checked toggle-button text.
        dict.TryAdd("ButtonColoredFg", "#FFFFFF");
        dict.TryAdd("GridHeaderBg", surfaceAlt);
        dict.TryAdd("GridHeaderFg", textSec);
        dict.TryAdd("GridDataBg", surface);
        dict.TryAdd("GridSelBg", selBg);
        dict.TryAdd("GridSelFg", text);
        dict.TryAdd("GridLine", border);
        dict.TryAdd("CheckMark", accent);
        dict.TryAdd("CheckBorder", borderEmphasis);

        // Built-in palettes share one fixed PrimaryBg, the light accent #0078D4 at alpha 0x14,
        // regardless of their own Accent; only the custom arm derives it from its accent.
        dict.TryAdd("PrimaryBg", "#140078D4");

        // The concrete Dictionary is handed out typed as read-only. Since a new one is built per
        // call, callers never share state through it.
        return dict;
    }

    internal static ColorTheme ResolveEffectiveTheme(ColorTheme theme, bool osIsDark)
    {
        switch (theme)
        {
            // Auto is the only input that depends on the OS. Every other value, including
            // unknown ones, is returned unchanged, so GetColorTokens never receives Auto and
            // would otherwise give it the light palette.
            case ColorTheme.Auto:
                return osIsDark ? ColorTheme.Dark : ColorTheme.Light;
            case ColorTheme.Light:
                return ColorTheme.Light;
            case ColorTheme.Dark:
                return ColorTheme.Dark;
            case ColorTheme.HcDark:
                return ColorTheme.HcDark;
            case ColorTheme.HcLight:
                return ColorTheme.HcLight;
            // Custom families pass through even when Apply will supply no CustomTheme;
            // GetColorTokens then substitutes the light palette.
            case ColorTheme.Custom:
            case ColorTheme.Custom1:
            case ColorTheme.Custom2:
            case ColorTheme.Custom3:
                return theme;
            default:
                return theme;
        }
    }

    /// <summary>
    /// Dark and HcDark request the dark variant, and HcLight and Light request
    /// the light one. A custom family with a null custom requests light, which matches the light
    /// palette GetColorTokens falls back to.
    /// </summary>
    internal static ThemeVariant ResolveThemeVariant(ColorTheme theme, CustomTheme? custom)
        => theme switch
        {
            ColorTheme.Dark => ThemeVariant.Dark,
            ColorTheme.HcDark => ThemeVariant.Dark,
            ColorTheme.HcLight => ThemeVariant.Light,
            ColorTheme.Light => ThemeVariant.Light,
            ColorTheme.Custom or ColorTheme.Custom1 or ColorTheme.Custom2 or ColorTheme.Custom3 => custom != null
                            && ContrastFgHex(custom.Background) == "#FFFFFF"
                    ? ThemeVariant.Dark
                    : ThemeVariant.Light,
            _ => ThemeVariant.Default
        };

    /// <summary>
    /// Order matters: the requested variant is set first, the effective theme is recorded, tokens
    /// are turned into resources, and finally the syntax highlighter and open editor windows are
    /// refreshed. The two refreshes each sit in their own try, so one failing does not stop the
    /// other, and both run even if the token step threw. Exceptions from the token step and from
    /// both refreshes are swallowed rather than passed to the caller.
    /// </summary>
    public static void Apply(Avalonia.Application app, ColorTheme theme, CustomTheme? custom = null)
    {
        // A null application is ignored, leaving every static property and resource unchanged.
        if (app == null)
            return;

        CurrentTheme = theme;
        // Uses the unresolved theme. For Auto, ResolveThemeVariant falls to its discard arm and
        // returns ThemeVariant.Default, leaving the variant to the platform. Custom themes get
        // Dark or Light from the luminance of their Background.
        app.RequestedThemeVariant = ResolveThemeVariant(theme, custom);

        // Reads the OS theme once per call; when PlatformSettings is null, the comparison is false
        // and Auto resolves to Light. An OS theme change is reflected only when Apply runs again.
        bool osIsDark = app.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark;

        // Only Auto changes here, becoming Dark or Light; custom families and the fixed palettes
        // pass through unchanged.
        var effectiveTheme = ResolveEffectiveTheme(theme, osIsDark);
        CurrentEffectiveTheme = effectiveTheme;
        // Anything thrown in this block is swallowed by the empty catch below. A throw before the
        // resource loop leaves every brush resource as it was.
        try
        {
            // Built from the resolved theme, so Auto never reaches GetColorTokens. The custom
            // argument is passed for every theme and only the custom arm reads it.
            var tokens = GetColorTokens(effectiveTheme, custom);
            // Because the test goes through ContrastFgHex, a Bg of exactly 0.5 luminance and an
            // unparsable Bg both count as dark.
            CurrentBackgroundIsDark = ContrastFgHex(tokens["Bg"]) == "#FFFFFF";
            // Stored unparsed, for example #F3F3F3 for the light palette.
            CurrentBackgroundHex = tokens["Bg"];

            // Read once here, so turning header emphasis on or off only changes header colors and
            // the halo after Apply is called again. When emphasis is on, the step headers take the
            // status bar background and its contrast color instead of the surface, text and accent
            // tokens.
            var emphasize = AppServices.EmphasizeHeaderEnabled;
            // Always #FFFFFF or #1F1F1F. For the light palette, StatusBarBg #0078D4 scores
            // (0.587·120 + 0.114·212)/255, about 0.37, so white is chosen.
            string statusBarFgHex = ContrastFgHex(tokens["StatusBarBg"]);
            // Puts alpha 0x80 (128 of 255, about 50 percent) in front of the six hex digits, so
            // white text yields #80FFFFFF. Substring(1) is valid because ContrastFgHex returns a
            // seven-character string. The result colors the active step halo when emphasis is on.
            string attnGlowColorHex = "#80" + statusBarFgHex.Substring(1);

            // Update semua token warna
            var brushes = new Dictionary<string, string>
            {
                ["ModernColorBg"] = tokens["Bg"],
                ["WindowBackgroundGradient"] = tokens["Bg"],
                ["ModernColorSurface"] = tokens["Surface"],
                ["ModernColorSurfaceAlt"] = tokens["SurfaceAlt"],
                ["ModernColorText"] = tokens["Text"],
                ["ModernColorTextSecondary"] = tokens["TextSecondary"],
                ["ModernColorPrimary"] = tokens["Accent"],
                ["ModernColorBorder"] = tokens["Border"],
                ["ModernColorBorderStrong"] = tokens["BorderEmphasis"],
                ["ModernColorSuccess"] = tokens["Success"],
                ["ModernColorWarning"] = tokens["Warning"],
                ["ModernColorDanger"] = tokens["Error"],
                ["ModernColorAccentBarSearch"] = tokens["AccentBarSearch"],
                ["ModernColorAccentBarReplace"] = tokens["AccentBarReplace"],
                ["ModernColorAccentBarTest"] = tokens["AccentBarTest"],
                ["ModernColorStatusBarBg"] = tokens["StatusBarBg"],
                ["ColorBtnDanger"] = tokens["BtnDanger"],
                ["ColorBtnDangerHover"] = tokens["BtnDangerHover"],
                ["ColorBtnDangerPressed"] = tokens["BtnDangerPressed"],
                ["ColorBtnPrimary"] = tokens["BtnPrimary"],
                ["ColorBtnPrimaryHover"] = tokens["BtnPrimaryHover"],
                ["ColorBtnPrimaryPressed"] = tokens["BtnPrimaryPressed"],
                ["ColorBtnSaved"] = tokens["BtnSaved"],
                ["ColorBtnSavedHover"] = tokens["BtnSavedHover"],
                ["ColorBtnSavedPressed"] = tokens["BtnSavedPressed"],
                ["ColorBtnWarning"] = tokens["BtnWarning"],
                ["ColorBtnWarningHover"] = tokens["BtnWarningHover"],
                ["ColorBtnWarningPressed"] = tokens["BtnWarningPressed"],
                ["ColorBtnUnsaved"] = tokens["BtnSuccess"],
                ["ColorBtnUnsavedHover"] = tokens["BtnSuccessHover"],
                ["ColorBtnUnsavedPressed"] = tokens["BtnSuccessPressed"],
                ["ModernColorStatusBarBtnFg"] = tokens["StatusBarBtnFg"],
                ["ModernColorStatusBarFg"] = statusBarFgHex,
                ["ModernColorOnAccentFg"] = ContrastFgHex(tokens["Accent"]),
                ["ModernColorOnWarningFg"] = ContrastFgHex(tokens["Warning"]),
                ["ModernColorOnDangerFg"] = ContrastFgHex(tokens["Error"]),
                ["ModernColorOnSuccessFg"] = ContrastFgHex(tokens["Success"]),
                ["ModernColorOnStateWarningFg"] = ContrastFgHex(tokens["StateWarning"]),
                ["ModernColorStateSaved"] = tokens["Saved"],
                ["ModernColorStateUnsaved"] = tokens["Unsaved"],
                ["ModernColorStateWarning"] = tokens["StateWarning"],
                ["ModernColorStateError"] = tokens["StateError"],
                ["ModernColorStateNeutral"] = tokens["Neutral"],
                ["ModernColorTextMono"] = tokens["TextMono"],
                ["ModernColorTextSearchReplace"] = tokens["TextSearchReplace"],
                ["ModernColorTextBoxBg"] = tokens["TextBoxBg"],
                ["ModernColorTextBoxFg"] = tokens["TextBoxFg"],
                ["ModernColorButtonBg"] = tokens["ButtonBg"],
                ["ModernColorButtonFg"] = tokens["ButtonFg"],
                ["ModernColorButtonColoredFg"] = tokens["ButtonColoredFg"],
                ["ModernColorGridHeaderBg"] = tokens["GridHeaderBg"],
                ["ModernColorGridHeaderFg"] = tokens["GridHeaderFg"],
                ["ModernColorGridDataBg"] = tokens["GridDataBg"],
                ["ModernColorGridSelBg"] = tokens["GridSelBg"],
                ["ModernColorGridSelFg"] = tokens["GridSelFg"],
                ["ModernColorSelectionBg"] = tokens["SelectionBg"],
                ["ModernColorGridLine"] = tokens["GridLine"],
                ["ModernColorCheckMark"] = tokens["CheckMark"],
                ["ModernColorCheckBorder"] = tokens["CheckBorder"],
                ["ModernColorPrimaryBg"] = tokens["PrimaryBg"],
                ["ModernColorDiffModifiedBg"] = tokens["DiffModifiedBg"],
                ["ModernColorDiffInsertedBg"] = tokens["DiffInsertedBg"],
                ["ModernColorDiffDeletedBg"] = tokens["DiffDeletedBg"],
                ["ModernColorDiffPieceBg"] = tokens["DiffPieceBg"],
                ["ModernColorDiffSelectedBg"] = tokens["DiffSelectedBg"],
                ["ModernColorDiffSelectedPieceBg"] = tokens["DiffSelectedPieceBg"],
                ["ModernColorLineNumberFg"] = ReadableOnCustom(effectiveTheme, tokens["LineNumberFg"], tokens["Surface"]),
                ["ModernColorRulerBg"] = tokens["RulerBg"],
                ["ModernColorRulerFg"] = ReadableOnCustom(effectiveTheme, tokens["RulerFg"], tokens["RulerBg"]),
                ["ModernColorCoordAccent"] = tokens["CoordAccent"],

                // Warna padanan Controls.* (light/dark/high-contrast) diturunkan dari token CR07.
                ["ComboBoxDropDownBackground"] = tokens["TextBoxBg"],
                ["ComboBoxItemBackground"] = tokens["TextBoxBg"],
                ["ComboBoxItemForeground"] = tokens["TextBoxFg"],
                ["ComboBoxItemBackgroundPointerOver"] = tokens["GridSelBg"],
                ["ComboBoxItemForegroundPointerOver"] = tokens["GridSelFg"],
                ["ComboBoxItemBackgroundSelected"] = tokens["GridSelBg"],
                ["ComboBoxItemForegroundSelected"] = tokens["GridSelFg"],
                ["ComboBoxItemBackgroundSelectedPointerOver"] = tokens["GridSelBg"],
                ["ComboBoxItemForegroundSelectedPointerOver"] = tokens["GridSelFg"],
                ["ComboBoxItemBackgroundPressed"] = tokens["GridSelBg"],
                ["ComboBoxItemForegroundPressed"] = tokens["GridSelFg"],
                ["ComboBoxItemBackgroundSelectedPressed"] = tokens["GridSelBg"],
                ["ComboBoxItemForegroundSelectedPressed"] = tokens["GridSelFg"],
                ["TextControlBackground"] = tokens["TextBoxBg"],
                ["TextControlBackgroundPointerOver"] = tokens["TextBoxBg"],
                ["TextControlBackgroundFocused"] = tokens["TextBoxBg"],
                ["TextControlBackgroundDisabled"] = tokens["Surface"],
                ["TextControlForeground"] = tokens["TextBoxFg"],
                ["TextControlForegroundPointerOver"] = tokens["TextBoxFg"],
                ["TextControlForegroundFocused"] = tokens["TextBoxFg"],
                ["TextControlForegroundDisabled"] = tokens["TextSecondary"],
                ["TextControlBorderBrush"] = tokens["Border"],
                ["TextControlBorderBrushPointerOver"] = tokens["BorderEmphasis"],
                ["TextControlBorderBrushFocused"] = tokens["Accent"],
                ["TextControlBorderBrushDisabled"] = tokens["Border"],
                ["TextControlPlaceholderForeground"] = tokens["TextSecondary"],
                ["CheckBoxCheckBackgroundFillUnchecked"] = tokens["TextBoxBg"],
                ["CheckBoxCheckBackgroundFillUncheckedPointerOver"] = tokens["TextBoxBg"],
                ["CheckBoxCheckBackgroundFillUncheckedPressed"] = tokens["TextBoxBg"],
                ["CheckBoxCheckBackgroundFillUncheckedDisabled"] = tokens["Surface"],
                ["CheckBoxCheckBackgroundStrokeUnchecked"] = tokens["CheckBorder"],
                ["CheckBoxCheckBackgroundStrokeUncheckedPointerOver"] = tokens["CheckBorder"],
                ["CheckBoxCheckBackgroundStrokeUncheckedPressed"] = tokens["CheckBorder"],
                ["CheckBoxCheckBackgroundStrokeUncheckedDisabled"] = tokens["Border"],
                ["CheckBoxCheckBackgroundFillChecked"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillCheckedPointerOver"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillCheckedPressed"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillCheckedDisabled"] = tokens["Border"],
                ["CheckBoxCheckBackgroundStrokeChecked"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeCheckedPointerOver"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeCheckedPressed"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeCheckedDisabled"] = tokens["Border"],
                ["CheckBoxCheckBackgroundFillIndeterminate"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillIndeterminatePointerOver"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillIndeterminatePressed"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundFillIndeterminateDisabled"] = tokens["Border"],
                ["CheckBoxCheckBackgroundStrokeIndeterminate"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeIndeterminatePointerOver"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeIndeterminatePressed"] = tokens["CheckMark"],
                ["CheckBoxCheckBackgroundStrokeIndeterminateDisabled"] = tokens["Border"],
                ["CheckBoxCheckGlyphForegroundChecked"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundCheckedPointerOver"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundCheckedPressed"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundCheckedDisabled"] = tokens["TextSecondary"],
                ["CheckBoxCheckGlyphForegroundIndeterminate"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundIndeterminatePointerOver"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundIndeterminatePressed"] = tokens["ButtonColoredFg"],
                ["CheckBoxCheckGlyphForegroundIndeterminateDisabled"] = tokens["TextSecondary"],
                ["CheckBoxForegroundUnchecked"] = tokens["Text"],
                ["CheckBoxForegroundUncheckedPointerOver"] = tokens["Text"],
                ["CheckBoxForegroundUncheckedPressed"] = tokens["Text"],
                ["CheckBoxForegroundUncheckedDisabled"] = tokens["TextSecondary"],
                ["CheckBoxForegroundChecked"] = tokens["Text"],
                ["CheckBoxForegroundCheckedPointerOver"] = tokens["Text"],
                ["CheckBoxForegroundCheckedPressed"] = tokens["Text"],
                ["CheckBoxForegroundCheckedDisabled"] = tokens["TextSecondary"],
                ["CheckBoxForegroundIndeterminate"] = tokens["Text"],
                ["CheckBoxForegroundIndeterminatePointerOver"] = tokens["Text"],
                ["CheckBoxForegroundIndeterminatePressed"] = tokens["Text"],
                ["CheckBoxForegroundIndeterminateDisabled"] = tokens["TextSecondary"],
                ["RadioButtonOuterEllipseFill"] = tokens["TextBoxBg"],
                ["RadioButtonOuterEllipseFillPointerOver"] = tokens["TextBoxBg"],
                ["RadioButtonOuterEllipseFillPressed"] = tokens["TextBoxBg"],
                ["RadioButtonOuterEllipseFillDisabled"] = tokens["Surface"],
                ["RadioButtonOuterEllipseStroke"] = tokens["CheckBorder"],
                ["RadioButtonOuterEllipseStrokePointerOver"] = tokens["CheckBorder"],
                ["RadioButtonOuterEllipseStrokePressed"] = tokens["CheckBorder"],
                ["RadioButtonOuterEllipseStrokeDisabled"] = tokens["Border"],
                ["RadioButtonOuterEllipseCheckedFill"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedFillPointerOver"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedFillPressed"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedFillDisabled"] = tokens["Border"],
                ["RadioButtonOuterEllipseCheckedStroke"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedStrokePointerOver"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedStrokePressed"] = tokens["CheckMark"],
                ["RadioButtonOuterEllipseCheckedStrokeDisabled"] = tokens["Border"],
                ["RadioButtonCheckGlyphFill"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphFillPointerOver"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphFillPressed"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphFillDisabled"] = tokens["TextSecondary"],
                ["RadioButtonCheckGlyphStroke"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphStrokePointerOver"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphStrokePressed"] = tokens["ButtonColoredFg"],
                ["RadioButtonCheckGlyphStrokeDisabled"] = tokens["TextSecondary"],
                ["RadioButtonForeground"] = tokens["Text"],
                ["RadioButtonForegroundPointerOver"] = tokens["Text"],
                ["RadioButtonForegroundPressed"] = tokens["Text"],
                ["RadioButtonForegroundDisabled"] = tokens["TextSecondary"],
                ["ToggleButtonBackground"] = tokens["ButtonBg"],
                ["ToggleButtonForeground"] = tokens["ButtonFg"],
                ["ToggleButtonBorderBrush"] = tokens["Border"],
                ["ToggleButtonBackgroundPointerOver"] = tokens["PrimaryBg"],
                ["ToggleButtonForegroundPointerOver"] = tokens["Text"],
                ["ToggleButtonBorderBrushPointerOver"] = tokens["Accent"],
                ["ToggleButtonBackgroundPressed"] = tokens["PrimaryBg"],
                ["ToggleButtonForegroundPressed"] = tokens["Text"],
                ["ToggleButtonBorderBrushPressed"] = tokens["Accent"],
                ["ToggleButtonBackgroundChecked"] = tokens["Accent"],
                ["ToggleButtonForegroundChecked"] = tokens["ButtonColoredFg"],
                ["ToggleButtonBorderBrushChecked"] = tokens["Accent"],
                ["ToggleButtonBackgroundCheckedPointerOver"] = tokens["Accent"],
                ["ToggleButtonForegroundCheckedPointerOver"] = tokens["ButtonColoredFg"],
                ["ToggleButtonBorderBrushCheckedPointerOver"] = tokens["Accent"],
                ["ToggleButtonBackgroundCheckedPressed"] = tokens["Accent"],
                ["ToggleButtonForegroundCheckedPressed"] = tokens["ButtonColoredFg"],
                ["ToggleButtonBorderBrushCheckedPressed"] = tokens["Accent"],
                ["ToggleButtonBackgroundDisabled"] = tokens["Surface"],
                ["ToggleButtonForegroundDisabled"] = tokens["TextSecondary"],
                ["ToggleButtonBorderBrushDisabled"] = tokens["Border"],
                ["TabControlBackground"] = tokens["Surface"],
                ["TabItemHeaderSelectedPipeFill"] = tokens["Accent"],
                ["TabItemHeaderForegroundUnselected"] = tokens["TextSecondary"],
                ["TabItemHeaderForegroundSelected"] = tokens["Text"],
                ["TabItemHeaderForegroundUnselectedPointerOver"] = tokens["Text"],
                ["TabItemHeaderForegroundSelectedPointerOver"] = tokens["Text"],
                ["TabItemHeaderForegroundUnselectedPressed"] = tokens["Text"],
                ["TabItemHeaderForegroundSelectedPressed"] = tokens["Text"],
                ["TabItemHeaderForegroundDisabled"] = tokens["TextSecondary"],
                ["TabItemHeaderBackgroundUnselectedPointerOver"] = tokens["SurfaceAlt"],
                ["TabItemHeaderBackgroundSelectedPointerOver"] = tokens["SurfaceAlt"],
                ["TabItemHeaderBackgroundUnselectedPressed"] = tokens["SurfaceAlt"],
                ["TabItemHeaderBackgroundSelectedPressed"] = tokens["SurfaceAlt"],
                ["ColorViewContentBackgroundBrush"] = tokens["Surface"],
                ["ColorViewContentBorderBrush"] = tokens["Border"],
                ["ColorViewTabBorderBrush"] = tokens["Border"],

                // Warna kepala langkah alur kerja (mode datar)
                ["ModernColorHeaderBg"]               = emphasize ? tokens["StatusBarBg"] : tokens["Surface"],
                ["ModernColorHeaderBorder"]           = emphasize ? tokens["StatusBarBg"] : tokens["Border"],
                ["ModernColorHeaderFg"]               = emphasize ? statusBarFgHex : tokens["Text"],
                ["ModernColorHeaderDoneFg"]           = emphasize ? statusBarFgHex : tokens["Success"],
                ["ModernColorHeaderMutedFg"]          = emphasize ? statusBarFgHex : tokens["TextSecondary"],
                ["ModernColorHeaderActiveCircleBg"]   = emphasize ? statusBarFgHex : tokens["Accent"],
                ["ModernColorHeaderDoneCircleBg"]     = emphasize ? statusBarFgHex : tokens["Success"],
                ["ModernColorHeaderInactiveCircleBg"] = emphasize ? "#00000000" : tokens["Border"],
                ["ModernColorHeaderDivider"]          = emphasize ? statusBarFgHex : tokens["Border"],
                ["ModernColorHeaderDoneGlyphFg"]      = emphasize ? tokens["StatusBarBg"] : "#FFFFFF",
                ["ModernColorHeaderActiveGlyphFg"]    = emphasize ? tokens["StatusBarBg"] : "#FFFFFF",
                ["ModernColorHeaderInactiveRing"]     = emphasize ? statusBarFgHex : tokens["Border"],
                ["ModernColorHeaderActiveUnderline"]  = emphasize ? statusBarFgHex : tokens["Accent"],
            };

            // Each entry becomes a new SolidColorBrush stored under its key in the application
            // resources, replacing the previous object. A value that Color.TryParse rejects is
            // skipped, so that key keeps its old brush. When the table was built, the line number
            // and ruler foregrounds went through ReadableOnCustom against Surface and RulerBg
            // respectively.
            foreach (var (key, hex) in brushes)
            {
                if (Avalonia.Media.Color.TryParse(hex, out var color))
                    app.Resources[key] = new SolidColorBrush(color);
            }

            // Pancaran latar kepala langkah aktif (SX4)
            app.Resources["ModernHeaderActiveHalo"] = emphasize
                ? BoxShadows.Parse($"0 0 6 2 {attnGlowColorHex}")
                : default;

            // Pancaran aksen halus pada panel fokus/bernyala/penasaran (langkah 4) — tak bergantung mode flat
            {
                // This glow is set whether or not emphasis is on, unlike ModernHeaderActiveHalo
                // above, which becomes an empty default shadow when emphasis is off.
                string accentHex = tokens["Accent"];
                // Only a #RRGGBB accent gets the A0 alpha prefix (160 of 255, about 63 percent),
                // so #0078D4 becomes #A00078D4. Any other form, such as an accent that already
                // carries alpha, is used unchanged, because prefixing it would not form a valid
                // color.
                string haloHex = accentHex.Length == 7 && accentHex[0] == '#'
                    ? "#A0" + accentHex.Substring(1)
                    : accentHex;
                // BoxShadows.Parse reads offset x, offset y, blur and spread before the color:
                // here no offset, blur 14 and spread 2. If Parse throws on the string, the
                // surrounding catch absorbs it and the previous glow stays.
                app.Resources["ModernAttnGlow"] = BoxShadows.Parse($"0 0 14 2 {haloHex}");
            }
        }
        catch (Exception)
        {
        }

        // Muat ulang highlighter agar sintaksis memakai warna tema yang baru (R1 warna selaras tema).
        try { SyntaxHighlightService.ReapplyAll(); } catch { }

        // Tombol "Koordinat" salin posisi: mengikuti tema.
        try { EditorCoordinateHelper.ApplyToOpenWindows(); } catch { }
    }

    /// <summary>R5 teks selaras tema: tingkatkan kontras teks di atas latar tema kustom.</summary>
    private static string ReadableOnCustom(ColorTheme effectiveTheme, string fgHex, string bgHex)
    {
        // Built-in palettes are returned untouched, so their LineNumberFg and RulerFg stay as
        // tabled. Only custom families go through SyntaxHighlightService.EnsureReadable with the
        // background the text is drawn on. A custom family applied without a CustomTheme still
        // takes this path, even though its colors came from the light palette.
        if (effectiveTheme is not (ColorTheme.Custom or ColorTheme.Custom1 or ColorTheme.Custom2 or ColorTheme.Custom3))
            return fgHex;

        return SyntaxHighlightService.EnsureReadable(fgHex, bgHex);
    }
    /// <summary>
    /// Each button takes the named state color as its base, then 85 and 70 percent brightness for
    /// hover and pressed. BtnPrimary and BtnSaved both come from Saved, and BtnSuccess comes from
    /// Unsaved, which Apply exposes as ColorBtnUnsaved. All four source keys must already be in
    /// dict, or the indexer throws KeyNotFoundException.
    /// </summary>
    internal static void SetButtonTokensFromState(Dictionary<string, string> dict)
    {
        void Set(string btn, string state)
        {
            string v = dict[state];
            dict[btn] = v;
            // With Saved #0078D4, hover scales G 120 to 102 and B 212 to 180.2, rounded to 180,
            // giving #0066B4. Pressed gives 84 and 148.4, rounded to 148, so #005494.
            dict[btn + "Hover"] = Darken(v, 0.85);
            dict[btn + "Pressed"] = Darken(v, 0.7);
        }

        Set("BtnPrimary", "Saved");
        Set("BtnSaved", "Saved");
        Set("BtnSuccess", "Unsaved");
        Set("BtnWarning", "StateWarning");
        Set("BtnDanger", "StateError");
    }

    /// <summary>
    /// Scales each RGB channel by factor, rounds with Math.Round's default round-half-to-even, and
    /// clamps to 0..255, so factors above 1 lighten until a channel saturates. For example, a
    /// channel of 255 at 0.85 is 216.75, rounded to 217, hex D9. The result is always uppercase
    /// #RRGGBB, so any alpha in the input is dropped.
    /// </summary>
    internal static string Darken(string hex, double factor)
    {
        byte D(byte v) => (byte)Math.Clamp((int)Math.Round(v * factor), 0, 255);
        if (!Avalonia.Media.Color.TryParse(hex, out var c))
        {
            // An unparsable input comes back unchanged instead of throwing, so the token keeps
            // whatever text it held.
            return hex;
        }
        return $"#{D(c.R):X2}{D(c.G):X2}{D(c.B):X2}";
    }

    /// <summary>
    /// Picks the foreground for a background using weighted luminance (0.299 R + 0.587 G + 0.114 B)
    /// / 255. Above 0.5 it returns dark #1F1F1F, otherwise white, and alpha is ignored. Callers
    /// compare the result with #FFFFFF to decide whether a color is dark.
    /// </summary>
    internal static string ContrastFgHex(string bgHex)
    {
        if (!Avalonia.Media.Color.TryParse(bgHex, out var c))
        {
            // Unparsable input gets white, so callers that test for white treat it as a dark
            // background.
            return "#FFFFFF";
        }
        // Dark's Warning #FFD166 gives (76.2 + 122.7 + 11.6)/255, about 0.83, so #1F1F1F. Mid grey
        // #808080 gives 128/255, about 0.502, just over the line, so it also gets dark text.
        double lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return lum > 0.5 ? "#1F1F1F" : "#FFFFFF";
    }

}
