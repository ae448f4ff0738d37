/*
 * Persists and restores the main window's geometry and pane layout, and runs optional backup
 * deletion when the window closes. Every read or write goes through
 * AppServices.SettingsRepository: the settings are loaded, changed and saved whole. Synchronous
 * paths block on LoadAsync/SaveAsync through Task.Run, while event handlers await them.
 * TryRestoreWindowState sets _rememberOnClose, which gates TrySaveWindowState when the window
 * closes. The CSV pickers stash their folder in _pendingLastCsvFolder, which reaches settings only
 * at that save. OnClosing may cancel the first close to show a wait dialog while backups are
 * erased, then close again once deletion finishes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using System.Threading.Tasks;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// When end-of-session backup deletion applies, this runs twice. The first pass saves window
    /// state, cancels the close and starts deletion. The second pass comes from the Close posted
    /// after deletion, sees _bakDeleteRunning and closes at once.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Runs before any branch, so the binary preview is also released on a pass whose close is
        // then cancelled.
        ReleaseBinaryPreview();

        // バックアップ削除のwaitから再度OnClosingが呼ばれた場合はクリーンアップしてからそのまま閉じる
        if (_bakDeleteRunning)
        {
            // On the second pass, temp files are removed before closing. A failure is only logged,
            // so it never blocks the close.
            try { AppServices.TempFileRegistry.DeleteAll(); }
            catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "OnClosing_TempFileRegistry"); }
            base.OnClosing(e);
            return;
        }

        // Only the first pass saves geometry, because the second pass returned above.
        TrySaveWindowState();

        // 終了時バックアップ削除の設定を同期的に読み込む
        AppSettings? settings = null;
        var repo = AppServices.SettingsRepository;
        if (repo is not null)
        {
            // Running LoadAsync on the thread pool before blocking lets its continuations avoid
            // the UI thread that this call is holding.
            try { settings = Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult(); }
            catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "OnClosing_LoadSettings"); }
        }
        // A missing repository or a failed load yields false, so the window closes normally.
        var endBackupDelete = settings?.General.EndBackupDelete ?? false;

        // This is the plain close path: deletion is off, there is no MainViewModel, or the file
        // list is empty, so there is nothing to erase.
        if (!endBackupDelete || DataContext is not MainViewModel vm || vm.Files.Count == 0)
        {
            try { AppServices.TempFileRegistry.DeleteAll(); }
            catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "OnClosing_TempFileRegistry_Normal"); }
            base.OnClosing(e);
            return;
        }

        // バックアップ削除 + Wait表示のため閉じを保留
        e.Cancel = true;
        _bakDeleteRunning = true;
        _ = ShowWaitAndDeleteBackupsAsync(vm, settings);
    }

    /// <summary>
    /// Runs EraseAllBackupsAsync on the thread pool while a modal wait window is shown. The
    /// worker's finally calls RequestComplete, so the dialog can end whether deletion finished, was
    /// cancelled or threw. Afterwards the window either stays open on cancel or posts a fresh
    /// Close.
    /// </summary>
    private async Task ShowWaitAndDeleteBackupsAsync(MainViewModel vm, AppSettings? settings)
    {
        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled ?? false;
        var totalCores = Environment.ProcessorCount;
        // threadCount comes from ParallelismPolicy based on the multi-thread setting. totalCores
        // is used only for the wait view's thread display.
        var threadCount = GarbeNex.Core.Engine.ParallelismPolicy.ResolveDegree(useMultiThread);

        var waitVm = new WaitViewModel
        {
            IsCancelVisible = true,
            Title = GarbeNex.App.Localization.Loc.Instance["MainWindow.OnClose.BackupDelete.WaitTitle.Text"],
        };
        waitVm.EnableMultiThread(threadCount, totalCores);
        var waitWindow = new WaitWindow { DataContext = waitVm };

        using var cts = new CancellationTokenSource();

        // The cancel button of the wait view cancels the token that is passed to the erase call.
        waitVm.CancelRequested += () => cts.Cancel();

        // Progress from the erase call goes through ThrottledProgress into waitVm.UpdateProgress.
        var progress = new GarbeNex.App.Services.ThrottledProgress(p => waitVm.UpdateProgress(p));
        waitVm.Start();
        waitVm.Message = GarbeNex.App.Localization.Loc.Instance["MainWindow.OnClose.BackupDelete.WaitMessage.Text"];

        // Cancellation is swallowed and other errors are logged inside the worker, so workTask
        // does not fault for those cases.
        var workTask = Task.Run(async () =>
        {
            try
            {
                await vm.EraseAllBackupsAsync(useMultiThread, progress, cts.Token, waitVm.PauseToken);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "OnClosing_EraseAllBackups"); }
            finally
            {
                waitVm.RequestComplete();
            }
        });

        try
        {
            // ShowDialog returns when the wait window closes. workTask is awaited afterwards, so
            // this method does not move on, and cts is not disposed, while deletion may still be
            // running.
            await waitWindow.ShowDialog(this);
            await workTask;
        }
        catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "OnClosing_ShowWait"); }

        // After a cancel the flag is cleared, so the next close attempt goes through the full path
        // again, including the deletion prompt.
        if (waitVm.IsCancelRequested)
        {
            // キャンセル: 終了せずウィンドウに残る
            _bakDeleteRunning = false;
            return;
        }

        // 完了: 次のイベントループでウィンドウを閉じる（OnClosingが再発火するが_bakDeleteRunning防護で回避）
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Close());
    }


    /// <summary>
    /// Once the platform has opened the window, this hands it to
    /// WindowFitHelper.FitIntoWorkingArea, which also runs after any restored position has been
    /// applied.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        GarbeNex.App.Services.WindowFitHelper.FitIntoWorkingArea(this);
    }

    /// <summary>
    /// Missing repository, disabled remembering, or any exception all fall back to centering.
    /// _rememberOnClose becomes true only when remembering is enabled, and goes false again if the
    /// saved position is off-screen; in that case the close saves nothing, splitters included.
    /// </summary>
    private void TryRestoreWindowState()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }
            var settings = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            if (!settings.General.RememberWindowSizePosition)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            _rememberOnClose = true;
            var savedWindow = settings.MainWindow;
            // A zero or negative saved size is ignored, and the window keeps its declared default
            // size.
            if (savedWindow.Width > 0 && savedWindow.Height > 0)
            {
                Width  = savedWindow.Width;
                Height = savedWindow.Height;
            }

            // X and Y both -1 is the marker for "no saved position", which centers the window.
            bool isDefaultPosition = savedWindow.X == -1 && savedWindow.Y == -1;
            if (isDefaultPosition)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;

            if (!isDefaultPosition)
            {
                // 論理解像度→物理解像度で可視判定
                var scale     = Screens?.Primary?.Scaling ?? 1.0;
                // Width and Height are logical units, while saved X and Y are pixels, so the size
                // is scaled by the primary screen. For example, 1280×720 at scaling 1.5 gives
                // 1920×1080 px.
                int physWidth  = (int)(Width  * scale);
                int physHeight = (int)(Height * scale);

                // The saved point is used only if the window would overlap some screen by at least
                // 100×100 px.
                if (IsWindowVisibleOnAnyScreen(savedWindow.X, savedWindow.Y, physWidth, physHeight))
                    Position = new Avalonia.PixelPoint(savedWindow.X, savedWindow.Y);
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    _rememberOnClose      = false;
                }
            }

            // Maximized is applied even when the saved position was rejected and the window
            // centered.
            if (savedWindow.IsMaximized)
                WindowState = WindowState.Maximized;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(TryRestoreWindowState));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    /// <summary>
    /// The remembering setting is checked again at close time, so turning it off during the session
    /// prevents the save. Fresh settings are loaded and only the window-owned fields are
    /// overwritten before the whole object is saved.
    /// </summary>
    private void TrySaveWindowState()
    {
        if (!_rememberOnClose)
        {
            return;
        }
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            var settings = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            if (!settings.General.RememberWindowSizePosition)
            {
                return;
            }

            // 論理解像度の場合は物理解像度に変換して判定
            var scale   = Screens?.Primary?.Scaling ?? 1.0;
            int physW   = (int)(Width  * scale);
            int physH   = (int)(Height * scale);

            // 非最大化でウィンドウがどの画面にも見えない場合は最大化フラグのみリセットして保存
            if (WindowState != WindowState.Maximized &&
                !IsWindowVisibleOnAnyScreen(Position.X, Position.Y, physW, physH))
            {
                // On this off-screen path only IsMaximized is written. Position, size, splitters,
                // column widths, checkbox states and the pending CSV folder are not saved.
                settings.MainWindow.IsMaximized = false;
                System.Threading.Tasks.Task.Run(() => repo.SaveAsync(settings)).GetAwaiter().GetResult();
                return;
            }

            // While maximized, the stored X, Y, Width and Height are left untouched, so the last
            // normal bounds survive for the next restore.
            settings.MainWindow.IsMaximized = WindowState == WindowState.Maximized;
            if (WindowState != WindowState.Maximized)
            {
                settings.MainWindow.X      = Position.X;
                settings.MainWindow.Y      = Position.Y;
                // The logical Width and Height are truncated to int for storage.
                settings.MainWindow.Width  = (int)Width;
                settings.MainWindow.Height = (int)Height;
            }
            // SaveSplitterPositionsTo writes into the same settings object, so its ratio is saved
            // by the single SaveAsync below.
            SaveSplitterPositionsTo(settings);
            if (DataContext is MainViewModel vm)
            {
                CaptureFileListColumnWidthsForSave(vm);
                vm.ApplyCheckboxStatesToSettings(settings);
            }
            // A folder picked by the CSV dialogs reaches settings only here, at close.
            if (!string.IsNullOrEmpty(_pendingLastCsvFolder))
            {
                settings.Files.LastFileListCsvFolderPath = _pendingLastCsvFolder;
            }
            System.Threading.Tasks.Task.Run(() => repo.SaveAsync(settings)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(TrySaveWindowState));
        }
    }

    /// <summary>
    /// The confirmation appears only when ConfirmDelete is enabled. Storing -1 marks "no saved
    /// ratio", and TryRestoreSplitterPositions ignores it because it accepts only 0 &lt; ratio &lt;
    /// 1.
    /// </summary>
    private async void OnSplitterResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            var settings = await repo.LoadAsync();
            if (settings.General.ConfirmDelete)
            {
                var ok = await MessageDialog.ConfirmAsync(this,
                    GarbeNex.App.Localization.Loc.Instance["MsgBox.SplitterReset.Confirm.Text"],
                    GarbeNex.App.Localization.Loc.Instance["MsgBox.SplitterReset.Title.Text"]);
                if (!ok)
                {
                    return;
                }
            }
            settings.Splitters.MainPreviewSplitter = -1;
            await repo.SaveAsync(settings);
            // Rows 2 and 4 are the two resizable panes. Setting both to 1* splits them evenly
            // right away, without waiting for a restart.
            if (MainContentGrid is not null && MainContentGrid.RowDefinitions.Count >= 5)
            {
                MainContentGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                MainContentGrid.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
                MainContentGrid.InvalidateMeasure();
                MainContentGrid.UpdateLayout();
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MainWindow_OnSplitterResetClick");
        }
    }

    /// <summary>
    /// ウィンドウ位置・サイズをデフォルト値にリセットする。
    /// 起動時と同じ仕様: 1280×720 論理、プライマリ作業領域内に収めて確定可視。
    /// プレビュー表示状態はプレビュー対象ファイルの存在に整合させる。
    /// </summary>
    private void ResetWindowGeometryAndSplitterToDefault()
    {
        // Resets to 1280×720 logical and centers the window in physical pixels of the working
        // area. For example, a 1920×1040 working area at scaling 1.0 gives x = wa.X + 320 and y =
        // wa.Y + 160. If the scaled size exceeds the area, Math.Max clamps the offset to 0, which
        // puts the window at the top-left corner.
        try
        {
            // 最大化状態を解除
            WindowState = WindowState.Normal;

            // 起動時と同じ論理解像度を採用
            var width = 1280d;
            var height = 720d;
            Width = width;
            Height = height;

            // プライマリスクリーンの作業領域中央に配置
            var src = Screens?.Primary ?? ((Screens?.All.Count ?? 0) > 0 ? Screens!.All[0] : null);
            if (src is not null)
            {
                var scale = src.Scaling;
                var physWidth = (int)(width * scale);
                var physHeight = (int)(height * scale);
                var wa = src.WorkingArea;
                var x = wa.X + Math.Max(0, (wa.Width - physWidth) / 2);
                var y = wa.Y + Math.Max(0, (wa.Height - physHeight) / 2);
                Position = new Avalonia.PixelPoint(x, y);
            }

            // 独立モニターに残った座標を強制回収
            GarbeNex.App.Services.WindowFitHelper.FitIntoWorkingArea(this);

            // プレビュー表示状態を整合（ビューモデルがあれば同期）
            if (DataContext is MainViewModel vm)
            {
                // Preview visibility follows the current preview file held by the view model.
                ApplyPreviewVisibility(vm.PreviewSelectedFile);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(ResetWindowGeometryAndSplitterToDefault));
        }
    }

    /// <summary>
    /// Reacts only to ShowMediaThumbnailPane changes. The returned task is discarded, and its
    /// errors are logged inside.
    /// </summary>
    private void OnVmPropertyChangedForMediaThumb(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ShowMediaThumbnailPane)
            && DataContext is MainViewModel vm)
        {
            _ = ApplyMediaThumbLayoutAsync(vm.ShowMediaThumbnailPane);
        }
    }

    /// <summary>
    /// メディアサムネイルのペイン幅を適用する。設定の Splitters.MainPreview_MediaThumb を読み込んで、
    /// 少しでも古い完了タスクが新しいレイアウトを上書きしないよう世代番号で打ち切る。
    /// </summary>
    private async Task ApplyMediaThumbLayoutAsync(bool show)
    {
        // Each call takes a new generation number, and a call that finds a newer one after its
        // await gives up. For example, a show call A (gen 5) is still awaiting LoadAsync when a
        // hide call B (gen 6) runs synchronously. When A resumes it sees 6 ≠ 5 and returns, so the
        // hide stands.
        var gen = ++_mediaThumbLayoutGeneration;
        try
        {
            if (PreviewTextTabGrid is null || PreviewTextTabGrid.ColumnDefinitions.Count < 3)
            {
                return;
            }

            var cols = PreviewTextTabGrid.ColumnDefinitions;
            if (!show)
            {
                // Hiding runs without awaiting, so it takes effect immediately. Column 2 becomes
                // Auto and both minimum widths drop to 0.
                cols[0].Width = new GridLength(1, GridUnitType.Star);
                cols[0].MinWidth = 0;
                cols[2].Width = GridLength.Auto;
                cols[2].MinWidth = 0;
                return;
            }

            // The stored value is the left column's share, so the thumbnail share is 1 minus it.
            // For example, a stored 0.6 gives 0.6* and 0.4*. Values outside (0,1), including the
            // -1 reset marker, keep the 0.27 default.
            var thumbRatio = 0.27;
            var repo = AppServices.SettingsRepository;
            if (repo is not null)
            {
                try
                {
                    var settings = await repo.LoadAsync();
                    var splitRatio = settings.Splitters.MainPreview_MediaThumb;
                    if (splitRatio > 0 && splitRatio < 1)
                    {
                        thumbRatio = 1.0 - splitRatio;
                    }
                }
                catch
                {
                    // keep default ratio
                }
            }

            if (gen != _mediaThumbLayoutGeneration)
            {
                return; // このタスクより新しい呼び出しがレイアウトを更新済み
            }

            // 表示が取り消された場合は何もしない
            var currentVm = DataContext as MainViewModel;
            // The view model is checked again after the await, because the pane may have been
            // hidden in the meantime.
            if (currentVm is not null && !currentVm.ShowMediaThumbnailPane)
            {
                return;
            }

            cols[0].Width = new GridLength(1.0 - thumbRatio, GridUnitType.Star);
            // While shown, the text column keeps at least 200 and the thumbnail column at least
            // 120.
            cols[0].MinWidth = 200;
            cols[2].Width = new GridLength(thumbRatio, GridUnitType.Star);
            cols[2].MinWidth = 120;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(ApplyMediaThumbLayoutAsync));
        }
    }

    /// <summary>
    /// Saves column 0's share of the two pane widths; column 1, the splitter, is excluded. For
    /// example, 730 and 270 give 0.73. A zero total skips the save.
    /// </summary>
    private async void OnMediaThumbSplitterDragCompleted(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        try
        {
            if (PreviewTextTabGrid is null || PreviewTextTabGrid.ColumnDefinitions.Count < 3)
            {
                return;
            }
            var w0 = PreviewTextTabGrid.ColumnDefinitions[0].ActualWidth;
            var w2 = PreviewTextTabGrid.ColumnDefinitions[2].ActualWidth;
            var sum = w0 + w2;
            if (sum <= 0)
            {
                return;
            }
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            var settings = await repo.LoadAsync();
            settings.Splitters.MainPreview_MediaThumb = w0 / sum;
            await repo.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(OnMediaThumbSplitterDragCompleted));
        }
    }

    /// <summary>
    /// Storing -1 makes ApplyMediaThumbLayoutAsync fall back to its 0.27 default, and the grid is
    /// set directly to that same 0.73/0.27 split. MinWidth values are left unchanged.
    /// </summary>
    private async void OnMediaThumbSplitterResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            var settings = await repo.LoadAsync();
            if (settings.General.ConfirmDelete)
            {
                var ok = await MessageDialog.ConfirmAsync(this,
                    GarbeNex.App.Localization.Loc.Instance["MsgBox.SplitterReset.Confirm.Text"],
                    GarbeNex.App.Localization.Loc.Instance["MsgBox.SplitterReset.Title.Text"]);
                if (!ok)
                {
                    return;
                }
            }
            settings.Splitters.MainPreview_MediaThumb = -1;
            await repo.SaveAsync(settings);
            if (PreviewTextTabGrid is not null && PreviewTextTabGrid.ColumnDefinitions.Count >= 3)
            {
                PreviewTextTabGrid.ColumnDefinitions[0].Width = new GridLength(0.73, GridUnitType.Star);
                PreviewTextTabGrid.ColumnDefinitions[2].Width = new GridLength(0.27, GridUnitType.Star);
                PreviewTextTabGrid.InvalidateMeasure();
                PreviewTextTabGrid.UpdateLayout();
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(OnMediaThumbSplitterResetClick));
        }
    }

    /// <summary>
    /// Writes into the given settings only; the caller saves them. The ratio is taken only when
    /// both rows are star-sized, otherwise the previous value stays. For example, 2* and 1* store
    /// 0.667.
    /// </summary>
    private void SaveSplitterPositionsTo(Core.Models.AppSettings s)
    {
        try
        {
            // MainContentGrid の Row2 と Row4 が Star 単位のとき、Row2 の比率を保存する
            if (MainContentGrid is not null && MainContentGrid.RowDefinitions.Count >= 5)
            {
                var h2 = MainContentGrid.RowDefinitions[2].Height;
                var h4 = MainContentGrid.RowDefinitions[4].Height;
                if (h2.GridUnitType == GridUnitType.Star && h4.GridUnitType == GridUnitType.Star)
                {
                    var h2Val = h2.Value;
                    var h4Val = h4.Value;
                    var sum = h2Val + h4Val;
                    if (sum > 0)
                    {
                        s.Splitters.MainPreviewSplitter = h2Val / sum;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(SaveSplitterPositionsTo));
        }
    }

    /// <summary>
    /// This is the inverse of SaveSplitterPositionsTo: ratio r becomes rows r* and (1−r)*. A ratio
    /// of -1, 0 or 1 leaves the declared row heights.
    /// </summary>
    private void TryRestoreSplitterPositions()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            var settings = System.Threading.Tasks.Task.Run(() => repo.LoadAsync()).GetAwaiter().GetResult();
            var ratio = settings.Splitters.MainPreviewSplitter;
            if (ratio > 0 && ratio < 1 && MainContentGrid is not null && MainContentGrid.RowDefinitions.Count >= 5)
            {
                MainContentGrid.RowDefinitions[2].Height = new GridLength(ratio, GridUnitType.Star);
                MainContentGrid.RowDefinitions[4].Height = new GridLength(1 - ratio, GridUnitType.Star);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(TryRestoreSplitterPositions));
        }
    }

    /// <summary>
    /// With no screen information it returns true, so restoring and saving go ahead. An overlap is
    /// negative when the rectangles are disjoint. For example, x = 1800 with width 800 on a screen
    /// spanning 0–1920 gives min(2600, 1920) − max(1800, 0) = 120, which counts as visible.
    /// </summary>
    private bool IsWindowVisibleOnAnyScreen(int x, int y, int physWidth, int physHeight)
    {
        if (Screens?.All is null || Screens.All.Count == 0)
        {
            return true;
        }
        foreach (var screen in Screens.All)
        {
            var b = screen.Bounds;
            var intersectW = Math.Min(x + physWidth, b.X + b.Width) - Math.Max(x, b.X);
            var intersectH = Math.Min(y + physHeight, b.Y + b.Height) - Math.Max(y, b.Y);
            if (intersectW >= 100 && intersectH >= 100)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns null on cancel, on error, or when there is no top level. The chosen file's directory
    /// goes into _pendingLastCsvFolder, which is persisted only when the window closes.
    /// </summary>
    private async Task<string?> PickCsvFileAsync()
    {
        try
        {
            var tl = TopLevel.GetTopLevel(this);
            if (tl is null)
            {
                return null;
            }
            var folder = await TryGetLastCsvFolderAsync(tl);
            var files = await tl.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = GarbeNex.App.Localization.Loc.Instance["MainWindow.Picker.OpenCsv.Title"],
                AllowMultiple = false,
                SuggestedStartLocation = folder,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(GarbeNex.App.Localization.Loc.Instance["Common.Picker.CsvFile.Label"])
                    {
                        Patterns = new[] { "*.csv" }
                    },
                    new FilePickerFileType(GarbeNex.App.Localization.Loc.Instance["Common.Picker.AllFiles.Label"])
                    {
                        Patterns = new[] { "*" }
                    },
                },
            });
            if (files.Count == 0)
            {
                return null;
            }
            // AllowMultiple is false, so only the first entry is read.
            var path = files[0].Path.LocalPath;
            _pendingLastCsvFolder = System.IO.Path.GetDirectoryName(path);
            return path;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(PickCsvFileAsync));
            return null;
        }
    }

    /// <summary>
    /// A cancelled dialog gives a null path, and the folder is recorded only for a non-empty path.
    /// </summary>
    private async Task<string?> SaveCsvFileAsync(string defaultName)
    {
        try
        {
            var tl = TopLevel.GetTopLevel(this);
            if (tl is null)
            {
                return null;
            }
            var folder = await TryGetLastCsvFolderAsync(tl);
            var file = await tl.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = GarbeNex.App.Localization.Loc.Instance["MainWindow.Picker.SaveCsv.Title"],
                SuggestedFileName = defaultName,
                SuggestedStartLocation = folder,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(GarbeNex.App.Localization.Loc.Instance["Common.Picker.CsvFile.Label"])
                    {
                        Patterns = new[] { "*.csv" }
                    },
                },
            });
            var path = file?.Path.LocalPath;
            if (!string.IsNullOrEmpty(path))
            {
                _pendingLastCsvFolder = System.IO.Path.GetDirectoryName(path);
            }
            return path;
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, nameof(SaveCsvFileAsync), defaultName);
            return null;
        }
    }

    /// <summary>
    /// Reads the saved setting, not _pendingLastCsvFolder, so a folder picked earlier in the
    /// session becomes the start location only after it is saved at close. Returns null when no
    /// path is stored, when the directory is gone, or on any exception, and the picker then uses
    /// its own default.
    /// </summary>
    private static async Task<IStorageFolder?> TryGetLastCsvFolderAsync(TopLevel tl)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return null;
            }
            var settings = await repo.LoadAsync();
            var dir = settings.Files.LastFileListCsvFolderPath;
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
            {
                return null;
            }
            return await tl.StorageProvider.TryGetFolderFromPathAsync(dir);
        }
        catch
        {
            return null;
        }
    }
}
