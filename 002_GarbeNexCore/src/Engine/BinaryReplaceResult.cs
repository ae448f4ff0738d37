namespace GarbeNex.Core.Engine;

/// <summary>
/// バイナリ置換処理の実行結果
/// </summary>
public sealed record BinaryReplaceResult
{
    /// <summary>
    /// エラーメッセージ
    /// </summary>
    public string? ErrorMessage { get; init; }

/// <summary>
/// エラーが発生したかどうか
/// </summary>
    public bool HasError => ErrorMessage != null;

    /// <summary>
    /// 変更があったかどうか
    /// </summary>
    public bool Changed { get; init; }

    /// <summary>
    /// ファイルキャンセル (直ちに次のファイルへ進む) が選択されたかどうか
    /// </summary>
    public bool FileCancel { get; init; }

    /// <summary>
    /// 処理を中断したかどうか
    /// </summary>
    public bool AllCancel { get; init; }

    /// <summary>
    /// 最終的に出力すべきバイト列
    /// </summary>
    public required byte[] Output { get; init; }

    /// <summary>
    /// 置換した箇所の数
    /// </summary>
    public required int ReplaceCount { get; init; }
}
