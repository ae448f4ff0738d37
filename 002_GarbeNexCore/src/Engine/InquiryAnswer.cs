/*
 * Holds an inquiry handler's reply for a single match: the chosen action and the substitute text,
 * both set only by the constructor.
 */
namespace GarbeNex.Core.Engine;

/// <summary>逐次確認ハンドラから返される回答。</summary>
public sealed record InquiryAnswer
{
    public InquiryAnswer(InquiryAction Action, string SubstText)
    {
        this.Action = Action;
        this.SubstText = SubstText;
    }

    /// <summary>ユーザーが選んだアクション。</summary>
    public InquiryAction Action { get; }

    /// <summary>
    /// SubstTextProposal を上書きする代替置換文字列。
    /// 空文字列（string.Empty）は削除を意味し、一致部分が除去される。
    /// </summary>
    public string SubstText { get; }
}
