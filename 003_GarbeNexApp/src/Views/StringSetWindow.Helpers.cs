/*
 * Helper members for the string-set window: file pickers for .tss, plain text and CSV/TSV files
 * that return a local path or null, thin wrappers over the message, confirm and prompt dialogs and
 * the clipboard, and handlers for culture changes, test-diff updates and the reset buttons.
 * Splitter sizes are written back through the settings repository's UpdateAsync, but only for the
 * values a caller supplies. The splitter reset instead writes -1 into four layout settings, saves
 * them, and then restores star sizing on the live grids. Test-diff redraws are debounced by one
 * lazily created DispatcherTimer that RestartTestDiffTimer restarts on each call, and
 * DetachTestDiff unsubscribes and stops it.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using GarbeNex.App.Converters;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class StringSetWindow : Window
{
    /// <summary>
    /// Focus is requested only when the editor and all of its ancestors are visible; a hidden
    /// editor is left alone rather than being given focus it cannot show.
    /// </summary>
    private static void FocusEditorIfVisible(Control editor)
    {
        if (editor.IsEffectivelyVisible)
        {
            editor.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    /// <summary>
    /// Each nullable argument is applied only when it has a value, so a caller can save one
    /// splitter without overwriting the others. For example, passing only editAreaRatio = 0.4
    /// changes StringSet_EditArea_LeftRight and leaves the other three ratios as stored. A null or
    /// empty width list is skipped, so saved column widths are never replaced by an empty list.
    /// </summary>
    private static async Task SaveSplitterSettingsAsync(
        ISettingsRepository repo,
        double? leftColRatio,
        double? rightColRatio,
        double? editAreaRatio,
        double? patternListWidth,
        List<double>? dataGridColWidths)
    {
        await repo.UpdateAsync(s =>
        {
            if (leftColRatio.HasValue)
            {
                s.Splitters.StringSet_LeftCol_SearchSubst = leftColRatio.Value;
            }
            if (rightColRatio.HasValue)
            {
                s.Splitters.StringSet_RightCol_TestResult = rightColRatio.Value;
            }
            if (editAreaRatio.HasValue)
            {
                s.Splitters.StringSet_EditArea_LeftRight = editAreaRatio.Value;
            }
            if (patternListWidth.HasValue)
            {
                s.Splitters.StringSet_MainContent_PatternList = patternListWidth.Value;
            }
            if (dataGridColWidths != null && dataGridColWidths.Count > 0)
            {
                s.Splitters.StringSet_PatternListColumnWidths = dataGridColWidths;
            }
        }, default);
    }

    /// <summary>
    /// Only a CurrentCulture change on Loc.Instance triggers the font-size recompute; any other
    /// property name is ignored.
    /// </summary>
    private void OnCultureChangedForTextListButton(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "CurrentCulture")
        {
            ApplyTextListButtonFontSize();
        }
    }

    /// <summary>
    /// Loc.Instance outlives the window, so the handler must be removed on close. Otherwise the
    /// shared instance would keep calling into, and holding a reference to, a closed window.
    /// </summary>
    private void OnClosedDetachTextListButtonCulture(object? sender, EventArgs e)
    {
        Loc.Instance.PropertyChanged -= OnCultureChangedForTextListButton;
    }

    /// <summary>
    /// Same filter as the text-list button handler: only CurrentCulture changes recompute the combo
    /// width.
    /// </summary>
    private void OnCultureChangedForSyntaxColorCombo(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "CurrentCulture")
        {
            ApplySyntaxColorComboWidth();
        }
    }

    private void OnClosedDetachSyntaxColorComboCulture(object? sender, EventArgs e)
    {
        Loc.Instance.PropertyChanged -= OnCultureChangedForSyntaxColorCombo;
    }

    /// <summary>
    /// With nothing selected there is nothing to scroll to; the null column argument scrolls only
    /// to the row.
    /// </summary>
    private static void ScrollSelectedPatternIntoView(DataGrid patternsGrid)
    {
        var selected = patternsGrid.SelectedItem;
        if (selected != null)
        {
            patternsGrid.ScrollIntoView(selected, null);
        }
    }

    private static void NotifyViewModelClosing(StringSetViewModel vm)
    {
        vm.OnWindowClosing();
    }

    /// <summary>
    /// Returns null when the window has no top level or the user cancels. Otherwise it returns the
    /// local path of the single chosen .tss file.
    /// </summary>
    private async Task<string?> PickOpenTssFileAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return null;
        }
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.Instance["StringSetWindow.Picker.OpenTss.Title"],
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Loc.Instance["StringSetWindow.Picker.TssFileType.Label"]) { Patterns = new[] { "*.tss" } }
            }
        });
        // An empty result list means the picker was dismissed without a choice.
        return files.Count > 0 ? files[0].Path.LocalPath : null;
    }

    private async Task<string?> PickSaveTssFileAsync(string defaultName)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return null;
        }
        // The save picker yields null on cancel, which the null-conditional below turns into a
        // null path.
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.Instance["StringSetWindow.Picker.SaveTss.Title"],
            SuggestedFileName = defaultName,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(Loc.Instance["StringSetWindow.Picker.TssFileType.Label"]) { Patterns = new[] { "*.tss" } }
            }
        });
        return file?.Path.LocalPath;
    }

    /// <summary>
    /// No type filter is set, so any file can be chosen.
    /// </summary>
    private async Task<string?> PickOpenTextFileAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return null;
        }
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.Instance["StringSetWindow.Picker.OpenText.Title"],
            AllowMultiple = false
        });
        return files.Count > 0 ? files[0].Path.LocalPath : null;
    }

    private async Task<bool> ConfirmAsync(string message)
    {
        return await MessageDialog.ConfirmAsync(this, message, null);
    }

    private async Task<bool> ConfirmWithCheckBoxAsync(string message, string checkBoxLabel)
    {
        return await ConfirmWithCheckBoxDialog.ShowAsync(this, message, checkBoxLabel, null);
    }

    private async Task ShowWarningAsync(string message)
    {
        await MessageDialog.ShowAsync(this, message, Loc.Instance["MsgBox.StringSet.WarningTitle.Text"], MessageDialogIcon.Warning, false);
    }

    /// <summary>
    /// The parameter order differs from MessageDialog.PromptAsync, which takes the title last; the
    /// arguments are reordered here.
    /// </summary>
    private async Task<string?> PromptAsync(string title, string message, string defaultText)
    {
        return await MessageDialog.PromptAsync(this, message, defaultText, title);
    }

    /// <summary>
    /// If there is no top level or no clipboard, the text is silently dropped.
    /// </summary>
    private async Task SetClipboardTextAsync(string text)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard != null)
        {
            await topLevel.Clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Returns null both when no clipboard is available and when the clipboard holds no text.
    /// </summary>
    private async Task<string?> GetClipboardTextAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard == null)
        {
            return null;
        }
        return await topLevel.Clipboard.TryGetTextAsync();
    }

    private async Task<string?> PickOpenCsvFileAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return null;
        }
        // The second filter, "*", lets a file with any extension be picked.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.Instance["StringSetWindow.Picker.OpenCsv.Title"],
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Loc.Instance["Common.Picker.CsvTsvTxt.Label"]) { Patterns = new[] { "*.csv", "*.tsv", "*.txt" } },
                new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = new[] { "*" } }
            }
        });
        return files.Count > 0 ? files[0].Path.LocalPath : null;
    }

    private async Task<string?> PickSaveCsvFileAsync(string defaultName)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return null;
        }
        // Two choices are offered, .csv and .tsv, with defaultName as the suggested name.
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.Instance["StringSetWindow.Picker.SaveCsv.Title"],
            SuggestedFileName = defaultName,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(Loc.Instance["Common.Picker.Csv.Label"]) { Patterns = new[] { "*.csv" } },
                new FilePickerFileType(Loc.Instance["Common.Picker.Tsv.Label"]) { Patterns = new[] { "*.tsv" } }
            }
        });
        return file?.Path.LocalPath;
    }

    /// <summary>
    /// Exposes the view model's diff lines for the left test editor.
    /// </summary>
    private static IReadOnlyList<CompareLine> GetTestDiffLeft(StringSetViewModel vm)
    {
        return vm.TestDiffLeft;
    }

    /// <summary>
    /// Exposes the view model's diff lines for the right test editor.
    /// </summary>
    private static IReadOnlyList<CompareLine> GetTestDiffRight(StringSetViewModel vm)
    {
        return vm.TestDiffRight;
    }

    private void OnTestDiffChanged(object? sender, EventArgs e)
    {
        // Only the background layer of each editor's text view is invalidated, so it repaints with
        // the new diff lines. The null-conditional calls skip editors that do not exist yet.
        TextBoxTest?.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        TextBoxTestAns?.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    /// <summary>
    /// The timer is stopped as well as the event being unsubscribed, so a pending debounce tick
    /// cannot fire after detaching.
    /// </summary>
    private void DetachTestDiff(StringSetViewModel vm)
    {
        vm.TestDiffChanged -= OnTestDiffChanged;
        _testDiffTimer?.Stop();
    }

    /// <summary>
    /// Debounces by restarting the timer on every call, so the tick fires only 300 ms after the
    /// last call. For example, calls at 0, 100 and 250 ms produce one tick at 550 ms. The timer is
    /// created on the first call and reused after that.
    /// </summary>
    private void RestartTestDiffTimer(object? sender, EventArgs e)
    {
        if (_testDiffTimer == null)
        {
            _testDiffTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        }
        _testDiffTimer.Stop();
        // Removing the handler before adding it keeps exactly one Tick subscription; without this,
        // each restart would add another copy and the tick handler would run several times.
        _testDiffTimer.Tick -= OnTestDiffTimerTick;
        _testDiffTimer.Tick += OnTestDiffTimerTick;
        _testDiffTimer.Start();
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught and logged here instead of
    /// escaping to the dispatcher.
    /// </summary>
    private async void OnHeartResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            // If no settings repository is available, the reset runs without asking. A
            // confirmation is requested only when the ConfirmDelete setting is on.
            if (repo != null)
            {
                var settings = await repo.LoadAsync(default);
                if (settings.General.ConfirmDelete)
                {
                    var confirmed = await MessageDialog.ConfirmAsync(
                        this,
                        Loc.Instance["MsgBox.HeartReset.Confirm.Text"],
                        Loc.Instance["MsgBox.HeartReset.Title.Text"]);
                    if (!confirmed)
                    {
                        return;
                    }
                }
            }
            (DataContext as StringSetViewModel)?.ResetHeartsCommand.Execute(null);
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_OnHeartResetClick", string.Empty);
        }
    }

    private async void OnSplitterResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            // Unlike the heart reset, a missing repository aborts the whole reset, because the
            // cleared values must be saved.
            if (repo == null)
            {
                return;
            }
            var settings = await repo.LoadAsync(default);
            if (settings.General.ConfirmDelete)
            {
                var confirmed = await MessageDialog.ConfirmAsync(
                    this,
                    Loc.Instance["MsgBox.SplitterReset.Confirm.Text"],
                    Loc.Instance["MsgBox.SplitterReset.Title.Text"]);
                if (!confirmed)
                {
                    return;
                }
            }

            // The four splitter values are set to -1 and saved before any live grid is touched.
            // The saved pattern-list column widths are not changed.
            settings.Splitters.StringSet_LeftCol_SearchSubst = -1;
            settings.Splitters.StringSet_RightCol_TestResult = -1;
            settings.Splitters.StringSet_EditArea_LeftRight = -1;
            settings.Splitters.StringSet_MainContent_PatternList = -1;
            await repo.SaveAsync(settings, default);

            // The count checks guard the indexes 0 and 2 used below, so a grid with fewer
            // definitions is skipped.
            if (SearchSubstColGrid != null && SearchSubstColGrid.RowDefinitions.Count >= 3)
            {
                SearchSubstColGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                if (DataContext != null)
                {
                    // Row 2's height is bound again to SelectedPattern.ShowSubstCard through the
                    // star-or-zero converter, so after the reset the row still follows the view
                    // model flag. A fixed height here would break that link.
                    SearchSubstColGrid.RowDefinitions[2][!RowDefinition.HeightProperty] = new Binding("SelectedPattern.ShowSubstCard")
                    {
                        Source = DataContext,
                        Converter = BoolToGridLengthConverter.StarOrZero
                    };
                }
            }
            if (TestResultColGrid != null && TestResultColGrid.RowDefinitions.Count >= 3)
            {
                TestResultColGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                TestResultColGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
            }
            if (EditAreaGrid != null && EditAreaGrid.ColumnDefinitions.Count >= 3)
            {
                EditAreaGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                EditAreaGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            }

            ApplySwapLayout(null);

            // Measure and arrange are invalidated on each grid that exists, and UpdateLayout then
            // forces an immediate layout pass so the restored sizes appear at once.
            foreach (var grid in new[] { SearchSubstColGrid, TestResultColGrid, EditAreaGrid, MainContentGrid })
            {
                if (grid != null)
                {
                    grid.InvalidateMeasure();
                    grid.InvalidateArrange();
                }
            }
            MainContentGrid?.UpdateLayout();
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_OnSplitterResetClick", string.Empty);
        }
    }

    /// <summary>
    /// Builds a read-only cell whose Text is bound to textPath relative to the cell's DataContext,
    /// so each row shows its own item's value. IsTabStop is false so keyboard navigation does not
    /// stop on the cell.
    /// </summary>
    private static TextBlock BuildTextCell(string textPath)
    {
        var textBlock = new TextBlock { IsTabStop = false };
        textBlock.Bind(TextBlock.TextProperty, new Binding(textPath));
        return textBlock;
    }
}
