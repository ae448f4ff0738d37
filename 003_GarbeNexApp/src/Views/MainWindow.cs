/*
 * Connects the main window's controls to a MainViewModel. The constructor creates the view model,
 * gives it dialog and picker callbacks, and subscribes window handlers to its events, so the model
 * can ask for column rebuilds, preview visibility changes, binary or Markdown previews and window
 * resets. Preview content flows from view-model properties and events into the text editor, the
 * hex editor or the Markdown control. Only one binary document is held open at a time, because the
 * previous one is released before the next opens. Settings are read at startup by blocking on the
 * settings repository, and most editor, font and startup-argument setup waits for the Loaded
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class MainWindow : Window
{
    private bool _rememberOnClose;
    private string? _pendingLastCsvFolder;
    private volatile bool _bakDeleteRunning;

    /// <summary>
    /// The document shown in the hex editor. This window owns it: it is disposed and cleared in
    /// ReleaseBinaryPreview before any new one is opened.
    /// </summary>
    private AvaloniaHex.Document.IBinaryDocument? _binaryPreviewDoc;
    /// <summary>
    /// Created in WireAvaloniaEditPreview only when PreviewEditor exists, so every use goes through
    /// a null-conditional call.
    /// </summary>
    private GarbeNex.App.Controls.AvaloniaEditSearchController? _previewSearchController;
    /// <summary>
    /// When this is non-null, OnPreviewTabChanged calls Sync on it; when it is null, entering the
    /// browser tab falls back to vm.RefreshPreviewUrl.
    /// </summary>
    private GarbeNex.App.Services.LinuxBrowserPreviewOverlay? _linuxBrowserPreviewOverlay;
    private DataGridLength[]? _originalColumnWidths;
    private bool _suppressColumnResizeDetection;
    private double[]? _fixedColumnWidthBaseline;
    private bool _fileRowWasSelectedBeforeClick;
    private int _mediaThumbLayoutGeneration;

    public MainWindow()
    {
        InitializeComponent();
        var vm = new MainViewModel();
        DataContext = vm;
        // Window geometry is restored before any handlers are attached, and splitter positions are
        // restored separately near the end of the constructor.
        TryRestoreWindowState();
        Services.DataGridCheckColumnHelper.Attach(FilesDataGrid);
        Services.MenuGestureKeyHandler.Attach(FilesContextMenu);
        FilesContextMenu.Opening += OnFilesContextMenuOpening;

        // MainViewModelのUI依存を接続する
        if (DataContext is MainViewModel vmInit)
        {
            // Dialogs raised by the view model are owned by this window, and the user's answer is
            // passed back to the view model.
            vmInit.ConfirmRequestedAsync = async msg => await MessageDialog.ConfirmAsync(this, msg);
            vmInit.FolderPickerRequested = PickFolderAsync;
            vmInit.FilePickerRequested = PickFilesAsync;
            vmInit.RequestOpenCsvFile = PickCsvFileAsync;
            vmInit.RequestSaveCsvFile = SaveCsvFileAsync;
            vmInit.DynamicColumnsRequested += RebuildDynamicColumns;
            vmInit.AutoColumnWidthChanged += ApplyAutoColumnWidth;
            vmInit.PreviewVisibilityChanged += ApplyPreviewVisibility;
            vmInit.WindowResetRequested += ResetWindowGeometryAndSplitterToDefault;
            vmInit.RequestBinaryPreview += OnRequestBinaryPreview;
            // The SelectionChanged handler is subscribed before the saved code page is restored on
            // the next line.
            vmInit.HexEncoding.SelectionChanged += OnHexEncodingSelectionChanged;
            // Started without awaiting, so construction does not wait for the saved code page; the
            // selection is applied whenever the load completes.
            _ = RestoreHexEncodingAsync(vmInit);
            vmInit.RequestMarkdownPreview += OnRequestMarkdownPreview;
            vmInit.PropertyChanged += OnVmPropertyChangedForMediaThumb;
        }
        if (MediaThumbSplitter != null)
            MediaThumbSplitter.DragCompleted += OnMediaThumbSplitterDragCompleted;

        // ドロップイベントのハンドラ登録
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnel routing lets the window see the find shortcut before the focused child control
        // does.
        AddHandler(KeyDownEvent, OnWindowKeyDownForMarkdownSearch, RoutingStrategies.Tunnel);

        Activated += OnActivatedShowPendingNoReplacementMessage;

        TryRestoreSplitterPositions();

        // Work that needs loaded controls or settings, such as editor wiring and startup
        // arguments, is deferred until the window has loaded.
        Loaded += OnWindowLoaded;
    }

    private void OnRequestBinaryPreview(string path)
    {
        // Releasing first disposes the previous document even when the new path is empty or fails
        // to open.
        ReleaseBinaryPreview();
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            _binaryPreviewDoc = BinaryPreviewDocumentFactory.OpenReadOnlyFile(path);
            if (PreviewHexEditor is not null)
            {
                PreviewHexEditor.Document = _binaryPreviewDoc;
                ApplyHexEncodingToColumn();
                ApplyHexPreviewFont();
                // The line width is fixed at 16 bytes after each document is assigned.
                PreviewHexEditor.HexView.BytesPerLine = 16;
            }
            if (PreviewHexBorder is not null) PreviewHexBorder.IsVisible = true;
            if (DataContext is MainViewModel vm) vm.IsBinaryPreview = true;
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BinaryPreview", path);
            // Releasing again on failure disposes any document that was partly set up, hides the
            // hex border and resets IsBinaryPreview to false.
            ReleaseBinaryPreview();
        }
    }

    private void ApplyHexEncodingToColumn()
    {
        if (PreviewHexEditor is null) return;
        if (DataContext is not MainViewModel vm) return;
        // Only the first encoded-text column is updated; if the editor has none, the encoding is
        // not applied at all.
        var col = PreviewHexEditor.Columns.OfType<ChunkedEncodedTextColumn>().FirstOrDefault();
        if (col is null) return;
        // The column is reset for the new document before the current code page is set on it.
        col.ResetForNewDocument();
        col.SetCodePage(vm.HexEncoding.SelectedCodePage);
    }

    private static async Task RestoreHexEncodingAsync(MainViewModel vm)
    {
        // The code page saved earlier is applied only if the selector accepts it.
        int savedCodePage = await HexEncodingPersistence.LoadAsync();
        vm.HexEncoding.TrySelectCodePage(savedCodePage);
    }

    /// <summary>
    /// When the selection changes, the new code page is applied to the live column without a reset,
    /// then saved so the next start can restore it.
    /// </summary>
    private async void OnHexEncodingSelectionChanged()
    {
        if (DataContext is not MainViewModel vm) return;

        if (PreviewHexEditor is not null)
        {
            var col = PreviewHexEditor.Columns.OfType<ChunkedEncodedTextColumn>().FirstOrDefault();
            col?.SetCodePage(vm.HexEncoding.SelectedCodePage);
        }

        await HexEncodingPersistence.SaveAsync(vm.HexEncoding.SelectedCodePage);
    }

    private void OnWindowKeyDownForMarkdownSearch(object? sender, KeyEventArgs e)
    {
        // Only F with the platform's command modifier is handled here; every other key continues
        // routing unchanged.
        if (e.Key != Key.F || !Services.PlatformKeys.HasCommandModifier(e.KeyModifiers)) return;
        // The key is marked handled only when the search panel actually opened, so the shortcut
        // otherwise still reaches other handlers.
        if (TryOpenMarkdownSearch())
            e.Handled = true;
    }

    internal bool TryOpenMarkdownSearch()
    {
        // Search opens only when the Markdown render is visible, the first preview tab is selected
        // and focus is not in a TextBox, which keeps the shortcut for text boxes.
        if (DataContext is not MainViewModel vm || !vm.IsMarkdownRenderVisible) return false;
        if (PreviewTabControl?.SelectedIndex != 0) return false;
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return false;
        // The view switches to the Markdown source view so the search panel works on the editor
        // text rather than the rendered output.
        vm.IsMarkdownSourceView = true;
        _previewSearchController?.OpenPanel();
        return true;
    }

    private void OnRequestMarkdownPreview(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var vm = DataContext as MainViewModel;
            // The file is read with the current encoding settings snapshot, and the text is also
            // pushed to the view model as the preview text for this path; with no view model, that
            // callback does nothing.
            GarbeNex.App.Markdown.MarkdownFileLoader.LoadOnce(
                MarkdownPreviewControl,
                path,
                p => FileReader.ReadWithSettings(p, AppServices.EncodingSettingsSnapshot).Text,
                text => vm?.SetPreviewTextForFile(text, path));
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MarkdownPreview", path);
        }
    }

    private void ReleaseBinaryPreview()
    {
        // The document is detached from the editor before it is disposed, so the editor never
        // keeps a disposed document.
        if (PreviewHexEditor is not null)
            PreviewHexEditor.Document = null;
        _binaryPreviewDoc?.Dispose();
        _binaryPreviewDoc = null;
        if (PreviewHexBorder is not null) PreviewHexBorder.IsVisible = false;
        PreviewHexEditor?.Columns.OfType<ChunkedEncodedTextColumn>().FirstOrDefault()
            ?.ResetForNewDocument();
        if (DataContext is MainViewModel vm) vm.IsBinaryPreview = false;
    }

    private void ApplyHexPreviewFont()
    {
        if (PreviewHexEditor is null) return;
        // The font size falls back to 12 when there is no view model.
        int fontSize = (DataContext as MainViewModel)?.PreviewFontSize ?? 12;
        Services.HexPreviewHelper.ApplyFont(PreviewHexEditor, fontSize);
        Services.HexPreviewHelper.ApplyColors(PreviewHexEditor);
    }

    private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The steps run in order: preview layout, browser preview, encoding and fonts, then editor
        // wiring, and only after that the awaited history load and startup arguments.
        ApplyPreviewVisibility(vm.PreviewSelectedFile);

        SetUpLinuxBrowserPreview(vm);
        WireBrowserPreviewLoadingOverlay();

        ApplyEncodingSettingsBestEffort(vm);
        ApplyFontsSettingsBestEffort(vm);
        WireAvaloniaEditPreview(vm);
        try
        {
            await vm.LoadExtensionHistoryAsync();
            await vm.HandleStartupArgsAsync(AppServices.StartupArgs);
        }
        catch (Exception ex)
        {
            // A failure in history loading or startup-argument handling is only logged, so column
            // width persistence below is still set up.
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "OnWindowLoaded", string.Empty);
        }
        SetupFileListColumnWidthPersistence(vm);
    }

    private void OnActivatedShowPendingNoReplacementMessage(object? sender, EventArgs e)
    {
        if (!IsVisible) return;
        if (DataContext is not MainViewModel vm) return;
        // The pending preview refresh is taken on every activation of a visible window, whether or
        // not a message is waiting.
        vm.TakePendingPreviewRefresh();
        var pending = vm.TakePendingNoReplacementMessage();
        if (!pending.HasValue) return;
        var (title, body) = pending.Value;
        // The dialog is posted so it opens after activation finishes; visibility is checked again
        // because the window may have been hidden by then.
        UiDispatch.Post(() =>
        {
            if (!IsVisible) return;
            MessageDialog.ShowAsync(this, body, title, MessageDialogIcon.Information, showCancel: false);
        });
    }

    /// <summary>
    /// 起動時に既存設定を読み込み、<see cref="MainViewModel"/> の設定連動初期値のみを更新する。
    /// UI 状態は <see cref="TryRestoreWindowState"/> および <see cref="TryRestoreSplitterPositions"/> が担当する。
    /// 設定ファイルが無い／例外時は既定値（MainViewModel 側でハードコード）にフォールバックする。
    /// フォント設定 (FontsSettings) は本メソッドでは扱わない。
    /// </summary>
    private static void ApplyEncodingSettingsBestEffort(MainViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;
            // Running LoadAsync on the thread pool and then blocking on it keeps the awaited load
            // off the UI thread's synchronization context while the UI thread waits for the
            // result.
            var settings = Task
                .Run(async () => await repo.LoadAsync())
                .GetAwaiter()
                .GetResult();
            vm.ApplyEncodingSettings(settings.Encoding);
        }
        catch
        {
            // 起動時読み込み失敗は致命的ではないので例外は飲み込む
        }
    }

    /// <summary>
    /// 起動時に既存設定を読み込み、フォント設定（Helpタブ等）を VM に反映する。
    /// 設定ファイルが無い／例外時は既定値にフォールバックする。
    /// </summary>
    private static void ApplyFontsSettingsBestEffort(MainViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;
            // Settings are loaded again here, separately from ApplyEncodingSettingsBestEffort, so
            // a failure in one does not stop the other.
            var settings = Task
                .Run(async () => await repo.LoadAsync())
                .GetAwaiter()
                .GetResult();
            vm.ApplyFontsSettings(settings.Fonts);
        }
        catch
        {
            // 起動時読み込み失敗は致命的ではないので例外は飲み込む
        }
    }

    private void ApplyPreviewNotice(MainViewModel vm)
        => PreviewNoticeColorizer.Apply(PreviewEditor, vm.PreviewNoticeLevel, vm.PreviewNoticeLineCount);

    private void WireAvaloniaEditPreview(MainViewModel vm)
    {
        if (PreviewEditor is null) return;
        // The current view-model state is pushed once at startup; the handler below then keeps the
        // editor in sync with later property changes.
        SetPreviewTextWithLoadingOverlay(vm.PreviewText);
        ApplyPreviewNotice(vm);
        ApplyPreviewFontToEditor(vm);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.MonoFontFamily)
                || e.PropertyName == nameof(MainViewModel.PreviewFontSize))
            {
                ApplyPreviewFontToEditor(vm);
                // A font size change re-runs any open search against the current editor text.
                if (e.PropertyName == nameof(MainViewModel.PreviewFontSize))
                    _previewSearchController?.Rerun(PreviewEditor.Text ?? string.Empty);
            }
            else if (e.PropertyName == nameof(MainViewModel.PreviewText))
                SetPreviewTextWithLoadingOverlay(vm.PreviewText);
            else if (e.PropertyName == nameof(MainViewModel.PreviewSyntaxPath))
                ApplyPreviewSyntaxColor();
            else if (e.PropertyName == nameof(MainViewModel.PreviewNoticeLevel)
                || e.PropertyName == nameof(MainViewModel.PreviewNoticeLineCount))
                ApplyPreviewNotice(vm);
        };
        vm.PreviewUpdating += OnPreviewUpdatingShowWaitCursor;
        // When the window closes, all marker helper state is reset.
        Closed += (_, _) =>
        {
            AvaloniaEditMarkerHelper.FullReset();
        };
        AvaloniaEditMarkerHelper.RegisterAndApply(PreviewEditor,
            () => vm.PreviewText);
        EditorCoordinateHelper.Apply(PreviewCoordinateHost);
        AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(PreviewEditor);
        AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(PreviewEditor);
        AvaloniaEditClipboardStripper.Attach(PreviewEditor);
        if (PreviewEditor is not null)
        {
            _previewSearchController = new GarbeNex.App.Controls.AvaloniaEditSearchController(PreviewEditor);
            _previewSearchController.Attach();
        }
    }

    private void SetPreviewTextWithLoadingOverlay(string text)
    {
        if (PreviewEditor is null) return;
        // Text under 200,000 characters, or any text when there is no overlay, is set at once. For
        // example, 150,000 characters are set immediately, while 250,000 show the overlay and are
        // set in a posted step.
        if (TextPreviewLoadingOverlay is null || text.Length < 200_000)
        {
            PreviewEditor.Text = text;
            ScrollPreviewToHome();
            ApplyPreviewSyntaxColor();
            return;
        }
        TextPreviewLoadingOverlay.IsVisible = true;
        // Background priority lets the overlay render before the editor spends time on the large
        // text.
        Dispatcher.UIThread.Post(() =>
        {
            if (PreviewEditor is not null)
            {
                PreviewEditor.Text = text;
                ScrollPreviewToHome();
                ApplyPreviewSyntaxColor();
            }
            // The overlay is hidden in a second Background post, which is queued after the text
            // has been assigned.
            Dispatcher.UIThread.Post(() =>
            {
                if (TextPreviewLoadingOverlay is not null)
                    TextPreviewLoadingOverlay.IsVisible = false;
            }, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    private void ApplyPreviewSyntaxColor()
    {
        if (PreviewEditor is null || DataContext is not MainViewModel vm) return;
        var result = SyntaxHighlightService.Attach(PreviewEditor, vm.PreviewSyntaxPath);
        // When highlighting was switched off automatically because of the line count, a warning is
        // shown in the status bar.
        if (result == SyntaxAttachResult.AutoDisabledByLineCount)
            vm.SetStatus(Loc.Instance["Status.Main.SyntaxColorAutoDisabled.Text"], StatusLevel.Warning);
    }

    /// <summary>
    /// 新規テキスト表示時にスクロール位置を先頭へ戻す。
    /// </summary>
    private void ScrollPreviewToHome()
    {
        try
        {
            PreviewEditor?.ScrollToHome();
        }
        catch
        {
        }
    }

    /// <summary>
    /// プレビュー更新開始時にマウスカーソルを砂時計に変更し、アイドル時に通常カーソルに戻す。
    /// </summary>
    private void OnPreviewUpdatingShowWaitCursor()
    {
        SetWindowWaitCursor(true);
        // The cursor is reset at ApplicationIdle priority, so the wait cursor stays until the
        // queued higher-priority work has run.
        Dispatcher.UIThread.Post(() => SetWindowWaitCursor(false), DispatcherPriority.ApplicationIdle);
    }

    private void SetWindowWaitCursor(bool on)
    {
        Cursor = on ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
    }

    /// <summary>
    /// 設定のプレビューフォントを Avalonia TextEditor（メインアプリ）にのみ反映する。
    /// Monospace プロパティは使用せず、MonoFontFamily をそのまま FontFamily に渡す。
    /// Helpタブ等の共通フォント適用処理（MainViewModel.ApplyFontsSettings）には触れない。
    /// </summary>
    private void ApplyPreviewFontToEditor(MainViewModel vm)
    {
        if (PreviewEditor is null) return;
        // An empty or null family name falls back to the default font.
        var family = !string.IsNullOrEmpty(vm.MonoFontFamily)
            ? new Avalonia.Media.FontFamily(vm.MonoFontFamily)
            : Avalonia.Media.FontFamily.Default;
        PreviewEditor.FontFamily = family;
        // Clamped to at least 1, so a zero or negative setting never reaches the editor.
        PreviewEditor.FontSize = Math.Max(1, vm.PreviewFontSize);
    }

    private void RebuildDynamicColumns(IReadOnlyList<PatternEntry> patterns, bool showDetails)
    {
        // 置換列はStatus以降のインデックス
        while (FilesDataGrid.Columns.Count > 7)
            FilesDataGrid.Columns.RemoveAt(FilesDataGrid.Columns.Count - 1);

        if (!showDetails) return;

        // Pattern i gets a column bound to PerPatternResults[i], and its header uses i + 1. For
        // example, three patterns add columns at indices 7, 8 and 9 with headers 1 to 3.
        for (int i = 0; i < patterns.Count; i++)
        {
            var p = patterns[i];
            var header = string.IsNullOrEmpty(p.Comment)
                ? string.Format(Loc.Instance["MainWindow.DataGrid.ReplaceHeader.Format"], i + 1)
                : string.Format(Loc.Instance["MainWindow.DataGrid.ReplaceHeaderWithComment.Format"], i + 1, p.Comment);

            var col = new DataGridTextColumn
            {
                Header = header,
                Binding = new Avalonia.Data.Binding($"PerPatternResults[{i}].DisplayText"),
                Width = new DataGridLength(120),
                CanUserSort = false
            };
            FilesDataGrid.Columns.Add(col);
        }
    }

    /// <summary>
    /// プレビューペインの表示/非表示を切り替える。
    /// 非表示時はDataGridが残り幅を全て占有する。
    /// </summary>
    private void ApplyPreviewVisibility(bool show)
    {
        try
        {
            if (MainContentGrid is null) return;

            // 保存された分割位置を取得(1fr:1frの比率で使用)
            double ratio = 1.0;
            double ratioBottom = 1.0;
            if (show)
            {
                try
                {
                    var repo = AppServices.SettingsRepository;
                    if (repo is not null)
                    {
                        // Blocks on a fresh settings load each time the preview is shown.
                        var settings = Task
                            .Run(async () => await repo.LoadAsync())
                            .GetAwaiter()
                            .GetResult();
                        var splitRatio = settings.Splitters.MainPreviewSplitter;
                        if (splitRatio > 0.0 && splitRatio < 1.0)
                        {
                            ratio = splitRatio;
                            ratioBottom = 1.0 - splitRatio;
                        }
                    }
                }
                catch
                {
                }
            }

            // The row layout is rows 0 and 1 sized to content, row 2 for the list, row 3 for the
            // splitter and row 4 for the preview. When hidden, rows 3 and 4 become zero-star so
            // the list takes the remaining height.
            var newRows = new RowDefinitions();
            newRows.Add(new RowDefinition(GridLength.Auto));
            newRows.Add(new RowDefinition(GridLength.Auto));
            // The list row keeps a minimum height of 120 in both modes; the preview row does so
            // only while shown.
            newRows.Add(new RowDefinition(new GridLength(ratio, GridUnitType.Star)) { MinHeight = 120 });
            newRows.Add(new RowDefinition(show
                ? GridLength.Auto
                : new GridLength(0, GridUnitType.Star)));
            newRows.Add(new RowDefinition(show
                ? new GridLength(ratioBottom, GridUnitType.Star)
                : new GridLength(0, GridUnitType.Star)) { MinHeight = show ? 120 : 0 });
            MainContentGrid.RowDefinitions = newRows;

            if (PreviewSplitter is not null) PreviewSplitter.IsVisible = show;
            if (PreviewCard is not null) PreviewCard.IsVisible = show;
            if (SplitterResetButton is not null) SplitterResetButton.IsVisible = show;

            // Layout is invalidated and updated at once, so the new rows apply before the method
            // returns.
            MainContentGrid.InvalidateMeasure();
            MainContentGrid.InvalidateArrange();
            MainContentGrid.UpdateLayout();
        }
        catch (Exception ex)
        {
            try { ErrorLogger.SaveDebugOnly(ex, "ApplyPreviewVisibility", ""); } catch { }
        }
    }

    private void OnPreviewTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not TabControl tab) return;
        // Index 1 is the browser tab. The overlay, if present, is synced on every tab change,
        // while the view-model URL is refreshed only when entering that tab without an overlay.
        if (tab.SelectedIndex == 1)
        {
            if (_linuxBrowserPreviewOverlay is not null)
            {
                _linuxBrowserPreviewOverlay.Sync();
            }
            else
            {
                vm.RefreshPreviewUrl();
            }
        }
        else
        {
            _linuxBrowserPreviewOverlay?.Sync();
        }
    }

    private void SetUpLinuxBrowserPreview(MainViewModel vm)
    {
    }
}
