/*
 * Runs an Avalonia wait window bound to a WaitViewModel and closes it on any of several signals:
 * the CompleteRequested event, IsWindowVisible turning false, IsCompleteRequested already set at
 * load, or the end of the task given to ShowDialogUntilAsync. The view model is wired in Loaded,
 * because DataContext is set by then, and unwired on Closed. If the processing-time setting is on
 * and the close is neither transient nor after a cancel request, the first close is cancelled. A
 * dialog then shows the elapsed time and working set, and Close is posted again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Localization;
using GarbeNex.Core.IO;
using System.Threading.Tasks;

namespace GarbeNex.App.Views;

/// <summary>
/// 待機ウィンドウ
/// 元C#プロジェクトのWPF WaitWindowを移植
/// </summary>
public partial class WaitWindow : Window
{
    /// <summary>
    /// Set once a Closing pass is not cancelled. The property handler checks it both on arrival and
    /// inside the posted action, so a late IsWindowVisible change does not call Close again.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Limits the processing-time dialog to one showing, so the re-posted Close goes through on its
    /// second Closing pass.
    /// </summary>
    private bool _processingTimeShown;
    /// <summary>
    /// When true, confirm dialogs are parented to Owner if it is a Window, otherwise to this
    /// window.
    /// </summary>
    public bool ConfirmDialogUsesOwnerWindow { get; set; }

    public WaitWindow()
    {
        InitializeComponent();

        // DataContext 設定後の配線
        Loaded += OnLoaded;

        Closing += OnClosing;
    }

    /// <summary>
    /// ウィンドウが閉じる際の処理（処理時間確認ダイアログ表示を含む）
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var preVm = DataContext as WaitViewModel;
        var isTransientClose = preVm?.IsTransientCloseForInquiry ?? false;

        if (!_processingTimeShown
            && !isTransientClose
            && preVm is { } vmForCancelCheck
            && !vmForCancelCheck.IsCancelRequested)
        {
            // 処理時間表示フラグチェック
            if (AppServices.ShowProcessingTimeEnabled)
            {
                // Cancelling now and posting Close later lets the dialog use this still-open
                // window as its owner. The discarded task catches its own exceptions.
                e.Cancel = true;
                _processingTimeShown = true;
                _ = ShowProcessingTimeAndReCloseAsync(vmForCancelCheck.StartedAt);
                return;
            }
        }

        _isClosing = true;
        if (DataContext is WaitViewModel vm)
        {
            vm.PropertyChanged -= OnVmPropertyChanged;
        }
    }

    /// <summary>
    /// キャンセル後の経過時間を表示してから待機ウィンドウを閉じる
    /// </summary>
    /// <param name="startedAt">処理開始日時</param>
    private async Task ShowProcessingTimeAndReCloseAsync(DateTime startedAt)
    {
        try
        {
            // This runs synchronously from OnClosing before the first await, so the end time is
            // the moment of the first close attempt.
            var endTime = DateTime.Now;
            await ShowProcessingTimeDialogAsync(startedAt, endTime);
        }
        catch
        {
            // 失敗しても待機ウィンドウは必ず閉じる
        }

        // Runs whether or not the dialog failed. Because _processingTimeShown is now true, this
        // Close is not cancelled.
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }

    /// <summary>
    /// 処理時間表示ダイアログを表示
    /// WPF版の処理を踏襲
    /// </summary>
    /// <param name="startTime">処理開始日時</param>
    /// <param name="endTime">処理終了日時</param>
    private async Task ShowProcessingTimeDialogAsync(DateTime startTime, DateTime endTime)
    {
        var processingTime = endTime - startTime;

        // メモリ使用量取得（Workingsetを取得）
        string memoryText;
        try
        {
            using var process = Process.GetCurrentProcess();
            // Integer division of bytes by 1024. For example, 52,428,800 bytes gives 51200, shown
            // as "51,200 Kb".
            var workingSetKb = process.WorkingSet64 / 1024; // Workingset (KB)
            memoryText = $"{workingSetKb:#,##0} Kb";
        }
        catch
        {
            // メモリサイズが取得できなかった場合
            memoryText = Loc.Instance["WaitWindow.ProcessingTime.MemoryUnavailable.Text"];
        }

        // 処理時間/使用メモリ情報をTextBox表示
        var messageText = string.Format(
            Loc.Instance["WaitWindow.ProcessingTime.Body.Format"],
            startTime.ToString("yyyy/MM/dd HH:mm:ss"),
            endTime.ToString("yyyy/MM/dd HH:mm:ss"),
            processingTime.ToString(@"hh\:mm\:ss"),
            memoryText);

        try
        {
            await MessageDialog.ShowAsync(
                this,
                messageText,
                Loc.Instance["MsgBox.WaitWindow.ProcessingTimeTitle.Text"],
                MessageDialogIcon.Information);
        }
        catch
        {
            // runner 終了済み等で表示失敗しても、WaitWindow は必ず閉じる
        }
    }

    /// <summary>
    /// Loaded イベント（DataContext は設定済み）
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WaitViewModel vm)
        {
            vm.CompleteRequested += OnCompleteRequested;

            // 確認ダイアログを WaitWindow 上に表示するための委譲を設定
            vm.ConfirmRequestedAsync = async msg =>
            {
                // The chosen owner is this window unless ConfirmDialogUsesOwnerWindow is true and
                // Owner is a Window.
                var ownerWindow = ConfirmDialogUsesOwnerWindow ? (Owner as Window ?? this) : this;
                try
                {
                    return await MessageDialog.ConfirmAsync(ownerWindow, msg);
                }
                catch (Exception) when (ownerWindow != this)
                {
                    // The retry runs only when the first owner was not this window. If
                    // Owner-or-this resolves to the same window that just failed, the exception is
                    // rethrown instead of repeating the call.
                    var fallbackOwner = Owner as Window ?? this;
                    if (fallbackOwner == ownerWindow)
                    {
                        throw;
                    }

                    return await MessageDialog.ConfirmAsync(fallbackOwner, msg);
                }
            };

            vm.PropertyChanged += OnVmPropertyChanged;

            // Closed で解除（WPF版のPresentationSourceRootVisualFlushedを置き換え）
            Closed += (_, _) =>
            {
                vm.CompleteRequested -= OnCompleteRequested;
                vm.ConfirmRequestedAsync = null;
                vm.PropertyChanged -= OnVmPropertyChanged;
            };

            // 表示直後にCompleteRequested（次ステップ遷移中の呼び出し等）を取りこぼした場合の保険
            if (vm.IsCompleteRequested)
            {
                Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// ViewModelのプロパティ変更を受信時の対応
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        // IsWindowVisible が false になったとき、ウィンドウを閉じる
        if (e.PropertyName == nameof(WaitViewModel.IsWindowVisible)
            && sender is WaitViewModel vm)
        {
            // Posted to the UI thread, with _isClosing and IsWindowVisible checked again when the
            // action runs, because both can change between post and run.
            Dispatcher.UIThread.Post(() =>
            {
                if (_isClosing)
                {
                    return;
                }

                try
                {
                    if (!vm.IsWindowVisible)
                    {
                        Close();
                    }
                }
                catch (InvalidOperationException)
                {
                    // クローズ処理中のウィンドウに再度 Close を呼んだ場合。無視する
                }
            });
        }
    }

    /// <summary>
    /// CompleteRequested イベント受信時の対応
    /// </summary>
    private void OnCompleteRequested()
    {
        Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
    }

    /// <summary>
    /// 待機ウィンドウをモーダル表示しつつ、workTask 完了で自動的に閉じる
    /// （WPF版は Task.ContinueWith を呼び出し元側で行っていたが、Avalonia では ShowDialog(owner) をブロックせず表示する
    ///   メソッドを提供するほうが安全なので、ここで副作用を吸収する）
    /// </summary>
    /// <param name="owner">親ウィンドウ（WPF の Window.ShowDialog(owner) と同じ意味）</param>
    /// <param name="workTask">処理完了を示す Task</param>
    public async Task ShowDialogUntilAsync(Window? owner, Task workTask)
    {
        // The dialog task is started without awaiting, so the window shows while the work runs.
        // With a null owner no window is shown, and only the work is awaited.
        var dialogTask = owner != null ? ShowDialog(owner) : null;

        try
        {
            // Exceptions are dropped here only. A caller that awaits the same task still receives
            // them.
            await workTask;
        }
        catch
        {
            // 呼び出し元で従前どおり例外ハンドリングされる。ここではウィンドウを閉じることだけが責務
        }

        if (dialogTask != null)
        {
            try
            {
                // WPF では DialogResult 代入でダイアログを閉じていたのに対応。Clearing 時に CompleteRequested が飛んでこないケース用
                if (IsVisible)
                {
                    Close();
                }
            }
            catch
            {
                // 既に Close 中/Closed 済みでも無視する（閉じる失敗は UX 影響が小さいため）
            }

            try
            {
                // Awaiting the dialog means this method returns only after the window has finished
                // closing.
                await dialogTask;
            }
            catch
            {
                // ダイアログ本体の例外は workTask 側が正として扱うため、ここでは無視する
            }
        }
    }

    /// <summary>
    /// キャンセルボタンクリック
    /// </summary>
    private void OnCancelButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is WaitViewModel vm)
        {
            try
            {
                // A failure is logged through SaveDebugOnly under a label built from the class
                // name. Logging errors are ignored, so the click handler never throws.
                vm.CancelCommand.Execute(null);
            }
            catch (Exception ex)
            {
                // 念のため握りつぶさず記録
                try { GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, nameof(WaitWindow) + "_CancelClick_ExecuteFailed", string.Empty); } catch { }
            }
        }
    }
}
