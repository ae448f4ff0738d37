/*
 * Reacts to property changes on the string-set view model and writes them back into patterns or
 * reloads state. Encoding label selections are parsed into a code page, and for Enhance patterns
 * also a BOM flag, which are stored in the selected pattern's option strings before the grid row
 * is refreshed. Switching the text list file first saves the outgoing patterns in the Changing
 * hook, then the Changed hook reads the new file and replaces the patterns, the test text and the
 * answer encoding. Selecting a pattern moves the PropertyChanged subscription from the previous
 * pattern to the new one.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Tss;
using GarbeNex.Core.Validation;
using UtfUnknown.Core.Models;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    /// <summary>
    /// These hold display labels rather than raw code pages; the handlers below extract the code
    /// page, and a label that yields none leaves the pattern unchanged.
    /// </summary>
    [ObservableProperty] private string _selectedEnhanceEncoding = string.Empty;
    [ObservableProperty] private string _selectedBinarySearchEncoding = string.Empty;
    [ObservableProperty] private string _selectedBinarySubstEncoding = string.Empty;
    [ObservableProperty] private string _selectedBinaryTestEncoding = string.Empty;
    [ObservableProperty] private string _selectedTestAnsEncoding = string.Empty;
    [ObservableProperty] private string _selectedTextListFile = string.Empty;
    [ObservableProperty] private bool _hasVisibleMarks;

    partial void OnSelectedPatternChanged(PatternEntryViewModel? value)
    {
        // Unhooking the previous pattern first stops a deselected pattern from still driving
        // option rebuilds through OnPatternPropertyChanged.
        if (_subscribedPattern is not null)
            _subscribedPattern.PropertyChanged -= OnPatternPropertyChanged;
        _subscribedPattern = value;
        if (value is not null)
            value.PropertyChanged += OnPatternPropertyChanged;
        RebuildOptions();
        UpdatePatternHorizontalScroll();
    }

    /// <summary>
    /// Turning comparison on forces a full diff recompute against the current test text, while
    /// turning it off discards the diff display.
    /// </summary>
    partial void OnCompareTestTextAndResultChanged(bool value)
    {
        if (value)
        {
            RecomputeTestDiff(force: true);
            return;
        }
        ClearTestDiff();
    }

    partial void OnStatusMessageChanged(string value)
    {
        // Re-baseline to neutral so subsequent successful operations do not inherit
        // a stale styling from a prior failure, unless a status setter is in progress.
        if (_isSetStatusInProgress)
        {
            // Caller intent: keep whatever level they explicitly set.
            return;
        }
        StatusLevel = StatusLevel.Normal;
    }

    partial void OnSelectedEnhanceEncodingChanged(string value)
    {
        // Only Enhance patterns take this label, so a change while another pattern type is
        // selected writes nothing.
        if (SelectedPattern is null || SelectedPattern.Type != PatternType.Enhance) return;
        // While _suppressPatternEncodingWrite is set, the new label is not written back into the
        // pattern's options.
        if (_suppressPatternEncodingWrite) return;
        if (GarbeNex.Core.IO.EncodingCatalog.IsEnhanceNoChange(value))
        {
            // No conversion: set the code page to 0 ("no change") and leave the BOM
            // unspecified. The pattern's additional option is left untouched.
            SelectedPattern.SearchOpt = PatternOptionTagHelper.SetCodePage(
                SelectedPattern.SearchOpt,
                0);
            SelectedPattern.SearchOpt = PatternOptionTagHelper.SetBomFlag(SelectedPattern.SearchOpt, null);
            RefreshSelectedPatternInGrid();
            return;
        }
        var cp = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(value);
        if (cp.HasValue)
        {
            SelectedPattern.SearchOpt = PatternOptionTagHelper.SetCodePage(SelectedPattern.SearchOpt, cp.Value);
            // The BOM flag is tri-state: a label that mentions a BOM gives true; otherwise the
            // Unicode code pages (UTF-8 65001, UTF-16 1200/1201, UTF-32 12000/12001) give an
            // explicit false, and any other code page gives null. For example, a plain 65001 label
            // gives false, while 932 gives null.
            var bom = PatternOptionTagHelper.LabelHasBom(value)
                ? (bool?)true
                : (cp.Value is 65001 or 1200 or 1201 or 12000 or 12001 ? false : null);
            SelectedPattern.SearchOpt = PatternOptionTagHelper.SetBomFlag(SelectedPattern.SearchOpt, bom);
            RefreshSelectedPatternInGrid();
        }
    }

    partial void OnSelectedBinarySearchEncodingChanged(string value)
    {
        if (SelectedPattern is null || SelectedPattern.Type != PatternType.Binary) return;
        if (_suppressPatternEncodingWrite) return;
        // In hex input mode the search text is not encoded text, so the selected code page is not
        // stored.
        if (SelectedPattern.IsSearch16HexInput) return;
        var cp = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(value);
        if (cp.HasValue)
        {
            SelectedPattern.SearchOpt = PatternOptionTagHelper.SetCodePage(SelectedPattern.SearchOpt, cp.Value);
            RefreshSelectedPatternInGrid();
        }
    }

    partial void OnSelectedBinarySubstEncodingChanged(string value)
    {
        if (SelectedPattern is null || SelectedPattern.Type != PatternType.Binary) return;
        if (_suppressPatternEncodingWrite) return;
        if (SelectedPattern.IsSubst16HexInput) return;
        var cp = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(value);
        if (cp.HasValue)
        {
            // The substitution side stores its code page in SubstOpt, separate from the search
            // side's SearchOpt.
            SelectedPattern.SubstOpt = PatternOptionTagHelper.SetCodePage(SelectedPattern.SubstOpt, cp.Value);
            RefreshSelectedPatternInGrid();
        }
    }

    /// <summary>
    /// Runs before the new file name is stored, so the current patterns are saved under the
    /// outgoing name before the Changed hook clears and reloads them. A blank old name or a
    /// reselection of the same file skips the save.
    /// </summary>
    partial void OnSelectedTextListFileChanging(string? oldValue, string? newValue)
    {
        if (_suppressAutoSaveOnTextListChange) return;
        if (string.IsNullOrWhiteSpace(oldValue)) return;
        if (oldValue == newValue) return;
        SaveCurrentPatterns(oldValue);
    }

    partial void OnSelectedTextListFileChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        try
        {
            var textListService = GetTextListService();
            if (textListService is null)
                return;
            var path = textListService.GetTextListPath(value);
            // A name whose file does not exist returns without touching the loaded patterns.
            if (!File.Exists(path)) return;
            var list = TssReader.ReadUserStringList(path, AppServices.DefaultCodePage);
            _currentBeginningOption1 = list.BeginningOption1;
            _currentBeginningOption2 = list.BeginningOption2;
            _currentBeginningOption3 = list.BeginningOption3;
            Patterns.Clear();
            foreach (var pe in list.Patterns)
                Patterns.Add(PatternEntryViewModel.FromEntry(pe));
            // An empty list gets one default Normal row with the html syntax language, so there is
            // always a pattern to select.
            if (Patterns.Count == 0)
                Patterns.Add(new PatternEntryViewModel { No = 1, Run = true, Type = PatternType.Normal, Comment = "", Search = "", Subst = "", SearchOpt = GarbeNex.Core.Constants.SyntaxColorTags.SetLanguage(string.Empty, "html"), SubstOpt = "" });
            RenumberPatterns();
            ApplyLastReplaceMatchSnapshot(value);
            // On the first load the saved index is restored when in range; a saved index of 5 with
            // 3 patterns falls back to the first pattern, and a missing index does too.
            if (_initialPatternLoad)
            {
                _initialPatternLoad = false;
                var lastIndex = TryLoadLastSelectedTextListIndex();
                SelectedPattern = lastIndex is >= 0 && lastIndex < Patterns.Count
                    ? Patterns[lastIndex]
                    : Patterns.FirstOrDefault();
            }
            else
            {
                SelectedPattern = Patterns.FirstOrDefault();
            }
            TestInput = list.TestString ?? "";
            // New test text — any cached diff baseline belongs to the previous pattern set
            // / file and must not feed the next live diff recompute.
            InvalidateTestDiffSource();
            // A positive stored code page selects its matching label, and if no label matches, the
            // previous selection stays; zero or less selects meta-tag detection.
            if (list.TestAnsCodePage > 0)
            {
                var label = FindEncodingLabelByCodePage(list.TestAnsCodePage, AvailableTestAnsEncodings);
                if (label != null)
                    SelectedTestAnsEncoding = label;
            }
            else
            {
                SelectedTestAnsEncoding = GetMetaTagDetectionDisplayLabel();
            }
            // Surface the load on the status bar so the user has feedback when
            // the active pattern set switches.
            SetStatusLoc("Status.StringSet.PatternListLoaded.Format", value, list.Patterns.Count);
        }
        catch (Exception ex)
        {
            // Load errors are reported and shown on the status bar instead of propagating out of
            // the property setter.
            GarbeNex.App.Services.ErrorReporter.Report(ex, nameof(OnSelectedTextListFileChanged), value);
            SetStatusLoc("Status.StringSet.PatternListLoadError.Format", ex.Message);
        }
    }
}
