/*
 * Coalesces repeated UI requests: an int flag, switched from 0 to 1 atomically, lets only the
 * first Request post Run, and Run clears the flag before invoking the action, so requests arriving
 * meanwhile merge into that single pending run.
 */
using Avalonia.Threading;

namespace GarbeNex.App.Services;

/// <summary>
/// UIスレッドへのコールバック要求を、一度に1件だけ保留に保つ（最新要求だけを実行する）ラッパー。
///
/// 短時間に大量の着色・再描画要求が来ても、Post のたびに新規の処理を UI スレッドのキューに
/// 積まないよう、本ラッパーで多重 Post を抑止する。
/// </summary>
public sealed class LatestOnlyUiPost
{
    private readonly Action _uiAction;
    private readonly Action<Action> _post;
    private int _pending;

    /// <summary>
    /// Default posting goes through UiDispatch at Background priority.
    /// </summary>
    public LatestOnlyUiPost(Action uiAction)
        : this(uiAction, a => UiDispatch.Post(a, DispatcherPriority.Background))
    {
    }

    internal LatestOnlyUiPost(Action uiAction, Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(uiAction);
        ArgumentNullException.ThrowIfNull(post);
        _uiAction = uiAction;
        _post = post;
    }

    /// <summary>
    /// UIスレッド上で1回だけ uiAction を実行するよう要求する。保留中の場合は何もしない（最新要求に合流する）。
    /// </summary>
    public void Request()
    {
        // 既に保留中なら、重ねて Post しない（保留中の実行が最新状態を反映する）。
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _post(Run);
        }
        catch
        {
            // UIスレッド未準備などで Post に失敗した場合は保留フラグを戻す。
            Volatile.Write(ref _pending, 0);
            // The flag is reset before rethrowing so a later Request can post again.
            throw;
        }
    }

    private void Run()
    {
        // 保留を解除してから実行する（実行途中に新規要求が来ても再度キューに積める）。
        Volatile.Write(ref _pending, 0);
        _uiAction();
    }
}
