/*
 * Byte-order mark kinds for UTF-8 and UTF-16/32; None is 0.
 */
namespace GarbeNex.Core.Models
{
    public enum BomKind
    {
        None,
        Utf8,
        Utf16Le,
        Utf16Be,
        Utf32Le,
        Utf32Be,
    }
}
