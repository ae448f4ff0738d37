namespace GarbeNex.Core.Engine;

public sealed partial class ReplaceCoordinator
{
    /// <summary>
    /// バイナリ置換の範囲指定 (設定2 の開始位置/終了位置) がどちらか一方でもあるか。
    /// 範囲の正否は <see cref="IsBinaryRangeInvalid"/> が見る。
    /// </summary>
    private static bool HasBinaryRangeRestriction(ReplaceOptions options)
        => options.BinaryRangeStart.HasValue || options.BinaryRangeEnd.HasValue;
}
