using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>逐次確認ハンドラに渡すコンテキスト情報。</summary>
public sealed record InquiryContext
{
    /// <summary>対象ファイルのフルパス。</summary>
    public required string FilePath { get; init; }

    /// <summary>一致部分の直前テキスト。</summary>
    public required string ForwardText { get; init; }

    /// <summary>元テキスト（一致部分）。</summary>
    public required string SearchText { get; init; }

    /// <summary>一致部分の直後テキスト。</summary>
    public required string BackText { get; init; }

    /// <summary>
    /// 置換提案文字列。
    /// 空文字列は「削除」候補を提案することを示す。
    /// </summary>
    public required string SubstTextProposal { get; init; }

    /// <summary>一致したパターン。</summary>
    public required PatternEntry Pattern { get; init; }

    /// <summary>ファイル内での一致インデックス（0始まり）。</summary>
    public required int MatchIndex { get; init; }
}
