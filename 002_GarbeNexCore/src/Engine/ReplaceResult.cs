namespace GarbeNex.Core.Engine;

// ReplaceAsync 全体の結果
// - `FileResults`: ファイルごとの結果一覧
// - `SuccessCount`: エラーのないファイル数
// - `FailureCount`: エラーのあったファイル数
// - `TotalReplaceCount`: 置換件数の合計
// - `ChangedFileCount`: 変更されたファイル数
public sealed record ReplaceResult
{
    /// <summary>
    /// The counts below are recomputed over this list on every access, and an empty list gives zero
    /// for all of them.
    /// </summary>
    public required IReadOnlyList<FileReplaceResult> FileResults { get; init; }

    // エラーのないファイル数
    public int SuccessCount => this.FileResults.Count(f => !f.HasError);

    // エラーのあったファイル数
    public int FailureCount => this.FileResults.Count(f => f.HasError);

    // 置換件数の合計
    public int TotalReplaceCount => this.FileResults.Sum(f => f.ReplaceCount);

    // 変更されたファイル数
    public int ChangedFileCount => this.FileResults.Count(f => f.Changed);
}
