/*
 * Handles diff navigation, saving, reloading, code page changes, window closing and the hex
 * comparison view for the file compare window, all working on the FileCompareViewModel held in
 * DataContext. Buttons and Alt-arrow keys go through MoveToDiff, which sends each request to text
 * block, hex range or media navigation; each path ends in UpdateNavState, which refreshes the
 * buttons and the diff counter. ApplyHexDocuments builds an editable left and a read-only right
 * byte document, wires scrolling and key filtering once, and installs highlighters that read the
 * shared _hexRanges array. Edits on the left restart a 300 ms timer that re-diffs and repaints.
 * Text edits are pushed into the view model with SyncLeftFromEditorToVm before any save, rebuild
 * or code page change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaHex.Editing;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;
using GarbeNex.Core.IO;

namespace GarbeNex.App.Views;

public partial class FileCompareWindow
{
    /// <summary>
    /// モードに応じた差分移動エントリ（テキスト／バイナリ／メディアのディスパッチャ。Alt+上下矢印で使用）。
    /// direction は次なら 1、前なら -1。
    /// </summary>
    private void MoveToDiff(int direction)
    {
        // Without a compare view model there is nothing to navigate, so the request is ignored.
        if (DataContext is not FileCompareViewModel vm)
        {
            return;
        }

        var isHexMode = vm.IsHexMode;

        // Hex and media modes each track their own diff index, so they are dispatched before the
        // text path, which finds its position from the left editor caret.
        if (isHexMode)
        {
            MoveToHexDiff(direction);
            return;
        }

        if (vm.IsMediaMode)
        {
            MoveToMediaDiff(direction);
            return;
        }

        // This also returns for any mode that is none of text-like, hex or media.
        if (!vm.IsTextualMode || vm.DiffBlocks.Count == 0)
        {
            return;
        }

        // 行キャレットは 1 始まり／差分ブロックは 0 始まりのため -1 で正規化する。
        var currentLine = LeftEditor.TextArea.Caret.Line - 1;

        // direction > 0：現在行より後ろにある最も近いブロック、direction < 0：現在行より前にある最も近いブロック。
        // 該当が無ければ何もしない（前後ファイルへの自動遷移はしない）。
        (int StartLine, int EndLine)? target = direction > 0
            ? vm.DiffBlocks.Where(b => b.Start > currentLine).Cast<(int, int)?>().FirstOrDefault()
            : vm.DiffBlocks.Where(b => b.End < currentLine).Cast<(int, int)?>().LastOrDefault();

        if (target is not { } block)
        {
            return;
        }

        // 行ナビゲーションは 1 始まりのため +1 で変換し、差分位置までスクロールする。
        var line = block.StartLine + 1;
        var docLine = LeftEditor.Document.GetLineByNumber(Math.Min(line, LeftEditor.Document.LineCount));
        // The caret is moved, not just the view, because UpdateNavState reads the caret line to
        // work out the new position.
        LeftEditor.CaretOffset = docLine.Offset;
        LeftEditor.ScrollToLine(line);

        // move-focus-to-left：以後のキー／ホイール操作を左エディタに引き渡す。
        LeftEditor.TextArea.Focus();
        UpdateNavState();
    }

    /// <summary>
    /// HEX モードの差分ナビゲーション（前差分／次差分）。
    /// </summary>
    private void MoveToHexDiff(int direction)
    {
        // Hex navigation moves by _hexDiffIndex rather than by a caret line.
        MoveToHexDiffCore(direction);
    }

    /// <summary>
    /// Also called from OnWindowKeyDown for Alt+Left; a direction of -1 asks the callback for the
    /// previous comparable entry.
    /// </summary>
    private async void OnPrevFileClick(object? sender, RoutedEventArgs e) =>
        await MoveToAdjacentFileAsync(-1);

    private async void OnNextFileClick(object? sender, RoutedEventArgs e) =>
        await MoveToAdjacentFileAsync(1);

    /// <summary>
    /// 一覧の直前／直後の比較可能ファイルへ移動する（前後ファイルボタン）。
    /// 未保存の変更があれば破棄を確認してから移動する。
    /// </summary>
    private async Task MoveToAdjacentFileAsync(int direction)
    {
        if (DataContext is not FileCompareViewModel vm)
        {
            return;
        }

        // FindAdjacentComparable is an optional callback. If it is unset, returns null or returns
        // an entry without a path, there is nowhere to move.
        var next = vm.FindAdjacentComparable?.Invoke(vm.FilePath, direction);
        if (next is null || string.IsNullOrEmpty(next.FilePath))
        {
            return;
        }

        // The prompt appears only when there are unsaved edits. Declining it keeps the current
        // file loaded.
        if (vm.IsDirty &&
            !await MessageDialog.ConfirmAsync(
                this,
                Loc.Instance["FileCompareWindow.ConfirmDiscardMove.Text"],
                Loc.Instance["FileCompareWindow.DlgTitle.Text"]))
        {
            return;
        }

        // Hidden or system files open read-only unless the replace-hidden-files setting is on. The
        // warning is shown before the file loads, not instead of loading it.
        var readOnly = !AppServices.ReplaceHiddenFilesEnabled && next.IsHiddenOrSystem;
        if (readOnly)
        {
            await MessageDialog.ShowAsync(
                this,
                Loc.Instance["MsgBox.Main.OpenHiddenReadOnly.Text"],
                Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                MessageDialogIcon.Warning);
        }

        // FileNavigated is raised with the chosen entry only after the load has been started.
        LoadTargetWithOverlay(next.FilePath, next.EditTarget, next.IsBinary, readOnly);
        vm.FileNavigated?.Invoke(next);
    }

    /// <summary>
    /// Also reached through Ctrl/Cmd+S. A read-only session returns at once without a prompt.
    /// </summary>
    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FileCompareViewModel vm || vm.IsReadOnlyMode)
        {
            return;
        }

        // A failure in syncing, saving or rebuilding is logged and its message is shown in a
        // dialog, so the handler never lets it escape.
        try
        {
            var title = Loc.Instance["FileCompareWindow.DlgTitle.Text"];
            if (!await MessageDialog.ConfirmAsync(this, Loc.Instance["MsgBox.Common.SaveConfirm.Text"], title))
            {
                return;
            }

            // テキスト編集を VM へ反映してから保存する（左右間コピー直後の未反映編集を取りこぼさない）。
            if (vm.IsTextualMode)
            {
                SyncLeftFromEditorToVm();
            }

            // Raised after the editor text has been pushed into the view model.
            vm.RaiseBeforeSave();

            if (vm.IsHexMode)
            {
                await SaveHexAsync(vm);
            }
            else if (vm.IsMediaMode)
            {
                // When the media save reports false, neither RaiseSaved nor the completion message
                // happens.
                if (!await SaveMediaAsync(vm))
                {
                    return;
                }
            }
            else
            {
                // The file write runs on a thread pool thread. After the await, the diff rebuild
                // runs back on the UI thread.
                await Task.Run(() => vm.SaveTextToFile());
                // 保存後に差分を再計算して表示を更新する。
                vm.RebuildDiffAndDisplay();
            }

            // 一覧上の当該行（差分色）も保存後の状態に再判定する。
            vm.RaiseSaved();

            await MessageDialog.ShowAsync(this, Loc.Instance["MsgBox.Common.SaveDone.Text"], title, MessageDialogIcon.Information);
        }
        catch (Exception ex)
        {
            // The error is logged with the current file path, or with an empty string when no view
            // model is present.
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "FileCompareSave", (DataContext as FileCompareViewModel)?.FilePath ?? string.Empty);
            await MessageDialog.ShowAsync(
                this,
                ex.Message,
                Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// 再読み込みボタン押下時ハンドラ。
    /// 編集内容を VM に反映して比較し直したのち、画面を再描画する。
    /// </summary>
    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        // Refresh applies only to text-like modes; hex mode re-diffs through its own timer.
        if (DataContext is not FileCompareViewModel vm || !vm.IsTextualMode)
        {
            return;
        }

        // ローディングオーバーレイ未生成なら同期実行にフォールバックする。
        if (LoadingOverlay is null)
        {
            SyncLeftFromEditorToVm();
            vm.RebuildDiffAndDisplay();
            return;
        }

        // The overlay is shown first and the work is posted at Background priority, so a render
        // pass can draw the overlay before the synchronous rebuild occupies the UI thread.
        LoadingOverlay.IsVisible = true;

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                SyncLeftFromEditorToVm();
                vm.RebuildDiffAndDisplay();
            }
            finally
            {
                // Hiding is posted again rather than done inline, so it runs after the rebuild's
                // own UI updates. The finally block hides the overlay even when the rebuild
                // throws.
                Dispatcher.UIThread.Post(() =>
                {
                    if (LoadingOverlay is not null)
                    {
                        LoadingOverlay.IsVisible = false;
                    }
                }, DispatcherPriority.Background);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// ヘルプボタン押下時ハンドラ。
    /// ファイル比較のヘルプページを開く。
    /// </summary>
    private void OnHelpClick(object? sender, RoutedEventArgs e)
    {
        // When no platform service is registered, the click does nothing.
        AppServices.Platform?.OpenUrl(HelpUrls.FileCompare);
    }

    /// <summary>
    /// In read-only mode the left side is reloaded without any prompt. Otherwise the user picks
    /// Reopen or Convert. _leftAppliedCp holds the last code page that was applied successfully and
    /// is used to roll the selector back.
    /// </summary>
    private async Task OnLeftCodePageChangedAsync(FileCompareViewModel vm, TextCodePageItem cp)
    {
        try
        {
            if (!vm.IsTextMode)
            {
                return;
            }

            if (!vm.IsReadOnlyMode)
            {
                var decision = await MessageDialog.ChooseAsync(
                    this,
                    Loc.Instance["MsgBox.Main.CodePageChangeChoose.Text"],
                    Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                    Loc.Instance["MsgBox.Main.CodePageChangeChoose.Reopen"],
                    Loc.Instance["MsgBox.Main.CodePageChangeChoose.Convert"]);
                // In this dialog, 2 is the Convert choice and 1 is Reopen; any other value means
                // the dialog was cancelled.
                if (decision == 2)
                {
                    // 表示中のテキストを新しいコードページへ変換する（読み込み直しはしない）。
                    SyncLeftFromEditorToVm();
                    vm.ApplyLeftCodePageConverted(cp);
                    _leftAppliedCp = cp;
                    return;
                }

                if (decision != 1)
                {
                    // キャンセル／ダイアログ閉じ：選択を元へ戻す。
                    vm.SetLeftSelectedCodePageWithoutReload(_leftAppliedCp);
                    return;
                }

                // 読み込み直し：未保存の編集があれば破棄を確認する。
                SyncLeftFromEditorToVm();
                // Declining the discard puts the selector back on the code page still in effect,
                // without reloading.
                if (vm.IsDirty &&
                    !await MessageDialog.ConfirmAsync(
                        this,
                        Loc.Instance["MsgBox.Main.CodePageChangeDiscardEdits.Text"],
                        Loc.Instance["FileCompareWindow.DlgTitle.Text"]))
                {
                    vm.SetLeftSelectedCodePageWithoutReload(_leftAppliedCp);
                    return;
                }
            }

            // 新しいコードページで左ファイルを読み込み直す（読み取り専用は確認なし）。
            vm.ReloadLeftWithCodePage(cp);
            // Recorded only after the reload succeeds. If ReloadLeftWithCodePage throws, the catch
            // block resets the selector to the earlier value.
            _leftAppliedCp = cp;
            UpdateNavState();
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "FileCompareCpLeft", vm.FilePath);
            vm.SetLeftSelectedCodePageWithoutReload(_leftAppliedCp);
            await MessageDialog.ShowAsync(
                this,
                ex.Message,
                Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// Unlike the left side, the right side is reloaded at once with no prompt, because no edits
    /// from it are synced or checked here.
    /// </summary>
    private async Task OnRightCodePageChangedAsync(FileCompareViewModel vm, TextCodePageItem cp)
    {
        try
        {
            if (!vm.IsTextMode)
            {
                return;
            }

            vm.ReloadRightWithCodePage(cp);
            _rightAppliedCp = cp;
            UpdateNavState();
        }
        catch (Exception ex)
        {
            // The error is logged against BakPath, the path used for the right side.
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "FileCompareCpRight", vm.BakPath);
            vm.SetRightSelectedCodePageWithoutReload(_rightAppliedCp);
            await MessageDialog.ShowAsync(
                this,
                ex.Message,
                Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                MessageDialogIcon.Error);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Handled is set before saving so the keystroke does not also reach the focused editor.
        // PlatformKeys decides whether Ctrl or Cmd counts as the command modifier.
        if (e.Key == Key.S && PlatformKeys.HasCommandModifier(e.KeyModifiers))
        {
            e.Handled = true;
            OnSaveClick(this, new RoutedEventArgs());
            return;
        }

        // This is an exact comparison, so only Alt on its own counts. For example, Alt+Shift+Down
        // is ignored.
        if (e.KeyModifiers == KeyModifiers.Alt)
        {
            switch (e.Key)
            {
                case Key.Up:
                    e.Handled = true;
                    MoveToDiff(-1);
                    break;
                case Key.Down:
                    e.Handled = true;
                    MoveToDiff(1);
                    break;
                case Key.Left:
                    e.Handled = true;
                    OnPrevFileClick(this, new RoutedEventArgs());
                    break;
                case Key.Right:
                    e.Handled = true;
                    OnNextFileClick(this, new RoutedEventArgs());
                    break;
            }
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // 確認済みのクローズ（_allowClose）以外で未保存の編集があれば、
        // クローズを取り消して破棄の確認を行う。
        if (!_allowClose &&
            DataContext is FileCompareViewModel vm &&
            vm.IsDirty &&
            !vm.IsReadOnlyMode)
        {
            e.Cancel = true;
            // A dialog cannot be awaited inside OnClosing, so the close is cancelled here and the
            // confirmation runs as a separate task.
            _ = ConfirmDiscardAndCloseAsync();
        }

        base.OnClosing(e);
    }

    private async Task ConfirmDiscardAndCloseAsync()
    {
        var confirmed = await MessageDialog.ConfirmAsync(
            this,
            Loc.Instance["MediaEditWindow.ConfirmDiscard.Text"],
            Loc.Instance["FileCompareWindow.DlgTitle.Text"]);
        if (!confirmed)
        {
            return;
        }

        // Set before calling Close, so the second OnClosing call skips the unsaved-edits check. If
        // the user declines, the flag stays false and the window stays open.
        _allowClose = true;
        Close();
    }

    private void UpdateCaretInfo()
    {
        if (DataContext is not FileCompareViewModel vm)
        {
            return;
        }

        // テキスト比較以外（バイナリ／メディア）ではキャレット情報を出さない。
        // 隠れた左エディタの行／桁・総文字数を残すと誤解を招くため空にする。
        if (!vm.IsTextualMode)
        {
            vm.LeftCaretInfo = string.Empty;
            vm.RightCaretInfo = string.Empty;
            return;
        }

        var format = Loc.Instance["FileCompareWindow.CaretInfo.Format"];
        var lc = LeftEditor.TextArea.Caret;
        var rc = RightEditor.TextArea.Caret;
        // The format receives the 1-based line, the column and the 1-based character position. For
        // example, a caret at the very start of the document gives 1, 1, 1.
        vm.LeftCaretInfo = string.Format(format, lc.Line, lc.Column, LeftEditor.CaretOffset + 1);
        vm.RightCaretInfo = string.Format(format, rc.Line, rc.Column, RightEditor.CaretOffset + 1);
    }

    private void UpdateNavState()
    {
        if (DataContext is not FileCompareViewModel vm)
        {
            return;
        }

        // 差分ナビ（有効／現在位置）はモードで判定する：テキストはキャレット行、
        // HEX は差分インデックス、メディアはメディア差分インデックス。
        var currentLine = vm.IsTextualMode ? LeftEditor.TextArea.Caret.Line - 1 : -1;
        bool haveBefore, haveAfter;
        int current;
        if (vm.IsHexMode)
        {
            (haveBefore, haveAfter) = GetHexDiffNavState();
            current = _hexDiffIndex;
        }
        else if (vm.IsMediaMode)
        {
            (haveBefore, haveAfter) = GetMediaDiffNavState();
            current = _mediaDiffIndex;
        }
        else
        {
            // A block counts as before only if it ends above the caret line, and as after only if
            // it starts below it. A block containing the caret sets current but neither flag,
            // which matches how MoveToDiff chooses its target.
            haveBefore = vm.DiffBlocks.Any(block => block.End < currentLine);
            haveAfter = vm.DiffBlocks.Any(block => block.Start > currentLine);
            current = -1;
            for (var i = 0; i < vm.DiffBlocks.Count; i++)
            {
                if (currentLine >= vm.DiffBlocks[i].Start && currentLine <= vm.DiffBlocks[i].End)
                {
                    current = i;
                    break;
                }
            }
        }

        PrevDiffButton.IsEnabled = haveBefore;
        NextDiffButton.IsEnabled = haveAfter;
        // The adjacent-file callback is called once for each direction every time the state
        // refreshes.
        PrevFileButton.IsEnabled = vm.FindAdjacentComparable?.Invoke(vm.FilePath, -1) is not null;
        NextFileButton.IsEnabled = vm.FindAdjacentComparable?.Invoke(vm.FilePath, 1) is not null;
        // The counter shows a 1-based index, or "-" when the caret is in no block, together with
        // the block total. For example, a caret in the third of five blocks gives "3" and 5.
        vm.DiffCounterText = string.Format(
            Loc.Instance["FileCompareWindow.DiffCounter.Format"],
            current >= 0 ? (current + 1).ToString() : "-",
            vm.DiffBlocks.Count);
    }

    /// <summary>HEX モードのドキュメント初期化。</summary>
    private void ApplyHexDocuments(FileCompareViewModel vm)
    {
        // Without both hex editors there is nothing to set up.
        if (LeftHexEditor is null || RightHexEditor is null)
        {
            return;
        }

        WireHexOnce();
        // Runs before the document fields are overwritten with new instances on a reload.
        ReleaseHexDocuments();

        // 左は編集可、右は読み取り専用の独立インスタンス。
        _leftHexDoc = new AvaloniaHex.Document.MemoryBinaryDocument(vm.LeftBytes.AsMemory(), false);
        _rightHexDoc = new AvaloniaHex.Document.MemoryBinaryDocument(vm.RightBytes.AsMemory(), true);

        // 左ドキュメントの変更で再比較を予約する。
        _leftHexDoc.Changed += OnLeftHexDocumentChanged;

        LeftHexEditor.Document = _leftHexDoc;
        RightHexEditor.Document = _rightHexDoc;

        // 編集は上書きモードに固定する。色・フォントはビューアと同じ設定を適用する。
        LeftHexEditor.Caret.Mode = EditingMode.Overwrite;
        HexPreviewHelper.ApplyColors(LeftHexEditor);
        HexPreviewHelper.ApplyColors(RightHexEditor);
        HexPreviewHelper.ApplyFont(LeftHexEditor, vm.FontSize);
        HexPreviewHelper.ApplyFont(RightHexEditor, vm.FontSize);

        // 1 行 16 バイトに固定する。
        LeftHexEditor.HexView.BytesPerLine = 16;
        RightHexEditor.HexView.BytesPerLine = 16;

        // The index is reset to -1, so the first Next lands on block 0 (clamp of 0). A first
        // Previous also lands on block 0 (clamp of -2 to 0).
        EnsureHexHighlighters(vm);
        UpdateHexDiffState(vm);
        _hexDiffIndex = -1;
    }

    /// <summary>HEX モード用のイベント連携・色分けを一度だけ登録する。</summary>
    private void WireHexOnce()
    {
        // This guard keeps reloads from attaching duplicate key, scroll and theme handlers.
        if (_hexWired)
        {
            return;
        }
        _hexWired = true;

        // Insert キー：挿入モードへの切り替えを抑止する。
        LeftHexEditor.AddHandler(
            KeyDownEvent,
            (_, e) =>
            {
                // The handler is attached with the tunnel strategy, so the editor sees these keys
                // already marked as handled.
                if (e.Key == Key.Insert)
                {
                    e.Handled = true;
                }
                else if (e.Key == Key.V && PlatformKeys.HasCommandModifier(e.KeyModifiers))
                {
                    // Ctrl+V：貼り付けを受け付けない。
                    e.Handled = true;
                }
            },
            routes: RoutingStrategies.Tunnel);

        // Posted at Loaded priority so the editor templates are applied and their inner
        // ScrollViewers can be found. If either viewer is missing, no scroll handlers are
        // attached.
        Dispatcher.UIThread.Post(() =>
        {
            _leftHexScroll = LeftHexEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            _rightHexScroll = RightHexEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            if (_leftHexScroll is null || _rightHexScroll is null)
            {
                return;
            }

            _leftHexScroll.ScrollChanged += (_, _) => MirrorHexScroll(_leftHexScroll, _rightHexScroll);
            _rightHexScroll.ScrollChanged += (_, _) => MirrorHexScroll(_rightHexScroll, _leftHexScroll);
            UpdateHexLocationViewport();
        }, DispatcherPriority.Loaded);

        HexLocationBar.JumpRequested += OnHexLocationJump;

        // テーマ変更にも色分けブラシを追従させる。
        ActualThemeVariantChanged += (_, _) => RefreshHexDiffBrushes();
    }

    /// <summary>
    /// _syncingScroll stops the target's own ScrollChanged event from mirroring back into the
    /// source. Only the vertical offset is copied, so each side keeps its horizontal position. The
    /// 0.5 tolerance skips sub-pixel differences.
    /// </summary>
    private void MirrorHexScroll(ScrollViewer source, ScrollViewer target)
    {
        if (_syncingScroll)
        {
            return;
        }

        _syncingScroll = true;
        try
        {
            if (Math.Abs(target.Offset.Y - source.Offset.Y) > 0.5)
            {
                target.Offset = new Vector(target.Offset.X, source.Offset.Y);
            }

            UpdateHexLocationViewport();
        }
        finally
        {
            _syncingScroll = false;
        }
    }

    /// <summary>変更バイト強調用ハイライタを左右のエディタに登録する（未登録時のみ）。</summary>
    private void EnsureHexHighlighters(FileCompareViewModel vm)
    {
        // Binary search over _hexRanges, a set of half-open (start, end) pairs taken to be in
        // ascending order. For example, with (16,20) and (64,80), index 70 moves past the first
        // pair and hits the second, while index 20 is not marked. The array is re-read on every
        // call, so replacing it takes effect without creating a new highlighter.
        bool InModifiedRange(ulong idx)
        {
            var pos = (long)idx;
            var arr = _hexRanges;
            var lo = 0;
            var hi = arr.Length - 1;
            while (lo <= hi)
            {
                var mid = (lo + hi) / 2;
                if (pos < arr[mid].Item1)
                {
                    hi = mid - 1;
                }
                else if (pos >= arr[mid].Item2)
                {
                    lo = mid + 1;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        // When the highlighters already exist, only their brushes are reapplied.
        if (_leftModHl is not null)
        {
            RefreshHexDiffBrushes();
            return;
        }

        _leftModHl = new Controls.ModifiedBytesHighlighter { IsModified = InModifiedRange };
        _rightModHl = new Controls.ModifiedBytesHighlighter { IsModified = InModifiedRange };

        // 延長（全長不一致）部分の背景強調。
        _leftTailHl = new Controls.ModifiedBytesHighlighter
        {
            IsModified = idx =>
            {
                // Reads the current BinaryModel while painting, so it keeps working after a
                // re-diff. For example, if CommonLength is 100 and RightHasTail is set, offsets
                // from 100 upward are painted on the right side only.
                var m = (base.DataContext as FileCompareViewModel)?.BinaryModel;
                return m is not null && m.LeftHasTail && (long)idx >= m.CommonLength;
            },
        };
        _rightTailHl = new Controls.ModifiedBytesHighlighter
        {
            IsModified = idx =>
            {
                var m = (base.DataContext as FileCompareViewModel)?.BinaryModel;
                return m is not null && m.RightHasTail && (long)idx >= m.CommonLength;
            },
        };

        LeftHexEditor.HexView.LineTransformers.Add(_leftModHl);
        LeftHexEditor.HexView.LineTransformers.Add(_leftTailHl);
        RightHexEditor.HexView.LineTransformers.Add(_rightModHl);
        RightHexEditor.HexView.LineTransformers.Add(_rightTailHl);

        RefreshHexDiffBrushes();
    }

    /// <summary>
    /// 変更バイト強調・延長部分背景のブラシをテーマ（Light／Dark）に合わせて再設定する。
    /// テーマ変更時にも呼ばれる。
    /// </summary>
    internal void RefreshHexDiffBrushes()
    {
        // 文字色は実効テーマのリソース ModernColorTextMono（見つからなければ黒）。
        var fg = TryFindBrushLocal("ModernColorTextMono") ?? Brushes.Black;

        // Each highlighter is checked for null because the theme handler can fire before any
        // highlighter has been created.
        if (_leftModHl is not null)
        {
            _leftModHl.Background = TryFindBrushLocal("ModernColorDiffModifiedBg");
            _leftModHl.Foreground = fg;
        }

        if (_rightModHl is not null)
        {
            _rightModHl.Background = TryFindBrushLocal("ModernColorDiffModifiedBg");
            _rightModHl.Foreground = fg;
        }

        if (_leftTailHl is not null)
        {
            _leftTailHl.Background = TryFindBrushLocal("ModernColorDiffInsertedBg");
            _leftTailHl.Foreground = fg;
        }

        if (_rightTailHl is not null)
        {
            _rightTailHl.Background = TryFindBrushLocal("ModernColorDiffInsertedBg");
            _rightTailHl.Foreground = fg;
        }

        // Visible rows are invalidated so they redraw with the new brushes.
        LeftHexEditor?.HexView.InvalidateVisualLines();
        RightHexEditor?.HexView.InvalidateVisualLines();
    }

    private IBrush? TryFindBrushLocal(string key)
    {
        // The lookup uses the window's actual theme variant. It returns null when the key is
        // missing or the resource is not a brush.
        return this.TryFindResource(key, ActualThemeVariant, out var r) ? r as IBrush : null;
    }

    /// <summary>
    /// 左 HEX ドキュメントの変更時：変更フラグを立て、デバウンス後に再比較する。
    /// </summary>
    private void OnLeftHexDocumentChanged(object? sender, AvaloniaHex.Document.BinaryDocumentChange e)
    {
        if (DataContext is not FileCompareViewModel vm)
        {
            return;
        }

        // Any change marks the session dirty, so saving and closing treat it as having unsaved
        // edits.
        vm.IsDirty = true;
        // The text column caches the decoded cells, so it is reset to show the typed byte.
        LeftHexEditor?.Columns.OfType<GarbeNex.App.Controls.ChunkedEncodedTextColumn>().FirstOrDefault()?.ResetForNewDocument();

        // Every change restarts the timer, so a burst of edits within 300 ms leads to a single
        // re-diff. Removing the Tick handler before adding it keeps exactly one subscription.
        _hexRediffTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _hexRediffTimer.Stop();
        _hexRediffTimer.Tick -= OnHexRediffTick;
        _hexRediffTimer.Tick += OnHexRediffTick;
        _hexRediffTimer.Start();
    }

    private void OnHexRediffTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes each debounce fire only once.
        _hexRediffTimer?.Stop();

        // The mode may have changed while the timer was waiting, so a re-diff happens only if hex
        // mode is still active.
        if (DataContext is not FileCompareViewModel vm || !vm.IsHexMode)
        {
            return;
        }

        vm.RediffBinary();
        UpdateHexDiffState(vm);
    }

    /// <summary>バイナリ比較結果（変更ハイライト／ロケーションバー／ナビ状態）を反映する。</summary>
    private void UpdateHexDiffState(FileCompareViewModel vm)
    {
        // Each range becomes a half-open (start, end) pair. With no model the array is empty and
        // nothing is highlighted.
        _hexRanges = vm.BinaryModel?.ModifiedRanges
            .Select(r => (r.Offset, r.Offset + r.Length))
            .ToArray() ?? [];

        // 色分けは HexView.LineTransformers へ登録したハイライタがオフセット単位で判定するため、
        // 描画済み行を再無効化して塗り直す。
        LeftHexEditor.HexView.InvalidateVisualLines();
        RightHexEditor.HexView.InvalidateVisualLines();

        UpdateHexLocationBar(vm);
        UpdateNavState();
    }

    private void UpdateHexLocationBar(FileCompareViewModel vm)
    {
        var model = vm.BinaryModel;
        if (model is null)
        {
            HexLocationBar.UpdateMarks([]);
            return;
        }

        // The total is at least 1, which avoids dividing by zero for two empty files. For example,
        // offset 256 and length 16 with a total of 1024 gives the mark (0.25, 0.265625).
        var total = Math.Max(1L, Math.Max(model.LeftLength, model.RightLength));
        var marks = model.ModifiedRanges
            .Select(r => ((double)r.Offset / total, (double)(r.Offset + r.Length) / total))
            .ToList();

        if (model.LeftHasTail || model.RightHasTail)
        {
            // The mark for the extra bytes runs from the CommonLength ratio to the end of the bar.
            marks.Add((model.CommonLength / (double)total, 1.0));
        }

        HexLocationBar.UpdateMarks(marks);
        UpdateHexLocationViewport();
    }

    private void UpdateHexLocationViewport()
    {
        // Only the left scroller is read, since the right one is mirrored to it.
        var scroller = _leftHexScroll;
        if (scroller is null || scroller.Extent.Height <= 0)
        {
            return;
        }

        // For example, offset 200, extent 1000 and viewport 300 give (0.2, 0.5). The end is capped
        // at 1.0.
        HexLocationBar.UpdateViewport(
            scroller.Offset.Y / scroller.Extent.Height,
            Math.Min(1.0, (scroller.Offset.Y + scroller.Viewport.Height) / scroller.Extent.Height));
    }

    private void OnHexLocationJump(double ratio)
    {
        var scroller = _leftHexScroll;
        if (scroller is null)
        {
            return;
        }

        var max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
        // Centres the target in the viewport: ratio times extent minus half the viewport, clamped
        // to between 0 and extent minus viewport. For example, ratio 0.5, extent 1000 and viewport
        // 200 give 400. The right side follows through the mirror handler.
        scroller.Offset = new Vector(scroller.Offset.X, Math.Clamp((ratio * scroller.Extent.Height) - (scroller.Viewport.Height / 2), 0, max));
    }

    /// <summary>
    /// HEX 差分ナビ（前差分／次差分）：差分ブロック（変更範囲、続いて延長部分）を順に
    /// たどり、その位置までスクロールする。
    /// </summary>
    private void MoveToHexDiffCore(int direction)
    {
        if (DataContext is not FileCompareViewModel vm || vm.BinaryModel is null)
        {
            return;
        }

        var count = vm.DiffBlocks.Count;
        if (count == 0)
        {
            return;
        }

        // The index is clamped at both ends, so repeating a move at the first or last block
        // changes nothing and returns. The starting -1 is excepted, so even Previous lands on
        // block 0.
        var next = Math.Clamp(_hexDiffIndex + direction, 0, count - 1);
        if (next == _hexDiffIndex && _hexDiffIndex >= 0)
        {
            return;
        }

        _hexDiffIndex = next;
        var model = vm.BinaryModel;
        // Indices beyond the modified ranges point to the start of the extra bytes, at
        // CommonLength.
        var position = next < model.ModifiedRanges.Count
            ? model.ModifiedRanges[next].Offset
            : model.CommonLength;

        // オフセットを比率へ換算してロケーションバーのジャンプ処理を流用する。
        var total = Math.Max(1L, Math.Max(model.LeftLength, model.RightLength));
        OnHexLocationJump(position / (double)total);

        UpdateNavState();
    }

    private (bool HaveBefore, bool HaveAfter) GetHexDiffNavState()
    {
        var count = (DataContext as FileCompareViewModel)?.DiffBlocks.Count ?? 0;
        if (count == 0)
        {
            return (false, false);
        }

        // With the starting index -1, Previous is disabled and Next is enabled whenever there is
        // at least one block.
        return (_hexDiffIndex > 0, _hexDiffIndex < count - 1);
    }
}
