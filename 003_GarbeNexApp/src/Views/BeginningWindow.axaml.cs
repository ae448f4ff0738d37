/*
 * Code-behind for a window whose view model drives an inquiry view made of four AvaloniaEdit panes
 * (search, forward, subst, back) and two hex editors (forward, back). On Loaded it hooks the view
 * model's close and confirm requests, applies saved settings by loading them synchronously, and
 * wires text sync in both directions. The view model always holds marker-free text, while the
 * editors show text annotated with newline markers. Only the Subst pane writes back to the view
 * model, and the two flags below stop that write-back from looping. In binary mode the hex
 * previews are rebuilt whenever ForwardText or BackText changes, and Closed undoes every
 * subscription and releases the hex documents.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaHex;
using GarbeNex.App.Controls;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Models;

namespace GarbeNex.App.Views;

public partial class BeginningWindow : Window
{
    /// <summary>
    /// vm 側の値を Subst エディタへ書き戻す間など、editor.Text だけを
    /// 再同期する区間で TextChanged ハンドラを無効化するフラグ。
    /// ハンドラは無条件に vm.SubstText = editor.Text を書くため、
    /// 書き戻し中は true にしておく。
    /// </summary>
    private bool _suppressSubstSync;

    /// <summary>
    /// 各 AvaloniaEdit TextEditor に付けた <see cref="AvaloniaEditSearchController"/>
    /// の一覧。OnLoaded で初期化し、Closed で Detach して購読漏れを防ぐ。
    /// </summary>
    private readonly System.Collections.Generic.List<AvaloniaEditSearchController> _searchControllers = new();

    /// <summary>
    /// ユーザーが Subst エディタを直接編集中のフラグ。
    /// vm.PropertyChanged 経由の Text 再設定を抑止して無限ループを防ぐ。
    /// </summary>
    private bool _isUpdatingSubstFromEditor;

    /// <summary>
    /// Hex documents currently shown by the forward and back hex editors. Each one is replaced in
    /// UpdateForwardHex or UpdateBackHex, and the old one is disposed only after the swap.
    /// ReleaseInquiryHex nulls them on close.
    /// </summary>
    private AvaloniaHex.Document.IBinaryDocument? _fwdHexDoc;
    private AvaloniaHex.Document.IBinaryDocument? _backHexDoc;
    /// <summary>
    /// One pad hider per hex editor, reused for the window's lifetime. ApplyLeadingPad adds it to
    /// the editor once and afterwards only changes its PadCount.
    /// </summary>
    private readonly LeadingPadHider _fwdPadHider = new();
    private readonly LeadingPadHider _backPadHider = new();

    public BeginningWindow()
    {
        InitializeComponent();
        // 保存済みの分割位置を戻してから最小サイズを掛ける (StringSetWindow と同じ順)。
        TryRestoreSplitterPositions();
        ApplySplitterMinSizes();
        // vm に触れる処理は DataContext 設定後の Loaded で行う。
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Stops background music and ignores any exception from it, then notifies the view model. When
    /// the close was a request to go back to the main screen, it also closes the first open
    /// StringSetWindow. Under a non-desktop lifetime the cast yields null and nothing more happens.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        try { AppServices.BgmPlayer?.Stop(); } catch { /* 再生エンジン無効時 */ }
        (DataContext as BeginningViewModel)?.OnWindowClosed();

        // メイン画面へ戻る要求で閉じた場合は、開いている StringSetWindow も閉じる。
        if (DataContext is BeginningViewModel vm && vm.BackToMainRequested)
        {
            (Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Windows.OfType<StringSetWindow>().FirstOrDefault()?.Close();
        }
    }

    /// <summary>
    /// ウィンドウを閉じる直前の処理。処理中は `e.Cancel = true` でクローズを拒否する。
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // 処理中はウィンドウを閉じさせない
        if (DataContext is BeginningViewModel vm && vm.IsRunning)
        {
            // Returning here also skips saving the splitter positions, so they are saved on the
            // next close attempt that is not blocked.
            e.Cancel = true;
            return;
        }

        // 分割枠の割合はウィンドウを閉じる瞬間に保存する
        TrySaveSplitterPositions();
    }

    /// <summary>
    /// If DataContext is not a BeginningViewModel yet, nothing is wired at all: no text sync, no
    /// search controllers and no hex handling for this window.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BeginningViewModel vm) return;

        // The dialog is given this window as its owner, so view model confirmations appear over
        // this window.
        vm.CloseRequested += Close;
        vm.ConfirmRequestedAsync = async msg =>
            await MessageDialog.ConfirmAsync(this, msg);

        // Removing both hooks on close means the view model keeps no delegate that points at the
        // closed window.
        Closed += (_, _) =>
        {
            vm.CloseRequested -= Close;
            vm.ConfirmRequestedAsync = null;
        };

        // Each of these three methods loads the settings repository separately, so settings are
        // read three times in a row on the UI thread.
        ApplyBeginningHorizontalScrollBestEffort(vm);
        ApplyInitialRadioStateBestEffort(vm);
        ApplyFontsSettingsBestEffort(vm);
        // 調査モード 4 枠の AvaloniaEdit と vm のテキストを同期する。
        WireAvaloniaEditTextSync(vm);
    }

    /// <summary>
    /// フォント設定適用 (軽量ベストエフォート)
    /// </summary>
    private void ApplyFontsSettingsBestEffort(BeginningViewModel vm)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;

            // Running LoadAsync on the thread pool keeps its continuations off the blocked UI
            // thread's context, but the UI thread still waits here until loading finishes. Any
            // failure falls into the catch and the view model keeps its current fonts.
            AppSettings settings = System.Threading.Tasks.Task.Run(async () =>
                await repo.LoadAsync()).GetAwaiter().GetResult();
            vm.ApplyFontsSettings(settings.Fonts);
        }
        catch
        {
            // フォント設定の適用失敗
        }
    }

    /// <summary>
    /// Null becomes an empty string. Newline markers are added only while the global marker setting
    /// is on; otherwise the raw text is shown unchanged.
    /// </summary>
    private static string BuildDisplayText(string? raw)
    {
        return AppServices.ShowLineEndingMarkersEnabled
            ? ViewModels.TextViewModel.AnnotateNewlines(raw ?? string.Empty)
            : (raw ?? string.Empty);
    }

    /// <summary>
    /// 編集直後のマーカー付け直しを IME 確定後の空きタイミングに逃がす。
    /// TextChanged 内で同期的に付け直すと、IME 変換途中にも毎キー
    /// 付け直しが走りキャレットがずれるため、
    /// <see cref="ImeAwareReapplyScheduler"/> にスケジューリングを任せる。
    /// </summary>
    private void RescheduleSubstMarkerReapply()
    {
        // With markers turned off there is nothing to re-annotate, so nothing is scheduled.
        if (!AppServices.ShowLineEndingMarkersEnabled)
            return;
        if (SubstTextEditor is null)
            return;
        // The setter lambda lets the static ReapplyMarker raise _suppressSubstSync while it
        // replaces the document.
        GarbeNex.App.Services.ImeAwareReapplyScheduler.Schedule(
            SubstTextEditor,
            () => ReapplyMarker(SubstTextEditor, v => _suppressSubstSync = v));
    }

    /// <summary>
    /// 実際のマーカー再付与処理。<see cref="RescheduleSubstMarkerReapply"/> から
    /// 遅延して呼ばれる (UI スレッド直接呼び出し)。
    /// </summary>
    private static void ReapplyMarker(AvaloniaEdit.TextEditor editor, System.Action<bool> suppressSyncSetter)
    {
        // The text is rebuilt from scratch: markers are stripped and then annotated again, so
        // markers damaged by an edit are restored.
        if (editor?.Document is null) return;
        string oldText = editor.Text ?? string.Empty;
        string raw = ViewModels.TextViewModel.StripNewlineMarkers(oldText);
        string annotated = ViewModels.TextViewModel.AnnotateNewlines(raw);
        // Leaving early when nothing changed avoids a document replace, which would move the caret
        // and raise TextChanged for no reason.
        if (annotated == oldText) return; // 変化なし
        int oldCaret = editor.CaretOffset;
        // The caret is mapped from annotated to raw and back again, so it stays next to the same
        // real character even if the number of markers before it changed.
        int rawCaret = ViewModels.TextViewModel.MapAnnotatedOffsetToRaw(oldText, oldCaret);
        int newCaret = ViewModels.TextViewModel.MapRawOffsetToAnnotated(raw, rawCaret);
        // Suppression stops the Subst TextChanged handler from writing back to the view model and
        // scheduling yet another reapply in response to this replace.
        suppressSyncSetter(true);
        try
        {
            editor.Document.Replace(0, editor.Document.TextLength, annotated);
            // The mapped caret is clamped to the new text, for example -3 becomes 0 and 120
            // becomes 100 when annotated has 100 characters.
            editor.CaretOffset = Math.Min(Math.Max(0, newCaret), annotated.Length);
        }
        catch
        {
            // editor.Document 再代入失敗 (まれ)
        }
        finally
        {
            // Runs even if Replace throws, so the suppression flag cannot stay stuck at true.
            suppressSyncSetter(false);
        }
    }

    /// <summary>
    /// AvaloniaEdit の TextChanged / PropertyChanged と vm の双方向 Text 同期。
    /// AvaloniaEdit の TextEditor はテキストを自前管理するため、同期を手で書く。
    ///
    /// vm 側のテキストは常にマーカーなしで保持し、editor.Text のみ
    /// マーカー付きで表示する。ユーザー入力を vm.SubstText に書き戻す直前に
    /// マーカーを除去する。
    /// </summary>
    private void WireAvaloniaEditTextSync(BeginningViewModel vm)
    {
        // 初期値を editor.Text に投入 (調査モードで既に値がある場合に備えて)
        ApplyAllReadOnlyTexts(vm);
        // The initial texts are set before the TextChanged handler below is attached, so they are
        // not echoed back into vm.SubstText.
        ApplySubstTextToEditor(vm);

        // editor → vm (Subst のみ編集可能)
        if (SubstTextEditor is not null)
        {
            SubstTextEditor.TextChanged += (_, _) =>
            {
                // vm からの同期書き戻し中は vm.SubstText へのフィードバックを無効化する
                if (_suppressSubstSync) return;
                // While this flag is set, the PropertyChanged round trip caused by setting
                // SubstText reaches ApplySubstTextToEditor, which returns at once. Without it the
                // editor text would be reassigned and the caret would be lost on every keystroke.
                _isUpdatingSubstFromEditor = true;
                try
                {
                    // editor.Text (マーカー付き) からマーカーを除去して vm へ書き戻す。
                    vm.SubstText = GarbeNex.App.ViewModels.TextViewModel.StripNewlineMarkers(SubstTextEditor.Text ?? "");
                }
                finally
                {
                    _isUpdatingSubstFromEditor = false;
                }
                // マーカーの付け直しは IME を考慮したスケジューラに委ねる。
                RescheduleSubstMarkerReapply();
            };
        }

        // vm → editor
        vm.PropertyChanged += OnVmPropertyChanged_Texts;

        // 16進数プレビューエンコード選択 → 反映 + 永続化
        vm.HexEncoding.SelectionChanged += OnHexEncodingSelectionChanged;
        // The task is discarded, so wiring continues while the saved code page loads;
        // TrySelectCodePage runs once loading completes.
        _ = RestoreHexEncodingAsync(vm);

        // 改行記号表示を AvaloniaEdit の各エディタへ反映
        if (SearchTextEditor is not null)
        {
            // Every pane gets the same set of helpers. The registered lambda reads the view model
            // at call time, so it always builds the current display text.
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.RegisterAndApply(SearchTextEditor, () => BuildDisplayText(vm.SearchText));
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(SearchTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(SearchTextEditor);
            GarbeNex.App.Services.AvaloniaEditClipboardStripper.Attach(SearchTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(SearchTextEditor);
        }
        if (ForwardTextEditor is not null)
        {
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.RegisterAndApply(ForwardTextEditor, () => BuildDisplayText(vm.ForwardText));
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(ForwardTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(ForwardTextEditor);
            GarbeNex.App.Services.AvaloniaEditClipboardStripper.Attach(ForwardTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(ForwardTextEditor);
        }
        if (SubstTextEditor is not null)
        {
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.RegisterAndApply(SubstTextEditor, () => BuildDisplayText(vm.SubstText));
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(SubstTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(SubstTextEditor);
            GarbeNex.App.Services.AvaloniaEditClipboardStripper.Attach(SubstTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(SubstTextEditor);
        }
        if (BackTextEditor is not null)
        {
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.RegisterAndApply(BackTextEditor, () => BuildDisplayText(vm.BackText));
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(BackTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(BackTextEditor);
            GarbeNex.App.Services.AvaloniaEditClipboardStripper.Attach(BackTextEditor);
            GarbeNex.App.Services.AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(BackTextEditor);
        }

        // 左下座標表示: 各分割枠の座標ホストを設定する
        EditorCoordinateHelper.Apply(InquirySearchCoordinateHost);
        // Each of the four panes has its own coordinate host for the position readout in its lower
        // left corner.
        EditorCoordinateHelper.Apply(InquiryForwardCoordinateHost);
        EditorCoordinateHelper.Apply(InquirySubstCoordinateHost);
        EditorCoordinateHelper.Apply(InquiryBackCoordinateHost);

        // 4 枠の TextEditor に検索コントローラを装着し、_searchControllers に保持して
        // Closed で Detach() できるようにする。
        foreach (var editor in new[] { SearchTextEditor, ForwardTextEditor, SubstTextEditor, BackTextEditor })
        {
            // Editors that are null get no controller, so the list holds one controller for each
            // editor that exists.
            if (editor is null) continue;
            var ctrl = new AvaloniaEditSearchController(editor);
            ctrl.Attach();
            _searchControllers.Add(ctrl);
        }

        // フォント設定を AvaloniaEdit に適用
        ApplyFontSettingsToEditors(vm);

        // フォント設定の PropertyChanged 購読。既存の
        // OnVmPropertyChanged_Texts は Texts 専用なので別ハンドラで購読する。
        vm.PropertyChanged += OnVmPropertyChanged_FontSettings;

        // Closed で全購読を解除する
        Closed += (_, _) =>
        {
            // Only the handlers subscribed in this method and in OnLoaded are removed here, and
            // removing them stops the view model from reaching this window after close.
            vm.PropertyChanged -= OnVmPropertyChanged_Texts;
            vm.PropertyChanged -= OnVmPropertyChanged_FontSettings;
            vm.HexEncoding.SelectionChanged -= OnHexEncodingSelectionChanged;
            if (SearchTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.Unregister(SearchTextEditor);
            if (ForwardTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.Unregister(ForwardTextEditor);
            if (SubstTextEditor is not null)
            {
                // The pending reapply is cancelled as well, so it cannot run against a closed
                // editor.
                GarbeNex.App.Services.AvaloniaEditMarkerHelper.Unregister(SubstTextEditor);
                // 保留中の遅延マーカー再付与を破棄する。
                GarbeNex.App.Services.ImeAwareReapplyScheduler.Cancel(SubstTextEditor);
            }
            if (BackTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.Unregister(BackTextEditor);
            // 4 枠の AvaloniaEditSearchController を全て解除する。
            foreach (var ctrl in _searchControllers) ctrl.Detach();
            _searchControllers.Clear();
            // シンタックスハイライトを解除
            foreach (var editor in new[] { SearchTextEditor, ForwardTextEditor, SubstTextEditor, BackTextEditor })
            {
                if (editor is not null) GarbeNex.App.Services.SyntaxHighlightService.Detach(editor);
            }
            // Hex documents are released last, after every handler that could rebuild them has
            // already been removed.
            ReleaseInquiryHex();
        };
    }

    /// <summary>
    /// 調査モードの Hex 表示用 IBinaryDocument をウィンドウ閉鎖時に解放する。
    /// </summary>
    private void ReleaseInquiryHex()
    {
        // The editors are detached from their documents first, so no editor is left holding a
        // disposed document.
        if (ForwardHexEditor is not null) ForwardHexEditor.Document = null;
        if (BackHexEditor is not null) BackHexEditor.Document = null;
        ((IDisposable?)_fwdHexDoc)?.Dispose();
        ((IDisposable?)_backHexDoc)?.Dispose();
        _fwdHexDoc = null;
        _backHexDoc = null;
    }

    /// <summary>
    /// Only the three font-related properties trigger a reapply, and only when the sender is a
    /// BeginningViewModel.
    /// </summary>
    private void OnVmPropertyChanged_FontSettings(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BeginningViewModel vm) return;
        if (e.PropertyName == nameof(BeginningViewModel.MonoFontFamily) ||
            e.PropertyName == nameof(BeginningViewModel.PreviewFontSize) ||
            e.PropertyName == nameof(BeginningViewModel.SearchSubstFontSize))
        {
            ApplyFontSettingsToEditors(vm);
        }
    }

    /// <summary>
    /// フォント設定を 4 枠の AvaloniaEdit へ外部から即時反映する。
    /// </summary>
    public void ApplyFontSettingsToEditorsPublic(BeginningViewModel vm) => ApplyFontSettingsToEditors(vm);

    /// <summary>
    /// マーカー色の変更を開いている 4 枠に反映する。
    /// </summary>
    public void RefreshAllMarkerColors()
    {
        if (SearchTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.RefreshMarkerColor(SearchTextEditor);
        if (ForwardTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.RefreshMarkerColor(ForwardTextEditor);
        if (SubstTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.RefreshMarkerColor(SubstTextEditor);
        if (BackTextEditor is not null) GarbeNex.App.Services.AvaloniaEditMarkerHelper.RefreshMarkerColor(BackTextEditor);
    }

    /// <summary>
    /// 4 つの TextEditor にフォントファミリーとフォントサイズを適用
    /// </summary>
    private void ApplyFontSettingsToEditors(BeginningViewModel vm)
    {
        // An empty or null family falls back to FontFamily.Default. All four panes use
        // SearchSubstFontSize, floored at 1, so a stored 0 becomes 1.
        var ff = !string.IsNullOrEmpty(vm.MonoFontFamily)
            ? new global::Avalonia.Media.FontFamily(vm.MonoFontFamily)
            : global::Avalonia.Media.FontFamily.Default;
        double size = Math.Max(1, vm.SearchSubstFontSize);

        if (SearchTextEditor is not null)
        {
            SearchTextEditor.FontFamily = ff;
            SearchTextEditor.FontSize = size;
        }
        if (ForwardTextEditor is not null)
        {
            ForwardTextEditor.FontFamily = ff;
            ForwardTextEditor.FontSize = size;
        }
        if (SubstTextEditor is not null)
        {
            SubstTextEditor.FontFamily = ff;
            SubstTextEditor.FontSize = size;
        }
        if (BackTextEditor is not null)
        {
            BackTextEditor.FontFamily = ff;
            BackTextEditor.FontSize = size;
        }
    }

    /// <summary>
    /// 置換後文字列の末尾へスクロールする。
    /// 置換前のエディタ内スクロール位置が残ると、置換結果が画面外に
    /// なって見えないため。
    /// </summary>
    private void ScrollForwardPreviewToBottom()
    {
        // Posting at Loaded priority defers the scroll until the new text has been laid out. An
        // empty document is skipped, and otherwise the view scrolls to its last line.
        Dispatcher.UIThread.Post(() =>
        {
            if (ForwardTextEditor?.Document is { } doc && doc.TextLength > 0)
            {
                ForwardTextEditor.ScrollToLine(doc.LineCount);
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// ForwardHexEditor に vm.BinaryForwardBytes をセットし、
    /// AvaloniaHex のエディタで生 byte[] をそのまま表示する。
    /// </summary>
    private void UpdateForwardHex(BeginningViewModel vm)
    {
        if (ForwardHexEditor is null) return;
        // The old document is kept so it can be disposed after the editor already points at the
        // new one.
        var old = (IDisposable?)_fwdHexDoc;
        _fwdHexDoc = BinaryPreviewDocumentFactory.FromBytes(vm.BinaryForwardBytes);
        ForwardHexEditor.Document = _fwdHexDoc;
        SetHexBaseOffset(ForwardHexEditor, vm.BinaryForwardBase);
        ApplyLeadingPad(ForwardHexEditor, _fwdPadHider, vm.BinaryForwardPad);
        HexPreviewHelper.ApplyFont(ForwardHexEditor, vm.SearchSubstFontSize);
        HexPreviewHelper.ApplyColors(ForwardHexEditor);
        // The column setup assumes a fixed 16 bytes per line, which ScrollHexToBottom also uses as
        // its fallback.
        ForwardHexEditor.HexView.BytesPerLine = 16;
        ApplyHexEncodingToColumn(ForwardHexEditor, vm, vm.BinaryForwardPad);
        // 旧 Document の dispose は差し替え後に行う
        old?.Dispose();
        // Only the forward preview is scrolled to its end; UpdateBackHex leaves its scroll
        // position alone.
        ScrollHexToBottom(ForwardHexEditor);
    }

    /// <summary>
    /// エンコード選択をエディタ内の ChunkedEncodedTextColumn に反映。
    /// </summary>
    private static void ApplyHexEncodingToColumn(AvaloniaHex.HexEditor editor, BeginningViewModel vm, int leadingPad)
    {
        // Only the first ChunkedEncodedTextColumn is configured, and an editor without one is left
        // unchanged.
        var chunked = editor.Columns.OfType<ChunkedEncodedTextColumn>().FirstOrDefault();
        if (chunked is null) return;
        // コードページ設定前に ResetForNewDocument で状態を消去する。
        chunked.ResetForNewDocument();
        // The text column skips the same number of leading pad bytes that the pad hider hides in
        // the hex view, so both columns stay aligned.
        chunked.LeadingSkip = leadingPad;
        chunked.SetCodePage(vm.HexEncoding.SelectedCodePage);
    }

    /// <summary>
    /// An async void event handler: the new encoding is applied to both hex editors at once, and
    /// only after that is the chosen code page saved.
    /// </summary>
    private async void OnHexEncodingSelectionChanged()
    {
        if (DataContext is not BeginningViewModel vm) return;
        if (ForwardHexEditor is not null) ApplyHexEncodingToColumn(ForwardHexEditor, vm, vm.BinaryForwardPad);
        if (BackHexEditor is not null) ApplyHexEncodingToColumn(BackHexEditor, vm, vm.BinaryBackPad);
        await HexEncodingPersistence.SaveAsync(vm.HexEncoding.SelectedCodePage);
    }

    private static async Task RestoreHexEncodingAsync(BeginningViewModel vm)
    {
        int saved = await HexEncodingPersistence.LoadAsync();
        // TrySelectCodePage is given the loaded value and decides for itself whether that code
        // page can be selected.
        vm.HexEncoding.TrySelectCodePage(saved);
    }

    /// <summary>
    /// Same steps as UpdateForwardHex, using the back bytes, base and pad, but without scrolling to
    /// the end.
    /// </summary>
    private void UpdateBackHex(BeginningViewModel vm)
    {
        if (BackHexEditor is null) return;
        var old = (IDisposable?)_backHexDoc;
        _backHexDoc = BinaryPreviewDocumentFactory.FromBytes(vm.BinaryBackBytes);
        BackHexEditor.Document = _backHexDoc;
        SetHexBaseOffset(BackHexEditor, vm.BinaryBackBase);
        ApplyLeadingPad(BackHexEditor, _backPadHider, vm.BinaryBackPad);
        HexPreviewHelper.ApplyFont(BackHexEditor, vm.SearchSubstFontSize);
        HexPreviewHelper.ApplyColors(BackHexEditor);
        BackHexEditor.HexView.BytesPerLine = 16;
        ApplyHexEncodingToColumn(BackHexEditor, vm, vm.BinaryBackPad);
        // 旧 Document の dispose は差し替え後に行う
        old?.Dispose();
    }

    /// <summary>
    /// 先頭パディングを隠す。LeadingPadHider を editor の
    /// LineTransformers に常設し、PadCount を更新して visual line を
    /// 再生成する。
    /// </summary>
    private static void ApplyLeadingPad(AvaloniaHex.HexEditor editor, LeadingPadHider hider, int padCount)
    {
        // The Contains check keeps exactly one hider in the list, however often this method is
        // called.
        if (!editor.HexView.LineTransformers.Contains(hider))
            editor.HexView.LineTransformers.Add(hider);
        hider.PadCount = padCount;
        editor.HexView.InvalidateVisualLines();
    }

    /// <summary>
    /// Hexエディタ列のベースオフセットを設定。
    /// Columns に BaseOffsetColumn があれば値を設定し、visual line を再生成する。
    /// </summary>
    private static void SetHexBaseOffset(AvaloniaHex.HexEditor editor, long baseOffset)
    {
        // Every BaseOffsetColumn receives the value. A negative base is clamped before the cast to
        // ulong, so -5 becomes 0 instead of wrapping to a huge offset.
        foreach (var c in editor.Columns)
        {
            if (c is BaseOffsetColumn bc)
                bc.BaseOffset = (ulong)Math.Max(0, baseOffset);
        }
        editor.HexView.InvalidateVisualLines();
    }

    /// <summary>
    /// ドキュメント末尾までスクロール
    /// </summary>
    private static void ScrollHexToBottom(AvaloniaHex.HexEditor editor)
    {
        // Posted at Background priority so it runs after layout. For example, 400 bytes at 16 per
        // line give 25 lines; with a viewport 10 lines high, maxY is 15. With 40 bytes there are 3
        // lines and maxY is 0. Horizontal scroll is kept as it was.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var hv = editor.HexView;
            long len = hv.Document is null ? 0 : (long)hv.Document.Length;
            // ActualBytesPerLine can be 0 before layout, so 16 is used in that case to avoid
            // dividing by zero.
            int bytesPerLine = hv.ActualBytesPerLine > 0 ? hv.ActualBytesPerLine : 16;
            double totalLines = Math.Ceiling((ulong)len / (double)bytesPerLine);
            double maxY = Math.Max(0, totalLines - hv.Viewport.Height);
            hv.ScrollOffset = new Avalonia.Vector(hv.ScrollOffset.X, maxY);
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // ---------------------------------------------------
    // ■ vm → editor のテキスト同期
    // ---------------------------------------------------
    private void OnVmPropertyChanged_Texts(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Read-only panes are simply overwritten. SubstText goes through ApplySubstTextToEditor,
        // which has its own guards against loops.
        if (sender is not BeginningViewModel vm) return;
        switch (e.PropertyName)
        {
            case nameof(BeginningViewModel.SearchText):
                if (SearchTextEditor is not null)
                    SearchTextEditor.Text = BuildDisplayText(vm.SearchText);
                break;
            case nameof(BeginningViewModel.ForwardText):
                if (ForwardTextEditor is not null)
                    ForwardTextEditor.Text = BuildDisplayText(vm.ForwardText);
                // The forward pane scrolls to its end even when the editor is null; the scroll
                // itself checks for a null editor.
                ScrollForwardPreviewToBottom();
                if (vm.IsBinaryInquiry)
                    UpdateForwardHex(vm);
                break;
            case nameof(BeginningViewModel.BackText):
                if (BackTextEditor is not null)
                    BackTextEditor.Text = BuildDisplayText(vm.BackText);
                if (vm.IsBinaryInquiry)
                    UpdateBackHex(vm);
                break;
            case nameof(BeginningViewModel.SubstText):
                ApplySubstTextToEditor(vm);
                break;
            case nameof(BeginningViewModel.CurrentFilePath):
            case nameof(BeginningViewModel.IsBinaryInquiry):
                // A change of file or of binary mode both change which highlighting applies.
                ApplySyntaxColorToInquiryEditors(vm);
                break;
        }
    }

    /// <summary>
    /// 調査モードの 4 つのテキストエディタにシンタックスハイライトを適用する。
    /// バイナリ表示中はファイルパスを渡さない。
    /// </summary>
    private void ApplySyntaxColorToInquiryEditors(BeginningViewModel vm)
    {
        // In binary mode no path is passed, so highlighting cannot be based on the file's
        // extension.
        string? path = vm.IsBinaryInquiry ? null : vm.CurrentFilePath;
        foreach (var editor in new[] { SearchTextEditor, ForwardTextEditor, SubstTextEditor, BackTextEditor })
        {
            if (editor is not null)
                GarbeNex.App.Services.SyntaxHighlightService.Attach(editor, path);
        }
    }

    /// <summary>
    /// 全ての読み取り専用 editor に vm の現在値を投入する。
    /// </summary>
    private void ApplyAllReadOnlyTexts(BeginningViewModel vm)
    {
        // Subst is excluded because its assignment needs the suppression and equality handling in
        // ApplySubstTextToEditor.
        if (SearchTextEditor is not null)  SearchTextEditor.Text  = BuildDisplayText(vm.SearchText);
        if (ForwardTextEditor is not null) ForwardTextEditor.Text = BuildDisplayText(vm.ForwardText);
        if (BackTextEditor is not null)    BackTextEditor.Text    = BuildDisplayText(vm.BackText);
        // SubstText は ApplySubstTextToEditor で別途投入する。
    }

    private void ApplySubstTextToEditor(BeginningViewModel vm)
    {
        if (SubstTextEditor is null) return;

        // ユーザーが直前に入力した内容をフィードバックとして戻す場合は
        // editor.Text への再代入を抑止し、キャレット位置などの
        // AvaloniaEdit 状態を保つ。
        if (_isUpdatingSubstFromEditor) return;

        string display = BuildDisplayText(vm.SubstText);
        // Skipping an identical assignment keeps the caret and undo state intact. Suppression
        // stops the resulting TextChanged from writing the same text back to the view model.
        if (SubstTextEditor.Text != display)
        {
            _suppressSubstSync = true;
            try { SubstTextEditor.Text = display; }
            finally { _suppressSubstSync = false; }
        }
    }

    // ---------------------------------------------------
    // ■ 起動時の設定値適用 (ベストエフォート)
    // ---------------------------------------------------

    /// <summary>
    /// 保存済みの一般設定からラジオボタン等の初期状態を起動時に復元する。
    /// 失敗しても vm の既定値のままウィンドウは開く。
    /// </summary>
    private void ApplyInitialRadioStateBestEffort(BeginningViewModel vm)
    {
        // Loads the settings the same blocking way as the font method. The general section seeds
        // the view model's radio buttons, and any failure is ignored.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;

            var appSettings = System.Threading.Tasks.Task.Run(async () =>
                await repo.LoadAsync()).GetAwaiter().GetResult();
            vm.ApplyInitialRadioStateFromSettings(appSettings.General);
        }
        catch
        {
            // vm 初期化の失敗で例外にならないように握りつぶす
            // (vm の既定値のまま起動する)。
        }
    }

    /// <summary>
    /// 文字列セットウィンドウの横スクロール設定を起動時に復元する。
    /// </summary>
    private void ApplyBeginningHorizontalScrollBestEffort(BeginningViewModel vm)
    {
        // Copies only the horizontal scroll flag from the general settings. A missing repository
        // or a failed load leaves the view model's own value.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return;

            var appSettings = System.Threading.Tasks.Task.Run(async () =>
                await repo.LoadAsync()).GetAwaiter().GetResult();
            vm.BeginningHorizontalScroll = appSettings.General.BeginningHorizontalScroll;
        }
        catch
        {
            // ベストエフォート
        }
    }
}
