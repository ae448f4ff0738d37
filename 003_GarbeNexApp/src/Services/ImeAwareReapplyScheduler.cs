using Avalonia.Threading;

namespace GarbeNex.App.Services;

/// <summary>
/// 強調表示などの(再)適用を UI スレッドへ予約するスケジューラ。
/// </summary>
public static class ImeAwareReapplyScheduler
{
    /// <summary>
    /// 処理を UI スレッドへ投入する。
    /// </summary>
    public static void Schedule(object key, Action action)
    {
        if (action is null)
        {
            return;
        }

        try
        {
            // Each call posts a new action. The key is not used, so repeated calls all run.
            Dispatcher.UIThread.Post(action);
        }
        catch
        {
            // テスト実行時など UI スレッド外では何もしない
        }
    }

    /// <summary>
    /// 予約済みの再適用をキャンセルする。
    /// </summary>
    public static void Cancel(object key)
    {
        // Post 済みの処理は破棄しない（必ず実行される）。
    }
}
