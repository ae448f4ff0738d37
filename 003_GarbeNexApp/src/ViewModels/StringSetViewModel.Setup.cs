using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

// Pattern list, option checkboxes, encoding labels and the hand-over callbacks of the pattern editor.
public sealed partial class StringSetViewModel
{
    private readonly ReplaceEngine _engine = new();

    private readonly bool _isMacroLauncher;

    // The first list loaded after the window opens restores the last selected row.
    private bool _initialPatternLoad = true;

    // Pattern lists as they were before each edit, oldest first, at most PatternHistoryMaxCount.
    private readonly List<PatternEntry[]> _undoSnapshots = [];

    /// <param name="paths">Files chosen in the main list; the replace run works on them.</param>
    /// <param name="isMacroLauncher">True when the editor is opened to launch a saved pattern list.</param>
    public StringSetViewModel(IEnumerable<string> paths, bool isMacroLauncher)
    {
        _upstreamFiles = paths.ToList();
        _isMacroLauncher = isMacroLauncher;

        _testInput = string.Empty;
        _testOutput = string.Empty;
        _statusMessage = string.Empty;
        _encodingMode = "Auto";
        _encodingMessage = EncodingFooterFormatter.Build(new EncodingSettings());
        _monoFontFamily = AppServices.DefaultMonoFontFamily;
        var fonts = new FontsSettings();
        _searchSubstFontSize = fonts.SearchSubstFontSize;
        _patternListFontSize = fonts.PatternListFontSize;

        OpenApps =
        [
            new OpenAppItem(OpenAppKind.GarbeNex, "StringSetWindow.OpenApp.GarbeNex.Text"),
            new OpenAppItem(OpenAppKind.GarbeNexCompare, "StringSetWindow.OpenApp.GarbeNexCompare.Text"),
            new OpenAppItem(OpenAppKind.Notepad, "StringSetWindow.OpenApp.Notepad.Text"),
            new OpenAppItem(OpenAppKind.Browser, "StringSetWindow.OpenApp.Browser.Text"),
            new OpenAppItem(OpenAppKind.CustomApp1, "StringSetWindow.OpenApp.CustomApp1.Text"),
            new OpenAppItem(OpenAppKind.CustomApp2, "StringSetWindow.OpenApp.CustomApp2.Text"),
        ];
        _selectedOpenApp = OpenApps[0];

        _availableEncodings = [];
        _availableBinarySearchEncodings = [];
        _availableBinarySubstEncodings = [];
        _availableBinaryTestEncodings = [];
        RefreshEncodingCatalogs();

        Patterns.CollectionChanged += OnPatternsCollectionChanged;
    }

    /// <summary>True when the editor was opened to launch a saved pattern list.</summary>
    public bool IsMacroLauncher => _isMacroLauncher;

    /// <summary>The rows of the current pattern list, in run order.</summary>
    public ObservableCollection<PatternEntryViewModel> Patterns { get; } = [];

    /// <summary>Names of the saved pattern lists.</summary>
    public ObservableCollection<string> TextListFiles { get; } = [];

    /// <summary>Checkboxes of the selected row's search options, for its pattern type.</summary>
    public ObservableCollection<OptionItemViewModel> SearchOptions { get; } = [];

    /// <summary>Checkboxes of the selected row's replace options, for its pattern type.</summary>
    public ObservableCollection<OptionItemViewModel> SubstOptions { get; } = [];

    /// <summary>The character conversions of an Enhance row (its search text is built from them).</summary>
    public ObservableCollection<OptionItemViewModel> EnhanceOptions { get; } = [];

    /// <summary>Where the test result is opened.</summary>
    public IReadOnlyList<OpenAppItem> OpenApps { get; }

    [ObservableProperty]
    private OpenAppItem? _selectedOpenApp;

    /// <summary>Encodings for writing the test result: META tag detection first, then the chosen encodings.</summary>
    public IReadOnlyList<string> AvailableTestAnsEncodings =>
        [GetMetaTagDetectionDisplayLabel(), .. EncodingCatalog.BuildLabelListWithBomVariant(AppServices.SelectedCodePages)];

    /// <summary>Some file in the main list is binary; only binary patterns can run then.</summary>
    public bool HasBinaryUpstreamFile { get; set; }

    /// <summary>Every file in the main list has a backup; Grep patterns need it.</summary>
    public bool AllFilesBackedUp { get; set; }

    public Action? SettingsChangedCallback { get; set; }

    public Action<ReplaceResult, IReadOnlyList<PatternEntry>, bool>? ReplaceCompletedCallback { get; set; }

    public Action<ReplaceResult, IReadOnlyList<PatternEntry>, bool, bool>? ReplaceCompletedCallbackWithCancel { get; set; }

    public Func<ReplaceResult, IReadOnlyList<PatternEntry>, bool, bool, Action<int, int>, Task>? ReplaceCompletedCallbackWithCancelAsync { get; set; }

    public Action<IReadOnlyList<string>>? ResetForReplaceCallback { get; set; }

    /// <summary>Keeps the pattern list as it is before an edit, dropping the oldest beyond the history limit.</summary>
    private void PushUndoSnapshot()
    {
        _undoSnapshots.Add(Patterns.Select(p => p.ToEntry()).ToArray());
        int max = Math.Max(1, AppServices.PatternHistoryMaxCount);
        while (_undoSnapshots.Count > max)
            _undoSnapshots.RemoveAt(0);
        HistoryCount = _undoSnapshots.Count;
    }

    /// <summary>
    /// Removes the selected row and puts it back at the same place so the grid redraws it after
    /// its options changed. The option checkboxes are left as they are.
    /// </summary>
    private void RefreshSelectedPatternInGrid()
    {
        var item = SelectedPattern;
        if (item is null || _refreshingSelectedPatternInGrid)
            return;
        int idx = Patterns.IndexOf(item);
        if (idx < 0)
            return;
        _refreshingSelectedPatternInGrid = true;
        try
        {
            Patterns.RemoveAt(idx);
            Patterns.Insert(idx, item);
            SelectedPattern = item;
        }
        finally
        {
            _refreshingSelectedPatternInGrid = false;
        }
    }

    /// <summary>
    /// Builds the option checkboxes for the selected row's type, checked from its option tags, and
    /// shows its stored encodings in the pickers.
    /// </summary>
    private void RebuildOptions()
    {
        if (_refreshingSelectedPatternInGrid)
            return;

        foreach (var o in SearchOptions) o.PropertyChanged -= OnSearchOptionChanged;
        foreach (var o in SubstOptions) o.PropertyChanged -= OnSubstOptionChanged;
        foreach (var o in EnhanceOptions) o.PropertyChanged -= OnEnhanceOptionChanged;
        SearchOptions.Clear();
        SubstOptions.Clear();
        EnhanceOptions.Clear();

        var p = SelectedPattern;
        if (p is null)
            return;

        foreach (var o in StringSetOptionsCatalog.SearchOptionsFor(p.Type))
        {
            o.IsChecked = !o.IsHeader && PatternOptionTagHelper.ContainsTag(p.SearchOpt, o.Tag);
            o.PropertyChanged += OnSearchOptionChanged;
            SearchOptions.Add(o);
        }
        foreach (var o in StringSetOptionsCatalog.SubstOptionsFor(p.Type))
        {
            o.IsChecked = !o.IsHeader && PatternOptionTagHelper.ContainsTag(p.SubstOpt, o.Tag);
            o.PropertyChanged += OnSubstOptionChanged;
            SubstOptions.Add(o);
        }
        if (p.Type == PatternType.Enhance)
        {
            foreach (var o in StringSetOptionsCatalog.EnhanceOptions())
            {
                o.IsChecked = PatternOptionTagHelper.ContainsTag(p.Search, o.Tag);
                o.PropertyChanged += OnEnhanceOptionChanged;
                EnhanceOptions.Add(o);
            }
        }

        _suppressPatternEncodingWrite = true;
        try
        {
            if (p.Type == PatternType.Enhance)
            {
                int? cp = PatternOptionTagHelper.ExtractCodePage(p.SearchOpt);
                SelectedEnhanceEncoding = cp is null or 0
                    ? EncodingCatalog.GetEnhanceNoChangeLabel()
                    : ResolveLabelByCodePageAndBom(cp, PatternOptionTagHelper.ExtractBomFlag(p.SearchOpt), AvailableEncodings, SelectedEnhanceEncoding);
            }
            else if (p.Type == PatternType.Binary)
            {
                int? searchCp = PatternOptionTagHelper.ExtractCodePage(p.SearchOpt);
                if (searchCp.HasValue)
                    SelectedBinarySearchEncoding = ResolveLabelByCodePage(searchCp, AvailableBinarySearchEncodings, SelectedBinarySearchEncoding);
                int? substCp = PatternOptionTagHelper.ExtractCodePage(p.SubstOpt);
                if (substCp.HasValue)
                    SelectedBinarySubstEncoding = ResolveLabelByCodePage(substCp, AvailableBinarySubstEncodings, SelectedBinarySubstEncoding);
            }
        }
        finally
        {
            _suppressPatternEncodingWrite = false;
        }
    }

    /// <summary>Follows edits of the selected row: a new type needs other checkboxes, new text other counts.</summary>
    private void OnPatternPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PatternEntryViewModel.Type):
                RebuildOptions();
                break;
            case nameof(PatternEntryViewModel.Search):
                OnPropertyChanged(nameof(SearchCountText));
                break;
            case nameof(PatternEntryViewModel.Subst):
                OnPropertyChanged(nameof(SubstCountText));
                break;
        }
    }

    private void OnPatternsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (PatternEntryViewModel row in e.OldItems)
                row.PropertyChanged -= OnPatternRowMarkChanged;
        if (e.NewItems is not null)
            foreach (PatternEntryViewModel row in e.NewItems)
                row.PropertyChanged += OnPatternRowMarkChanged;
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // Clear gives no old items, so every row still present is hooked again once.
            foreach (var row in Patterns)
            {
                row.PropertyChanged -= OnPatternRowMarkChanged;
                row.PropertyChanged += OnPatternRowMarkChanged;
            }
        }
        UpdateHasVisibleMarks();
    }

    private void OnPatternRowMarkChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PatternEntryViewModel.ShowHeart))
            UpdateHasVisibleMarks();
    }

    private void UpdateHasVisibleMarks() => HasVisibleMarks = Patterns.Any(p => p.ShowHeart);

    /// <summary>Clears the result marks of every row and the stored record of the last replace.</summary>
    [RelayCommand]
    private void ResetHearts()
    {
        foreach (var row in Patterns)
            row.LastReplaceHit = false;
        AppServices.LastReplaceMatch = null;
    }

    /// <summary>
    /// Shows the marks of the last replace again when the same list is opened: a row keeps its
    /// mark only while its search, type and search options are unchanged.
    /// </summary>
    private void ApplyLastReplaceMatchSnapshot(string listName)
    {
        var snapshot = AppServices.LastReplaceMatch;
        if (snapshot is null || !string.Equals(snapshot.ListName, listName, StringComparison.Ordinal))
            return;
        foreach (var row in Patterns)
        {
            if (!snapshot.ByNo.TryGetValue(row.No, out var entry))
                continue;
            var (hit, saved, signature) = entry;
            if (!string.Equals(signature, row.ComputeMatchSignature(), StringComparison.Ordinal))
                continue;
            row.LastReplaceHit = hit;
            row.LastReplaceWasSaved = saved;
        }
    }

    private static bool ReadHorizontalScroll(string? opt) => opt is not null && HasHScrollOption(opt);

    /// <summary>The test-result encoding entry that takes the code page from the result's META charset.</summary>
    private static string GetMetaTagDetectionDisplayLabel() => UiLocaleHelper.Pick("META指示", "(META charset)");

    /// <summary>Both languages' META entry count, so a selection survives a language switch.</summary>
    private static bool IsMetaTagSelection(string? label) =>
        string.Equals(label, "META指示", StringComparison.Ordinal)
        || string.Equals(label, "(META charset)", StringComparison.Ordinal);

    /// <summary>The first label of <paramref name="labels"/> for this code page, or null.</summary>
    private static string? FindEncodingLabelByCodePage(int codePage, IReadOnlyList<string> labels) =>
        labels.FirstOrDefault(l => PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(l) == codePage);

    /// <summary>The label for a saved code page; else the default label when listed; else the first label.</summary>
    private static string ResolveLabelByCodePage(int? codePage, IReadOnlyList<string> labels, string? defaultLabel)
    {
        if (codePage.HasValue && FindEncodingLabelByCodePage(codePage.Value, labels) is { } label)
            return label;
        return FallbackLabel(labels, defaultLabel);
    }

    /// <summary>As <see cref="ResolveLabelByCodePage"/>, preferring the entry whose BOM state matches.</summary>
    private static string ResolveLabelByCodePageAndBom(int? codePage, bool? withBom, IReadOnlyList<string> labels, string? defaultLabel)
    {
        if (codePage.HasValue)
        {
            var exact = labels.FirstOrDefault(l =>
                PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(l) == codePage.Value
                && PatternOptionTagHelper.LabelHasBom(l) == (withBom ?? false));
            if (exact is not null)
                return exact;
        }
        return ResolveLabelByCodePage(codePage, labels, defaultLabel);
    }

    private static string FallbackLabel(IReadOnlyList<string> labels, string? defaultLabel)
    {
        if (defaultLabel is not null && labels.Contains(defaultLabel))
            return defaultLabel;
        return labels.FirstOrDefault() ?? string.Empty;
    }
}
