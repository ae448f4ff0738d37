/*
 * Defines small item types for the option view model: encoding and code-page entries, preset
 * labels, combo items whose text comes from the Loc indexer, and rows for syntax language toggles
 * and category colors. The localized combo items listen to Loc.Instance.PropertyChanged and
 * re-raise "DisplayName" when "CurrentCulture" changes, so bound views read the text again. The
 * row view models persist nothing themselves; each user edit goes to a callback supplied by the
 * owner. The OptionViewModel part adds a replaceable time source and a table of language names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.Core;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>テスト専用の debounce 時間プロバイダ。本番は System.TimeProvider.System。</summary>
    internal static TimeProvider SaveDebounceTimeProvider = TimeProvider.System;

    /// <summary>
    /// The table maps two culture codes to the names shown for them; no other code has an entry.
    /// </summary>
    private static readonly Dictionary<string, string> _languageCodeToDisplay = new()
    {
        ["ja-JP"] = "日本語",
        ["en-US"] = "English"
    };
}

public record EncodingInfoItem(
    int CodePage,
    string DisplayName,
    string WebName = "",
    string HeaderName = "",
    string BodyName = "",
    bool WithBom = false)
{
    /// <summary>
    /// Example: CodePage 65001, DisplayName "Unicode (UTF-8)", WithBom true gives "65001 - Unicode
    /// (UTF-8) with BOM"; with WithBom false the suffix is dropped.
    /// </summary>
    public string DisplayLabel => WithBom ? $"{CodePage} - {DisplayName} with BOM" : $"{CodePage} - {DisplayName}";
}

public sealed record CodePagePresetDisplayItem(
    string Key,
    string Text,
    string SortKey,
    CodePagePresetKind Kind)
{
    /// <summary>
    /// Returning Text makes a control that shows the object without a template display Text instead
    /// of the record's generated member listing.
    /// </summary>
    public override string ToString() => Text;
}

public sealed partial class CodePageSelectItem : ObservableObject
{
    /// <summary>
    /// The generator turns this field into an IsSelected property that raises change notification;
    /// the init-only properties below never notify.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public int CodePage { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string WebName { get; init; } = string.Empty;
    public string HeaderName { get; init; } = string.Empty;
    public string BodyName { get; init; } = string.Empty;
    public bool IsLocked { get; init; }
}

/// <summary>ダブルクリック時動作のコンボ項目。
/// 表示名は Loc インデクサ(Loc.Instance[LocKey])から取得し、言語切替時に
/// PropertyChanged("DisplayName") を通知して再描画を伝える。</summary>
public sealed class DoubleClickActionItem : INotifyPropertyChanged
{
    public DoubleClickAction Value { get; }
    public string LocKey { get; }
    /// <summary>
    /// Computed on every read, so it always reflects the current culture, but a binding only
    /// re-reads it when the event below fires.
    /// </summary>
    public string DisplayName => Loc.Instance[LocKey];

    public DoubleClickActionItem(DoubleClickAction value, string locKey)
    {
        Value = value;
        LocKey = locKey;
        // The handler captures this and is never removed, so Loc.Instance holds a reference to
        // every item created.
        Loc.Instance.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "CurrentCulture") PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisplayName"));
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>検出エンジン種別コンボ項目。Loc インデクサから表示名取得、言語切替時は
/// PropertyChanged("DisplayName") を通知して再描画を伝える。</summary>
public sealed class DetectionEngineItem : INotifyPropertyChanged
{
    public string LocKey { get; }
    public string DisplayName => Loc.Instance[LocKey];

    public DetectionEngineItem(string locKey)
    {
        LocKey = locKey;
        Loc.Instance.PropertyChanged += (s, e) =>
        {
            // Same pattern as the double-click items: only a "CurrentCulture" change re-raises
            // "DisplayName".
            if (e.PropertyName == "CurrentCulture") PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisplayName"));
        };
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>言語列:1 言語の表示行(名称+有効チェック)。</summary>
public sealed partial class SyntaxLanguageRowViewModel : ObservableObject
{
    private readonly Action<SyntaxLanguageRowViewModel> _onToggled;

    public string CatalogId { get; }
    public string DisplayName { get; }

    [ObservableProperty]
    private bool _isEnabled;

    public SyntaxLanguageRowViewModel(string catalogId, string displayName, bool isEnabled,
        Action<SyntaxLanguageRowViewModel> onToggled)
    {
        CatalogId = catalogId;
        DisplayName = displayName;
        // Writing the backing field directly skips the generated setter, so _onToggled does not
        // run for the initial value.
        _isEnabled = isEnabled;
        _onToggled = onToggled;
    }

    /// <summary>
    /// Called by the generated setter only when IsEnabled actually changes; the row is passed so
    /// the owner can read CatalogId and the new state.
    /// </summary>
    partial void OnIsEnabledChanged(bool value) => _onToggled(this);
}

/// <summary>色分けカテゴリ列の 1 行。Color と既定色 HEX を保持。</summary>
public sealed partial class SyntaxCategoryRowViewModel : ObservableObject
{
    private readonly string _defaultHex;
    private readonly Action<SyntaxCategoryRowViewModel> _onEdited;
    private readonly Func<SyntaxCategoryRowViewModel, Task> _onReset;
    /// <summary>初期化・Reset 内の Color 代入で OnColorChanged のコールバックを発火させない。</summary>
    private bool _suppressCallback;

    public string CategoryId { get; }
    public string DisplayName { get; }
    /// <summary>カテゴリ別のツールチップ文言。</summary>
    public string ToolTipText { get; }

    [ObservableProperty]
    private Avalonia.Media.Color _color;

    public SyntaxCategoryRowViewModel(string categoryId, string displayName, string initialHex, string defaultHex,
        Action<SyntaxCategoryRowViewModel> onEdited, Func<SyntaxCategoryRowViewModel, Task> onReset)
    {
        CategoryId = categoryId;
        DisplayName = displayName;
        // The key adds the id with its first letter upper-cased, e.g. "keyword" gives
        // "ToolTip.OptionWindow.SyntaxColorCategoryKeyword"; the text is read once and does not
        // follow later culture changes.
        ToolTipText = Loc.Instance["ToolTip.OptionWindow.SyntaxColorCategory" + ToPascal(categoryId)];
        _defaultHex = defaultHex;
        _onEdited = onEdited;
        _onReset = onReset;
        _suppressCallback = true;
        // A null or unparseable initialHex yields gray.
        _color = ParseOr(initialHex, Colors.Gray);
        _suppressCallback = false;
    }

    /// <summary>
    /// Null or empty ids are returned unchanged; a one-character id becomes that letter
    /// upper-cased, since id[1..] is empty.
    /// </summary>
    private static string ToPascal(string id)
        => string.IsNullOrEmpty(id) ? id : char.ToUpperInvariant(id[0]) + id[1..];

    /// <summary>
    /// The command only awaits the owner's callback; the row's color changes only if that callback
    /// changes it.
    /// </summary>
    [RelayCommand]
    private Task Reset() => _onReset(this);

    /// <summary>HEX 表示("#RRGGBB" 大文字)。</summary>
    public string ColorHex => $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";

    /// <summary>既定色へ戻す(変更コールバックは発火させない)。</summary>
    internal void ResetToDefault()
    {
        _suppressCallback = true;
        // If _defaultHex cannot be parsed, the current Color is kept. The flag makes
        // OnColorChanged return early, so the reset is not reported to _onEdited.
        Color = ParseOr(_defaultHex, Color);
        _suppressCallback = false;
    }

    private static Avalonia.Media.Color ParseOr(string? hex, Avalonia.Media.Color fallback)
        => hex is not null && Avalonia.Media.Color.TryParse(hex, out var c) ? c : fallback;

    partial void OnColorChanged(Avalonia.Media.Color value)
    {
        // Only assignments made outside the constructor and ResetToDefault reach _onEdited.
        if (_suppressCallback) return;
        _onEdited(this);
    }
}
