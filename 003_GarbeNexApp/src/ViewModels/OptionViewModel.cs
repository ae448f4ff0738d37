/*
 * Holds the option dialog's tab state, the three custom color theme slots, and many bindable
 * color, encoding, exclusion and display settings. Choosing a custom slot writes the theme into
 * Settings.Appearance, gets or creates that slot, loads its colors into the Custom* properties,
 * applies the theme to the application and to open file-compare windows, raises change
 * notifications and requests a save. Live color edits go through ApplyCustomColor, which writes to
 * the active slot only when a custom theme is selected and the suppression flag is clear.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Theming;
using GarbeNex.App.Views;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>ダイアログの現在タブ。</summary>
    [ObservableProperty] private SettingsTab _selectedTab;

    /// <summary>
    /// The toolkit generates a SelectTabColorCommand property for the view to bind to.
    /// </summary>
    [RelayCommand]
    public void SelectTabColor() => SelectedTab = SettingsTab.Color;

    /// <summary>
    /// Recomputed from SelectedTab on every read and stores nothing itself.
    /// </summary>
    public bool IsTabColor => SelectedTab == SettingsTab.Color;

    /// <summary>
    /// The null-conditional chain makes these flags return false instead of throwing while Settings
    /// or Appearance is still null.
    /// </summary>
    public bool IsThemeCustom1 => Settings?.Appearance?.ColorTheme is ColorTheme.Custom1;
    public bool IsThemeCustom2 => Settings?.Appearance?.ColorTheme is ColorTheme.Custom2;
    public bool IsThemeCustom3 => Settings?.Appearance?.ColorTheme is ColorTheme.Custom3;
    /// <summary>いずれかのカスタム枠が選択中なら true。</summary>
    public bool IsThemeAnyCustom => Settings?.Appearance?.ColorTheme is ColorTheme.Custom1 or ColorTheme.Custom2 or ColorTheme.Custom3;

    // === カスタム枠選択 ===
    [RelayCommand]
    public void SetColorThemeCustom1() => SelectCustomSlot(ColorTheme.Custom1);

    /// <summary>
    /// All three slot commands lead into SelectCustomSlot, which differs only by the ColorTheme
    /// value passed.
    /// </summary>
    [RelayCommand]
    public void SetColorThemeCustom2() => SelectCustomSlot(ColorTheme.Custom2);

    [RelayCommand]
    public void SetColorThemeCustom3() => SelectCustomSlot(ColorTheme.Custom3);

    /// <summary>
    /// 選択中のカスタム枠 (Custom2 / Custom3、それ以外は Slot1) の <see cref="CustomTheme"/> を返す。
    /// 未設定なら空の新規インスタンスを AppSettings.Appearance 側に保持して返す。
    /// </summary>
    private CustomTheme GetOrCreateActiveSlot()
    {
        // Unlike the Is* flags, this reads Settings.Appearance without null checks, so both must
        // already be set.
        var appearance = Settings.Appearance;
        // Any theme other than Custom2 or Custom3 maps to slot 1, including non-custom themes. ??=
        // stores the new empty CustomTheme on Appearance, so later edits persist; e.g. with
        // Custom3 selected and CustomTheme3 null, a new instance is assigned and returned.
        return appearance.ColorTheme switch
        {
            ColorTheme.Custom2 => appearance.CustomTheme2 ??= new CustomTheme(),
            ColorTheme.Custom3 => appearance.CustomTheme3 ??= new CustomTheme(),
            _ => appearance.CustomTheme1 ??= new CustomTheme(),
        };
    }

    /// <summary>
    /// Custom 枠を選択した直後の共通処理。AppSettings.ColorTheme を更新し、対応するスロットの色を
    /// OptionViewModel のプロパティへロードして、選択枠を全体適用、通知と永続化を行う。
    /// </summary>
    private void SelectCustomSlot(ColorTheme theme)
    {
        // Must run before GetOrCreateActiveSlot, whose switch reads ColorTheme; reversing the
        // order would return the previously selected slot.
        Settings.Appearance.ColorTheme = theme;
        var slot = GetOrCreateActiveSlot();
        // Copies the slot's colors into the Custom* properties so the dialog's color controls show
        // the newly chosen slot.
        LoadCustomColorsFromSlot(slot);
        RunHeavyThemeApply(() =>
        {
            // Application.Current is asserted non-null; the slot instance is passed so the
            // resolver uses these exact colors.
            ColorThemeResolver.Apply(Application.Current!, theme, slot);
            FileCompareWindow.RefreshDiffVisualsInOpenWindows();
        });
        // Notifications and the save request come after the apply step, so bindings and
        // persistence see the new theme.
        NotifyAllThemeProps();
        NotifyCustomSlotProps();
        RequestSave();
    }

    private void NotifyCustomSlotProps()
    {
        // The Is* flags are computed properties with no generated notification, so every change to
        // ColorTheme must raise them here.
        OnPropertyChanged(nameof(IsThemeCustom1));
        OnPropertyChanged(nameof(IsThemeCustom2));
        OnPropertyChanged(nameof(IsThemeCustom3));
        OnPropertyChanged(nameof(IsThemeAnyCustom));
    }

    // === カスタム色スロットライブ適用 ===
    // カラーコントロール変更時に、現在 Custom テーマ選択中なら該当スロットを更新して即時適用する。
    // それ以外のテーマ選択中はスロットへ書かない。
    private bool _suppressCustomColorApply;

    /// <summary>
    /// The delegate writes one color into the active slot, e.g. a lambda assigning a single color
    /// field of the CustomTheme.
    /// </summary>
    private void ApplyCustomColor(Action<CustomTheme> set)
    {
        // Checked first so that code filling the color properties from a slot does not write them
        // straight back and reapply the theme.
        if (_suppressCustomColorApply) return;
        // 未選択 (Custom1/2/3 のいずれでもない) のときはスロットに書かない
        if (!IsThemeAnyCustom) return;

        var theme = GetOrCreateActiveSlot();
        set(theme);
        // Each edit is applied immediately and directly, without the RunHeavyThemeApply wrapper
        // SelectCustomSlot uses and without raising theme notifications.
        ColorThemeResolver.Apply(Application.Current!, Settings.Appearance.ColorTheme, theme);
        FileCompareWindow.RefreshDiffVisualsInOpenWindows();
        RequestSave();
    }

    /// <summary>
    /// One property per slot color; the toolkit generates public properties such as CustomBg with
    /// change notification from these fields.
    /// </summary>
    [ObservableProperty] private Color _customBg;
    [ObservableProperty] private Color _customPanel;
    [ObservableProperty] private Color _customTextUi;
    [ObservableProperty] private Color _customTextMono;
    [ObservableProperty] private Color _customTextSearchReplace;
    [ObservableProperty] private Color _customTextSecondary;
    [ObservableProperty] private Color _customBorder;
    [ObservableProperty] private Color _customBorderEmphasis;
    [ObservableProperty] private Color _customAccent;
    [ObservableProperty] private Color _customSelectionBackground;
    [ObservableProperty] private Color _customLink;
    [ObservableProperty] private Color _customSaved;
    [ObservableProperty] private Color _customUnsaved;
    [ObservableProperty] private Color _customWarning;
    [ObservableProperty] private Color _customError;
    [ObservableProperty] private Color _customNeutral;
    [ObservableProperty] private Color _customStatusBarBg;
    [ObservableProperty] private Color _customStatusBarBtnFg;
    [ObservableProperty] private Color _customTextBoxBg;
    [ObservableProperty] private Color _customTextBoxFg;
    [ObservableProperty] private Color _customButtonBg;
    [ObservableProperty] private Color _customButtonFg;
    [ObservableProperty] private Color _customButtonColoredFg;
    [ObservableProperty] private Color _customGridHeaderBg;
    [ObservableProperty] private Color _customGridHeaderFg;
    [ObservableProperty] private Color _customGridDataBg;
    [ObservableProperty] private Color _customGridSelBg;
    [ObservableProperty] private Color _customGridSelFg;
    [ObservableProperty] private Color _customGridLine;
    [ObservableProperty] private Color _customCheckMark;
    [ObservableProperty] private Color _customCheckBorder;
    [ObservableProperty] private Color _customDiffModifiedBg;
    [ObservableProperty] private Color _customDiffPieceBg;
    [ObservableProperty] private Color _customDiffInsertedBg;
    [ObservableProperty] private Color _customDiffDeletedBg;
    [ObservableProperty] private Color _customDiffSelectedBg;
    [ObservableProperty] private Color _customDiffSelectedPieceBg;

    /// <summary>
    /// Guard flag for the coordinate colors below, in the same pattern as
    /// _suppressCustomColorApply.
    /// </summary>
    private bool _suppressCoordColorApply;

    [ObservableProperty] private Color _coordLineNumberFg;
    [ObservableProperty] private Color _coordRulerBg;
    [ObservableProperty] private Color _coordRulerFg;
    [ObservableProperty] private Color _coordAccent;

    [ObservableProperty] private Color _selectionBg;

    // === 行末改行 / 特殊文字 マーカー色 ===

    [ObservableProperty] private Color _markerColorCrLf;
    /// <summary>
    /// Each line-ending and special-character marker type has its own color property.
    /// </summary>
    [ObservableProperty] private Color _markerColorCr;
    [ObservableProperty] private Color _markerColorLf;
    [ObservableProperty] private Color _markerColorFullWidthSpace;
    [ObservableProperty] private Color _markerColorHalfWidthTab;
    [ObservableProperty] private Color _markerColorAll;
    [ObservableProperty] private Color _markerColor;

    // バイナリ置換範囲(開始/終了)の入力文字列と、その検証結果の警告文。
    private string _binaryRangeStartText = "";
    private string _binaryRangeEndText = "";
    [ObservableProperty] private string _binaryRangeWarning = "";

    // マーカー色プロパティ変更時のライブ適用の抑止フラグ。
    private bool _suppressMarkerApply;

    /// <summary>
    /// The two code-page flags below are separate, so the default and manual selections can be
    /// suppressed independently.
    /// </summary>
    private bool _suppressDefaultCodePageItemSave;

    [ObservableProperty] private EncodingInfoItem? _selectedDefaultCodePageItem;

    private bool _suppressManualCodePageItemSave;

    [ObservableProperty] private EncodingInfoItem? _selectedManualCodePageItem;

    /// <summary>
    /// readonly, so it can only be assigned in a constructor or initializer.
    /// </summary>
    private readonly ISettingsRepository _settingsRepository;

    private CancellationTokenSource? _saveCts;

    [ObservableProperty] private ExclusionFolderEntry? _selectedFolder;
    [ObservableProperty] private ExclusionFileEntry? _selectedFile;

    private ObservableCollection<EncodingInfoItem> _defaultCodePageItems;
    private ObservableCollection<EncodingInfoItem> _manualCodePageItems;

    // ── コードページ選択ダイアログ用プロパティ ──────────────────────────────
    private ObservableCollection<CodePageSelectItem>? _codePageSelectItems;
    /// <summary>
    /// Another suppression flag, for keeping the code-page selection lists in step.
    /// </summary>
    private bool _suppressCodePageSync;

    // ── 「適用状態」プリセット ────────────────────────────────────────────────
    private bool _suppressPresetApply;
    private string? _pendingPresetKey;
    // ── 「表示状態」プリセット ────────────────────────────────────────────────
    private ObservableCollection<CodePagePresetDisplayItem>? _codePagePresetItems;
    /// <summary>
    /// Kept separate from _pendingPresetKey: this is the displayed preset item, while the key
    /// belongs to the applied-state presets.
    /// </summary>
    private CodePagePresetDisplayItem? _selectedCodePagePresetItem;

    /// <summary>
    /// Controls the filtered list held in _filteredCodePageSelectItems.
    /// </summary>
    private bool _showOnlySelectedCodePages;

    private ObservableCollection<CodePageSelectItem>? _filteredCodePageSelectItems;

    private ObservableCollection<DoubleClickActionItem>? _doubleClickActionItems;

    private ObservableCollection<string>? _fontFamilyNames;

    private ObservableCollection<string>? _availableMonoFonts;

    /// <summary>
    /// internal, so only this assembly and assemblies given internal access can read it.
    /// </summary>
    internal Task? LastRequestSaveTaskForTest;

    private ObservableCollection<DetectionEngineItem>? _detectionEngineItems;

    /// <summary>
    /// Null when no media format row is selected.
    /// </summary>
    [ObservableProperty] private MediaOptionFormatRow? _selectedMediaFormatRow;

    private bool _mediaLocHooked;
}
