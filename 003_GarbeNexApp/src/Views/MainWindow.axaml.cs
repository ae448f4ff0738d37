/*
 * Wires the preview WebView so that navigation away from the current preview URL or local content
 * is cancelled. Keeps the file list's column widths switching between automatic and fixed pixel
 * widths, and turns automatic widths off when a user resize is detected against a measured
 * baseline. Opens folder and file pickers, and imports dropped files on a background task behind a
 * cancellable wait dialog. Several handlers share window fields. The tunnel pointer handler
 * records whether the pressed row was already selected, and the later Tapped handler reads that.
 * The column width code shares a suppression flag and a baseline array, and the baseline is only
 * refreshed by dispatcher callbacks posted after widths are written.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// プレビュー用ネイティブ WebView のナビゲーション制御：
        ///   - 読み込み開始時はローディングオーバレイを表示する。
        ///   - 許可されていない遷移（外部URLへの遷移）はキャンセルする。
        ///   - 新しいウィンドウ要求は無効。
        ///   - 開発ツールは無効。
        ///   - 読み込み完了時にローディングオーバレイを非表示にする。
        /// </summary>
        private void WireBrowserPreviewLoadingOverlay()
        {
            // If the WebView control is absent, nothing is wired, so neither the loading overlay
            // nor the navigation guard applies.
            var wv = BrowserPreviewWebView;
            if (wv == null) return;

            // The overlay is shown before the allow check runs, so it is raised even for requests
            // that are then cancelled.
            wv.NavigationStarted += (_, e) =>
            {
                if (BrowserPreviewLoadingOverlay != null)
                    BrowserPreviewLoadingOverlay.IsVisible = true;

                // プレビューURLとローカルスキーム以外への遷移は認めない。
                var allowedPreviewUrl = (DataContext as MainViewModel)?.PreviewUrl;
                // PreviewUrl is read on every request, so a changed preview URL applies to the
                // next navigation without rewiring. A missing view model gives null, which leaves
                // only local schemes allowed.
                if (ShouldCancelPreviewNavigation(e.Request, allowedPreviewUrl))
                    e.Cancel = true;
            };

            // Hides the overlay whatever the outcome of the navigation was, because the event
            // arguments are ignored.
            wv.NavigationCompleted += (_, _) =>
            {
                if (BrowserPreviewLoadingOverlay != null)
                    BrowserPreviewLoadingOverlay.IsVisible = false;
            };

            // 新しいウィンドウの立ち上げは必ず抑止する
            wv.NewWindowRequested += (_, e) => e.Handled = true;

            // 開発ツールを無効化
            wv.EnvironmentRequested += (_, e) => e.EnableDevTools = false;
        }

        /// <summary>
        /// プレビューWebViewのナビゲーション要求を拒否すべきか判定する。
        ///
        /// 拒否しないのは:
        ///   - file / data / about のローカルスキーム
        ///   - allowedUrl（MainViewModel.PreviewUrl）とフラグメントを除いて一致するURL
        /// それ以外の http(s):// 等の外部URLは拒否する。
        /// </summary>
        internal static bool ShouldCancelPreviewNavigation(Uri? target, string? allowedUrl)
        {
            // A request with no URI is let through rather than cancelled.
            if (target == null) return false;

            // ローカルスキーム（ドキュメント内リンク・画像リファレンス・data:URI）は常に許可する。
            if (target.IsAbsoluteUri)
            {
                // file, data and about URIs pass regardless of allowedUrl. Relative URIs skip this
                // test and fall through to the string comparison.
                if (target.IsFile || target.Scheme == "data" || target.Scheme == "about")
                    return false;
            }

            // An empty or unparsable allowedUrl skips the comparison, so every non-local target is
            // cancelled.
            if (!string.IsNullOrEmpty(allowedUrl) &&
                Uri.TryCreate(allowedUrl, UriKind.Absolute, out var allowed))
            {
                static string Key(Uri u) => u.IsAbsoluteUri ? u.GetLeftPart(UriPartial.Query) : u.OriginalString;
                if (string.Equals(Key(target), Key(allowed), StringComparison.Ordinal))
                    return false;
            }

            // Any other target is cancelled, including the same host with a different path or
            // query.
            return true;
        }
        /// <summary>
        /// Runs only once, on the first call. Later calls return early, so the recorded widths stay
        /// the ones the grid had before any pixel widths were written.
        /// </summary>
        private void CaptureOriginalColumnWidths()
        {
            if (_originalColumnWidths != null) return;
            // The array is sized to the column count at capture time. Columns beyond it use the
            // fallbacks in ApplyAutoColumnWidth.
            var count = FilesDataGrid.Columns.Count;
            _originalColumnWidths = new DataGridLength[count];
            for (int i = 0; i < count; i++)
                _originalColumnWidths[i] = FilesDataGrid.Columns[i].Width;
        }

        /// <summary>
        /// Switches every column between its original width (auto on) and its current rendered
        /// width frozen in pixels (auto off). The suppression flag is raised first so that
        /// LayoutUpdated does not mistake these writes for a user resize and turn auto off again.
        /// </summary>
        private void ApplyAutoColumnWidth(bool auto)
        {
            _suppressColumnResizeDetection = true;
            // Must come before the loop, otherwise the first call would record widths this method
            // just changed.
            CaptureOriginalColumnWidths();

            for (int i = 0; i < FilesDataGrid.Columns.Count; i++)
            {
                // Auto on restores the recorded original width. A column with no recorded entry
                // gets a width of 120.
                if (auto)
                {
                    // ON：起動時の元の列幅設定へ復帰
                    FilesDataGrid.Columns[i].Width = _originalColumnWidths != null && i < _originalColumnWidths.Length
                        ? _originalColumnWidths[i]
                        : new DataGridLength(120);
                }
                else
                {
                    // OFF：現在の実測値をそのままピクセル幅に固定化
                    var actual = FilesDataGrid.Columns[i].ActualWidth;
                    // A measured width is fixed as is. For example, a star column rendered at
                    // 340.5 becomes a fixed 340.5 px.
                    if (actual > 0)
                    {
                        FilesDataGrid.Columns[i].Width = new DataGridLength(actual, DataGridLengthUnitType.Pixel);
                    }
                    else if (_originalColumnWidths != null && i < _originalColumnWidths.Length)
                    {
                        // ActualWidthが未確定の時は元設定値にフォールバックする。
                        // 元設定がStarの場合は200pxの固定幅にする。
                        var orig = _originalColumnWidths[i];
                        // When neither a measured width nor a recorded original exists, the
                        // column's width is left unchanged.
                        FilesDataGrid.Columns[i].Width = orig.UnitType == DataGridLengthUnitType.Star
                            ? new DataGridLength(200, DataGridLengthUnitType.Pixel)
                            : orig;
                    }
                }
            }

            // 幅変更のLayout反映を待ってからサイレント解除（LayoutUpdatedとのタイミング競合を防ぐ）
            Dispatcher.UIThread.Post(() => { CaptureFixedColumnBaseline(); _suppressColumnResizeDetection = false; },
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Can be called more than once. The detach-then-attach pattern leaves exactly one
        /// LayoutUpdated subscription and one tunnel PointerPressed handler.
        /// </summary>
        private void SetupFileListColumnWidthPersistence(MainViewModel vm)
        {
            // LayoutUpdated登録（二重登録を避けるため一度解除してから登録）
            FilesDataGrid.LayoutUpdated -= OnFilesDataGridLayoutUpdated;
            FilesDataGrid.LayoutUpdated += OnFilesDataGridLayoutUpdated;

            // 行内のクリックをDataGrid自身の処理より先に受け取るため、PointerPressedをTunnelで登録する。
            // RemoveHandler → AddHandler の順で、2 度登録されて 2 重実行されたりしないようにする。
            FilesDataGrid.RemoveHandler(InputElement.PointerPressedEvent, OnFilesDataGridPointerPressedTunnel);
            // Tunnel routing makes this handler run before the row and the grid handle the press.
            // That ordering is what lets it record the selection state before any change.
            FilesDataGrid.AddHandler(InputElement.PointerPressedEvent, OnFilesDataGridPointerPressedTunnel,
                RoutingStrategies.Tunnel);

            // 保存済みの列幅はレイアウト確定後に復元する。
            Dispatcher.UIThread.Post(() => RestoreFileListColumnWidths(vm), DispatcherPriority.Loaded);
        }

        // ファイルリストのポインタ押下（Tunnel）：
        //   A) 押された行が既に選択済みだったかを記録する。
        //   B) 右クリックしたら、ポイント位置の行をその場で選択する。
        //   C) 列ヘッダ境界の押下（列幅変更）時は AutoColumnWidth を自動OFFにする。
        private void OnFilesDataGridPointerPressedTunnel(object? sender, PointerPressedEventArgs e)
        {
            // 押下前に「押された行」が SelectedFile と一致していれば true。
            // タップ時の再タップ判定（OnFilesDataGridTapped）で使う。
            _fileRowWasSelectedBeforeClick = false;
            // A failure while inspecting the visual tree leaves the flag false, so the next tap
            // will not force a preview refresh.
            try
            {
                var vmSel = DataContext as MainViewModel;
                if (vmSel != null
                    && e.Source is Visual srcSel
                    && srcSel.FindAncestorOfType<DataGridRow>(includeSelf: false) is DataGridRow rowSel
                    && rowSel.DataContext is FileItemViewModel rowVmSel)
                {
                    // This is a reference comparison against the view model's current
                    // SelectedFile, made before the grid handles the press and possibly changes
                    // the selection.
                    _fileRowWasSelectedBeforeClick = (rowVmSel == vmSel.SelectedFile);
                }
            }
            catch { _fileRowWasSelectedBeforeClick = false; }

            try
            {
                // 右クリックした瞬間、ポイント位置の行を選択状態にする。
                var point = e.GetCurrentPoint(FilesDataGrid);
                // On a right-button press, the row under the pointer becomes the grid's selection
                // before the grid or any menu handles the press.
                if (point.Properties.IsRightButtonPressed
                    && e.Source is Avalonia.Visual src
                    && src.FindAncestorOfType<Avalonia.Controls.DataGridRow>(includeSelf: false) is Avalonia.Controls.DataGridRow row
                    && row.DataContext is GarbeNex.App.ViewModels.FileItemViewModel rowVm)
                {
                    FilesDataGrid.SelectedItem = rowVm;
                }
            }
            catch { }

            try
            {
                var vm = DataContext as MainViewModel;
                // Header boundary presses are only relevant while auto width is on, because
                // turning it off is the only effect.
                if (vm == null || !vm.AutoColumnWidth) return;

                var source = e.Source as Visual;
                if (source == null) return;

                // ヘッダの左右端 8px 以内の押下のみを境界操作とみなす
                var header = source.FindAncestorOfType<DataGridColumnHeader>(true);
                // A press outside any column header, such as in a row, ends here.
                if (header == null || header.Bounds.Width <= 0) return;

                var p = e.GetPosition(header);
                // Only presses within 8 px of either edge count. For example, on a 100 px header,
                // x = 50 returns, while x = 5, x = 8 or x = 95 turn auto off.
                if (p.X < header.Bounds.Width - 8 && p.X > 8) return;

                // 境界の押下＝手動リサイズの意図。自動列幅をOFFにする。
                vm.AutoColumnWidth = false;
            }
            catch { }
        }

        /// <summary>
        /// Restores saved pixel widths only when auto width is off and at least 7 values were
        /// saved. A shorter list, such as the empty one stored while auto is on, restores nothing.
        /// </summary>
        private void RestoreFileListColumnWidths(MainViewModel vm)
        {
            try
            {
                if (!vm.AutoColumnWidth)
                {
                    var saved = vm.FileListColumnWidths;
                    if (saved != null && saved.Count >= 7)
                    {
                        _suppressColumnResizeDetection = true;
                        try
                        {
                            for (int i = 0; i < 7 && i < FilesDataGrid.Columns.Count; i++)
                            {
                                // Zero or negative entries, which stand for columns that were not
                                // measured when saved, leave that column's current width alone.
                                if (saved[i] > 0)
                                    FilesDataGrid.Columns[i].Width = new DataGridLength(saved[i], DataGridLengthUnitType.Pixel);
                            }
                        }
                        finally
                        {
                            // Cleared in finally, so an exception from a width write still
                            // re-enables resize detection.
                            _suppressColumnResizeDetection = false;
                        }
                    }
                }
            }
            catch { }

            // 列幅の上書き完了後に実測値でベースラインを確定（復元前の値で確定するのを防ぐ）
            Dispatcher.UIThread.Post(CaptureFixedColumnBaseline, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 現在の列幅の実測値をベースラインとして保存する。
        /// </summary>
        private void CaptureFixedColumnBaseline()
        {
            // A failure keeps the previous baseline rather than clearing it.
            try
            {
                // 先頭7列のうち第3列（インデックス2）を除いた実測幅を記録する
                var baseline = new System.Collections.Generic.List<double>();
                // The baseline holds up to six values, for columns 0, 1, 3, 4, 5 and 6 in that
                // order. OnFilesDataGridLayoutUpdated walks the columns with the same skip so that
                // the positions line up.
                for (int i = 0; i < 7 && i < FilesDataGrid.Columns.Count; i++)
                {
                    if (i == 2) continue;
                    baseline.Add(FilesDataGrid.Columns[i].ActualWidth);
                }
                // The whole array is replaced, so a grid with fewer columns gives a shorter
                // baseline.
                _fixedColumnWidthBaseline = baseline.ToArray();
            }
            catch { }
        }

        /// <summary>
        /// LayoutUpdated fires on every layout pass. The early returns keep the common case cheap,
        /// and this handler only ever turns auto width off, never on.
        /// </summary>
        private void OnFilesDataGridLayoutUpdated(object? sender, EventArgs e)
        {
            if (_suppressColumnResizeDetection) return;

            var vm = DataContext as MainViewModel;
            if (vm == null) return;

            // AutoColumnWidth が true のとき、列幅の手動リサイズを検知して false に切り替える。
            if (!vm.AutoColumnWidth) return;
            // Until the first baseline is captured after a restore or a switch, no resize is
            // detected.
            if (_fixedColumnWidthBaseline == null) return;

            // 実測幅をベースラインと比較し、誤差を超えたらユーザ手動リサイズと判定
            bool changed = false;
            // Tracks the position in the baseline separately from the column index because column
            // 2 is skipped. For example, column 3 is compared with baseline[2].
            int baselineIndex = 0;
            for (int i = 0; i < 7 && i < FilesDataGrid.Columns.Count; i++)
            {
                if (i == 2) continue;
                if (baselineIndex >= _fixedColumnWidthBaseline.Length) break;
                var actual = FilesDataGrid.Columns[i].ActualWidth;
                var baseline = _fixedColumnWidthBaseline[baselineIndex];
                // A tolerance of 0.5 px absorbs layout rounding. For example, baseline 150.0
                // against actual 150.4 is unchanged, while 151.0 counts as a resize.
                if (Math.Abs(actual - baseline) > 0.5) { changed = true; break; }
                baselineIndex++;
            }

            if (changed) vm.AutoColumnWidth = false;
        }

        /// <summary>
        /// With auto on, an empty list is stored, which RestoreFileListColumnWidths treats as
        /// nothing to restore. With auto off, up to 7 widths are stored, rounded to whole pixels
        /// (123.6 becomes 124), and unmeasured columns are stored as 0.
        /// </summary>
        private void CaptureFileListColumnWidthsForSave(MainViewModel vm)
        {
            try
            {
                var widths = new System.Collections.Generic.List<double>();
                if (!vm.AutoColumnWidth)
                {
                    // 先頭7列の実幅を保存
                    for (int i = 0; i < 7 && i < FilesDataGrid.Columns.Count; i++)
                    {
                        var actual = FilesDataGrid.Columns[i].ActualWidth;
                        widths.Add(actual > 0 ? Math.Round(actual) : 0);
                    }
                }
                // The list is assigned even when empty, replacing any earlier saved widths.
                vm.FileListColumnWidths = widths;
            }
            catch { }
        }

        /// <summary>
        /// Returns the local path of the chosen folder, or null when the dialog is cancelled or
        /// fails. A start path that cannot be resolved just opens the picker without a suggested
        /// location.
        /// </summary>
        private async Task<string?> PickFolderAsync(string? startPath)
        {
            try
            {
                IStorageFolder? suggestedStart = null;
                if (!string.IsNullOrEmpty(startPath))
                {
                    try { suggestedStart = await StorageProvider.TryGetFolderFromPathAsync(startPath); }
                    catch { }
                }

                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = Loc.Instance["MainWindow.Picker.SelectFolder.Title"],
                    AllowMultiple = false,
                    SuggestedStartLocation = suggestedStart,
                });
                if (folders.Count == 0) return null;
                // AllowMultiple is false, so only the first entry is used.
                return folders[0].Path.LocalPath;
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "PickFolder", startPath);
                return null;
            }
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing is chosen or the picker fails.
        /// Start path failures are handled as in PickFolderAsync.
        /// </summary>
        private async Task<string[]?> PickFilesAsync(string? startPath)
        {
            try
            {
                IStorageFolder? suggestedStart = null;
                if (!string.IsNullOrEmpty(startPath))
                {
                    try { suggestedStart = await StorageProvider.TryGetFolderFromPathAsync(startPath); }
                    catch { }
                }

                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Loc.Instance["MainWindow.Picker.SelectFiles.Title"],
                    AllowMultiple = true,
                    SuggestedStartLocation = suggestedStart,
                    FileTypeFilter = BuildAddFilesFileTypeFilter(),
                });
                if (files.Count == 0) return null;
                return files.Select(f => f.Path.LocalPath).ToArray();
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "PickFiles", startPath);
                return null;
            }
        }

        /// <summary>
        /// ファイルリストに追加ダイアログの拡張子フィルタ。
        /// 現在の拡張子と拡張子履歴を反映し、最後に「すべてのファイル」を加える。
        /// </summary>
        private IReadOnlyList<FilePickerFileType> BuildAddFilesFileTypeFilter()
        {
            // The order is the current extension, then history entries, then "all files" last. The
            // set removes repeats case-insensitively on the whole raw string, not per pattern. For
            // example, current "*.txt" with history ["*.TXT", "*.csv"] gives "*.txt", "*.csv", all
            // files.
            var result = new List<FilePickerFileType>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (DataContext is MainViewModel vm)
            {
                var current = vm.SelectedExtension;
                if (!string.IsNullOrWhiteSpace(current))
                {
                    if (seen.Add(current))
                        result.Add(new FilePickerFileType(current) { Patterns = SplitExtensionPatterns(current!) });
                }
                foreach (var recent in vm.ExtensionHistory)
                {
                    if (string.IsNullOrWhiteSpace(recent)) continue;
                    if (!seen.Add(recent)) continue;
                    result.Add(new FilePickerFileType(recent) { Patterns = SplitExtensionPatterns(recent) });
                }
            }
            result.Add(new FilePickerFileType(Loc.Instance["Common.Picker.AllFiles.Label"]) { Patterns = new[] { "*" } });
            return result;
        }

        /// <summary>
        /// Splits on semicolon, comma or space and drops empty pieces. For example, "*.txt; *.md"
        /// becomes ["*.txt", "*.md"].
        /// </summary>
        private static string[] SplitExtensionPatterns(string raw)
            => raw.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        private static void OnDragOver(object? sender, DragEventArgs e)
        {
            // Offers Copy only when the payload carries files, so other drags show no drop effect.
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Declared async void, so every failure must be caught here. The outer catch only logs it,
        /// with no status shown.
        /// </summary>
        private async void OnDrop(object? sender, DragEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            if (!e.DataTransfer.Contains(DataFormat.File)) return;

            try
            {
                var items = e.DataTransfer.GetItems(DataFormat.File);
                if (items is null) return;

                // TryGetFile() は UI スレッドで呼び出し、パスを収集
                var paths = new List<string>();
                foreach (var item in items)
                {
                    if (item?.TryGetFile() is { } file)
                    {
                        var localPath = file.Path?.LocalPath;
                        if (!string.IsNullOrEmpty(localPath))
                            paths.Add(localPath);
                    }
                }

                // When no item resolves to a local path, the drop is consumed silently and no
                // dialog opens.
                if (paths.Count == 0)
                {
                    e.Handled = true;
                    return;
                }

                // 拡張子の検証で続行しないと判断された場合は中止する
                if (!await vm.ValidateExtensionForDropAsync(this))
                {
                    e.Handled = true;
                    return;
                }

                // Settings are loaded off the UI thread. When no repository is registered the
                // result is null, which turns multi-threading off.
                var settings = await Task.Run(async () =>
                    await (AppServices.SettingsRepository?.LoadAsync(CancellationToken.None) ?? Task.FromResult<GarbeNex.Core.Models.AppSettings?>(null)));
                var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled ?? false;
                var cpuCount = Environment.ProcessorCount;
                var resolvedDegree = ParallelismPolicy.ResolveDegree(useMultiThread);

                var waitVm = new ViewModels.WaitViewModel
                {
                    IsCancelVisible = true,
                    Title = Loc.Instance["MainWindow.DragDrop.Title.Text"],
                };
                // Passes the resolved degree and the processor count to the wait view model.
                waitVm.EnableMultiThread(resolvedDegree, cpuCount);
                var waitWindow = new WaitWindow { DataContext = waitVm };
                var cts = new CancellationTokenSource();

                try
                {
                    waitVm.CancelRequested += () => cts.Cancel();
                    // Progress reports reach the dialog at most once every 100 ms.
                    var progress = new ThrottledProgress(p => waitVm.UpdateProgress(p), throttleMs: 100);
                    waitVm.Start();

                    var builtItems = new List<ViewModels.FileItemViewModel>();
                    Exception? error = null;

                    // If the worker throws OperationCanceledException, builtItems stays the empty
                    // list created above. Other exceptions are kept in error. RequestComplete runs
                    // in finally, so the dialog is signalled to close on every path.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            builtItems = await vm.ProcessDropPathsAsync(paths, useMultiThread, progress, cts.Token, waitVm.PauseToken);
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex) { error = ex; }
                        finally { waitVm.RequestComplete(); }
                    });

                    // Control returns here only after the task ends. Items are then added on the
                    // UI thread, because Files is bound to the grid.
                    await waitWindow.ShowDialogUntilAsync(this, task);

                    // UI スレッドで ObservableCollection に追加
                    foreach (var item in builtItems) vm.Files.Add(item);
                    // The warning refresh is skipped when nothing was added.
                    if (builtItems.Count > 0) vm.UpdateLargeListWarning();

                    // 警告・エラー件数の集約
                    var dropWarnCount = vm.Files.Count(fi => fi.State == FileItemState.Warn);
                    var dropErrCount = vm.Files.Count(fi => fi.State == FileItemState.Error);
                    var dropWarnSuffix = (dropWarnCount > 0 || dropErrCount > 0 ? string.Format(Loc.Instance["MainWindow.DragDrop.WarnErrSuffix.Format"], dropWarnCount, dropErrCount > 0 ? string.Format(Loc.Instance["MainWindow.DragDrop.ErrSuffix.Format"], dropErrCount) : string.Empty) : string.Empty) + vm.BuildShortcutSkipSuffix();
                    // These counts cover only the newly built items and decide the status level:
                    // Error before Warning before Info.
                    var processedWarnCount = builtItems.Count(it => it.State == FileItemState.Warn);
                    var processedErrCount = builtItems.Count(it => it.State == FileItemState.Error);
                    // An error takes precedence over cancellation, so a failed run reports the
                    // error even if cancel was also requested.
                    if (error != null)
                    {
                        ErrorLogger.SaveDebugOnly(error, nameof(OnDrop));
                        vm.SetStatus(string.Format(Loc.Instance["MainWindow.DragDrop.Status.Error.Format"], error.Message), StatusLevel.Error);
                        await MessageDialog.ShowAsync(this, string.Format(Loc.Instance["MainWindow.DragDrop.MsgBox.Error.Format"], error.Message), Loc.Instance["MainWindow.DragDrop.Title.Text"], MessageDialogIcon.Error);
                    }
                    else if (waitVm.IsCancelRequested)
                    {
                        vm.SetStatus(string.Format(Loc.Instance["MainWindow.DragDrop.Status.Cancelled.Format"], builtItems.Count, dropWarnSuffix), processedErrCount > 0 ? StatusLevel.Error : processedWarnCount > 0 ? StatusLevel.Warning : StatusLevel.Info);
                    }
                    else
                    {
                        vm.SetStatus(string.Format(Loc.Instance["MainWindow.DragDrop.Status.Done.Format"], builtItems.Count, dropWarnSuffix), processedErrCount > 0 ? StatusLevel.Error : processedWarnCount > 0 ? StatusLevel.Warning : StatusLevel.Info);
                    }

                    e.Handled = true;
                }
                finally
                {
                    // Disposed after the dialog has closed and the task has ended, so the worker
                    // never sees a disposed source.
                    cts.Dispose();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, nameof(OnDrop));
            }
        }

        private async void OnSettingsButtonTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            try
            {
                // Shift を押しながらのクリックでは、設定画面を開く前に設定を初期化する
                var isResetClick = (e.KeyModifiers & KeyModifiers.Shift) != 0;
                // With Shift held, settings are reset before the settings screen opens. Both steps
                // are awaited in order.
                if (isResetClick)
                {
                    await vm.PerformSettingsResetAsync();
                }

                // 設定画面を開く
                if (vm.OpenSettingsCommand.CanExecute(null))
                {
                    await vm.OpenSettingsCommand.ExecuteAsync(null);
                }

                e.Handled = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, nameof(OnSettingsButtonTapped));
            }
        }

        private void OnFilesContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            // Each time the menu opens, item visibility is recomputed from the view model's
            // current selection flag.
            Services.FileContextMenuVisibilityPolicy.Apply(FilesContextMenu, vm.ShouldShowSelectionRequiredMenuItems);
        }

        // ファイルリストの行のダブルクリックを処理する。
        // チェックボックス上のダブルクリックや、行を取得できないときは何もしない。
        private async void OnFilesDataGridDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            // Double clicks on a checkbox, including the checkbox itself, are ignored so that
            // toggling a check does not also run the row action.
            if ((e.Source as Visual)?.FindAncestorOfType<CheckBox>(includeSelf: true) is not null) return;

            // ソース要素から最も近い行コンテナを探す
            var row = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: false);
            if (row == null) return;
            if (row.DataContext is not FileItemViewModel item) return;

            try
            {
                await vm.HandleFileDoubleClickAsync(item);
            }
            catch (Exception ex)
            {
                // An item without a path is logged with an empty string.
                ErrorLogger.SaveDebugOnly(ex, nameof(OnFilesDataGridDoubleTapped), item.FilePath ?? string.Empty);
            }
        }

        // 既に選択済みの行をクリックした場合はプレビューを強制更新する。
        private void OnFilesDataGridTapped(object? sender, TappedEventArgs e)
        {
            try
            {
                // 「クリックした時点で、その行が既に選択済みだった」かは
                // PointerPressedハンドラの段階で記録した _fileRowWasSelectedBeforeClick から読む。
                if (!_fileRowWasSelectedBeforeClick) return;
                if (DataContext is not MainViewModel vm) return;
                if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: false) is not DataGridRow row) return;
                if (row.DataContext is not FileItemViewModel item) return;
                // Confirms that the row is still the current selection after the click was
                // handled.
                if (item != vm.SelectedFile) return;
                vm.ForcePreviewRefresh();
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, nameof(OnFilesDataGridTapped));
            }
        }
    }
}
