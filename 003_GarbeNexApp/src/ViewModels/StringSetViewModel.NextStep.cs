/*
 * Holds the observable state of the string-set screen's test pane, status line, fonts and encoding
 * lists, plus the command that moves from pattern editing to the beginning step. GoNext saves the
 * current patterns and validates the Run-checked ones, or the selected pattern when none of them
 * fail. It then checks that upstream files exist, that a binary file has no text pattern and that
 * grep patterns have backups, stopping with a warning at the first failed check. When all pass, it
 * builds a BeginningViewModel wired with this view model's callbacks and per-list options and
 * opens its window.
 */
using Avalonia.Controls;
using Avalonia.Styling;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Views;
using GarbeNex.Core.Models;
using GarbeNex.Core.Validation;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    /// <summary>
    /// Changing this flag raises change notifications for all three effective wrapping and
    /// scrolling properties, so bindings to them re-read their values together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTestTextWrapping))]
    [NotifyPropertyChangedFor(nameof(EffectiveTestScrollVisibility))]
    [NotifyPropertyChangedFor(nameof(EffectiveTestWordWrap))]
    private bool _textTestHorizontalScroll;

    /// <summary>
    /// Each change to the test input also raises a notification for TestCountText, so the displayed
    /// count follows the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestCountText))]
    private string _testInput;

    /// <summary>
    /// Each change to the test output also raises a notification for TestAnsCountText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TestAnsCountText))]
    private string _testOutput;

    [ObservableProperty]
    private bool _compareTestTextAndResult;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private string _encodingMessage;

    [ObservableProperty]
    private string _encodingMode;

    [ObservableProperty]
    private string _monoFontFamily;

    [ObservableProperty]
    private int _searchSubstFontSize;

    [ObservableProperty]
    private int _patternListFontSize;

    [ObservableProperty]
    private IReadOnlyList<string> _availableEncodings;

    [ObservableProperty]
    private IReadOnlyList<string> _availableBinarySearchEncodings;

    [ObservableProperty]
    private IReadOnlyList<string> _availableBinarySubstEncodings;

    [ObservableProperty]
    private IReadOnlyList<string> _availableBinaryTestEncodings;

    [RelayCommand]
    private async Task GoNext()
    {
        // Resolve owner window before any await so reference is valid
        var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime
            as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        // This is null when the app has no classic desktop lifetime or no StringSetWindow is
        // visible. In that case the warning dialogs below are skipped and the beginning window is
        // shown without an owner.
        var ownerWindow = lifetime?.Windows.OfType<StringSetWindow>()
            .FirstOrDefault(static w => w.IsVisible);

        SaveCurrentPatterns();
        PersistLastSelectedTextListAsync();

        // Intra-list pattern validation for Run-checked patterns
        var allRunEntriesForBg = new List<PatternEntry>();
        var runRowNumbersForBg = new List<int>();
        for (int i = 0; i < Patterns.Count; i++)
        {
            if (Patterns[i].Run)
            {
                allRunEntriesForBg.Add(Patterns[i].ToEntry());
                // Row numbers are 1-based and paired by position with allRunEntriesForBg. For
                // example, Run-checked patterns at indices 0 and 2 give rows 1 and 3.
                runRowNumbersForBg.Add(i + 1);
            }
        }

        var bgValidation = PatternValidator.ValidatePatternsForRun(allRunEntriesForBg, runRowNumbersForBg);
        if (bgValidation.Success)
        {
            var selected = SelectedPattern;
            if (selected is not null)
            {
                int selIdx = Patterns.IndexOf(selected);
                // A selected pattern that is not Run-checked is validated on its own, with its own
                // row number, and that result replaces the passing one. A Run-checked selection
                // was already covered by the first pass.
                if (selIdx >= 0 && !selected.Run)
                {
                    bgValidation = PatternValidator.ValidatePatternsForRun(
                        new List<PatternEntry> { selected.ToEntry() },
                        new List<int> { selIdx + 1 });
                }
            }
        }

        if (!bgValidation.Success)
        {
            await ShowPatternValidationErrorAsync(bgValidation, Loc.Instance["StringSet.PatternValidation.Title.NextStep"], true);
            return;
        }

        if (_upstreamFiles is null || _upstreamFiles.Count == 0)
        {
            var msg = Loc.Instance["StringSet.MsgBox.FileListEmpty.Text"];
            SetStatus(msg, StatusLevel.Warning);
            if (ownerWindow is not null)
                await MessageDialog.ShowAsync(ownerWindow, msg, Loc.Instance["MsgBox.StringSet.NextStep.Title.Text"], MessageDialogIcon.Warning);
            return;
        }

        bool anyRunChecked = Patterns.Any(p => p.Run);
        // The selected pattern counts only when no pattern is Run-checked. For example, with zero
        // Run patterns, a selected text pattern and a binary upstream file, the warning below is
        // shown.
        bool selectedPatternIsText = !anyRunChecked && SelectedPattern is { IsBinary: false };
        if (HasBinaryUpstreamFile && (Patterns.Any(p => p.Run && !p.IsBinary) || selectedPatternIsText))
        {
            var msg = Loc.Instance["StringSet.MsgBox.BinaryFileNonBinaryPattern.Text"];
            SetStatus(msg, StatusLevel.Warning);
            if (ownerWindow is not null)
                await MessageDialog.ShowAsync(ownerWindow, msg, Loc.Instance["MsgBox.StringSet.NextStep.Title.Text"], MessageDialogIcon.Warning);
            return;
        }

        bool selectedPatternIsGrep = !anyRunChecked && SelectedPattern is { IsGrep: true };
        // Grep patterns, Run-checked or selected under the same no-Run rule, are refused unless
        // every upstream file is backed up.
        if ((Patterns.Any(p => p.Run && p.IsGrep) || selectedPatternIsGrep) && !AllFilesBackedUp)
        {
            var msg = Loc.Instance["StringSet.MsgBox.GrepBackupRequired.Text"];
            SetStatus(msg, StatusLevel.Warning);
            if (ownerWindow is not null)
                await MessageDialog.ShowAsync(ownerWindow, msg, Loc.Instance["MsgBox.StringSet.NextStep.Title.Text"], MessageDialogIcon.Warning);
            return;
        }

        // Collect Run-checked pattern entries
        var entries = Patterns.Where(p => p.Run).Select(p => p.ToEntry()).ToList();

        // Compute 1-based indices of Run-checked patterns for method-1 selection
        var runRowNumbers = new List<int>();
        for (int i = 0; i < Patterns.Count; i++)
        {
            if (Patterns[i].Run)
                runRowNumbers.Add(i + 1);
        }

        var selectedEntry = SelectedPattern?.ToEntry();
        // This is 0 when nothing is selected. It is also 0 if the selection is not in Patterns,
        // because IndexOf returns -1 and adding 1 gives 0.
        int selectedRowNumber = SelectedPattern is not null ? Patterns.IndexOf(SelectedPattern) + 1 : 0;

        // Per-list beginning option persistence and access
        var beginningVm = new BeginningViewModel(_upstreamFiles, entries, null, selectedEntry)
        {
            SelectedPatternRowForMethod1 = selectedRowNumber,
            PatternRowNumbers = runRowNumbers,
            SettingsChangedCallback = SettingsChangedCallback,
            PatternListName = SelectedTextListFile,
            TotalPatternCount = Patterns.Count,
            PerListBeginningOption1 = _currentBeginningOption1,
            PerListBeginningOption2 = _currentBeginningOption2,
            PerListBeginningOption3 = _currentBeginningOption3,
            ReplaceCompletedCallback = ReplaceCompletedCallback,
            ReplaceCompletedCallbackWithCancel = ReplaceCompletedCallbackWithCancel,
            ReplaceCompletedCallbackWithCancelAsync = ReplaceCompletedCallbackWithCancelAsync,
            ResetForReplaceCallback = ResetForReplaceCallback,
            HasBinaryUpstreamFile = HasBinaryUpstreamFile,
            AllFilesBackedUp = AllFilesBackedUp,
        };
        // When the beginning step changes its options, they are written back into this list's
        // fields and SaveCurrentPatterns runs, so the options are stored with the pattern list.
        beginningVm.SavePerListBeginningOptionsCallback = (option1, option2, option3) =>
        {
            _currentBeginningOption1 = option1;
            _currentBeginningOption2 = option2;
            _currentBeginningOption3 = option3;
            SaveCurrentPatterns();
        };

        LastCreatedBeginningVmForTest = beginningVm;
        var beginningWindow = new BeginningWindow { DataContext = beginningVm };

        // The helper receives a predicate that becomes false once the beginning view model sets
        // BackToMainRequested.
        if (ownerWindow is not null)
            WindowTransitionHelper.HideOwnerAndShow(ownerWindow, beginningWindow, () => !beginningVm.BackToMainRequested);
        else
            beginningWindow.Show();
    }
}
