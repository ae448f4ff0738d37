/*
 * Records where an encoding label comes from; the two factories each fill only the
 * localization-key side or the raw code-page side.
 */
namespace GarbeNex.App.ViewModels;

/// <summary>
/// 編碼欄位的結構化來源：自動偵測編碼帶本地化鍵（+ 置頂的代碼頁原始字串，由呼叫端顯示時附加），
/// 固定項目 / 自訂編碼為代碼頁原始字串。
/// </summary>
public readonly record struct EncodingLabelOrigin
{
    public string? LocKey { get; init; }
    public string? FormatArg { get; init; }
    public string? CodePageRaw { get; init; }
    /// <summary>
    /// A FormatArg on its own never counts as a value.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(LocKey) || !string.IsNullOrEmpty(CodePageRaw);

    public static EncodingLabelOrigin FromLocKey(string locKey, string? formatArg = null)
        => new() { LocKey = locKey, FormatArg = formatArg };

    public static EncodingLabelOrigin FromCodePageRaw(string raw)
        => new() { CodePageRaw = raw };
}
