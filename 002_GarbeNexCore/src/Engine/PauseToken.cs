namespace GarbeNex.Core.Engine;

/// <summary>
/// 一時停止ゲート。Pause で閉じ、Resume で開く。
/// 処理側は各単位の合間に <see cref="Wait"/> (同期) か <see cref="WaitIfPausedAsync"/> を呼び、
/// 停止中はそこで待つ。待機中のキャンセルは OperationCanceledException になる。
/// </summary>
public sealed class PauseToken
{
    // 開いている (= 実行中) ときにセット。
    private readonly ManualResetEventSlim _gate = new(initialState: true);

    public bool IsPaused => !_gate.IsSet;

    public void Pause() => _gate.Reset();

    public void Resume() => _gate.Set();

    /// <summary>停止中はブロックする。キャンセルされたら OperationCanceledException。</summary>
    public void Wait(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _gate.Wait(ct);
    }

    /// <summary>停止中は非同期に待つ。キャンセルされたら OperationCanceledException。</summary>
    public async Task WaitIfPausedAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        while (!_gate.IsSet)
        {
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
    }
}
