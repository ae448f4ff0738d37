/*
 * Shows two files side by side and compares them as text, hex or media, depending on the mode the
 * view model reports after loading. In text mode, edits to the left editor restart a 300 ms timer.
 * When it fires, the editor text and the current padding lines are pushed into the view model,
 * which rebuilds the diff and raises DisplayRebuilt. That event writes the display text back into
 * both editors under _suppressTextSync, so the write does not schedule another rediff. The two
 * panes' scrolling is mirrored under the _syncingScroll guard. A static list of weak references
 * lets settings changes reach every open window, and each window removes itself from that list
 * when it closes.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AvaloniaEdit.Rendering;
using AvaloniaHex.Document;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views.Rendering;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.Views;

public partial class FileCompareWindow : Window
{
    /// <summary>
    /// One instance both makes padding lines read-only in the left editor and reports which lines
    /// are padding, so editor text can be mapped back to raw lines and caret offsets.
    /// </summary>
    private readonly ComparePaddingReadOnlyProvider _paddingProvider = new();
    private AvaloniaEditSearchController? _leftSearch;
    private AvaloniaEditSearchController? _rightSearch;
    /// <summary>
    /// Set while ApplyDisplayToEditors assigns editor text, so the TextChanged handler ignores
    /// programmatic writes instead of starting another rediff.
    /// </summary>
    private bool _suppressTextSync;
    /// <summary>
    /// Reentrancy guard: moving one pane's offset raises that pane's ScrollChanged, which would
    /// otherwise mirror straight back to the source.
    /// </summary>
    private bool _syncingScroll;
    /// <summary>
    /// Created lazily on the first edit and reused after that.
    /// </summary>
    private DispatcherTimer? _rediffTimer;
    private bool _allowClose;
    private ScrollViewer? _leftScroll;
    private ScrollViewer? _rightScroll;
    private TextCodePageItem? _leftAppliedCp;
    private TextCodePageItem? _rightAppliedCp;
    private MemoryBinaryDocument? _leftHexDoc;
    private MemoryBinaryDocument? _rightHexDoc;
    private ModifiedBytesHighlighter? _leftModHl;
    private ModifiedBytesHighlighter? _leftTailHl;
    private ModifiedBytesHighlighter? _rightModHl;
    private ModifiedBytesHighlighter? _rightTailHl;
    private ScrollViewer? _leftHexScroll;
    private ScrollViewer? _rightHexScroll;
    private DispatcherTimer? _hexRediffTimer;
    private bool _hexWired;
    private (long Start, long End)[] _hexRanges = Array.Empty<(long Start, long End)>();
    private int _hexDiffIndex = -1;
    private int _mediaDiffIndex = -1;

    public static void ReapplySettingsToOpenWindows(FontsSettings fonts)
    {
        // Dead references are pruned first, and the loop runs over a copy, so a window closing
        // during the loop cannot change the list being enumerated.
        _openWindows.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in _openWindows.ToList())
        {
            if (!weak.TryGetTarget(out var win)) continue;
            if (win.DataContext is not FileCompareViewModel vm) continue;
            vm.ApplyFontsSettings(fonts);
            vm.RefreshBomBadgeLabels();
            win.ApplyFontsToEditors(vm);
            // A rebuild happens only when the marker setting actually changed for a loaded textual
            // compare outside manual-refresh mode, and the left text is synced first so pending
            // edits survive the rebuild.
            if (vm.IsTextualMode
                && vm.Model is not null
                && vm.AnnotateMarkers != AppServices.ShowLineEndingMarkersEnabled
                && !vm.IsManualRefreshMode)
            {
                win.SyncLeftFromEditorToVm();
                vm.RebuildDiffAndDisplay();
            }
            // Hex brushes are refreshed for every live window, whatever its mode.
            win.RefreshHexDiffBrushes();
        }
    }

    /// <summary>
    /// Forces diff background re-renders across every open compare window.
    /// </summary>
    public static void RefreshDiffVisualsInOpenWindows()
    {
        _openWindows.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in _openWindows.ToList())
        {
            if (!weak.TryGetTarget(out var win)) continue;
            // Invalidating the background layer makes each DiffBackgroundRenderer repaint with the
            // current colours.
            win.LeftEditor?.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            win.RightEditor?.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            win.TextLocationBar?.InvalidateVisual();
            win.HexLocationBar?.InvalidateVisual();
            win.RefreshHexDiffBrushes();
        }
    }

    public FileCompareWindow()
    {
        InitializeComponent();
        TabKeyNavigationHelper.WireEditors(this, [nameof(LeftEditor), nameof(RightEditor)]);
        // Tunnel routing lets the window see key presses before the editors handle them.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Without a FileCompareViewModel nothing is wired or loaded, and the window stays inert.
        if (DataContext is not FileCompareViewModel vm) return;

        // Register so settings changes can repaint this window's diff renderers.
        _openWindows.Add(new WeakReference<FileCompareWindow>(this));

        // Register markers, then attach key/caret/double-click helpers.
        AvaloniaEditMarkerHelper.RegisterAndApply(LeftEditor);
        AvaloniaEditMarkerHelper.RegisterAndApply(RightEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(LeftEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(RightEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(LeftEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(RightEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(LeftEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(RightEditor);
        AvaloniaEditClipboardStripper.Attach(LeftEditor);
        AvaloniaEditClipboardStripper.Attach(RightEditor);

        EditorCoordinateHelper.Apply(LeftCoordinateHost);
        EditorCoordinateHelper.Apply(RightCoordinateHost);
        SyncTextLocationBarTop();
        // The ruler's height can change after load, so the location bar's top margin is recomputed
        // each time.
        LeftCoordinateHost.RulerExtentChanged += (_, _) => SyncTextLocationBarTop();

        ApplyFontsToEditors(vm);
        vm.PropertyChanged += (_, pe) =>
        {
            if (pe.PropertyName is nameof(FileCompareViewModel.MonoFontFamily)
                or nameof(FileCompareViewModel.FontSize))
                ApplyFontsToEditors(vm);
        };

        _leftSearch = new AvaloniaEditSearchController(LeftEditor);
        _leftSearch.Attach();
        _rightSearch = new AvaloniaEditSearchController(RightEditor);
        _rightSearch.Attach();

        // Diff backgrounds paint behind text.
        LeftEditor.TextArea.TextView.BackgroundRenderers.Add(new DiffBackgroundRenderer(
            LeftEditor,
            () => (DataContext as FileCompareViewModel)?.Model?.Left,
            () => (DataContext as FileCompareViewModel)?.DiffBlocks,
            () => LeftEditor.TextArea.Caret.Line - 1));
        // This renderer also reads the left caret line, so the active-line band in both panes
        // follows the left caret. That is why a left caret move invalidates both backgrounds,
        // while a right caret move only updates the caret info.
        RightEditor.TextArea.TextView.BackgroundRenderers.Add(new DiffBackgroundRenderer(
            RightEditor,
            () => (DataContext as FileCompareViewModel)?.Model?.Right,
            () => (DataContext as FileCompareViewModel)?.DiffBlocks,
            () => LeftEditor.TextArea.Caret.Line - 1));

        // Only the left editor gets the padding provider, so padding lines inserted for alignment
        // cannot be edited there.
        LeftEditor.TextArea.ReadOnlySectionProvider = _paddingProvider;

        // Edit propagation: debounced rediff on text change (textual mode, editable side only).
        LeftEditor.TextChanged += (_, _) =>
        {
            if (_suppressTextSync) return;
            // Read-only or non-textual compares never schedule a rediff.
            if (DataContext is not FileCompareViewModel vm0 || !vm0.IsTextualMode || vm0.IsReadOnlyMode) return;
            _rediffTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Stopping and restarting debounces the rediff. For example, five keystrokes 100 ms
            // apart give one rediff, 300 ms after the last one. The -= before += keeps exactly one
            // Tick handler attached.
            _rediffTimer.Stop();
            _rediffTimer.Tick -= OnRediffTimerTick;
            _rediffTimer.Tick += OnRediffTimerTick;
            _rediffTimer.Start();
        };

        LeftEditor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            UpdateCaretInfo();
            UpdateNavState();
            // Active-line background follows the caret.
            LeftEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            RightEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        };
        RightEditor.TextArea.Caret.PositionChanged += (_, _) => UpdateCaretInfo();

        WireTextScrollSync();
        TextLocationBar.JumpRequested += OnTextLocationJump;

        // Rebuilds raised by the view model keep the user's caret and scroll position.
        vm.DisplayRebuilt += () => ApplyDisplayToEditors(restoreCaret: true);
        vm.LeftCodePageChanged += async cp => await OnLeftCodePageChangedAsync(vm, cp);
        vm.RightCodePageChanged += async cp => await OnRightCodePageChangedAsync(vm, cp);

        // Cleanup undoes the registrations made above and removes this window, along with any dead
        // references, from the shared list.
        Closed += (_, _) =>
        {
            _rediffTimer?.Stop();
            _leftSearch?.Detach();
            _rightSearch?.Detach();
            AvaloniaEditMarkerHelper.Unregister(LeftEditor);
            AvaloniaEditMarkerHelper.Unregister(RightEditor);
            SyntaxHighlightService.Detach(LeftEditor);
            SyntaxHighlightService.Detach(RightEditor);
            ReleaseHexDocuments();
            vm.DetachLoc();
            _openWindows.RemoveAll(w =>
                !w.TryGetTarget(out var tgt) || ReferenceEquals(tgt, this));
        };

        vm.AttachLoc();
        if (vm.PendingLoad is { } pending)
        {
            // The pending request is cleared before loading, so it is consumed only once.
            vm.PendingLoad = null;
            LoadTargetWithOverlay(pending.FilePath, pending.EditTarget, pending.IsBinary, pending.ReadOnlyMode);
        }
        else if (vm.PendingLoadPair is { } pair)
        {
            vm.PendingLoadPair = null;
            var (leftPath, rightPath, leftTitleKey, rightTitleKey) = pair;
            vm.SetPaneTitleKeys(leftTitleKey, rightTitleKey);
            // A pair load opens the left path read-only, and rightPathOverride supplies the second
            // file.
            LoadTargetWithOverlay(leftPath, EditTargetKind.None, isBinary: false, readOnly: true, rightPathOverride: rightPath);
        }
    }

    private void OnRediffTimerTick(object? sender, EventArgs e)
    {
        // Stopping here makes each debounce run fire once.
        _rediffTimer?.Stop();
        if (DataContext is not FileCompareViewModel vm || !vm.IsTextualMode) return;
        SyncLeftFromEditorToVm();
        // In manual-refresh mode the edits reach the view model but the diff stays stale, so only
        // the navigation state is refreshed.
        if (vm.IsManualRefreshMode)
        {
            UpdateNavState(); // data is stale until user hits Refresh — nav disabled
            return;
        }
        vm.RebuildDiffAndDisplay();
    }

    private void SyncLeftFromEditorToVm()
    {
        if (DataContext is not FileCompareViewModel vm) return;
        // Padding lines are passed along so the view model can tell real lines from alignment
        // padding.
        vm.UpdateLeftFromEditor(
            LeftEditor.Text ?? string.Empty,
            _paddingProvider.GetCurrentPaddingLines());
    }

    internal void LoadTargetWithOverlay(string filePath, EditTargetKind editTarget, bool isBinary, bool readOnly, string? rightPathOverride = null)
    {
        if (DataContext is not FileCompareViewModel vm) return;

        // Decoding or hex loading of a large file runs on the UI thread. For files of 200,000 bytes
        // or more, show an overlay first so the user gets immediate feedback, then do the work on
        // the next dispatch tick.
        long totalBytes = 0;
        try
        {
            var fi = new FileInfo(filePath);
            if (fi.Exists) totalBytes = fi.Length;
            // Without an override, the second file is the ".bak" sibling. The larger of the two
            // sizes decides. For example, 150,000 and 250,000 bytes give 250,000, so the overlay
            // is shown.
            var fi2 = new FileInfo(string.IsNullOrEmpty(rightPathOverride) ? filePath + ".bak" : rightPathOverride);
            if (fi2.Exists) totalBytes = Math.Max(totalBytes, fi2.Length);
        }
        catch { }

        if (LoadingOverlay is null || totalBytes < 200_000)
        {
            LoadTargetCore(vm, filePath, editTarget, isBinary, readOnly, rightPathOverride);
            return;
        }

        LoadingOverlay.IsVisible = true;
        // Posting the work at Background priority lets the overlay render before the UI thread is
        // blocked by loading.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try
            {
                LoadTargetCore(vm, filePath, editTarget, isBinary, readOnly, rightPathOverride);
            }
            finally
            {
                // Hiding is posted again rather than done inline, so it runs after the loaded
                // content is processed. Because it sits in finally, the overlay is hidden even if
                // loading throws.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (LoadingOverlay is not null) LoadingOverlay.IsVisible = false;
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void LoadTargetCore(FileCompareViewModel vm, string filePath, EditTargetKind editTarget, bool isBinary, bool readOnly, string? rightPathOverride = null)
    {
        try
        {
            vm.Load(filePath, editTarget, isBinary, readOnly, rightPathOverride);
        }
        catch (Exception ex)
        {
            // On failure the error is logged and a dialog is started without awaiting it, and the
            // view is left as it was.
            ErrorLogger.SaveDebugOnly(ex, "FileCompareLoad", filePath);
            MessageDialog.ShowAsync(this, ex.Message, Loc.Instance["FileCompareWindow.DlgTitle.Text"], MessageDialogIcon.Error);
            return;
        }

        ApplyModeToView(vm);
        if (vm.IsTextualMode)
        {
            ApplyDisplayToEditors(restoreCaret: false);
        }
        else if (vm.IsHexMode)
        {
            ApplyHexDocuments(vm);
        }
        else if (vm.IsMediaMode)
        {
            BuildMediaComparePanel(vm);
        }
        // A file path is given only in text mode. Hex and media modes attach with null.
        SyntaxHighlightService.Attach(LeftEditor, vm.IsTextualMode ? vm.FilePath : null);
        SyntaxHighlightService.Attach(RightEditor, vm.IsTextualMode ? vm.FilePath : null);

        // These record the code pages that are actually displayed, for comparison when a code-page
        // change arrives.
        _leftAppliedCp = vm.LeftSelectedCodePage;
        _rightAppliedCp = vm.RightSelectedCodePage;

        if (vm.IsTextualMode)
        {
            // Focus is posted at Loaded priority so it happens after the new content has been laid
            // out.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => LeftEditor.TextArea.Focus(),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }

        UpdateCaretInfo();
        UpdateNavState();
    }

    private void ApplyModeToView(FileCompareViewModel vm)
    {
        LeftEditor.IsReadOnly = vm.IsReadOnlyMode;
    }

    private void ApplyDisplayToEditors(bool restoreCaret)
    {
        if (DataContext is not FileCompareViewModel vm || vm.LeftDisplay is null || vm.RightDisplay is null)
            return;

        int rawOffset = 0;
        double scrollPixels = 0;
        if (restoreCaret)
        {
            // The caret is mapped to a raw offset with the old padding lines, before the text is
            // replaced. It is mapped back to a display offset after the rebuild, so padding shifts
            // do not move the caret onto another line.
            rawOffset = CompareDisplayBuilder.MapDisplayOffsetToRaw(LeftEditor.Text ?? string.Empty, _paddingProvider.GetCurrentPaddingLines(), LeftEditor.CaretOffset);
            scrollPixels = _leftScroll?.Offset.Y ?? 0;
        }

        _suppressTextSync = true;
        try
        {
            LeftEditor.Text = vm.LeftDisplay.Text;
            RightEditor.Text = vm.RightDisplay.Text;
        }
        finally { _suppressTextSync = false; }

        // Padding is set after the text because the line indexes refer to the new document.
        _paddingProvider.SetPaddingLines(LeftEditor.Document!, vm.LeftDisplay.PaddingLineIndexes);

        if (restoreCaret)
        {
            int displayOffset = CompareDisplayBuilder.MapRawOffsetToDisplay(vm.LeftDisplay, rawOffset);
            // The clamp protects against a mapped offset beyond the end of a shorter document.
            LeftEditor.CaretOffset = Math.Clamp(displayOffset, 0, LeftEditor.Document?.TextLength ?? 0);
            if (_leftScroll is { } ls)
            {
                double maxY = Math.Max(0, ls.Extent.Height - ls.Viewport.Height);
                // The old scroll position is capped at the new maximum, since the rebuilt text may
                // be shorter.
                ls.Offset = new Vector(ls.Offset.X, Math.Min(scrollPixels, maxY));
            }
        }

        UpdateTextLocationBar();
        UpdateCaretInfo();
        UpdateNavState();
    }

    // ---------- Fonts ----------
    private void ApplyFontsToEditors(FileCompareViewModel vm)
    {
        foreach (var editor in new[] { LeftEditor, RightEditor })
        {
            if (editor is null) continue;
            // An empty family name falls back to the default font, and the size is floored at 1.
            editor.FontFamily = !string.IsNullOrEmpty(vm.MonoFontFamily)
                ? new FontFamily(vm.MonoFontFamily)
                : FontFamily.Default;
            editor.FontSize = Math.Max(1, vm.FontSize);
        }

        if (LeftHexEditor is not null)
            HexPreviewHelper.ApplyFont(LeftHexEditor, vm.FontSize);
        if (RightHexEditor is not null)
            HexPreviewHelper.ApplyFont(RightHexEditor, vm.FontSize);
    }

    // ---------- Scroll mirror ----------
    private void WireTextScrollSync()
    {
        // Wait until editors have laid out their ScrollViewers.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The editors' inner ScrollViewers exist only after layout, which is why this lookup
            // is posted at Loaded priority. If either is missing, no mirroring is wired.
            _leftScroll = LeftEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            _rightScroll = RightEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (_leftScroll is null || _rightScroll is null) return;

            _leftScroll.ScrollChanged += (_, _) => MirrorScroll(_leftScroll, _rightScroll);
            _rightScroll.ScrollChanged += (_, _) => MirrorScroll(_rightScroll, _leftScroll);
            UpdateTextLocationViewport();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void MirrorScroll(ScrollViewer source, ScrollViewer target)
    {
        if (_syncingScroll) return;
        _syncingScroll = true;
        try
        {
            // The 0.5-pixel tolerance skips assignments for offsets that already match.
            if (Math.Abs(target.Offset.Y - source.Offset.Y) > 0.5)
                target.Offset = new Vector(target.Offset.X, source.Offset.Y);
            UpdateTextLocationViewport();
        }
        finally { _syncingScroll = false; }
    }

    private void SyncTextLocationBarTop()
    {
        if (TextLocationBar is null || LeftCoordinateHost is null) return;

        // Keep the location bar below the coordinate ruler.
        TextLocationBar.Margin = new Thickness(0,
            24 + LeftCoordinateHost.RulerExtent,
            4, 0);
    }

    private void UpdateTextLocationBar()
    {
        if (DataContext is not FileCompareViewModel vm || vm.Model is null) return;

        // The total is floored at 1 so an empty left side cannot divide by zero.
        int total = Math.Max(1, vm.Model.Left.Count);
        // Each block's end line is inclusive, so it gets +1. With 200 lines, block (10, 19)
        // becomes the fractions (0.05, 0.10).
        var blocks = vm.DiffBlocks
            .Select(b => ((double)b.Item1 / total, (double)(b.Item2 + 1) / total))
            .ToList();
        TextLocationBar.UpdateMarks(blocks);
        UpdateTextLocationViewport();
    }

    private void UpdateTextLocationViewport()
    {
        var scroll = _leftScroll;
        if (scroll is null || scroll.Extent.Height <= 0) return;
        // Viewport fractions come from the left pane only, with the end capped at 1.
        TextLocationBar.UpdateViewport(
            scroll.Offset.Y / scroll.Extent.Height,
            Math.Min(1, (scroll.Offset.Y + scroll.Viewport.Height) / scroll.Extent.Height));
    }

    private void OnTextLocationJump(double ratio)
    {
        var scroll = _leftScroll;
        if (scroll is null) return;

        double maxY = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        // The target line is centred in the viewport. With extent 1000, viewport 200 and ratio
        // 0.5: 500 − 100 = 400, within the maximum of 800.
        double targetY = Math.Clamp(ratio * scroll.Extent.Height - scroll.Viewport.Height / 2, 0, maxY);
        scroll.Offset = new Vector(scroll.Offset.X, targetY);

        var doc = LeftEditor.Document;
        if (doc?.LineCount > 0)
        {
            int line = Math.Clamp((int)(ratio * doc.LineCount) + 1, 1, doc.LineCount);
            LeftEditor.CaretOffset = doc.GetLineByNumber(line).Offset;
            LeftEditor.TextArea.Focus();
        }
    }

    // ---------- Nav + actions ----------
    private void OnPrevDiffClick(object? sender, RoutedEventArgs e) => MoveToDiff(-1);
    /// <summary>
    /// The previous and next buttons share MoveToDiff and differ only in direction (-1 or +1).
    /// </summary>
    private void OnNextDiffClick(object? sender, RoutedEventArgs e) => MoveToDiff(1);
}
