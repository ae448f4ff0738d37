/*
 * Shows a TextViewModel's text in an AvaloniaEdit editor, with a read-only hex view for binary
 * files, a rendered Markdown preview, and a resizable thumbnail pane beside the editor. OnLoaded
 * wires everything once the DataContext is available. It pushes DisplayText into the editor,
 * subscribes to view-model changes, attaches the marker, search, clipboard and coordinate helpers,
 * and registers a Closed handler that undoes the subscriptions and disposes the view model. Edits
 * flow back through the editor's TextChanged into UpdateRawFromEditor, while code that writes to
 * the editor sets _suppressTextSync so the write is not echoed back. Saving and closing both pass
 * through confirmation dialogs, and the splitter ratio and hex encoding are persisted through
 * settings services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaHex.Document;
using GarbeNex.App.Controls;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.Constants;

namespace GarbeNex.App.Views;

/// <summary>텍스트/미디어 편집 창 (저장 포함).</summary>
public partial class TextWindow : Window
{
    /// <summary>
    /// Set only after the user agrees to discard changes, so the Close() that follows passes
    /// OnClosing without prompting again.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Each call to ApplyMediaThumbLayoutAsync increments this counter. If an older call resumes
    /// after its settings load and finds a newer value, it drops its layout, so only the latest
    /// show/hide request takes effect.
    /// </summary>
    private int _mediaThumbLayoutGeneration;
    private AvaloniaEditSearchController? _searchController;
    /// <summary>마커 토글·RawText 동기화로 TextBox.Text를 바꿀 때 TextChanged→UpdateRawFromEditor 루프 방지</summary>
    private bool _suppressTextSync;

    /// <summary>
    /// Both key handlers use tunnel routing, so the window sees ⌘F and ⌘S before the focused editor
    /// or preview can consume them.
    /// </summary>
    public TextWindow()
    {
        InitializeComponent();
        Services.TabKeyNavigationHelper.WireEditors(this, "TextEditor");
        Loaded += OnLoaded;
        AddHandler(KeyDownEvent, OnWindowKeyDownForMarkdownSearch, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnWindowKeyDownForSave, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void OnWindowKeyDownForSave(object? sender, KeyEventArgs e)
    {
        // ⌘S 저장 — 비편집(Read-Only) 모드에서는 저장 버튼 비활성.
        if (e.Key == Key.S && Services.PlatformKeys.HasCommandModifier(e.KeyModifiers))
        {
            // Marking the key handled keeps ⌘S from also reaching the editor. OnSaveClick still
            // applies its own IsEditable check.
            e.Handled = true;
            OnSaveClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// After confirmation the file is written on a thread-pool thread. MarkSaved runs only if the
    /// write returns without throwing. Any exception, from the dialog or the write, is logged in
    /// debug form and its message is shown, leaving the dirty state unchanged.
    /// </summary>
    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TextViewModel vm || !vm.IsEditable) return;
        try
        {
            bool ok = await MessageDialog.ConfirmAsync(this,
                Loc.Instance["MsgBox.Common.SaveConfirm.Text"], Loc.Instance["TextWindow.DlgTitle.Text"]);
            if (!ok) return;
            // 파일 쓰기를 백그라운드 스레드로 오프로드하여 UI 블로킹 방지
            string filePath = vm.FileName;
            string rawText = vm.RawText;
            TextCodePageItem capturedCp = vm.SelectedCodePage;
            // A BOM is written only when both conditions hold: if HasBomConcept is false, no BOM
            // is written even when the code page item has WithBom set.
            bool writeBom = vm.HasBomConcept && capturedCp.WithBom;
            await System.Threading.Tasks.Task.Run(() =>
            {
                Core.IO.FileWriter.Write(filePath, rawText, capturedCp.CodePage, new Core.IO.FileWriteOptions
                {
                    CreateBackup = false,
                    WriteBom = writeBom,
                });
            });

            vm.MarkSaved();
            await MessageDialog.ShowAsync(this, Loc.Instance["MsgBox.Common.SaveDone.Text"],
                Loc.Instance["TextWindow.DlgTitle.Text"], MessageDialogIcon.Information);
        }
        catch (Exception ex)
        {
            // 사용자에게는 OS 원본 메시지만 노출(dialog) — 디버깅용 영속 로그는 Debug 전용.
            Core.IO.ErrorLogger.SaveDebugOnly(ex, "TextWindowSave", (DataContext as TextViewModel)?.FileName ?? string.Empty);
            // 저장 실패 원인(권한/디스크 등)을 OS 원본 메시지로 노출.
            await MessageDialog.ShowAsync(this, ex.Message, Loc.Instance["TextWindow.DlgTitle.Text"], MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// OnClosing cannot await a dialog, so the close is cancelled and the prompt runs separately.
    /// Read-only windows and windows with no unsaved changes close at once.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // OS 닫기(X)/⌘W 등의 경로에서도 미저장 변경 확인을 거친다.
        if (!_allowClose && DataContext is TextViewModel vm && vm.IsEditable && vm.IsDirty)
        {
            e.Cancel = true;
            _ = ConfirmDiscardAndCloseAsync();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// If the user declines, nothing else happens. The window stays open because the original close
    /// was already cancelled.
    /// </summary>
    private async Task ConfirmDiscardAndCloseAsync()
    {
        if (!await MessageDialog.ConfirmAsync(this, Loc.Instance["MediaEditWindow.ConfirmDiscard.Text"],
                Loc.Instance["TextWindow.DlgTitle.Text"]))
            return;
        _allowClose = true;
        Close();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TextViewModel vm)
        {
            // Everything in this block runs only when DataContext is already a TextViewModel at
            // load time. The Closed handler below removes these subscriptions.
            vm.HelpRequested += OnHelpRequested;
            ApplyDisplayTextWithLoadingOverlay(vm);
            if (vm.IsBinaryFile)
                ShowBinaryHex(vm);
            ApplyFontToEditor(vm);
            vm.PropertyChanged += OnVmPropertyChanged;
            AvaloniaEditMarkerHelper.RegisterAndApply(TextEditor);
            AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(TextEditor);
            AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(TextEditor);
            AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(TextEditor);
            EditorCoordinateHelper.Apply(TextCoordinateHost);
            AvaloniaEditClipboardStripper.Attach(TextEditor);
            // 텍스트 변경 → TextViewModel에 반영
            // 마커 ON/OFF·속성 바인딩으로 인한 텍스트 재설정 중에는 동기화하지 않는다
            // (원본 newline 카운트가 마커 행 수만큼 부풀어 IsDirty 오탐 방지)
            if (TextEditor != null)
                TextEditor.TextChanged += (_, _) =>
                {
                    if (_suppressTextSync) return;
                    // Text flows back to the view model only for editable content shown in the
                    // AvaloniaEdit editor. Newline markers are stripped first, so RawText never
                    // contains them.
                    if (vm.IsEditable && vm.ShowAvaloniaEditEditor)
                        vm.UpdateRawFromEditor(TextViewModel.StripNewlineMarkers(TextEditor.Text ?? string.Empty));
                    // AvaloniaEdit은 TextChanged 핸들러 실행 중 OnDocumentChanging이 트랜스포머로
                    // 캐럿을 되돌리는데, 진행 중인 드래그 렉 선택은 길이만 다시 더해져
                    // 캐럿(드래그 끝점)에 1행 잔상이 남는다. 변환기 후 마커를 다시 입힌다.
                    RescheduleTextMarkerReapply();
                };
            if (TextEditor != null)
            {
                _searchController = new AvaloniaEditSearchController(TextEditor);
                _searchController.Attach();
            }

            // The returned task is discarded; ApplyMediaThumbLayoutAsync catches and logs its own
            // exceptions.
            ApplyMediaThumbLayoutAsync(vm.ShowMediaThumbnailPane);
            if (MediaThumbSplitter != null)
                MediaThumbSplitter.DragCompleted += OnMediaThumbSplitterDragCompleted;
            if (vm.IsMarkdownFile)
            {
                ApplyMarkdownBaseUri(vm);
                ApplyMarkdownToPreview(vm);
            }
            // From here the window owns the view model: closing disposes its thumbnail and the
            // view model itself, and releases the hex document.
            Closed += (_, _) =>
            {
                vm.HelpRequested -= OnHelpRequested;
                vm.PropertyChanged -= OnVmPropertyChanged;
                _searchController?.Detach();
                if (TextEditor != null)
                    AvaloniaEditMarkerHelper.Unregister(TextEditor);
                if (TextEditor != null)
                    SyntaxHighlightService.Detach(TextEditor);
                ReleaseBinaryHex();
                vm.DisposeMediaThumbnail();
                vm.Dispose();
            };
        }
    }

    internal static void OnHelpRequested()
    {
        // Does nothing when no platform service is registered.
        AppServices.Platform?.OpenUrl(HelpUrls.Text);
    }

    /// <summary>
    /// A DisplayText change replaces the editor content. RawText and the Markdown flags re-render
    /// the preview only while the file is Markdown.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is not TextViewModel vm) return;
        if (e.PropertyName == nameof(TextViewModel.DisplayText))
        {
            ApplyDisplayTextToEditor(vm);
            ApplyPreviewNotice(vm);
        }
        else if (e.PropertyName == nameof(TextViewModel.NoticeLevel) ||
                 e.PropertyName == nameof(TextViewModel.NoticeLineCount))
        {
            ApplyPreviewNotice(vm);
        }
        else if (e.PropertyName == nameof(TextViewModel.MonoFontFamily) ||
                 e.PropertyName == nameof(TextViewModel.FontSize))
        {
            ApplyFontToEditor(vm);
        }
        else if (e.PropertyName == nameof(TextViewModel.ShowMediaThumbnailPane))
        {
            ApplyMediaThumbLayoutAsync(vm.ShowMediaThumbnailPane);
        }
        else if (e.PropertyName == nameof(TextViewModel.RawText) ||
                 e.PropertyName == nameof(TextViewModel.IsMarkdownFile) ||
                 e.PropertyName == nameof(TextViewModel.IsMarkdownSourceView))
        {
            if (vm.IsMarkdownFile)
                ApplyMarkdownToPreview(vm);
        }
    }

    /// <summary>
    /// Markdown 미리보기가 키보드 포커스를 빼앗아도 ⌘F 로 소스 보기 + 검색을 연다
    /// (포커스가 AvaloniaEdit 에 있으면 에디터 기본 검색이 처리하므로 중복 방지).
    /// </summary>
    private void OnWindowKeyDownForMarkdownSearch(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.F || !PlatformKeys.HasCommandModifier(e.KeyModifiers)) return;
        // The key is marked handled only when the Markdown search actually opened; otherwise ⌘F
        // continues to the focused control.
        if (TryOpenMarkdownSearch())
            e.Handled = true;
    }

    /// <summary>Markdown 소스에서 ⌘F 검색 열기. 열었으면 true.</summary>
    internal bool TryOpenMarkdownSearch()
    {
        // Returns false while the rendered Markdown is not visible, leaving ⌘F to the editor's own
        // search.
        if (DataContext is not TextViewModel vm || !vm.IsMarkdownRenderVisible) return false;

        var top = TopLevel.GetTopLevel(this);
        if (top?.FocusManager?.GetFocusedElement() is TextBox)
            return false; // 빠른 찾기 등 다른 텍스트 상자

        // The view switches to source first, so the search panel opens over the editor that now
        // holds the text.
        vm.IsMarkdownSourceView = true;
        _searchController?.OpenPanel();
        return true;
    }

    private void ApplyMarkdownToPreview(TextViewModel vm)
    {
        if (MarkdownPreviewControl is null) return;
        // The raw text passes through BuildMarkdownForRender first, so the preview sees the same
        // normalized input the unit tests check.
        MarkdownPreviewControl.Markdown = BuildMarkdownForRender(vm.RawText);
    }

    /// <summary>MarkView 렌더 전 줄바꿈 정규화. 단위 테스트 용으로 공개.</summary>
    internal static string BuildMarkdownForRender(string? rawText)
        => Markdown.MarkdownFileLoader.SanitizeMarkdownForRender(rawText ?? string.Empty);

    /// <summary>
    /// Called only once on load for Markdown files; later FileName changes do not update the
    /// preview's BaseUri.
    /// </summary>
    internal void ApplyMarkdownBaseUri(TextViewModel vm)
    {
        if (MarkdownPreviewControl is null) return;
        MarkdownPreviewControl.BaseUri = Markdown.MarkdownFileLoader.BuildBaseUri(vm.FileName);
    }

    /// <summary>요약(썸네일+설명) 패널 폴드/언폴드.</summary>
    private async Task ApplyMediaThumbLayoutAsync(bool show)
    {
        // Captured before any await so a later call can supersede this one.
        var gen = ++_mediaThumbLayoutGeneration;
        try
        {
            // Requires at least three column definitions. Column 0 holds the editor and column 2
            // the thumbnail; column 1 is never resized here.
            if (MediaContentGrid is null || MediaContentGrid.ColumnDefinitions.Count < 3)
                return;
            var cols = MediaContentGrid.ColumnDefinitions;
            if (TextEditorBorder is not null)
                TextEditorBorder.Padding = show ? new Thickness(12, 12, 0, 12) : new Thickness(12);
            if (!show)
            {
                // When hidden, the editor column takes all star space and the thumbnail column
                // shrinks to its content. No settings load is needed on this path.
                cols[0].Width = new GridLength(1, GridUnitType.Star);
                cols[0].MinWidth = 0;
                cols[2].Width = GridLength.Auto;
                cols[2].MinWidth = 0;
                return;
            }

            // 저장값은 좌측(원본) 비율 → 썸네일 비율은 1-저장값
            double thumbRatio = 0.5;
            var repo = AppServices.SettingsRepository;
            if (repo is not null)
            {
                try
                {
                    // Resumes on the UI thread so the grid columns can be changed safely
                    // afterwards. A load failure falls back to the default ratio.
                    var persisted = await repo.LoadAsync().ConfigureAwait(true);
                    double r = persisted.Splitters.TextWindow_MediaThumb;
                    if (r is > 0 and < 1)
                        thumbRatio = 1 - r;
                }
                catch
                {
                    /* ignore */
                }
            }

            // Rechecked after the await, because another call or a view-model change may have
            // hidden the pane meanwhile.
            if (gen != _mediaThumbLayoutGeneration)
                return;
            if (DataContext is TextViewModel dc && !dc.ShowMediaThumbnailPane)
                return;

            // The minimum widths of 200 for the editor and 120 for the thumbnail keep either side
            // from being dragged to nothing.
            cols[0].Width = new GridLength(1 - thumbRatio, GridUnitType.Star);
            cols[0].MinWidth = 200;
            cols[2].Width = new GridLength(thumbRatio, GridUnitType.Star);
            cols[2].MinWidth = 120;
        }
        catch (Exception ex)
        {
            Core.IO.ErrorLogger.SaveDebugOnly(ex, nameof(TextWindow) + "_" + nameof(ApplyMediaThumbLayoutAsync));
        }
    }

    /// <summary>
    /// Saves column 0's share of the two content columns' actual widths. For example, 600 and 400
    /// store 0.6. A zero total is skipped to avoid dividing by zero. Settings are reloaded before
    /// writing so that other saved values are kept.
    /// </summary>
    private async void OnMediaThumbSplitterDragCompleted(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        try
        {
            if (MediaContentGrid is null || MediaContentGrid.ColumnDefinitions.Count < 3)
                return;
            double w0 = MediaContentGrid.ColumnDefinitions[0].ActualWidth;
            double w2 = MediaContentGrid.ColumnDefinitions[2].ActualWidth;
            double sum = w0 + w2;
            if (sum <= 0)
                return;
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;
            var s = await repo.LoadAsync().ConfigureAwait(true);
            // [좌:원본 편집 | 우:썸네일] → 좌측 원본 너비 비율 저장(썸네일은 1-비율)
            s.Splitters.TextWindow_MediaThumb = w0 / sum;
            await repo.SaveAsync(s).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Core.IO.ErrorLogger.SaveDebugOnly(ex, nameof(TextWindow) + "_" + nameof(OnMediaThumbSplitterDragCompleted));
        }
    }

    /// <summary>
    /// Writing -1 marks the ratio as unset, which ApplyMediaThumbLayoutAsync reads as the 0.5
    /// default. The grid is also set to equal halves at once. The user is asked to confirm only
    /// when the ConfirmDelete setting is on.
    /// </summary>
    private async void OnMediaThumbSplitterResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;
            var s = await repo.LoadAsync().ConfigureAwait(true);
            if (s.General.ConfirmDelete)
            {
                bool ok = await MessageDialog.ConfirmAsync(this,
                    Loc.Instance["MsgBox.SplitterReset.Confirm.Text"],
                    Loc.Instance["MsgBox.SplitterReset.Title.Text"]);
                if (!ok) return;
            }
            s.Splitters.TextWindow_MediaThumb = -1;
            await repo.SaveAsync(s).ConfigureAwait(true);
            if (MediaContentGrid is not null && MediaContentGrid.ColumnDefinitions.Count >= 3)
            {
                MediaContentGrid.ColumnDefinitions[0].Width = new GridLength(0.5, GridUnitType.Star);
                MediaContentGrid.ColumnDefinitions[2].Width = new GridLength(0.5, GridUnitType.Star);
                // Measure is invalidated and layout forced so the new star widths apply
                // immediately rather than on the next layout pass.
                MediaContentGrid.InvalidateMeasure();
                MediaContentGrid.UpdateLayout();
            }
        }
        catch (Exception ex)
        {
            Core.IO.ErrorLogger.SaveDebugOnly(ex, nameof(TextWindow) + "_" + nameof(OnMediaThumbSplitterResetClick));
        }
    }

    private void ApplyPreviewNotice(TextViewModel vm)
    {
        // Reapplied whenever DisplayText, NoticeLevel or NoticeLineCount changes, so the colored
        // notice lines follow the current text.
        Services.PreviewNoticeColorizer.Apply(TextEditor, vm.NoticeLevel, vm.NoticeLineCount);
    }

    private void ApplyDisplayTextToEditor(TextViewModel vm)
    {
        if (TextEditor == null)
            return;
        // The flag stops TextChanged from writing DisplayText, which may carry newline markers,
        // back into RawText. The finally block clears the flag even if setting Text throws.
        _suppressTextSync = true;
        try
        {
            TextEditor.Text = vm.DisplayText ?? string.Empty;
        }
        finally
        {
            _suppressTextSync = false;
        }
        // Highlighting is reattached after every text replacement.
        ApplySyntaxColor(vm);
    }

    /// <summary>문서 측정 전에 구문 강조를 붙여야 줄바꿈·높이가 강조 끄기(기본)와 동일합니다.</summary>
    private void ApplySyntaxColor(TextViewModel vm)
    {
        if (TextEditor == null)
            return;
        // Non-text files pass null instead of a file name.
        SyntaxHighlightService.Attach(TextEditor, vm.IsTextFile ? vm.FileName : null);
    }

    /// <summary>큰 텍스트는 로딩 오버레이를 띄운 뒤 한 틱 후 채워 긴 무응답 체감을 줄입니다.</summary>
    private void ApplyDisplayTextWithLoadingOverlay(TextViewModel vm)
    {
        string src = vm.DisplayText ?? string.Empty;
        // Text under 200,000 characters, or a missing overlay or editor, is applied synchronously.
        // For example, a 150,000-character file never shows the overlay.
        if (LoadingOverlay == null || TextEditor == null || src.Length < 200_000)
        {
            ApplyDisplayTextToEditor(vm);
            return;
        }

        LoadingOverlay.IsVisible = true;
        // Two Background-priority posts are queued. The first lets the overlay render before the
        // slow fill. The second hides it only after the fill work queued ahead of it has run.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyDisplayTextToEditor(vm);
            Dispatcher.UIThread.Post(() =>
            {
                if (LoadingOverlay != null)
                    LoadingOverlay.IsVisible = false;
            }, DispatcherPriority.Background);
        }, DispatcherPriority.Background);
    }

    private void RescheduleTextMarkerReapply()
    {
        // Only needed when line-ending markers are shown; otherwise there is nothing to repaint.
        if (!AppServices.ShowLineEndingMarkersEnabled)
            return;
        if (TextEditor == null)
            return;
        // Posted rather than run inline, so it executes after the TextChanged handler and
        // AvaloniaEdit's caret adjustment have finished. The setter lambda lets the static method
        // toggle this instance's suppression flag.
        Dispatcher.UIThread.Post(() => ReapplyMarker(TextEditor, v => _suppressTextSync = v));
    }

    /// <summary>
    /// 에디터 문서를 현재 마커 상태에 맞는 텍스트로 다시 칠한다.
    /// AvaloniaEdit은 TextChanged 핸들러 실행 중 OnDocumentChanging이 트랜스포머로
    /// 캐럿을 조정하는데(원본 0→마커 포함 0 / 원본 끝→마커 포함 끝),
    /// 트랜스포머 결과 길이가 우연히 이전과 같으면 캐럿 이동이 스킵되어
    /// 더블클릭 단어 선택(드래그)·렉 드래그 끝점(드래그 끝점)에 1행 잔상이 남는다.
    /// 원본 오프셋 유지 → 마커 포함 중복 재계산은 건너뛰기 때문에 캐럿을 다시 매핑한다.
    /// </summary>
    private static void ReapplyMarker(AvaloniaEdit.TextEditor editor, System.Action<bool> suppressSyncSetter)
    {
        if (editor?.Document is null)
            return;

        string annotated = editor.Text ?? string.Empty;
        string raw = TextViewModel.StripNewlineMarkers(annotated);
        string fresh = TextViewModel.AnnotateNewlines(raw);
        // If stripping and re-annotating gives the same text, the markers are already consistent.
        // Returning here also ends the cycle, because the Replace below raises TextChanged, which
        // posts one more reapply that then stops at this check.
        if (fresh == annotated)
            return;

        int caretBefore = editor.CaretOffset;
        // The caret is mapped through a raw offset so it lands after the same source character
        // once markers are rebuilt. Mapping annotated offsets directly would drift by the number
        // of markers inserted or removed before it.
        int rawCaret = TextViewModel.MapAnnotatedOffsetToRaw(annotated, caretBefore);
        int caretAfter = TextViewModel.MapRawOffsetToAnnotated(raw, rawCaret);

        suppressSyncSetter(true);
        try
        {
            // The whole document is replaced while suppression is on, so UpdateRawFromEditor does
            // not receive the re-annotated text.
            editor.Document.Replace(0, editor.Document.TextLength, fresh);
            // Clamped to [0, fresh.Length] in case the mapped offset falls outside the new
            // document.
            editor.CaretOffset = System.Math.Min(System.Math.Max(0, caretAfter), fresh.Length);
        }
        catch
        {
            // 에디터/문서가 교체되는 도중(파일 전환 등)이면 다음 TextChanged 때 다시 시도된다
        }
        finally
        {
            suppressSyncSetter(false);
        }
    }

    private void ApplyFontToEditor(TextViewModel vm)
    {
        if (TextEditor == null) return;
        // An empty or null font name falls back to the platform default family.
        TextEditor.FontFamily = !string.IsNullOrEmpty(vm.MonoFontFamily)
            ? new Avalonia.Media.FontFamily(vm.MonoFontFamily)
            : Avalonia.Media.FontFamily.Default;
        // Sizes below 1, including zero or negative values, are raised to 1.
        TextEditor.FontSize = System.Math.Max(1, vm.FontSize);
    }

    /// <summary>
    /// Opens the binary file as a read-only document held in _binaryPreviewDoc, with 16 bytes per
    /// row. Removing the handler before adding it keeps a repeated call from subscribing twice. On
    /// failure the error is logged and the partial state is released.
    /// </summary>
    private void ShowBinaryHex(TextViewModel vm)
    {
        if (PreviewHexEditor == null || string.IsNullOrEmpty(vm.BinaryFilePath))
            return;
        try
        {
            _binaryPreviewDoc = BinaryPreviewDocumentFactory.OpenReadOnlyFile(vm.BinaryFilePath);
            PreviewHexEditor.Document = _binaryPreviewDoc;
            Services.HexPreviewHelper.ApplyFont(PreviewHexEditor, vm.FontSize);
            Services.HexPreviewHelper.ApplyColors(PreviewHexEditor);
            PreviewHexEditor.HexView.BytesPerLine = 16;
            vm.HexEncoding.SelectionChanged -= OnHexEncodingSelectionChanged;
            vm.HexEncoding.SelectionChanged += OnHexEncodingSelectionChanged;
            // The encoding restore is not awaited; the hex view is already usable before its text
            // column gets the code page.
            _ = RestoreAndApplyHexEncodingAsync(vm);
        }
        catch (Exception ex)
        {
            Core.IO.ErrorLogger.SaveDebugOnly(ex, "TextWindowBinaryHex", vm.BinaryFilePath);
            ReleaseBinaryHex();
        }
    }

    /// <summary>
    /// The document is detached from the editor before it is disposed, and the text column is reset
    /// so no data from the previous document remains. Safe to call when nothing was opened.
    /// </summary>
    private void ReleaseBinaryHex()
    {
        if (PreviewHexEditor != null)
            PreviewHexEditor.Document = null;
        _binaryPreviewDoc?.Dispose();
        _binaryPreviewDoc = null;
        HexTextColumn?.ResetForNewDocument();
    }

    /// <summary>
    /// Owned by this window; disposed and cleared only in ReleaseBinaryHex.
    /// </summary>
    private IBinaryDocument? _binaryPreviewDoc;

    /// <summary>헥스 인코딩 열 (XAML Columns 의 ChunkedEncodedTextColumn — Name 없음).</summary>
    private ChunkedEncodedTextColumn? HexTextColumn =>
        PreviewHexEditor?.Columns.OfType<ChunkedEncodedTextColumn>().FirstOrDefault();

    private async Task RestoreAndApplyHexEncodingAsync(TextViewModel vm)
    {
        // Loads the code page saved by OnHexEncodingSelectionChanged and tries to select it in the
        // view model. The column then reads the resulting SelectedCodePage.
        int restored = await HexEncodingPersistence.LoadAsync();
        vm.HexEncoding.TrySelectCodePage(restored);
        var column = HexTextColumn;
        if (column is null) return;
        // Reset before applying the code page so the column starts fresh for the newly opened
        // document.
        column.ResetForNewDocument();
        column.SetCodePage(vm.HexEncoding.SelectedCodePage);
    }

    /// <summary>
    /// Applies the new code page to the hex text column first, then persists it so the next binary
    /// preview restores the same encoding.
    /// </summary>
    private async void OnHexEncodingSelectionChanged()
    {
        if (DataContext is not TextViewModel vm) return;
        HexTextColumn?.SetCodePage(vm.HexEncoding.SelectedCodePage);
        await HexEncodingPersistence.SaveAsync(vm.HexEncoding.SelectedCodePage);
    }
}
