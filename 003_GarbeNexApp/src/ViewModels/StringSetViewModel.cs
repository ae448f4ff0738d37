/*
 * Holds the state of the string-set window: text-box wrapping and scrolling, character-count
 * labels, status-bar text, font and encoding settings, and a line diff between the test input and
 * the test output. File dialogs, clipboard access, confirmation prompts and editor focus are
 * delegates that the window assigns, so the view model calls them without touching UI types.
 * Status messages built from a localization key remember that key and its arguments, so they can
 * be rebuilt when the language changes. The encoding lists are rebuilt from the selected code
 * pages, and saved selections are mapped back onto them by code page. The test diff is computed
 * only while comparison is on and the output holds a replace result, and auto-recompute stops
 * after a slow run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    private string? _lastSearchFilePath;
    private string? _lastSubstFilePath;
    private string? _lastTestFilePath;

    // Async file dialogs set by the window's code-behind bridge.
    public Func<Task<string?>>? RequestOpenTssFile { private get; set; }
    /// <summary>
    /// The getter is private, so only this view model can invoke the save dialog, while the window
    /// can still assign it; the result is the chosen path, or null.
    /// </summary>
    public Func<string, Task<string?>>? RequestSaveTssFile { private get; set; }
    public Func<Task<string?>>? RequestOpenTextFile { get; set; }
    public Func<string, Task>? RequestSetClipboardText { get; set; }
    public Func<Task<string?>>? RequestGetClipboardText { get; set; }
    public Func<Task<string?>>? RequestOpenCsvFile { get; set; }
    public Func<string, Task<string?>>? RequestSaveCsvFile { get; set; }
    public Func<string, Task<bool>>? RequestConfirm { get; set; }
    public Action<string>? RequestFocusEditor { get; set; }
    public Func<string, string, Task<bool>>? RequestConfirmWithCheckBox { get; set; }

    public event Action? CloseRequested;

    public string AppTitle => "GarbeNex Ver 6 for " + "Windows";

    /// <summary>
    /// SearchCountText and SubstCountText are computed from SelectedPattern, so changing the
    /// selection also raises change notifications for both labels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchCountText), nameof(SubstCountText))]
    private PatternEntryViewModel? _selectedPattern;

    /// <summary>
    /// True means no wrapping and an automatic horizontal scrollbar; false means wrapped text with
    /// the horizontal scrollbar disabled. Both derived properties are refreshed whenever this
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSearchWordWrap), nameof(EffectiveSearchScrollVisibility))]
    private bool _searchHorizontalScroll;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveSubstWordWrap), nameof(EffectiveSubstScrollVisibility))]
    private bool _substHorizontalScroll;

    /// <summary>
    /// These read TextTestHorizontalScroll and expose the same choice in three shapes (scrollbar
    /// visibility, a wrap flag and an Avalonia TextWrapping value), so each control binds the form
    /// it needs.
    /// </summary>
    public ScrollBarVisibility EffectiveTestScrollVisibility =>
        TextTestHorizontalScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

    public bool EffectiveTestWordWrap => !TextTestHorizontalScroll;

    public Avalonia.Media.TextWrapping EffectiveTestTextWrapping =>
        TextTestHorizontalScroll ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;

    /// <summary>Character counts shown under the search, replace, test and result boxes.</summary>
    public string SearchCountText => FormatCharCount(SelectedPattern?.Search);

    public string SubstCountText => FormatCharCount(SelectedPattern?.Subst);

    public string TestCountText => FormatCharCount(TestInput);

    public string TestAnsCountText => FormatCharCount(TestOutput);

    /// <summary>
    /// A null text counts as 0. Length counts UTF-16 code units, so "abc" gives 3, while a
    /// character outside the Basic Multilingual Plane counts as 2.
    /// </summary>
    private static string FormatCharCount(string? text) =>
        string.Format(Loc.Instance["StringSetWindow.CharCount.Format"], text?.Length ?? 0);

    public bool EffectiveSearchWordWrap => !SearchHorizontalScroll;

    public ScrollBarVisibility EffectiveSearchScrollVisibility =>
        SearchHorizontalScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

    public bool EffectiveSubstWordWrap => !SubstHorizontalScroll;

    public ScrollBarVisibility EffectiveSubstScrollVisibility =>
        SubstHorizontalScroll ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

    /// <summary>
    /// With no selected pattern, both flags come from ReadHorizontalScroll(null).
    /// </summary>
    private void UpdatePatternHorizontalScroll()
    {
        SearchHorizontalScroll = ReadHorizontalScroll(SelectedPattern?.SearchOpt);
        SubstHorizontalScroll = ReadHorizontalScroll(SelectedPattern?.SubstOpt);
    }

    public bool ConfirmOnClear => AppServices.ConfirmDeleteEnabled;

    [ObservableProperty]
    private StatusLevel _statusLevel = StatusLevel.Normal;

    /// <summary>
    /// The in-progress flag is set only around the StatusMessage assignment and is reset in
    /// finally, so an exception from change handling cannot leave it set. While the cancel state is
    /// sticky, the localized cancel suffix is added. A null message becomes empty. The level is
    /// assigned after the text.
    /// </summary>
    public void SetStatus(string message, StatusLevel level = StatusLevel.Normal)
    {
        _isSetStatusInProgress = true;
        try
        {
            StatusMessage = _userCanceledSticky
                ? (message ?? string.Empty) + Loc.Instance["BeginningWindow.Status.CancelledByUser.Suffix"]
                : message ?? string.Empty;
        }
        finally
        {
            _isSetStatusInProgress = false;
        }

        StatusLevel = level;
    }

    /// <summary>
    /// Records the key and its arguments so RefreshStatusMessageForLocale can rebuild the text in a
    /// new language. It assigns StatusMessage directly, so it adds no cancel suffix and leaves
    /// StatusLevel unchanged. An empty argument array is stored as null.
    /// </summary>
    public void SetStatusLoc(string key, params object[] args)
    {
        _lastStatusLocKey = key;
        _lastStatusLocArgs = args is { Length: > 0 } ? args : null;
        StatusMessage = BuildStatusFromLoc(key, _lastStatusLocArgs);
    }

    /// <summary>
    /// Records the key like SetStatusLoc, but routes the text through SetStatus, so the level is
    /// applied and the cancel suffix can be added.
    /// </summary>
    public void SetStatusLocLevel(StatusLevel level, string key, params object[] args)
    {
        _lastStatusLocKey = key;
        _lastStatusLocArgs = args is { Length: > 0 } ? args : null;
        SetStatus(BuildStatusFromLoc(key, _lastStatusLocArgs), level);
    }

    /// <summary>
    /// string.Format is called only when there are arguments, so a localized string with no
    /// arguments is returned as is, even if it contains literal braces.
    /// </summary>
    private static string BuildStatusFromLoc(string key, object?[]? args) =>
        args is { Length: > 0 }
            ? string.Format(Loc.Instance[key], args)
            : Loc.Instance[key];

    /// <summary>
    /// Does nothing until one of the SetStatusLoc methods has recorded a key; a plain SetStatus
    /// call does not clear a key recorded earlier.
    /// </summary>
    private void RefreshStatusMessageForLocale()
    {
        if (_lastStatusLocKey is null)
        {
            return;
        }

        StatusMessage = BuildStatusFromLoc(_lastStatusLocKey, _lastStatusLocArgs);
    }

    private bool _userCanceledSticky;

    private bool _isSetStatusInProgress;

    private string? _lastStatusLocKey;
    private object[]? _lastStatusLocArgs;

    [ObservableProperty]
    private int _historyCount;

    private ObservableCollection<GrepOutputModeItem>? _grepOutputModes;
    private ObservableCollection<SyntaxColorItem>? _syntaxColorItems;

    /// <summary>
    /// An empty font family falls back to the application default. A size of 0 or less keeps the
    /// current size rather than applying it.
    /// </summary>
    public void ApplyFontsSettings(FontsSettings? fonts)
    {
        if (fonts is null)
        {
            return;
        }

        MonoFontFamily = string.IsNullOrEmpty(fonts.MonoFontFamily)
            ? AppServices.DefaultMonoFontFamily
            : fonts.MonoFontFamily;

        if (fonts.SearchSubstFontSize > 0)
        {
            SearchSubstFontSize = fonts.SearchSubstFontSize;
        }

        if (fonts.PatternListFontSize > 0)
        {
            PatternListFontSize = fonts.PatternListFontSize;
        }
    }

    public void ApplyEncodingSettings(EncodingSettings? encoding)
    {
        if (encoding is null)
        {
            return;
        }

        // Any mode other than Manual is shown as "Auto".
        EncodingMode = encoding.DetectionMode == DetectionMode.Manual ? "Manual" : "Auto";
        EncodingMessage = EncodingFooterFormatter.Build(encoding);
    }

    /// <summary>
    /// Created on first access and reused after that; each item holds a localization key rather
    /// than fixed text.
    /// </summary>
    public ObservableCollection<GrepOutputModeItem> GrepOutputModes =>
        _grepOutputModes ??= new ObservableCollection<GrepOutputModeItem>
        {
            new GrepOutputModeItem("StringSetWindow.GrepMode.MatchedLines.Text"),
            new GrepOutputModeItem("StringSetWindow.GrepMode.MatchedParts.Text"),
            new GrepOutputModeItem("StringSetWindow.GrepMode.NonMatchedLines.Text"),
            new GrepOutputModeItem("StringSetWindow.GrepMode.NonMatchedParts.Text"),
            new GrepOutputModeItem("StringSetWindow.GrepMode.ReplaceMatchedParts.Text"),
        };

    public ObservableCollection<SyntaxColorItem> SyntaxColorItems
    {
        get
        {
            if (_syntaxColorItems is not null)
            {
                return _syntaxColorItems;
            }

            // The first item has an empty id and stands for no highlighting; one item per catalog
            // language follows, in catalog order.
            _syntaxColorItems = new ObservableCollection<SyntaxColorItem>
            {
                new SyntaxColorItem(string.Empty, "SyntaxColor.Language.None.Text"),
            };

            foreach (var language in SyntaxHighlightCatalog.Languages)
            {
                _syntaxColorItems.Add(new SyntaxColorItem(language.CatalogId, language.LocKey));
            }

            return _syntaxColorItems;
        }
    }

    public void RefreshEncodingCatalogs()
    {
        // The three binary lists are built separately, so each combo box gets its own list
        // instance.
        AvailableEncodings = BuildEnhanceDisplayList();
        AvailableBinarySearchEncodings = BuildEncodingDisplayList();
        AvailableBinarySubstEncodings = BuildEncodingDisplayList();
        AvailableBinaryTestEncodings = BuildEncodingDisplayList();

        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is not null)
            {
                // Settings are loaded synchronously by blocking on Task.Run, so the saved
                // selections can be applied again to the rebuilt lists before this method returns.
                var settings = Task.Run(() => repo.LoadAsync(CancellationToken.None)).GetAwaiter().GetResult();
                ApplyEncodingDefaults(settings.Encoding);
            }
        }
        catch
        {
            // 設定を読めない場合は現在の選択のまま続行する。
        }
    }

    private static IReadOnlyList<string> BuildEncodingDisplayList() =>
        EncodingCatalog.GetSelected(AppServices.SelectedCodePages)
            .Select(item => EncodingCatalog.FormatLabel(item))
            .ToArray();

    private static IReadOnlyList<string> BuildEnhanceDisplayList() =>
        EncodingCatalog.BuildEnhanceLabelList(AppServices.SelectedCodePages);

    /// <summary>
    /// Each saved code page is matched against its own list, falling back to the default label,
    /// which may be null. The enhance combo also matches the BOM flag. The test-answer encoding is
    /// always reset to the meta-tag detection label.
    /// </summary>
    public void ApplyEncodingDefaults(EncodingSettings? encoding)
    {
        if (encoding is null)
        {
            return;
        }

        var defaultLabel = GetDefaultEncodingLabel();
        SelectedEnhanceEncoding = ResolveLabelByCodePageAndBom(encoding.LastEnhanceCodePage, encoding.LastEnhanceWithBom, AvailableEncodings, defaultLabel);
        SelectedBinarySearchEncoding = ResolveLabelByCodePage(encoding.LastBinarySearchCodePage, AvailableBinarySearchEncodings, defaultLabel);
        SelectedBinarySubstEncoding = ResolveLabelByCodePage(encoding.LastBinarySubstCodePage, AvailableBinarySubstEncodings, defaultLabel);
        SelectedBinaryTestEncoding = ResolveLabelByCodePage(encoding.LastBinaryTestCodePage, AvailableBinaryTestEncodings, defaultLabel);
        SelectedTestAnsEncoding = GetMetaTagDetectionDisplayLabel();
    }

    /// <summary>
    /// Loads settings again and reads the logging default code page. It returns null when that code
    /// page is 0 or less, is not among the selected code pages, or when loading fails for any
    /// reason.
    /// </summary>
    private static string? GetDefaultEncodingLabel()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return null;
            }

            var settings = Task.Run(() => repo.LoadAsync(CancellationToken.None)).GetAwaiter().GetResult();
            var codePage = settings.Logging.DefaultCodePage;
            if (codePage <= 0)
            {
                return null;
            }

            var item = EncodingCatalog.GetSelected(AppServices.SelectedCodePages)
                .FirstOrDefault(i => i.CodePage == codePage);
            return item is not null ? EncodingCatalog.FormatLabel(item) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Does the reverse of ApplyEncodingDefaults: it stores code pages parsed back from the
    /// selected labels. The BOM flag is stored only when a code page was parsed; otherwise it is
    /// null. The test-answer selection is not stored.
    /// </summary>
    public void CaptureEncodingSelections(EncodingSettings? encoding)
    {
        if (encoding is null)
        {
            return;
        }

        encoding.LastEnhanceCodePage = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedEnhanceEncoding);
        encoding.LastEnhanceWithBom = encoding.LastEnhanceCodePage.HasValue
            ? PatternOptionTagHelper.LabelHasBom(SelectedEnhanceEncoding)
            : null;
        encoding.LastBinarySearchCodePage = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedBinarySearchEncoding);
        encoding.LastBinarySubstCodePage = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedBinarySubstEncoding);
        encoding.LastBinaryTestCodePage = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedBinaryTestEncoding);
    }

    private bool _suppressAutoSaveOnTextListChange;

    private int _currentBeginningOption1;
    private int _currentBeginningOption2;
    private int _currentBeginningOption3;

    private PatternEntryViewModel? _subscribedPattern;

    internal BeginningViewModel? LastCreatedBeginningVmForTest;

    private bool _refreshingSelectedPatternInGrid;
    private bool _applyingExclusiveSearchOption;

    private bool _suppressPatternEncodingWrite;

    private TextListService? _textListService;

    private readonly IReadOnlyList<string> _upstreamFiles;

    internal event EventHandler? TestDiffChanged;

    // テスト入力／出力の差分行（オーバーレイ表示用）
    internal IReadOnlyList<CompareLine>? TestDiffLeft { get; private set; }
    internal IReadOnlyList<CompareLine>? TestDiffRight { get; private set; }

    /// <summary>
    /// 直前の差分計算が時間の上限を超えたため、自動再計算を止めているかどうか。
    /// </summary>
    internal bool TestDiffAutoDisabled { get; set; }

    /// <summary>
    /// Becomes true only through MarkTestOutputAsReplaceResult and false through
    /// InvalidateTestDiffSource; RecomputeTestDiff clears the diff while it is false.
    /// </summary>
    private bool _testOutputIsReplaceResult;

    private void MarkTestOutputAsReplaceResult()
    {
        _testOutputIsReplaceResult = true;
        // Forces the recompute, so a new replace result is diffed even when auto-recompute has
        // been turned off.
        RecomputeTestDiff(true);
    }

    internal void InvalidateTestDiffSource()
    {
        _testOutputIsReplaceResult = false;
        ClearTestDiff();
    }

    internal void ClearTestDiff()
    {
        // The event is raised only when a diff actually existed, so repeated clears do not make
        // listeners redraw.
        if (TestDiffLeft is null && TestDiffRight is null)
        {
            return;
        }

        TestDiffLeft = null;
        TestDiffRight = null;
        TestDiffChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// TestInput と TestOutput の行差分を計算し、TestDiffLeft / TestDiffRight を更新する。
    /// </summary>
    internal void RecomputeTestDiff(bool force = false)
    {
        // The guards run in order: comparison off, output not a replace result, auto-recompute
        // disabled without force, then either side empty. Every case except the auto-disabled one
        // clears the diff; that one leaves the previous diff in place.
        if (!CompareTestTextAndResult)
        {
            ClearTestDiff();
            return;
        }

        // 出力が置換結果でない間は差分を表示しない
        if (!_testOutputIsReplaceResult)
        {
            ClearTestDiff();
            return;
        }

        if (!force && TestDiffAutoDisabled)
        {
            return;
        }

        var input = TestInput ?? string.Empty;
        var output = TestOutput ?? string.Empty;
        if (input.Length == 0 || output.Length == 0)
        {
            ClearTestDiff();
            return;
        }

        try
        {
            // Only BuildText is timed. For example, a run of 700 ms sets TestDiffAutoDisabled, so
            // later non-forced calls return early until a forced call completes in 500 ms or less.
            var sw = Stopwatch.StartNew();
            var model = FileDiffService.BuildText(input, output);
            sw.Stop();

            TestDiffLeft = DropPadding(model.Left);
            TestDiffRight = DropPadding(model.Right);
            TestDiffAutoDisabled = sw.ElapsedMilliseconds > 500;
            TestDiffChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // 差分表示は画面補助なので、失敗しても報告して差分を消すだけにする。
            ErrorReporter.Report(ex, "RecomputeTestDiff",
                $"left={input.Length} right={output.Length}");
            ClearTestDiff();
        }
    }

    /// <summary>
    /// Removes padding lines and keeps the rest in their original order, so each side lists only
    /// real lines from its own text.
    /// </summary>
    private static IReadOnlyList<CompareLine> DropPadding(IReadOnlyList<CompareLine> lines)
    {
        var result = new List<CompareLine>(lines.Count);
        foreach (var line in lines)
        {
            if (!line.IsPadding)
            {
                result.Add(line);
            }
        }

        return result;
    }
}
