namespace GarbeNex.Core.Engine;

// 置換処理の進捗状況。
public sealed record ReplaceProgress
{
    // 完了ファイル数。
    public required int CompletedFiles { get; init; }

    // 対象ファイル総数。
    public required int TotalFiles { get; init; }

    // 処理中のファイル。
    public required string CurrentFile { get; init; }

    // 進捗比 (TotalFiles が 0 の場合は 0.0)。
    public double ProgressRatio => this.TotalFiles != 0 ? (double)this.CompletedFiles / this.TotalFiles : 0.0;
}
