using GarbeNex.Core.Constants;

namespace GarbeNex.Core.Models;

/// <summary>
/// 文字コード判定の結果を表す不変の値オブジェクト
/// </summary>
public sealed record EncodingDetectionResult
{
    /// <summary>
    /// .NET コードページ番号
    /// </summary>
    /// <remarks>
    /// 判定できなかったときは 0。
    /// </remarks>
    public int CodePage { get; init; }

    /// <summary>
    /// BOM（バイトオーダーマーク）の有無と種別
    /// </summary>
    public BomKind Bom { get; init; }

    /// <summary>
    /// どの判定方式で確定したか
    /// </summary>
    public DetectionMethod Method { get; init; }

    /// <summary>
    /// <c>charset=</c> メタ属性から抽出した文字コード名
    /// </summary>
    public string? MetaCharset { get; init; }

    /// <summary>
    /// 判定に迷った／誤判定ガードが発動したなどの警告
    /// </summary>
    public bool Warning { get; init; }

    /// <summary>
    /// 仕様書文字コードでの値
    /// </summary>
    public int GarbeNexCodePage { get; init; }

    /// <summary>
    /// 文字コードを判定できなかったかどうか
    /// </summary>
    public bool IsUndetected
    {
        // Only a zero code page counts as undetected, so a detection that finds a code page but
        // also raises a warning still reports as detected.
        get { return CodePage is 0; }
    }
}
