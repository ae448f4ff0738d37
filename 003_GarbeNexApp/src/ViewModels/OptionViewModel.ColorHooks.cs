/*
 * Keeps the stored theme and appearance settings in step with the color pickers of the options
 * view model. It works through the `partial void On…Changed` hooks that CommunityToolkit.Mvvm
 * calls after a generated observable property takes a new value. Each hook turns the new Avalonia
 * `Color` into a hex string with `ColorParseHelper.ToHexString` and wraps the assignment in a
 * lambda. Hooks for theme colors hand their lambda to `ApplyCustomColor`, which receives a
 * `CustomTheme`. The last group hands theirs to `ApplyCoordColor`, which receives
 * `AppearanceSettings` and writes the `…Override` fields.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Services;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's generated setter runs this hook only when the new color differs from the old
    /// one, so assigning the same color leaves the theme untouched. The lambda is not run here;
    /// `ApplyCustomColor` decides when it runs and which `CustomTheme` instance it receives.
    /// </summary>
    partial void OnCustomBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Background = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// Every theme hook follows this pattern: one view-model property maps to exactly one
    /// `CustomTheme` property. When you add a color, you add both the observable property and a
    /// hook like this one. A mismatched pair compiles fine but writes the picked color into the
    /// wrong theme slot.
    /// </summary>
    partial void OnCustomPanelChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Panel = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextUiChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextUi = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextMonoChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextMono = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextSearchReplaceChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextSearchReplace = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextSecondaryChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextSecondary = ColorParseHelper.ToHexString(value));

    partial void OnCustomBorderChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Border = ColorParseHelper.ToHexString(value));

    partial void OnCustomBorderEmphasisChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.BorderEmphasis = ColorParseHelper.ToHexString(value));

    partial void OnCustomAccentChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Accent = ColorParseHelper.ToHexString(value));

    partial void OnCustomSelectionBackgroundChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.SelectionBackground = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// Both the conversion and the assignment sit inside the lambda, so `value` is captured and
    /// converted only when `ApplyCustomColor` invokes the delegate.
    /// </summary>
    partial void OnCustomLinkChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Link = ColorParseHelper.ToHexString(value));

    partial void OnCustomSavedChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Saved = ColorParseHelper.ToHexString(value));

    partial void OnCustomUnsavedChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Unsaved = ColorParseHelper.ToHexString(value));

    partial void OnCustomWarningChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Warning = ColorParseHelper.ToHexString(value));

    partial void OnCustomErrorChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Error = ColorParseHelper.ToHexString(value));

    partial void OnCustomNeutralChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.Neutral = ColorParseHelper.ToHexString(value));

    partial void OnCustomStatusBarBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.StatusBarBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomStatusBarBtnFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.StatusBarBtnFg = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextBoxBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextBoxBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomTextBoxFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.TextBoxFg = ColorParseHelper.ToHexString(value));

    partial void OnCustomButtonBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.ButtonBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomButtonFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.ButtonFg = ColorParseHelper.ToHexString(value));

    partial void OnCustomButtonColoredFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.ButtonColoredFg = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// In the grid group, Bg and Fg are separate theme entries, and each gets its own picker and
    /// its own hook.
    /// </summary>
    partial void OnCustomGridHeaderBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridHeaderBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomGridHeaderFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridHeaderFg = ColorParseHelper.ToHexString(value));

    partial void OnCustomGridDataBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridDataBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomGridSelBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridSelBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomGridSelFgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridSelFg = ColorParseHelper.ToHexString(value));

    partial void OnCustomGridLineChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.GridLine = ColorParseHelper.ToHexString(value));

    partial void OnCustomCheckMarkChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.CheckMark = ColorParseHelper.ToHexString(value));

    partial void OnCustomCheckBorderChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.CheckBorder = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// The diff background hooks share the same `CustomTheme` target as the general UI colors, so
    /// they go through the same `ApplyCustomColor` path.
    /// </summary>
    partial void OnCustomDiffModifiedBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffModifiedBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomDiffPieceBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffPieceBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomDiffInsertedBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffInsertedBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomDiffDeletedBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffDeletedBg = ColorParseHelper.ToHexString(value));

    partial void OnCustomDiffSelectedBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffSelectedBg = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// This is the final hook that targets `CustomTheme`. The hooks below switch to a different
    /// target type and a different apply method.
    /// </summary>
    partial void OnCustomDiffSelectedPieceBgChanged(Color value) =>
        ApplyCustomColor((CustomTheme s) => s.DiffSelectedPieceBg = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// The "Coord" hooks write to `AppearanceSettings` override fields, not to the theme. A value
    /// set here therefore lives in appearance settings and is kept apart from the custom theme
    /// colors above.
    /// </summary>
    partial void OnCoordLineNumberFgChanged(Color value) =>
        ApplyCoordColor((AppearanceSettings a) => a.LineNumberFgOverride = ColorParseHelper.ToHexString(value));

    partial void OnCoordRulerBgChanged(Color value) =>
        ApplyCoordColor((AppearanceSettings a) => a.RulerBgOverride = ColorParseHelper.ToHexString(value));

    /// <summary>
    /// This hook works like the line-number and ruler-background hooks: it stores the converted hex
    /// string in its own override field through `ApplyCoordColor`.
    /// </summary>
    partial void OnCoordRulerFgChanged(Color value) =>
        ApplyCoordColor((AppearanceSettings a) => a.RulerFgOverride = ColorParseHelper.ToHexString(value));
}
