using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using GarbeNex.App;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class StringSetWindow : Window
{
    // ===== Syntax colors: combo width stabilization =====

    /// <summary>
    /// Sizes <see cref="ComboBoxSyntaxColor"/> so that its widest item fits.
    /// The chrome width (combo width minus the selected item's text width) is measured once;
    /// while the combo is not laid out yet, the measurement is retried on the dispatcher up to three times.
    /// The minimum width becomes the widest item text plus that chrome width.
    /// </summary>
    private void ApplySyntaxColorComboWidth()
    {
        var combo = ComboBoxSyntaxColor;
        if (combo is null || DataContext is not StringSetViewModel vm)
            return;
        if (vm.SyntaxColorItems.Count == 0)
            return;

        var typeface = new Typeface(combo.FontFamily, combo.FontStyle, combo.FontWeight, FontStretch.Normal);
        double TextWidth(string text) => new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            combo.FontSize,
            null).Width;

        // The chrome width is cached for the window's lifetime. Later calls only re-measure the
        // item texts, so the width the combo already has does not feed back into the result.
        if (_syntaxComboChromeWidth is null)
        {
            // When nothing is selected, the empty text makes the chrome equal to the whole combo
            // width.
            var selectedText = (combo.SelectedItem as SyntaxColorItem)?.DisplayName ?? string.Empty;
            // A control that is not laid out yet has no width; try again later (until the retry cap).
            var chrome = combo.Bounds.Width - TextWidth(selectedText);
            // While the combo is not laid out, its width is 0, so the chrome would come out
            // negative. After three failed retries the method gives up and MinWidth stays
            // unchanged.
            if (combo.Bounds.Width <= 0 || chrome <= 0)
            {
                if (++_syntaxComboWidthRetry <= 3)
                    Dispatcher.UIThread.Post(ApplySyntaxColorComboWidth, DispatcherPriority.Loaded);
                return;
            }
            _syntaxComboChromeWidth = chrome;
        }

        var maxText = 0.0;
        foreach (var item in vm.SyntaxColorItems)
        {
            var w = TextWidth(item.DisplayName);
            if (w > maxText)
                maxText = w;
        }

        // Ceiling rounds up so the widest text is never clipped by a fraction of a pixel. Example:
        // 143.2 + 28.5 gives a MinWidth of 172.
        combo.MinWidth = System.Math.Ceiling(maxText + _syntaxComboChromeWidth.Value);
    }

    /// <summary>
    /// Applies the selected pattern's syntax color language to the search, substitute, test and result editors.
    /// </summary>
    private void ApplySyntaxColorToEditors(StringSetViewModel vm)
    {
        var lang = vm.SelectedPattern?.SyntaxColorLanguage;
        var editors = new[] { TextBoxSearch, TextBoxSubst, TextBoxTest, TextBoxTestAns };
        foreach (var editor in editors)
        {
            if (editor is not null)
                SyntaxHighlightService.AttachByLanguage(editor, lang);
        }
    }

    // ===== Editor/View one-way synchronization handler (property changes on the VM side) =====
    /// <summary>
    /// Mirrors changes of the VM's test input and test output into the test editors.
    /// </summary>
    private void OnVmPropertyChanged_TestTexts(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not StringSetViewModel vm)
            return;
        if (e.PropertyName == nameof(StringSetViewModel.TestInput))
            ApplyTestInputToEditor(vm);
        else if (e.PropertyName == nameof(StringSetViewModel.TestOutput))
            ApplyTestOutputToEditor(vm);
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the previously tracked pattern to the currently selected one.
    /// </summary>
    private void RebindSelectedPatternSubscription(StringSetViewModel vm)
    {
        // The old pattern is unsubscribed first. Otherwise a pattern that is no longer selected
        // would keep pushing its text into the editors and would stay referenced by this window.
        if (_subscribedPatternForSync is not null)
            _subscribedPatternForSync.PropertyChanged -= OnPatternPropertyChanged;
        _subscribedPatternForSync = vm.SelectedPattern;
        if (_subscribedPatternForSync is not null)
            _subscribedPatternForSync.PropertyChanged += OnPatternPropertyChanged;
    }

    /// <summary>
    /// PatternEntryViewModel.Search/Subst One-way synchronization (VM → AvalonEdit Editor).
    /// Equal check avoids feedback loops.
    /// </summary>
    private void OnPatternPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PatternEntryViewModel pattern)
            return;

        if (e.PropertyName == nameof(PatternEntryViewModel.Search) && TextBoxSearch is not null)
        {
            // While the editor itself is writing Search into the VM, the echoed change is dropped
            // so the caret and undo state of the text being typed are kept.
            if (_isUpdatingSearchFromEditor)
                return;
            var newText = BuildDisplayText(pattern.Search);
            // The text is assigned only when it differs, because replacing an editor's text resets
            // its caret and selection.
            if (TextBoxSearch.Text != newText)
            {
                // Suppress the editor's TextChanged from writing back to the VM.
                _suppressSearchSync = true;
                try
                {
                    TextBoxSearch.Text = newText;
                }
                finally
                {
                    // The flag is cleared in finally so that an exception from the assignment
                    // cannot leave editor-to-VM sync switched off for good.
                    _suppressSearchSync = false;
                }
            }
        }
        else if (e.PropertyName == nameof(PatternEntryViewModel.Subst) && TextBoxSubst is not null)
        {
            if (_isUpdatingSubstFromEditor)
                return;
            var newText = BuildDisplayText(pattern.Subst);
            if (TextBoxSubst.Text != newText)
            {
                _suppressSubstSync = true;
                try
                {
                    TextBoxSubst.Text = newText;
                }
                finally
                {
                    _suppressSubstSync = false;
                }
            }
        }
        else if (e.PropertyName == nameof(PatternEntryViewModel.SyntaxColorLanguage))
        {
            // Language changed → reflect the syntax highlighting in the editors immediately.
            if (DataContext is StringSetViewModel currVm)
                ApplySyntaxColorToEditors(currVm);
        }
    }

    /// <summary>Mass synchronize a ViewModel's Search / Subst → View's Editors.</summary>
    private void ApplyPatternTextsToEditors(StringSetViewModel vm)
    {
        var pattern = vm.SelectedPattern;

        if (TextBoxSearch is not null && !_isUpdatingSearchFromEditor)
        {
            var s = BuildDisplayText(pattern?.Search);
            if (TextBoxSearch.Text != s)
            {
                _suppressSearchSync = true;
                try { TextBoxSearch.Text = s; } finally { _suppressSearchSync = false; }
            }
        }

        if (TextBoxSubst is not null && !_isUpdatingSubstFromEditor)
        {
            var s = BuildDisplayText(pattern?.Subst);
            if (TextBoxSubst.Text != s)
            {
                _suppressSubstSync = true;
                try { TextBoxSubst.Text = s; } finally { _suppressSubstSync = false; }
            }
        }
    }

    // ===== Test Sample / Test Result Editor One-way Synchronization (VM → AvalonEdit Editor) =====

    /// <summary>
    /// Mirror the VM-side test input into the editor (<see cref="TextBoxTest"/>).
    /// </summary>
    private void ApplyTestInputToEditor(StringSetViewModel vm)
    {
        if (TextBoxTest is null)
            return;
        if (_isUpdatingTestFromEditor)
            return;
        var newText = BuildDisplayText(vm.TestInput);
        if (TextBoxTest.Text != newText)
        {
            _suppressTestSync = true;
            try { TextBoxTest.Text = newText; } finally { _suppressTestSync = false; }
        }
    }

    /// <summary>
    /// Mirror the VM-side test result <see cref="StringSetViewModel.TestOutput"/> into the editor (<see cref="TextBoxTestAns"/>).
    /// </summary>
    private void ApplyTestOutputToEditor(StringSetViewModel vm)
    {
        if (TextBoxTestAns is null)
            return;
        if (_isUpdatingTestAnsFromEditor)
            return;
        var newText = BuildDisplayText(vm.TestOutput);
        if (TextBoxTestAns.Text != newText)
        {
            _suppressTestAnsSync = true;
            try { TextBoxTestAns.Text = newText; } finally { _suppressTestAnsSync = false; }
        }
    }

    /// <summary>
    /// Applies the encoding defaults from the stored settings (<c>AppSettings.Encoding</c>) to the VM.
    /// On failure the VM keeps its initial values.
    /// </summary>
    private void ApplyEncodingDefaultsBestEffort(StringSetViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            // LoadAsync runs on the thread pool, and the UI thread blocks on the result. Awaiting
            // it directly on the UI thread could deadlock if it resumes on the dispatcher.
            var loaded = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            vm.ApplyEncodingDefaults(loaded.Encoding);
        }
        catch
        {
            /* Reading failure is ignored (leave the VM side init as it is) */
        }
    }

    private void ApplyTextTestHorizontalScrollBestEffort(StringSetViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            var loaded = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            // Take the horizontal scroll and compare options for the test text from the general settings.
            vm.TextTestHorizontalScroll = loaded.General.TextTestHorizontalScroll;
            vm.CompareTestTextAndResult = loaded.General.CompareTestTextAndResult;
        }
        catch { /* Reading failure is ignored (the VM keeps its current values) */ }
    }

    /// <summary>
    /// Rebuilds the columns of <see cref="MainContentGrid"/> and places the left and right panes
    /// in normal or swapped order. Without <paramref name="forceSwap"/>, the order and the pixel width
    /// of the pane column are read from the stored settings.
    /// </summary>
    public void ApplySwapLayout(bool? forceSwap = null)
    {
        try
        {
            bool swap;
            // This width is used when forceSwap is given or when the stored width is not positive.
            var restoredWidth = 280.0; // DefaultPatternListWidth

            if (forceSwap.HasValue)
            {
                swap = forceSwap.Value;
            }
            else
            {
                var repo = AppServices.SettingsRepository;
                if (repo is null) return;
                var loaded = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
                swap = loaded.Advanced.SwapStringSetLayout;
                
                var storedWidth = loaded.Splitters.StringSet_MainContent_PatternList;
                if (storedWidth > 0) restoredWidth = storedWidth;
            }

            // The columns are rebuilt in the same order as the Grid.SetColumn calls, so the panes
            // and the pixel and star widths stay consistent. Index 1 is always the Auto column for
            // the splitter.
            MainContentGrid.ColumnDefinitions.Clear();
            if (swap)
            {
                // [Right Pane][Splitter][Left Pane]
                Grid.SetColumn(LeftPane, 2);
                Grid.SetColumn(RightPane, 0);
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(restoredWidth, GridUnitType.Pixel));
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            }
            else
            {
                // [Left Pane][Splitter][Right Pane]
                Grid.SetColumn(LeftPane, 0);
                Grid.SetColumn(RightPane, 2);
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                MainContentGrid.ColumnDefinitions.Add(new ColumnDefinition(restoredWidth, GridUnitType.Pixel));
            }
        }
        catch
        {
            /* Just in case it's a failure, the XAML default will be maintained as it is */
        }
    }

    /// <summary>Applies the layout order stored in the settings.</summary>
    private void ApplySwapLayoutBestEffort() => ApplySwapLayout();

    /// <summary>
    /// The pixel-width column of the pattern list pane: ApplySwapLayout puts it at index 2 in the
    /// normal order and at index 0 in the swapped layout.
    /// </summary>
    private ColumnDefinition PatternListColumn => MainContentGrid.ColumnDefinitions[
        MainContentGrid.ColumnDefinitions[0].Width.GridUnitType == GridUnitType.Pixel ? 0 : 2];

    /// <summary>
    /// Adds file drag-over and drop handlers to the Search, Subst and Test editors.
    /// The test result editor gets none.
    /// </summary>
    private void WireDropHandlers(StringSetViewModel vm)
    {
        var pairs = new[]
        {
            ("TextBoxSearch", "Search"),
            ("TextBoxSubst", "Subst"),
            ("TextBoxTest", "Test"),
        };
        foreach (var (name, target) in pairs)
        {
            // The tuple element is copied into a local so that each drop lambda keeps its own
            // target name.
            var capturedTarget = target; // captured by the drop handler
            if (this.FindControl<TextEditor>(name) is TextEditor te)
            {
                te.AddHandler(DragDrop.DragOverEvent, OnDragOver);
                // The handler captures the view model passed here. If DataContext is replaced
                // later, drops still go to this view model.
                te.AddHandler(DragDrop.DropEvent, (_, de) => OnDropTextBox(de, vm, capturedTarget));
            }
        }
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is allowed only for file drops, so dragged plain text is refused over these
        // editors.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private static void OnDropTextBox(DragEventArgs e, StringSetViewModel vm, string target)
    {
        if (!e.DataTransfer.Contains(DataFormat.File))
            return;
        // Only the first dropped file is loaded, and any others are ignored.
        var item = e.DataTransfer.GetItems(DataFormat.File)?.FirstOrDefault();
        var file = item?.TryGetFile();
        if (file is null)
            return;
        // The call is not awaited, so the drop is marked handled before the load completes.
        vm.LoadFileAsync(file.Path.LocalPath, target);
        e.Handled = true;
    }

    /// <summary>
    /// In the editable editors, <c>Ctrl+R</c> inserts a carriage return and <c>Ctrl+N</c> a line feed
    /// at the caret, which is then placed after the inserted character.
    /// </summary>
    private void OnEditTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        string? newline = null;
        // The modifiers must be exactly Control, so Ctrl+Shift+R or Ctrl+Shift+N fall through to
        // other handlers.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.R)
            newline = "\r";
        else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.N)
            newline = "\n";
        if (newline is null)
            return;
        if (sender is TextEditor te && te.Document != null)
        {
            var offset = te.CaretOffset;
            te.Document.Insert(offset, newline);
            // The caret is moved past the inserted character explicitly; the new offset is the old
            // one plus 1.
            te.CaretOffset = offset + newline.Length;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Applies the encoding settings from the stored settings (<c>AppSettings.Encoding</c>) to the VM.
    /// On failure the VM keeps its current values.
    /// </summary>
    private static void ApplyEncodingSettingsBestEffort(StringSetViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            var loaded = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            vm.ApplyEncodingSettings(loaded.Encoding);
        }
        catch
        {
            /* Reading failure is ignored (the VM keeps its current values) */
        }
    }

    /// <summary>Sets the minimum heights and widths of the rows and columns next to the splitters.</summary>
    private void ApplySplitterMinSizes()
    {
        try
        {
            // Each index is written only after its count check, so a layout with fewer rows or
            // columns is skipped without throwing.
            if (SearchSubstColGrid != null && SearchSubstColGrid.RowDefinitions.Count >= 1)
                SearchSubstColGrid.RowDefinitions[0].MinHeight = 80;
            if (TestResultColGrid != null && TestResultColGrid.RowDefinitions.Count >= 3)
            {
                TestResultColGrid.RowDefinitions[0].MinHeight = 80;
                TestResultColGrid.RowDefinitions[2].MinHeight = 80;
            }
            if (EditAreaGrid != null && EditAreaGrid.ColumnDefinitions.Count >= 3)
            {
                EditAreaGrid.ColumnDefinitions[0].MinWidth = 180;
                EditAreaGrid.ColumnDefinitions[2].MinWidth = 180;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_ApplySplitterMinSizes");
        }
    }

    /// <summary>
    /// The splitter leaves rows 0 and 2 in pixel-sized stars, and row 2's ShowSubstCard binding
    /// sets 1* again at the next row or type change; row 0 is rescaled against a 1* row 2 here, so
    /// the proportion survives the binding.
    /// </summary>
    private void OnSearchSubstSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        var rows = SearchSubstColGrid.RowDefinitions;
        if (rows[0].Height.IsStar && rows[2].Height.IsStar && rows[2].Height.Value > 0)
        {
            rows[0].Height = new GridLength(rows[0].Height.Value / rows[2].Height.Value, GridUnitType.Star);
            rows[2].SetCurrentValue(RowDefinition.HeightProperty, new GridLength(1, GridUnitType.Star));
        }
    }

    private void TrySaveSplitterPositions()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            double? leftColRatio = null, rightColRatio = null, editAreaRatio = null;
            if (SearchSubstColGrid != null && SearchSubstColGrid.RowDefinitions.Count >= 3)
            {
                var r0 = SearchSubstColGrid.RowDefinitions[0].Height;
                var r2 = SearchSubstColGrid.RowDefinitions[2].Height;
                // The ratio is the top row's share of the two rows. Example: 1* and 3* give 0.25.
                // Row 2 must be positive so that a collapsed bottom row is not saved as a full
                // ratio of 1, and the saved ratio leaves the replacement pane 200 px: its heading,
                // options (at most 100 px), ruler and one line of its editor.
                if (r0.GridUnitType == GridUnitType.Star && r2.GridUnitType == GridUnitType.Star && r2.Value > 0)
                {
                    var sum = r0.Value + r2.Value;
                    var shown = SearchSubstColGrid.RowDefinitions[0].ActualHeight + SearchSubstColGrid.RowDefinitions[2].ActualHeight;
                    if (sum > 0 && shown > 400) leftColRatio = Math.Min(r0.Value / sum, 1 - 200 / shown);
                }
            }
            if (TestResultColGrid != null && TestResultColGrid.RowDefinitions.Count >= 3)
            {
                var r0 = TestResultColGrid.RowDefinitions[0].Height;
                var r2 = TestResultColGrid.RowDefinitions[2].Height;
                if (r0.GridUnitType == GridUnitType.Star && r2.GridUnitType == GridUnitType.Star)
                {
                    var sum = r0.Value + r2.Value;
                    if (sum > 0) rightColRatio = r0.Value / sum;
                }
            }
            if (EditAreaGrid != null && EditAreaGrid.ColumnDefinitions.Count >= 3)
            {
                var c0 = EditAreaGrid.ColumnDefinitions[0].Width;
                var c2 = EditAreaGrid.ColumnDefinitions[2].Width;
                if (c0.GridUnitType == GridUnitType.Star && c2.GridUnitType == GridUnitType.Star)
                {
                    var sum = c0.Value + c2.Value;
                    if (sum > 0) editAreaRatio = c0.Value / sum;
                }
            }
            double? patternListWidth = null;
            if (MainContentGrid != null && MainContentGrid.ColumnDefinitions.Count >= 3)
            {
                var pixelColumnWidth = PatternListColumn.ActualWidth;
                if (pixelColumnWidth > 0) patternListWidth = pixelColumnWidth;
            }
            List<double>? dataGridColWidths = null;
            var pdg = this.FindControl<DataGrid>("PatternsDataGrid");
            if (pdg != null && pdg.Columns.Count > 0)
            {
                dataGridColWidths = new List<double>(pdg.Columns.Count);
                foreach (var col in pdg.Columns)
                    dataGridColWidths.Add(col.ActualWidth);
            }
            // The update runs on a worker thread, and the UI thread blocks until it is done. This
            // keeps the settings write from resuming on the UI thread while it waits.
            Task.Run(async () =>
            {
                await SaveSplitterSettingsAsync(repo, leftColRatio, rightColRatio, editAreaRatio, patternListWidth, dataGridColWidths).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_TrySaveSplitterPositions");
        }
    }

    private void RestorePatternListColumnWidths(DataGrid pdg)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            var loaded = Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            var widths = loaded.Splitters.StringSet_PatternListColumnWidths;
            if (widths is null || widths.Count == 0)
                return;
            // Widths are matched to columns by index, so a list saved with a different column
            // count is ignored as a whole rather than applied to the wrong columns.
            if (pdg.Columns.Count != widths.Count)
                return;
            for (int i = 0; i < pdg.Columns.Count; i++)
            {
                // Zero or negative widths leave that column at its layout default.
                if (widths[i] > 0)
                    pdg.Columns[i].Width = new DataGridLength(widths[i]);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_RestorePatternListColumnWidths");
        }
    }

    private void TryRestoreSplitterPositions()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
                return;
            var loaded = Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            var leftRatio = loaded.Splitters.StringSet_LeftCol_SearchSubst;
            if (leftRatio > 0 && leftRatio < 1 && SearchSubstColGrid != null && SearchSubstColGrid.RowDefinitions.Count >= 3)
            {
                // The saved value is the top row's share of both rows, while the bottom row keeps
                // its own star value from the layout, so the top row gets ratio/(1-ratio) stars to
                // restore that share against a bottom row of 1 star. Example: 0.25 becomes 0.333
                // stars, and 0.333/(0.333+1) = 0.25. This holds only while row 2 is 1*.
                SearchSubstColGrid.RowDefinitions[0].Height = new GridLength(leftRatio / (1 - leftRatio), GridUnitType.Star);
            }
            var rightRatio = loaded.Splitters.StringSet_RightCol_TestResult;
            if (rightRatio > 0 && rightRatio < 1 && TestResultColGrid != null && TestResultColGrid.RowDefinitions.Count >= 3)
            {
                // Here both rows are rewritten, so the ratio and its complement can be used
                // directly as star values. Example: 0.6 gives 0.6* and 0.4*.
                TestResultColGrid.RowDefinitions[0].Height = new GridLength(rightRatio, GridUnitType.Star);
                TestResultColGrid.RowDefinitions[2].Height = new GridLength(1 - rightRatio, GridUnitType.Star);
            }
            var editArea = loaded.Splitters.StringSet_EditArea_LeftRight;
            if (editArea > 0 && editArea < 1 && EditAreaGrid != null && EditAreaGrid.ColumnDefinitions.Count >= 3)
            {
                EditAreaGrid.ColumnDefinitions[0].Width = new GridLength(editArea, GridUnitType.Star);
                EditAreaGrid.ColumnDefinitions[2].Width = new GridLength(1 - editArea, GridUnitType.Star);
            }
            var patternListWidth = loaded.Splitters.StringSet_MainContent_PatternList;
            if (patternListWidth > 0 && MainContentGrid != null && MainContentGrid.ColumnDefinitions.Count >= 3)
            {
                PatternListColumn.Width = new GridLength(patternListWidth, GridUnitType.Pixel);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_TryRestoreSplitterPositions");
        }
    }

    private async void OnSettingsButtonTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not StringSetViewModel vm)
            return;
        try
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                // Find the main window of the desktop application.
                var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime
                        as IClassicDesktopStyleApplicationLifetime)
                    ?.Windows
                    .OfType<MainWindow>()
                    .FirstOrDefault();

                if (mainWindow?.DataContext is MainViewModel mainVm)
                {
                    // Show the reset confirmation over this window, then restore the original handler.
                    var originalConfirm = mainVm.ConfirmRequestedAsync;
                        mainVm.ConfirmRequestedAsync = async (msg) => await MessageDialog.ConfirmAsync(this, msg);
                    try
                    {
                        await mainVm.PerformSettingsResetAsync();
                    }
                    finally
                    {
                        mainVm.ConfirmRequestedAsync = originalConfirm;
                    }
                }
            }

            // The settings dialog opens after a Shift-click reset as well as after a plain click.
            if (vm.OpenSettingsCommand.CanExecute(null))
                await vm.OpenSettingsCommand.ExecuteAsync(null);
            e.Handled = true;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "StringSetWindow_OnSettingsButtonTapped");
        }
    }
}
