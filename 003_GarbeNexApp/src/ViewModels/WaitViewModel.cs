/*
 * Backs the wait window shown during a replace run: progress bar, remaining-time text,
 * current-file message, thread-count label and cancel-button state. The worker reports through the
 * ThrottledProgress from CreateProgress into UpdateProgress, which feeds ProgressTimeEstimator and
 * localizes its Japanese text. Cancel pauses the worker through the shared PauseToken, awaits
 * ConfirmRequestedAsync, and then either resumes with the pending state cleared or marks the
 * cancel as requested, resumes, and raises CancelRequested, or CompleteRequested once
 * RequestComplete has run. Start resets the estimator and the display for a new run.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

public sealed partial class WaitViewModel : ObservableObject
{
    /// <summary>
    /// Both progress updates and the cancel dialog use this estimator; the dialog marks its open
    /// time as paused so that time is left out of the remaining-time estimate.
    /// </summary>
    private readonly ProgressTimeEstimator _estimator;

    [ObservableProperty]
    private string _title = Loc.Instance["WaitWindow.Title.Default.Text"];

    /// <summary>
    /// The maximum starts at 1, and UpdateProgress also substitutes 1 for a zero total, so the bar
    /// never has a zero maximum.
    /// </summary>
    [ObservableProperty]
    private double _progressMax = 1;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private bool _showRemainingTime = true;

    /// <summary>
    /// The initial text goes through the same localization as the estimator's output.
    /// </summary>
    [ObservableProperty]
    private string _remainingTimeText = LocalizeRemainingTime("計算中");

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isMultiThreadVisible;

    [ObservableProperty]
    private string _multiThreadLabel = string.Empty;

    [ObservableProperty]
    private bool _isCancelVisible;

    /// <summary>
    /// キャンセルが確定したことを示すフラグ。
    /// </summary>
    [ObservableProperty]
    private bool _isCancelRequested;

    /// <summary>
    /// 中止ダイアログで「中止」が押され、置換スレッドが停止シグナルを検知する
    /// までの状態。メッセージを切り替え、ボタンを無効化する。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CancelButtonText))]
    [NotifyPropertyChangedFor(nameof(IsCancelEnabled))]
    private bool _isCancelPending;

    /// <summary>
    /// When set to false, IsCancelEnabled turns false and Cancel ignores presses.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCancelEnabled))]
    private bool _isCancelAvailable = true;

    [ObservableProperty]
    private bool _isAllReplaceMode;

    /// <summary>
    /// Show() が終わるまでウインドウ自体を不可視にしておくためのフラグ。
    /// </summary>
    [ObservableProperty]
    private bool _isWindowVisible = true;

    /// <summary>
    /// 問い合わせダイアログを閉じるための [x] 押下を「キャンセル」ではなく
    /// 「一時閉じ(再度開く予定)」として扱うためのフラグ。
    /// </summary>
    [ObservableProperty]
    private bool _isTransientCloseForInquiry;

    /// <summary>
    /// Receives the prompt text and returns true to stop the run; when it is null, Cancel stops
    /// without asking.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmRequestedAsync;

    public DateTime StartedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// This token is shared with the worker through callers and is paused while the confirmation is
    /// open; the predicate in CreateProgress also reads IsPaused.
    /// </summary>
    public PauseToken PauseToken { get; } = new();

    public WaitViewModel()
        : this(new ProgressTimeEstimator())
    {
    }

    public WaitViewModel(ProgressTimeEstimator estimator)
    {
        _estimator = estimator;
    }

    public void EnableMultiThread(int cpuParallelism, int processorCount)
    {
        // The singular format is used for a parallelism of 1; each format receives the parallelism
        // as {0} and the processor count as {1}.
        string key = cpuParallelism == 1
            ? "WaitWindow.MultiThread.Label.One.Format"
            : "WaitWindow.MultiThread.Label.Many.Format";
        MultiThreadLabel = string.Format(Loc.Instance[key], cpuParallelism, processorCount);
        IsMultiThreadVisible = true;
    }

    /// <summary>
    /// [キャンセル] ボタンのIsEnabled用。中止確認中(IsCancelPending)は操作不能。
    /// </summary>
    public bool IsCancelEnabled => IsCancelAvailable && !IsCancelPending;

    /// <summary>
    /// [キャンセル] ボタンの表示テキスト。中止確認中は専用の文言に切り替える。
    /// </summary>
    public string CancelButtonText => IsCancelPending
        ? Loc.Instance["WaitWindow.Cancelling"]
        : Loc.Instance["Common.Cancel"];

    public event Action? CancelRequested;

    [RelayCommand]
    private void Cancel()
    {
        // Once a confirmation is pending or a cancel is confirmed, further presses do nothing, so
        // at most one confirmation runs at a time.
        if (IsCancelRequested || IsCancelPending)
        {
            return;
        }
        if (!IsCancelAvailable)
        {
            return;
        }

        // 中止確認ダイアログ(「中止」「継続」)を出している間は置換スレッドを一瞬止める
        // (CancelWithConfirmAsync)。継続なら再開する。
        // 所要時間は経過時間見積もりからも一時的に除外する。
        IsCancelPending = true;
        PauseToken?.Pause();
        // The task is discarded; CancelWithConfirmAsync catches its own exceptions.
        _ = CancelWithConfirmAsync();
    }

    private async Task CancelWithConfirmAsync()
    {
        try
        {
            if (ConfirmRequestedAsync is not null)
            {
                // The finally block resumes the estimator even if the dialog throws.
                _estimator.MarkPaused();
                bool confirmed;
                try
                {
                    confirmed = await ConfirmRequestedAsync(Loc.Instance["WaitWindow.MsgBox.ConfirmCancel.Text"]);
                }
                finally
                {
                    _estimator.MarkResumed();
                }

                if (!confirmed)
                {
                    // 継続: 中止シグナルを送らず置換スレッドを再開する。
                    IsCancelPending = false;
                    PauseToken?.Resume();
                    return;
                }
            }

            // The flag is set before Resume, so it is already true when the paused worker
            // continues.
            IsCancelRequested = true;
            // 一時停止中の置換スレッドに確認完了(中止確定)を伝え、再開してシグナル/
            // 途中結果の確認を行えるようにする。
            PauseToken?.Resume();
            // If RequestComplete has already been called, a confirmed stop is reported as
            // completion instead of cancellation.
            if (IsCompleteRequested)
            {
                CompleteRequested?.Invoke();
            }
            else
            {
                CancelRequested?.Invoke();
            }
        }
        catch (Exception exc)
        {
            // A failure while logging is swallowed so the recovery still runs: the pending state
            // is cleared and the worker resumes, as if the user had chosen to continue.
            try { ErrorLogger.SaveDebugOnly(exc, "WaitViewModel_CancelWithConfirm_Exception"); } catch { }
            IsCancelPending = false;
            PauseToken?.Resume();
        }
    }

    public event Action? CompleteRequested;
    public bool IsCompleteRequested { get; private set; }

    public void RequestComplete()
    {
        // Empties the bar and sets the flag that CancelWithConfirmAsync reads, then raises the
        // event.
        ProgressMax = 1;
        ProgressValue = 0;
        IsCompleteRequested = true;
        CompleteRequested?.Invoke();
    }

    public void Start()
    {
        // Restarts the estimator's clock and returns the display fields and the requested and
        // available cancel flags to their initial values.
        _estimator.Start();
        ProgressMax = 1;
        ProgressValue = 0;
        RemainingTimeText = LocalizeRemainingTime("計算中");
        Message = string.Empty;
        IsCancelRequested = false;
        IsCancelAvailable = true;
    }

    public void UpdateProgress(ReplaceProgress progress)
    {
        // A total of 0 is replaced by 1, so a run with no files shows an empty bar at 0 of 1.
        ProgressMax = progress.TotalFiles == 0 ? 1 : progress.TotalFiles;
        ProgressValue = progress.CompletedFiles;
        Message = progress.CurrentFile;
        string? remaining = _estimator.CalculateRemainingTimeText(progress.CompletedFiles, progress.TotalFiles);
        // A null result leaves the previous remaining-time text in place.
        if (remaining is not null)
        {
            RemainingTimeText = LocalizeRemainingTime(remaining);
        }
    }

    public ThrottledProgress CreateProgress()
    {
        // Passes UpdateProgress to ThrottledProgress with 100 as its interval argument and a
        // predicate that is true while the token is paused or after a cancel is confirmed.
        return new ThrottledProgress(UpdateProgress, 100, () => PauseToken.IsPaused || IsCancelRequested);
    }

    /// <summary>
    /// Lets callers leave other waits out of the estimate, in the same way the cancel dialog does.
    /// </summary>
    public void MarkEstimatorPaused()
    {
        _estimator.MarkPaused();
    }

    public void MarkEstimatorResumed()
    {
        _estimator.MarkResumed();
    }

    // 見積もり側(ProgressTimeEstimator)は日本語固定でテキストを返してくる。UI側で
    // ローカライズするため、日本語パターンをLocKeyに置き換えて翻訳する。
    private static string LocalizeRemainingTime(string jaText)
    {
        // Null or empty text is returned as is, so the Replace chain never runs on null.
        if (string.IsNullOrEmpty(jaText))
        {
            return jaText;
        }
        Loc loc = Loc.Instance;
        // Each Japanese unit word is replaced wherever it occurs, so "約3分" becomes the localized
        // "approx" string, then 3, then the localized "minutes" string, and the digits pass
        // through unchanged.
        return jaText
            .Replace("計算中", loc["WaitWindow.RemainingTime.Calculating"])
            .Replace("約", loc["WaitWindow.RemainingTime.Approx"])
            .Replace("時間", loc["WaitWindow.RemainingTime.Hours"])
            .Replace("分", loc["WaitWindow.RemainingTime.Minutes"])
            .Replace("秒", loc["WaitWindow.RemainingTime.Seconds"]);
    }
}
