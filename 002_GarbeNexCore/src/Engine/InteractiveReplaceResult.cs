namespace GarbeNex.Core.Engine;

/// <summary>逐次確認置換の結果。</summary>
public sealed record InteractiveReplaceResult
{
    /// <summary>置換後の文字列。</summary>
    public required string Output { get; init; }

    /// <summary>実際に置換した回数。</summary>
    public required int ReplaceCount { get; init; }

    /// <summary>変更があったか。</summary>
    public required bool Changed { get; init; }

    /// <summary>ファイル以降の確認を行わないフラグ。</summary>
    public bool FileCancel { get; init; }

    /// <summary>全体の確認を行わないフラグ。</summary>
    public bool AllCancel { get; init; }

    /// <summary>エラーメッセージ（なければ null）。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>エラーが発生したか。</summary>
    public bool HasError => ErrorMessage is not null;
}
