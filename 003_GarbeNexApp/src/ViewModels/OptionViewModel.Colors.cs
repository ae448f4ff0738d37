/*
 * Backs the color-related bindings of the options view model. It loads, resets and randomizes the
 * active custom theme slot, and manages coordinate display colors, whitespace and line-ending
 * marker colors, the binary replace range text boxes and the encoding detection flags. Most
 * changes take the same route: write to Settings.Appearance or the slot, sync the static caches in
 * AppServices or EditorCoordinateHelper, tell open editors to redraw, then call RequestSave. While
 * bound properties are bulk-assigned from settings, the suppress flags are raised so the
 * per-property apply paths don't write back or save in the middle of a load. The reset and
 * randomize commands first await a confirmation dialog and do nothing if it returns false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Theming;
using GarbeNex.App.Views;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>
    /// Copies every string field of the slot into the matching bound Color property, parsing each
    /// hex through ColorParseHelper. The slot is the source here and the properties are the target;
    /// callers change the slot first and then call this so the color pickers show the new values.
    /// </summary>
    private void LoadCustomColorsFromSlot(CustomTheme s)
    {
        // Raised for the whole bulk assignment so code that checks _suppressCustomColorApply skips
        // re-applying the theme once per property. It is lowered again at the end.
        _suppressCustomColorApply = true;
        CustomBg         = ColorParseHelper.ParseColorOrDefault(s.Background);
        CustomPanel      = ColorParseHelper.ParseColorOrDefault(s.Panel);
        CustomTextUi     = ColorParseHelper.ParseColorOrDefault(s.TextUi);
        CustomTextMono   = ColorParseHelper.ParseColorOrDefault(s.TextMono);
        CustomTextSearchReplace = ColorParseHelper.ParseColorOrDefault(s.TextSearchReplace);
        CustomTextSecondary = ColorParseHelper.ParseColorOrDefault(s.TextSecondary);
        CustomBorder     = ColorParseHelper.ParseColorOrDefault(s.Border);
        CustomBorderEmphasis = ColorParseHelper.ParseColorOrDefault(s.BorderEmphasis);
        CustomAccent     = ColorParseHelper.ParseColorOrDefault(s.Accent);
        CustomSelectionBackground = ColorParseHelper.ParseColorOrDefault(s.SelectionBackground);
        CustomLink       = ColorParseHelper.ParseColorOrDefault(s.Link);
        CustomSaved      = ColorParseHelper.ParseColorOrDefault(s.Saved);
        CustomUnsaved    = ColorParseHelper.ParseColorOrDefault(s.Unsaved);
        CustomWarning    = ColorParseHelper.ParseColorOrDefault(s.Warning);
        CustomError      = ColorParseHelper.ParseColorOrDefault(s.Error);
        CustomNeutral    = ColorParseHelper.ParseColorOrDefault(s.Neutral);
        CustomStatusBarBg = ColorParseHelper.ParseColorOrDefault(s.StatusBarBg);
        CustomStatusBarBtnFg = ColorParseHelper.ParseColorOrDefault(s.StatusBarBtnFg);
        CustomTextBoxBg  = ColorParseHelper.ParseColorOrDefault(s.TextBoxBg);
        CustomTextBoxFg  = ColorParseHelper.ParseColorOrDefault(s.TextBoxFg);
        CustomButtonBg   = ColorParseHelper.ParseColorOrDefault(s.ButtonBg);
        CustomButtonFg   = ColorParseHelper.ParseColorOrDefault(s.ButtonFg);
        CustomButtonColoredFg = ColorParseHelper.ParseColorOrDefault(s.ButtonColoredFg);
        CustomGridHeaderBg = ColorParseHelper.ParseColorOrDefault(s.GridHeaderBg);
        CustomGridHeaderFg = ColorParseHelper.ParseColorOrDefault(s.GridHeaderFg);
        CustomGridDataBg = ColorParseHelper.ParseColorOrDefault(s.GridDataBg);
        CustomGridSelBg  = ColorParseHelper.ParseColorOrDefault(s.GridSelBg);
        CustomGridSelFg  = ColorParseHelper.ParseColorOrDefault(s.GridSelFg);
        CustomGridLine   = ColorParseHelper.ParseColorOrDefault(s.GridLine);
        CustomCheckMark  = ColorParseHelper.ParseColorOrDefault(s.CheckMark);
        CustomCheckBorder  = ColorParseHelper.ParseColorOrDefault(s.CheckBorder);
        CustomDiffModifiedBg = ColorParseHelper.ParseColorOrDefault(s.DiffModifiedBg);
        CustomDiffPieceBg    = ColorParseHelper.ParseColorOrDefault(s.DiffPieceBg);
        CustomDiffInsertedBg = ColorParseHelper.ParseColorOrDefault(s.DiffInsertedBg);
        CustomDiffDeletedBg  = ColorParseHelper.ParseColorOrDefault(s.DiffDeletedBg);
        CustomDiffSelectedBg = ColorParseHelper.ParseColorOrDefault(s.DiffSelectedBg);
        CustomDiffSelectedPieceBg = ColorParseHelper.ParseColorOrDefault(s.DiffSelectedPieceBg);
        _suppressCustomColorApply = false;
    }

    [RelayCommand]
    private async Task ResetCustomToLight()
    {
        // Does nothing unless a custom theme is selected, because only a custom slot can be
        // overwritten.
        if (!IsThemeAnyCustom) return;
        if (!await ConfirmResetAsync("MsgBox.ColorResetCustom.Confirm.Text", "MsgBox.ColorResetCustom.Title.Text")) return;
        ResetCustomTo(ColorTheme.Light);
    }

    [RelayCommand]
    private async Task ResetCustomToDark()
    {
        if (!IsThemeAnyCustom) return;
        if (!await ConfirmResetAsync("MsgBox.ColorResetCustom.Confirm.Text", "MsgBox.ColorResetCustom.Title.Text")) return;
        ResetCustomTo(ColorTheme.Dark);
    }

    // 現在編集中のスロットを basis と同じ値へリセットし即時適用する
    private void ResetCustomTo(ColorTheme basis)
    {
        if (!IsThemeAnyCustom) return;
        // Passing null as the custom slot gives the built-in token set of the basis theme. Some
        // token keys differ from the slot field names: Bg goes to Background, Surface to Panel,
        // Text to TextUi, SelectionBg to SelectionBackground, StateWarning to Warning and
        // StateError to Error.
        var basisTokens = ColorThemeResolver.GetColorTokens(basis, null);
        var s = GetOrCreateActiveSlot();
        s.Background = basisTokens["Bg"]; s.Panel = basisTokens["Surface"]; s.TextUi = basisTokens["Text"];
        s.TextMono = basisTokens["TextMono"]; s.TextSearchReplace = basisTokens["TextSearchReplace"]; s.TextSecondary = basisTokens["TextSecondary"];
        s.Border = basisTokens["Border"]; s.BorderEmphasis = basisTokens["BorderEmphasis"]; s.Accent = basisTokens["Accent"];
        s.SelectionBackground = basisTokens["SelectionBg"];
        s.Link = basisTokens["Link"]; s.Saved = basisTokens["Saved"]; s.Unsaved = basisTokens["Unsaved"];
        s.Warning = basisTokens["StateWarning"]; s.Error = basisTokens["StateError"]; s.Neutral = basisTokens["Neutral"];
        s.StatusBarBg = basisTokens["StatusBarBg"]; s.StatusBarBtnFg = basisTokens["StatusBarBtnFg"];
        s.TextBoxBg = basisTokens["TextBoxBg"]; s.TextBoxFg = basisTokens["TextBoxFg"];
        s.ButtonBg = basisTokens["ButtonBg"]; s.ButtonFg = basisTokens["ButtonFg"]; s.ButtonColoredFg = basisTokens["ButtonColoredFg"];
        s.GridHeaderBg = basisTokens["GridHeaderBg"]; s.GridHeaderFg = basisTokens["GridHeaderFg"]; s.GridDataBg = basisTokens["GridDataBg"];
        s.GridSelBg = basisTokens["GridSelBg"]; s.GridSelFg = basisTokens["GridSelFg"]; s.GridLine = basisTokens["GridLine"];
        s.CheckMark = basisTokens["CheckMark"]; s.CheckBorder = basisTokens["CheckBorder"];
        s.DiffModifiedBg = basisTokens["DiffModifiedBg"];
        s.DiffPieceBg = basisTokens["DiffPieceBg"];
        s.DiffInsertedBg = basisTokens["DiffInsertedBg"];
        s.DiffDeletedBg = basisTokens["DiffDeletedBg"];
        s.DiffSelectedBg = basisTokens["DiffSelectedBg"];
        s.DiffSelectedPieceBg = basisTokens["DiffSelectedPieceBg"];
        // The slot strings are written first, then the pickers are refreshed from them, then the
        // theme is applied and saved. Reordering these would leave the pickers or the live
        // resources showing the old colors.
        LoadCustomColorsFromSlot(s);
        RunHeavyThemeApply(() =>
        {
            // Applies the edited slot to the app resources for the current theme choice. It then
            // refreshes open file-compare windows, because their diff colors come from the same
            // slot.
            ColorThemeResolver.Apply(Application.Current, Settings.Appearance.ColorTheme, s);
            FileCompareWindow.RefreshDiffVisualsInOpenWindows();
        });
        // Persists the slot. Settings.Appearance owns the slot that GetOrCreateActiveSlot
        // returned, so saving settings stores the new colors.
        RequestSave();
    }

    // 現在の custom テーマ編集値をランダムに生成する
    [RelayCommand]
    private async Task RandomizeCustom()
    {
        if (!IsThemeAnyCustom) return;
        if (!await ConfirmResetAsync("MsgBox.ColorRandomize.Confirm.Text", "MsgBox.ColorRandomize.Title.Text")) return;
        // Random.Shared is the process-wide thread-safe instance, so no generator has to be kept
        // per view model.
        var rnd = Random.Shared;
        var s = GetOrCreateActiveSlot();
        // Background と Panel は独立ランダムのままにし、Surface 系要素にのみ前景色調整を適用する。
        var bg = RandColor(rnd); s.Background = Hex(bg);
        var panel = RandColor(rnd); s.Panel = Hex(panel);
        // Each surface background is paired with a foreground from RandFg so text stays readable
        // on it. TextMono is paired with GridDataBg rather than with its own background.
        var textBoxBg = RandColor(rnd); s.TextBoxBg = Hex(textBoxBg); s.TextBoxFg = Hex(RandFg(rnd, textBoxBg));
        // ButtonColoredFg is drawn from RandLight, so every channel is between 200 and 255.
        var buttonBg = RandColor(rnd); s.ButtonBg = Hex(buttonBg); s.ButtonFg = Hex(RandFg(rnd, buttonBg)); s.ButtonColoredFg = Hex(RandLight(rnd));
        var gridHeaderBg = RandColor(rnd); s.GridHeaderBg = Hex(gridHeaderBg); s.GridHeaderFg = Hex(RandFg(rnd, gridHeaderBg));
        var gridDataBg = RandColor(rnd); s.GridDataBg = Hex(gridDataBg); s.TextMono = Hex(RandFg(rnd, gridDataBg));
        var gridSelBg = RandColor(rnd); s.GridSelBg = Hex(gridSelBg); s.GridSelFg = Hex(RandFg(rnd, gridSelBg));
        var statusBarBg = RandColor(rnd); s.StatusBarBg = Hex(statusBarBg); s.StatusBarBtnFg = Hex(RandFg(rnd, statusBarBg));
        // UI テキストは Panel を背景として前景色を決める
        s.TextUi = Hex(RandFg(rnd, panel)); s.TextSecondary = Hex(RandFg(rnd, panel));
        // The remaining accent, border, state and diff colors are drawn independently with
        // full-range channels, and nothing checks their contrast against any background.
        s.Accent = Hex(RandColor(rnd)); s.SelectionBackground = Hex(RandColor(rnd));
        s.Link = Hex(RandColor(rnd)); s.Border = Hex(RandColor(rnd)); s.BorderEmphasis = Hex(RandColor(rnd)); s.GridLine = Hex(RandColor(rnd));
        s.CheckMark = Hex(RandColor(rnd)); s.CheckBorder = Hex(RandColor(rnd));
        s.Saved = Hex(RandColor(rnd)); s.Unsaved = Hex(RandColor(rnd));
        s.Warning = Hex(RandColor(rnd)); s.Error = Hex(RandColor(rnd)); s.Neutral = Hex(RandColor(rnd));
        s.DiffModifiedBg = Hex(RandColor(rnd));
        s.DiffPieceBg = Hex(RandColor(rnd));
        s.DiffInsertedBg = Hex(RandColor(rnd));
        s.DiffDeletedBg = Hex(RandColor(rnd));
        s.DiffSelectedBg = Hex(RandColor(rnd));
        s.DiffSelectedPieceBg = Hex(RandColor(rnd));
        LoadCustomColorsFromSlot(s);
        RunHeavyThemeApply(() =>
        {
            ColorThemeResolver.Apply(Application.Current, Settings.Appearance.ColorTheme, s);
            FileCompareWindow.RefreshDiffVisualsInOpenWindows();
        });
        RequestSave();
    }

    /// <summary>
    /// Formats a Color as the hex string stored in CustomTheme fields, so the slot holds the same
    /// text form that LoadCustomColorsFromSlot parses back.
    /// </summary>
    private static string Hex(Color c) => ColorParseHelper.ToHexString(c);

    /// <summary>
    /// Random.Next(256) has an exclusive upper bound, so each channel covers the full 0–255 byte
    /// range with no overflow in the cast.
    /// </summary>
    private static Color RandColor(Random r) =>
        Color.FromRgb((byte)r.Next(256), (byte)r.Next(256), (byte)r.Next(256));

    private static Color RandLight(Random r) =>
        Color.FromRgb((byte)r.Next(200, 256), (byte)r.Next(200, 256), (byte)r.Next(200, 256));

    // 背景輝度に応じて読める前景色（明/暗）をランダム生成する
    private static Color RandFg(Random r, Color bg)
    {
        // Computes perceived luminance from the well-known 0.299/0.587/0.114 RGB weights, scaled
        // to 0..1. For a white bg (255,255,255) lum is 1.0, above 0.5, so every channel of the
        // foreground is 0–79. For bg (0,0,128) lum is 14.592/255 ≈ 0.057, so the channels are
        // 190–255.
        double lum = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
        return lum > 0.5
            ? Color.FromRgb((byte)r.Next(0, 80), (byte)r.Next(0, 80), (byte)r.Next(0, 80))
            : Color.FromRgb((byte)r.Next(190, 256), (byte)r.Next(190, 256), (byte)r.Next(190, 256));
    }

    // ──────────────────────────────────────────────────────────────
    // 座標表示色
    // ──────────────────────────────────────────────────────────────
    private void ApplyCoordColor(Action<AppearanceSettings> set)
    {
        // Property setters can route here while LoadCoordinateColors is reassigning them. The flag
        // stops those assignments from writing back to settings or saving.
        if (_suppressCoordColorApply) return;
        set(Settings.Appearance);
        // Refreshes the static coordinate color cache from settings before pushing to the windows,
        // because ApplyToOpenWindows is called with no arguments and works from that cache.
        SyncCoordinateColorCache();
        EditorCoordinateHelper.ApplyToOpenWindows();
        RequestSave();
    }

    // 外観の表示トグル設定を即時に反映する
    public void ApplyAppearanceTogglesNow()
    {
        // Returns quietly if settings are not loaded yet, so it is safe to call while the window
        // is still starting up.
        var a = Settings?.Appearance;
        if (a == null) return;
        // These static flags are what the editor marker rendering reads. Copying them alone does
        // not redraw anything, which is why NotifyAllEditorsRedraw follows.
        AppServices.ShowHalfWidthSpacesEnabled = a.ShowHalfWidthSpaces;
        AppServices.ShowFullWidthSpacesEnabled = a.ShowFullWidthSpaces;
        AppServices.ShowTabsEnabled = a.ShowTabs;
        AppServices.ShowLineEndingMarkersEnabled = a.ShowLineEndingMarkers;
        EditorCoordinateHelper.SyncCachesFrom(a);
        AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
        EditorCoordinateHelper.ApplyToOpenWindows();
    }

    // 現在の設定から座標表示色のキャッシュを同期する
    private void SyncCoordinateColorCache() => EditorCoordinateHelper.SyncCachesFrom(Settings?.Appearance);

    // 座標表示色プロパティを上書き値（空はテーマ既定）から読み込む
    public void LoadCoordinateColors()
    {
        // Tokens come from the effective theme; for Auto this is the resolved light or dark theme.
        // The custom slot is included so a custom theme's values act as the defaults when no
        // override is set.
        var tokens = ColorThemeResolver.GetColorTokens(ColorThemeResolver.CurrentEffectiveTheme, Settings.Appearance.GetCustomThemeFor(Settings.Appearance.ColorTheme));
        // Raised inside try/finally so an exception while parsing can't leave coordinate color
        // changes suppressed for the rest of the session.
        _suppressCoordColorApply = true;
        try
        {
            CoordLineNumberFg = PickColor(Settings.Appearance.LineNumberFgOverride, tokens, "LineNumberFg");
            CoordRulerBg = PickColor(Settings.Appearance.RulerBgOverride, tokens, "RulerBg");
            CoordRulerFg = PickColor(Settings.Appearance.RulerFgOverride, tokens, "RulerFg");
            CoordAccent = PickColor(Settings.Appearance.CoordAccentOverride, tokens, "CoordAccent");
            SelectionBg = PickColor(Settings.Appearance.SelectionBgOverride, tokens, "SelectionBg");
        }
        finally { _suppressCoordColorApply = false; }
    }

    private static Color PickColor(string overrideHex, System.Collections.Generic.IReadOnlyDictionary<string, string> tokens, string key)
    {
        // Chooses the color in this order: a non-blank override, then the theme token for key,
        // then a fixed fallback hex when the token set has no such key. A whitespace-only override
        // counts as unset, so clearing an override to "" brings back the theme default.
        string hex = !string.IsNullOrWhiteSpace(overrideHex)
            ? overrideHex
            : (tokens.TryGetValue(key, out var t) ? t : "#808080");
        return ColorParseHelper.ParseColorOrDefault(hex);
    }

    // テーマ既定へ戻すコマンド群（確認ダイアログ付き）。
    [RelayCommand]
    private async Task ResetCoordinateColors()
    {
        if (!await ConfirmCoordinateResetAsync()) return;
        // Clears all four coordinate overrides in one step. SelectionBgOverride is not cleared
        // here; it has its own reset command.
        ResetCoordColors(a => { a.LineNumberFgOverride = ""; a.RulerBgOverride = ""; a.RulerFgOverride = ""; a.CoordAccentOverride = ""; });
    }
    [RelayCommand]
    private async Task ResetCoordLineNumberFg() { if (!await ConfirmCoordinateResetAsync()) return; ResetCoordColors(a => a.LineNumberFgOverride = ""); }
    [RelayCommand]
    private async Task ResetCoordRulerBg() { if (!await ConfirmCoordinateResetAsync()) return; ResetCoordColors(a => a.RulerBgOverride = ""); }
    [RelayCommand]
    private async Task ResetCoordRulerFg() { if (!await ConfirmCoordinateResetAsync()) return; ResetCoordColors(a => a.RulerFgOverride = ""); }
    [RelayCommand]
    private async Task ResetCoordAccent() { if (!await ConfirmCoordinateResetAsync()) return; ResetCoordColors(a => a.CoordAccentOverride = ""); }

    [RelayCommand]
    private async Task ResetSelectionBg()
    {
        // Uses its own confirmation text but the same reset path as the coordinate colors, since
        // SelectionBg is loaded by LoadCoordinateColors too.
        if (!await ConfirmResetAsync("MsgBox.ColorResetSelectionBg.Confirm.Text", "MsgBox.ColorResetSelectionBg.Title.Text")) return;
        ResetCoordColors(a => a.SelectionBgOverride = "");
    }

    // 座標表示色を既定へ戻す操作の確認
    private Task<bool> ConfirmCoordinateResetAsync()
        => ConfirmResetAsync("MsgBox.ColorResetCoordinate.Confirm.Text", "MsgBox.ColorResetCoordinate.Title.Text");

    /// <summary>
    /// Runs the clear action on the settings, refreshes the cache, then reloads the bound
    /// properties from the now-empty overrides so the pickers show theme defaults. After that it
    /// updates open windows and saves. LoadCoordinateColors raises its own suppress flag, so the
    /// reload does not re-apply or save by itself.
    /// </summary>
    private void ResetCoordColors(Action<AppearanceSettings> clear)
    {
        clear(Settings.Appearance);
        SyncCoordinateColorCache();
        LoadCoordinateColors();
        EditorCoordinateHelper.ApplyToOpenWindows();
        RequestSave();
    }

    // ──────────────────────────────────────────────────────────────
    // マーカー色
    // ──────────────────────────────────────────────────────────────
    private void ApplyMarkerColor(Action<AppearanceSettings> set)
    {
        // Skipped during bulk loads. If Settings has no Appearance the setter is not run, but the
        // cache sync, the redraw and RequestSave still run.
        if (_suppressMarkerApply) return;
        if (Settings?.Appearance is { } a) set(a);
        SyncMarkerColorCaches();
        AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
        RequestSave();
    }

    private void SyncMarkerColorCaches()
    {
        // Parses the stored hex strings into the static Color fields that the marker renderer
        // reads. Without this step, changed settings would not appear until the next load.
        var a = Settings?.Appearance;
        if (a == null) return;
        AppServices.MarkerColorCrLf              = ColorParseHelper.ParseColorOrDefault(a.MarkerColorCrLf);
        AppServices.MarkerColorCr                = ColorParseHelper.ParseColorOrDefault(a.MarkerColorCr);
        AppServices.MarkerColorLf                = ColorParseHelper.ParseColorOrDefault(a.MarkerColorLf);
        AppServices.MarkerColorFullWidthSpace    = ColorParseHelper.ParseColorOrDefault(a.MarkerColorFullWidthSpace);
        AppServices.MarkerColorHalfWidthTab      = ColorParseHelper.ParseColorOrDefault(a.MarkerColorHalfWidthTab);
    }

    [RelayCommand]
    private async Task ResetMarkersAll()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        // Goes through SetAllMarkers, which updates the properties and the settings together under
        // suppression, rather than assigning each property and triggering five separate
        // apply-and-save passes.
        SetAllMarkers("#006400");
    }

    [RelayCommand]
    private async Task ResetMarkerCrLf()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        // Assigning the property resets only this one marker to the fixed default hex. Any
        // settings update or save comes from the property's own change handling, not from this
        // method.
        MarkerColorCrLf = ColorParseHelper.ParseColorOrDefault("#006400");
    }

    [RelayCommand]
    private async Task ResetMarkerCr()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        MarkerColorCr = ColorParseHelper.ParseColorOrDefault("#006400");
    }

    [RelayCommand]
    private async Task ResetMarkerLf()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        MarkerColorLf = ColorParseHelper.ParseColorOrDefault("#006400");
    }

    [RelayCommand]
    private async Task ResetMarkerFullWidthSpace()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        MarkerColorFullWidthSpace = ColorParseHelper.ParseColorOrDefault("#006400");
    }

    [RelayCommand]
    private async Task ResetMarkerHalfWidthTab()
    {
        if (!await ConfirmMarkerResetAsync()) return;
        MarkerColorHalfWidthTab = ColorParseHelper.ParseColorOrDefault("#006400");
    }

    private Task<bool> ConfirmMarkerResetAsync()
        => ConfirmResetAsync("MsgBox.ColorResetMarker.Confirm.Text", "MsgBox.ColorResetMarker.Title.Text");

    private void SetAllMarkers(string hex)
    {
        // The hex is parsed once and the same Color is put into all six properties, including
        // MarkerColorAll.
        var c = ColorParseHelper.ParseColorOrDefault(hex);
        _suppressMarkerApply = true;
        MarkerColorCrLf = c; MarkerColorCr = c; MarkerColorLf = c; MarkerColorFullWidthSpace = c; MarkerColorHalfWidthTab = c; MarkerColorAll = c;
        _suppressMarkerApply = false;
        if (Settings?.Appearance is { } a)
        {
            // MarkerColorAll has no settings field, so only the five per-marker strings are
            // stored.
            a.MarkerColorCrLf = hex; a.MarkerColorCr = hex; a.MarkerColorLf = hex;
            a.MarkerColorFullWidthSpace = hex; a.MarkerColorHalfWidthTab = hex;
        }
        // The caches are synced after the settings strings are written because
        // SyncMarkerColorCaches reads from settings, not from the properties.
        SyncMarkerColorCaches();
        AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
        RequestSave();
    }

    // 色タブ表示時に全マーカー色・テーマ用スロット等を設定から同期する
    private void LoadColorTabFromSettings()
    {
        // Does nothing until Appearance exists, so calling it before settings load leaves the tab
        // unchanged.
        if (Settings?.Appearance is not { } a) return;
        _suppressMarkerApply = true;
        MarkerColorCrLf = ColorParseHelper.ParseColorOrDefault(a.MarkerColorCrLf);
        MarkerColorCr = ColorParseHelper.ParseColorOrDefault(a.MarkerColorCr);
        MarkerColorLf = ColorParseHelper.ParseColorOrDefault(a.MarkerColorLf);
        MarkerColorFullWidthSpace = ColorParseHelper.ParseColorOrDefault(a.MarkerColorFullWidthSpace);
        MarkerColorHalfWidthTab = ColorParseHelper.ParseColorOrDefault(a.MarkerColorHalfWidthTab);
        // MarkerColorAll is not persisted, so each load resets it to the fixed default hex.
        MarkerColorAll = ColorParseHelper.ParseColorOrDefault("#006400");
        _suppressMarkerApply = false;
        SyncMarkerColorCaches();
        // アクティブな custom スロットの色を読み込み、座標表示色も同期する
        var s = a.GetCustomThemeFor(a.ColorTheme) ?? a.CustomTheme1 ?? new CustomTheme();
        LoadCustomColorsFromSlot(s);
        SyncCoordinateColorCache();
        LoadCoordinateColors();
        // After the slot and coordinate colors are loaded, raises change notices for the
        // slot-dependent and tab-visibility properties so the view re-reads them.
        NotifyCustomSlotProps();
        OnPropertyChanged(nameof(IsTabColor));
    }

    // ファイル・フォルダ選択やクリップボード操作をウィンドウ側へ委ねるためのコールバック
    public Func<string, Task<string?>>? RequestOpenFilePicker { get; set; }
    /// <summary>
    /// Set by the window. A null value means no picker is available, and callers have to check for
    /// null before invoking it.
    /// </summary>
    public Func<Task<string?>>? RequestOpenFolderPicker { get; set; }
    public Func<string, Task>? RequestSetClipboardText { get; set; }

    // ファイル選択から開かれた場合に true
    public bool OpenedFromFileSelection { get; set; }

    /// <summary>
    /// A constant true; no platform check is done here.
    /// </summary>
    public bool IsWindows => true;

    // GarbeNex.NET のパターン一覧の移行処理（OptionWindow から設定）
    public Func<bool, Task>? RequestMigrateTssNetPatternLists { get; set; }

    [RelayCommand]
    private async Task MigrateTssNetPatternLists()
    {
        // Without a handler set by the window the command does nothing. Otherwise it passes
        // OpenedFromFileSelection so the handler knows how the options window was opened.
        if (RequestMigrateTssNetPatternLists is null) return;
        await RequestMigrateTssNetPatternLists(OpenedFromFileSelection);
    }

    // ──────────────────────────────────────────────────────────────
    // AutoSave（設定変更時に保存を要求する）
    // ──────────────────────────────────────────────────────────────
    private void AutoSave_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any property change on an object this handler is attached to triggers a save request,
        // whatever the property name.
        RequestSave();
    }

    // ──────────────────────────────────────────────────────────────
    // 色タブ用プロパティ
    // ──────────────────────────────────────────────────────────────
    public bool IsThemeAuto => Settings.Appearance.ColorTheme == ColorTheme.Auto;
    public bool IsThemeLight => Settings.Appearance.ColorTheme == ColorTheme.Light;
    public bool IsThemeDark => Settings.Appearance.ColorTheme == ColorTheme.Dark;
    public bool IsThemeHcLight => Settings.Appearance.ColorTheme == ColorTheme.HcLight;
    public bool IsThemeHcDark => Settings.Appearance.ColorTheme == ColorTheme.HcDark;
    /// <summary>
    /// Read-only views of Settings for radio-button bindings. They raise no change notices
    /// themselves, so whoever changes the underlying setting must notify them.
    /// </summary>
    public bool IsDetectionModeAuto => Settings.Encoding.DetectionMode == DetectionMode.Auto;
    public bool IsDetectionModeManual => Settings.Encoding.DetectionMode == DetectionMode.Manual;

    // 手動判定時またはMETAタグ判定OFF時は「META矛盾時の優先先」をグレーアウトする
    public bool IsMetaConflictEnabled => Settings.Encoding.DetectionMode == DetectionMode.Auto && Settings.Encoding.MetaTagEnabled;

    // METAタグ判定を有効にするか。優先先の有効状態はこの値に連動する
    public bool MetaTagEnabled
    {
        // Bound straight to Settings with no backing field. The setter also notifies
        // IsMetaConflictEnabled because that property depends on this value.
        get => Settings.Encoding.MetaTagEnabled;
        set { Settings.Encoding.MetaTagEnabled = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsMetaConflictEnabled)); RequestSave(); }
    }

    // ──────────────────────────────────────────────────────────────
    // バイナリ置換の置換範囲（1 始まり・テキストボックスとの相互変換）
    // ──────────────────────────────────────────────────────────────
    public string BinaryRangeStartText
    {
        get => _binaryRangeStartText;
        set
        {
            // Null from the binding is stored as "", so the validation step always gets a string.
            _binaryRangeStartText = value ?? "";
            OnPropertyChanged();
            ApplyBinaryRangeTexts();
        }
    }

    public string BinaryRangeEndText
    {
        get => _binaryRangeEndText;
        set
        {
            _binaryRangeEndText = value ?? "";
            OnPropertyChanged();
            ApplyBinaryRangeTexts();
        }
    }

    /// <summary>
    /// An empty BinaryRangeWarning means the current texts are valid. ApplyBinaryRangeTexts and
    /// SyncBinaryRangeTexts both set it to "" to clear it.
    /// </summary>
    public bool HasBinaryRangeWarning => BinaryRangeWarning.Length > 0;

    // 入力を検証し、妥当なら設定へ保存する（不正時は警告文を設定する）
    private void ApplyBinaryRangeTexts()
    {
        if (Settings?.Advanced == null)
            return;
        // Both texts are parsed on every edit, so changing one box rechecks the pair. For example,
        // start "10" with end "5" gives the order warning, and fixing either box clears it.
        bool okStart = TryParseBinaryRangeText(_binaryRangeStartText, out var vs);
        bool okEnd = TryParseBinaryRangeText(_binaryRangeEndText, out var ve);
        // On invalid input only the warning is set. The previous range in Settings.Advanced is
        // kept and nothing is saved.
        if (!okStart || !okEnd)
        {
            BinaryRangeWarning = Loc.Instance["OptionWindow.Tab2BinaryRangeWarnNumeric.Text"];
            return;
        }
        // The order check runs only when both ends have values. A blank end (null) with start "10"
        // passes and is saved as start 10 and end null.
        if (vs is long s && ve is long e && s > e)
        {
            BinaryRangeWarning = Loc.Instance["OptionWindow.Tab2BinaryRangeWarnOrder.Text"];
            return;
        }
        BinaryRangeWarning = "";
        Settings.Advanced.BinaryReplaceRangeStart = vs;
        Settings.Advanced.BinaryReplaceRangeEnd = ve;
        RequestSave();
    }

    private static bool TryParseBinaryRangeText(string? text, out long? value)
    {
        value = null;
        // Trims first because NumberStyles.None rejects leading and trailing whitespace, signs and
        // group separators. After trimming, an empty text is valid and gives null.
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return true;
        // Accepts only whole numbers of 1 or more, since the range is 1-based. "0", "-3", "1,000"
        // and values too large for long all return false, which shows the numeric warning.
        if (long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out long v) && v >= 1)
        {
            value = v;
            return true;
        }
        return false;
    }

    private void SyncBinaryRangeTexts()
    {
        // Writes the backing fields directly rather than through the setters. Going through the
        // setters would run ApplyBinaryRangeTexts and RequestSave while the texts are only being
        // loaded from settings.
        _binaryRangeStartText = Settings?.Advanced?.BinaryReplaceRangeStart?.ToString(CultureInfo.InvariantCulture) ?? "";
        _binaryRangeEndText = Settings?.Advanced?.BinaryReplaceRangeEnd?.ToString(CultureInfo.InvariantCulture) ?? "";
        BinaryRangeWarning = "";
        // Change notices are raised by hand because the setters were bypassed, and the text boxes
        // would otherwise keep their old text.
        OnPropertyChanged(nameof(BinaryRangeStartText));
        OnPropertyChanged(nameof(BinaryRangeEndText));
    }

    /// <summary>
    /// Radio-button views of MetaConflictResolution. Like the other theme and mode flags they are
    /// derived on every read.
    /// </summary>
    public bool IsMetaConflictMetaThenGarbeNex => Settings.Encoding.MetaConflictResolution == MetaConflictResolution.MetaThenGarbeNex;
    public bool IsMetaConflictMetaOnly => Settings.Encoding.MetaConflictResolution == MetaConflictResolution.MetaOnly;
}
