namespace GarbeNex.Core.Engine;

/// <summary>
/// 置換エンジンの並列度決定ポリシー。
///
/// 複数スレッド ON 時の並列度は UI スレッドに配慮して 1 コア分を残し、
/// <c>min(8, max(1, Environment.ProcessorCount − 1))</c> とする。
/// <c>Environment.ProcessorCount</c> は論理プロセッサ数。
/// </summary>
public static class ParallelismPolicy
{
    /// <summary>
    /// 複数スレッド ON 時の実効最大並列度。
    /// 並列度を UI スレッドに配慮し 1 コア分を残し、最大値 8 でキャップする
    /// （<c>min(8, max(1, C − 1))</c>）。
    /// </summary>
    public static int UiFriendlyDegree =>
        System.Math.Min(8, System.Math.Max(1, System.Environment.ProcessorCount - 1));

    /// <summary>
    /// 解決済み並列度を返す。
    /// 複数スレッド OFF は 1（完全逐次）、ON は UI フレンドリ既定値
    /// <see cref="UiFriendlyDegree"/>（並列度を UI スレッドに配慮し 1 コア分を残す）。
    /// </summary>
    public static int ResolveDegree(bool multiThreadEnabled)
        => multiThreadEnabled ? UiFriendlyDegree : 1;
}
