using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.Views;

public partial class OptionWindow : Window
{
    private bool _isReallyClosing;

    public OptionWindow()
    {
        InitializeComponent();
        // Both exclusion grids get the check-column behaviour once, at construction, before any
        // rows are bound.
        DataGridCheckColumnHelper.Attach(ExclusionFolderGrid);
        DataGridCheckColumnHelper.Attach(ExclusionFileGrid);
    }

    private void OnShowToolTipsCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
            AppServices.ShowToolTipsEnabled = cb.IsChecked ?? false;
    }

    private void OnEmphasizeHeaderCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
        {
            AppServices.EmphasizeHeaderEnabled = cb.IsChecked ?? false;
            // The header emphasis is baked into the theme, so the current theme is reapplied for
            // the change to show.
            if (DataContext is OptionViewModel vm) vm.ReapplyCurrentTheme();
        }
    }

    private void OnSyntaxColorSampleRefreshRequested()
    {
        if (DataContext is OptionViewModel vm)
            RefreshSyntaxColorSamples(vm);
    }

    // Annotated, repaintable sample for the marker colour in the colour panel.
    // Annotated at authoring time so a live ShowLineEndingMarkers
    // toggle repaints it through the shared registration.
    private static string MarkerSampleText() =>
        TextViewModel.AnnotateNewlines(Loc.Instance["OptionWindow.TabColorMarkerSample.Text"] ?? string.Empty);

    // Both sample editors re-render synchronously with the in-window draft so
    // any colour-affecting edit is visible right away.
    private void RefreshSyntaxColorSamples(OptionViewModel vm)
    {
        var draft = vm.Settings?.SyntaxHighlight;
        // Without a syntax-highlight draft there is nothing to render from, and the samples are
        // left as they are.
        if (draft == null) return;
        // Text is only assigned when it differs, so an unchanged sample keeps its caret and scroll
        // position and avoids a full document reset.
        if (SyntaxSampleCSharpEditor.Text != vm.SyntaxSampleCSharp)
            SyntaxSampleCSharpEditor.Text = vm.SyntaxSampleCSharp;
        if (SyntaxSampleMarkdownEditor.Text != vm.SyntaxSampleMarkdown)
            SyntaxSampleMarkdownEditor.Text = vm.SyntaxSampleMarkdown;
        // Highlighting is applied after the text is in place, so it styles the current sample and
        // not the previous one.
        SyntaxHighlightService.ApplySample(SyntaxSampleCSharpEditor, draft, "csharp");
        SyntaxHighlightService.ApplySample(SyntaxSampleMarkdownEditor, draft, "markdown");
        AvaloniaEditMarkerHelper.MakeSampleTabSkipped(SyntaxSampleCSharpEditor);
        AvaloniaEditMarkerHelper.MakeSampleTabSkipped(SyntaxSampleMarkdownEditor);
    }

    // Fix the samples card (min = its chrome + sample heights) and give the
    // categories card exactly the remaining area as its cap so its own
    // ScrollViewer absorbs any further shrink.
    private void ClampSyntaxColorCategoriesHeight()
    {
        var grid = SyntaxColorRightColumn;
        var available = grid.Bounds.Height;
        // Before the first layout pass, Bounds is zero. Skipping here keeps MaxHeight from being
        // driven down to MinHeight; the SizeChanged handler runs the clamp again once real bounds
        // exist.
        if (double.IsNaN(available) || available <= 0) return;
        var card = SyntaxColorSampleCard;
        // Example: padding 8+8, border 1+1, header 20, two editors of 100 each and row spacing 4×2
        // give 246. With 600 available and column spacing 8, the categories card is capped at 346.
        double cardChrome = card.Padding.Top + card.Padding.Bottom +
                            card.BorderThickness.Top + card.BorderThickness.Bottom +
                            SyntaxColorSampleHeader.DesiredSize.Height +
                            SyntaxSampleCSharpEditor.MinHeight +
                            SyntaxSampleMarkdownEditor.MinHeight +
                            SyntaxColorSampleGrid.RowSpacing * 2;
        // The column's own row spacing sits between the two cards, so it is subtracted as well.
        var catMax = available - cardChrome - grid.RowSpacing;
        var cats = SyntaxColorCategoriesCard;
        // The cap never drops below the card's MinHeight. Once the column is too short, the
        // categories card keeps its minimum and the column overflows instead of collapsing it.
        cats.MaxHeight = Math.Max(cats.MinHeight, catMax);
    }

    private void OnSyntaxColorRightColumnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ClampSyntaxColorCategoriesHeight();
    }

    private void OnVisualMarkerCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as OptionViewModel)?.ApplyAppearanceTogglesNow();
    }

    private void OnCoordinateCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        // Apply the coordinate toggles to the singleton services the instant
        // they change.
        (DataContext as OptionViewModel)?.ApplyAppearanceTogglesNow();
    }

    private void OnShowHeaderCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb)
        {
            AppServices.ShowHeaderEnabled = cb.IsChecked ?? false;
            // The shared header visibility resource is synced right after the flag changes, so
            // open views follow it without a restart.
            App.SyncHeaderVisibilityResource();
        }
    }

    /// <summary>
    /// Apply a heavy theme reapply behind a wait cursor and a modal overlay.
    /// Deferred one cycle: a checkbox whose
    /// ToggleButton.Click runs this inline gets re-invalidated right after its
    /// handler returns, clobbering the posted wait cursor; the overlay hides
    /// input regardless.
    /// </summary>
    private bool RunHeavyThemeReapply(Action apply)
    {
        SetWaitCursor(true);
        SetHeavyApplyOverlay(true);
        // Background priority runs the apply after the current input handling completes, so the
        // wait cursor and overlay set just above stay in place for its whole duration.
        Dispatcher.UIThread.Post(() =>
        {
            // The finally block always clears the cursor and overlay, even if the apply throws, so
            // a failed reapply cannot leave the window looking busy.
            try { apply(); }
            finally { SetWaitCursor(false); SetHeavyApplyOverlay(false); }
        }, DispatcherPriority.Background);
        // The return value is always true; the apply itself runs later, so its outcome is not
        // reported here.
        return true;
    }

    private void SetHeavyApplyOverlay(bool on)
    {
        if (HeavyApplyOverlay != null) HeavyApplyOverlay.IsVisible = on;
    }

    private void SetWaitCursor(bool on)
    {
        Cursor = on ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
        if (on)
        {
            if (!Classes.Contains("wait")) Classes.Add("wait");
        }
        else
        {
            Classes.Remove("wait");
        }
        // While the pointer is over the window, the Cursor assignment above takes effect directly.
        // The direct platform call is only needed when the pointer is outside, where a deferred
        // request could leave the wait cursor stuck.
        if (IsPointerOver) return;
        var impl = PlatformImpl;
        if (impl != null) TrySetPlatformCursorDirect(impl, on ? Cursor : null);
    }

    /// <summary>
    /// The synchronous path to the window's platform surface, bypassing the
    /// compositor's deferred cursor request, so a cursor cleared while the
    /// pointer is outside the window does not stick. Internal API — every
    /// accessor is resolved leniently and a failure leaves only the
    /// Window.Cursor assignment in effect.
    /// </summary>
    private static bool TrySetPlatformCursorDirect(ITopLevelImpl platformImpl, Cursor? cursor)
    {
        // If either cached reflection accessor failed to resolve, nothing is attempted and only
        // the Window.Cursor assignment applies.
        if (s_topLevelSetCursor == null || s_cursorPlatformImpl == null) return false;
        try
        {
            // A null cursor is passed through as null, which the platform surface receives as the
            // default cursor.
            var platformCursor = cursor == null ? null : s_cursorPlatformImpl.GetValue(cursor);
            s_topLevelSetCursor.Invoke(platformImpl, new object?[] { platformCursor });
            return true;
        }
        catch (Exception)
        {
            // A fault raised off this reflection handler must never escape,
            // whatever its kind.
            return false;
        }
    }

    // <summary>Font sample text, changed when ShowLineEndingMarkers toggles.</summary>
    private static string FontSampleDisplayText()
    {
        const string FontSampleText =
            "U+005C\u3000\u3000：\\\n半角英数字：1234567890 ABcdEF\n全角英数字：１２３４５\u3000ＡＢｃｄ\n半角ｶﾅ\u3000\u3000：ｱｲｳｴｵﾊﾞﾋﾞﾌﾞﾍﾞﾎﾞ\n全角カナ\u3000：アイウエオバビブベボ\n通常字形\u3000：大女殳禸黃疒\n康煕部首\u3000：⼤⼥⽎⽱⿈⽧";
        // The annotated form is only produced while line-ending markers are enabled; otherwise the
        // raw text is shown.
        if (!AppServices.ShowLineEndingMarkersEnabled) return FontSampleText;
        return TextViewModel.AnnotateNewlines(FontSampleText);
    }

    private void RefreshFontSampleAppearance()
    {
        try
        {
            if (FontSampleBox == null) return;
            // Follow the draft: the OptionViewModel holds the unsaved Fonts
            // block; the singleton is only the pre-draft fallback.
            var vm = DataContext as OptionViewModel;
            // Without a draft Fonts block the sample is left untouched; it is not reset to the
            // singleton values.
            if (vm?.Settings?.Fonts == null) return;
            var fonts = vm.Settings.Fonts;
            // An empty or whitespace draft family falls back to the application's current mono
            // family. If both are blank, the box keeps its existing family.
            var family = !string.IsNullOrWhiteSpace(fonts.MonoFontFamily)
                ? fonts.MonoFontFamily
                : AppServices.CurrentMonoFontFamily;
            if (!string.IsNullOrWhiteSpace(family)) FontSampleBox.FontFamily = new FontFamily(family);
            // A SearchSubstFontSize of 0 keeps the sample editor's own size.
            if (fonts.SearchSubstFontSize > 0) FontSampleBox.FontSize = fonts.SearchSubstFontSize;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "OptionWindow_RefreshFontSampleAppearance", string.Empty);
        }
    }

    // Family comes in the same picker event after the ComboBox updates MVVM.
    private void OnMonoFontSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(RefreshFontSampleAppearance);

    // Size comes in the dedicated ValueChanged event, which can follow the
    // same-dispatcher-op update that raised a generic PropertyChanged.
    private void OnSearchSubstSizeValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        Dispatcher.UIThread.Post(RefreshFontSampleAppearance);

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is not OptionViewModel vm) return;
        // The view model's callbacks are wired here, not in the constructor, because DataContext
        // is only certain to be set by the time the window opens.
        vm.HeavyThemeReapplyDispatcher = RunHeavyThemeReapply;
        // Async modal choices + warning notifications.
        vm.ConfirmRequestedAsync = (msg, title) => MessageDialog.ConfirmAsync(this, msg, title);
        vm.WarnRequestedAsync = async (msg, title) =>
        {
            await MessageDialog.ShowAsync(this, msg, title, MessageDialogIcon.Warning, false);
        };
        if (FontSampleBox != null)
        {
            // Registration comes before the first Text assignment, so a later marker toggle
            // re-renders through the same text provider.
            AvaloniaEditMarkerHelper.RegisterAndApply(FontSampleBox, FontSampleDisplayText);
            // Init text in code, not XAML: the axaml loader re-indents multi-line
            // text node values even with xml:space="preserve".
            FontSampleBox.Text = FontSampleDisplayText();
            AvaloniaEditMarkerHelper.MakeSampleTabSkipped(FontSampleBox);
            // Register the font-panel editor with the coordinate host.
            EditorCoordinateHelper.Apply(FontSampleCoordinateHost);
            // Mono font family / SearchSubst size samples; the
            // live draft is reachable once the OptionViewModel is attached.
            RefreshFontSampleAppearance();
        }
        if (MarkerColorSampleEditor != null)
        {
            AvaloniaEditMarkerHelper.RegisterAndApplyAsSample(MarkerColorSampleEditor, MarkerSampleText);
            MarkerColorSampleEditor.Text = MarkerSampleText();
            AvaloniaEditMarkerHelper.MakeSampleTabSkipped(MarkerColorSampleEditor);
            // A marker-only colour sample, so only selection colours are registered.
            EditorCoordinateHelper.RegisterSelectionColorsOnly(MarkerColorSampleEditor, this);
        }
        // The initial render happens before the refresh event is subscribed, so the samples are
        // populated even if the view model never raises the event.
        RefreshSyntaxColorSamples(vm);
        vm.SyntaxColorSampleRefreshRequested += OnSyntaxColorSampleRefreshRequested;
        SyntaxColorRightColumn.SizeChanged += OnSyntaxColorRightColumnSizeChanged;
        // This first clamp covers the case where the column already has its final size and
        // SizeChanged may not fire again.
        ClampSyntaxColorCategoriesHeight();
        // Sample editors are not marker-registered (so live toggles never touch
        // them); register only their selection colours.
        if (SyntaxSampleCSharpEditor != null)
            EditorCoordinateHelper.RegisterSelectionColorsOnly(SyntaxSampleCSharpEditor, this);
        if (SyntaxSampleMarkdownEditor != null)
            EditorCoordinateHelper.RegisterSelectionColorsOnly(SyntaxSampleMarkdownEditor, this);
        // Everything subscribed or registered above is released on close. The shared helpers would
        // otherwise keep references to these editors after the window is gone.
        Closed += (_, _) =>
        {
            vm.SyntaxColorSampleRefreshRequested -= OnSyntaxColorSampleRefreshRequested;
            SyntaxColorRightColumn.SizeChanged -= OnSyntaxColorRightColumnSizeChanged;
            SyntaxHighlightService.Detach(SyntaxSampleCSharpEditor);
            SyntaxHighlightService.Detach(SyntaxSampleMarkdownEditor);
            AvaloniaEditMarkerHelper.Unregister(FontSampleBox);
            AvaloniaEditMarkerHelper.Unregister(MarkerColorSampleEditor);
            // Full re-stain so the main editors follow highlight pattern /
            // scheme edits made in the Color tab.
            if (vm.SyntaxColorChangedSinceOpen)
                SyntaxHighlightService.ReapplyAll();
        };

        vm.RequestOpenFilePicker = async key =>
        {
            // A key of the form "exclude:ext1;ext2" opens a picker filtered to those extensions.
            // Any other key except "bgm" falls through to the executable filter.
            if (!string.IsNullOrEmpty(key) && key.StartsWith("exclude:", StringComparison.Ordinal))
            {
                // 指定拡張子：ユーザーが設定した拡張子のみを適用対象とした
                // フィルタ付きダイアログを表示する。
                // 区切りはセミコロン・カンマ両対応。
                var exts = key.Substring("exclude:".Length).Trim();
                var typesExclude = new List<FilePickerFileType>();
                if (!string.IsNullOrWhiteSpace(exts))
                {
                    // Both semicolons and commas are accepted as separators. Empty and
                    // whitespace-only entries are dropped, so "a;;b," yields two patterns.
                    var pat = exts.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                    // If no usable pattern remains, only the all-files filter is offered.
                    if (pat.Length > 0)
                        typesExclude.Add(new FilePickerFileType(string.Format(Loc.Instance["OptionWindow.Picker.SpecifiedExt.Format"], exts)) { Patterns = pat });
                }
                typesExclude.Add(new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = new[] { "*" } });
                var optionsExclude = new FilePickerOpenOptions
                {
                    Title = Loc.Instance["OptionWindow.Picker.SelectExclude.Title"],
                    FileTypeFilter = typesExclude,
                    AllowMultiple = false
                };
                var pick = await StorageProvider.OpenFilePickerAsync(optionsExclude);
                // Cancelling the picker yields null, not an empty path.
                return pick.Count > 0 ? pick[0].Path.LocalPath : null;
            }
            var types = key == "bgm"
                ? new List<FilePickerFileType>
                {
                    new(Loc.Instance["OptionWindow.Picker.AudioFiles.Label"]) { Patterns = new[] { "*.wav", "*.mp3" } },
                    new(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = new[] { "*" } }
                }
                : new List<FilePickerFileType>
                {
                    new(Loc.Instance["OptionWindow.Picker.ExeFiles.Label"]) { Patterns = new[] { "*.exe", "*.bat", "*.cmd" } },
                    new(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = new[] { "*" } }
                };
            var options = new FilePickerOpenOptions
            {
                Title = Loc.Instance["OptionWindow.Picker.SelectFile.Title"],
                FileTypeFilter = types,
                AllowMultiple = false
            };
            var result = await StorageProvider.OpenFilePickerAsync(options);
            return result.Count > 0 ? result[0].Path.LocalPath : null;
        };

        vm.RequestOpenFolderPicker = async () =>
        {
            var options = new FolderPickerOpenOptions
            {
                Title = Loc.Instance["OptionWindow.Picker.SelectExcludeFolder.Title"],
                AllowMultiple = false
            };
            var result = await StorageProvider.OpenFolderPickerAsync(options);
            return result.Count > 0 ? result[0].Path.LocalPath : null;
        };

        vm.RequestSetClipboardText = async text =>
        {
            var clipboard = Clipboard;
            // If no clipboard is available, the export is silently skipped.
            if (clipboard == null) return;
            await clipboard.SetTextAsync(text);
        };

        // Import of the pattern lists from the previous edition's executable.
        vm.RequestMigrateTssNetPatternLists = async openedFromFileSelection =>
        {
            // The import is only allowed when the view model reports it was opened from file
            // selection; any other entry point just shows an informational message.
            if (!openedFromFileSelection)
            {
                await MessageDialog.ShowAsync(this, Loc.Instance["Migration.Error.NotFromFileSelection.Text"], null, MessageDialogIcon.Information, false);
                return;
            }
            var provider = StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = Loc.Instance["Migration.Picker.SelectExe.Title"],
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(Loc.Instance["Migration.Picker.ExeType.Label"]) { Patterns = new[] { "GarbeNex.net.exe" } }
                }
            };
            var picked = await provider.OpenFilePickerAsync(options);
            if (picked.Count == 0) return;
            var exePath = picked[0].Path.LocalPath;
            var platform = AppServices.Platform;
            // Without a platform service the import is abandoned silently after the pick.
            if (platform == null) return;
            var migration = new TssNetMigrationService(new TextListService(platform));
            var candidates = migration.ScanCandidates(exePath);
            // An executable with no importable lists next to it gets a warning, not an empty
            // migration dialog.
            if (candidates.Count == 0)
            {
                await MessageDialog.ShowAsync(this, Loc.Instance["Migration.Error.SourceNotFound.Text"], null, MessageDialogIcon.Warning, false);
                return;
            }
            var migrationVm = new TssNetMigrationViewModel(candidates, migration);
            await new TssNetMigrationWindow
            {
                DataContext = migrationVm,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog(this);
        };
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_isReallyClosing) return;
        // Swallow every OS close and run the ViewModel's save path; it
        // terminates with an explicit Close() back through _isReallyClosing.
        if (DataContext is OptionViewModel vm)
        {
            // Cancelling here and closing later from ReallyCloseAfterSaveAsync is what keeps the
            // window open while the async save runs; without a view model there is nothing to save
            // and the close proceeds at once.
            e.Cancel = true;
            // The task is discarded on purpose: OnClosing cannot await, and the method handles its
            // own save failure before closing.
            _ = ReallyCloseAfterSaveAsync(vm);
        }
    }

    private async Task ReallyCloseAfterSaveAsync(OptionViewModel vm)
    {
        try
        {
            await vm.SaveAsync();
        }
        catch (Exception ex)
        {
            // The error is shown before the close so the user sees why the settings were not
            // saved; the window still closes afterwards.
            await MessageDialog.ShowAsync(this, ex.Message, Loc.Instance["Window.Title.Option"], MessageDialogIcon.Error, false);
        }
        // Close even when the save failed: the dialog was swallowed by the
        // e.Cancel branch above, and an unclosable dialog after a failed
        // save would trap the user.
        _isReallyClosing = true;
        // Setting the flag first lets OnClosing return early for this Close(), so the window
        // actually shuts instead of starting another save cycle.
        Close();
    }
}
