/*
 * Narrows full-width ASCII symbols and full-width Japanese punctuation, one char-to-char Replace
 * pass each, so the buffer length stays the same. The first 32 pairs match
 * AsciiSymbolWideToNarrow, and the last eight add the Japanese marks. No target is a later source,
 * so line order does not change the result.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class JapaneseSymbolWideToNarrow : IEnhancedTransform
{
    public string Tag => "[゛゜・⇒ﾞﾟ･]";

    public void Apply(StringBuilder sb)
    {
        sb.Replace('！', '!');
        sb.Replace('”', '"');
        sb.Replace('＃', '#');
        sb.Replace('＄', '$');
        sb.Replace('％', '%');
        sb.Replace('＆', '&');
        sb.Replace('’', '\'');
        sb.Replace('（', '(');
        sb.Replace('）', ')');
        sb.Replace('＊', '*');
        sb.Replace('＋', '+');
        sb.Replace('，', ',');
        sb.Replace('－', '-');
        sb.Replace('．', '.');
        sb.Replace('／', '/');
        sb.Replace('：', ':');
        sb.Replace('；', ';');
        sb.Replace('＜', '<');
        sb.Replace('＝', '=');
        sb.Replace('＞', '>');
        sb.Replace('？', '?');
        sb.Replace('＠', '@');
        sb.Replace('［', '[');
        sb.Replace('￥', '\\');
        sb.Replace('］', ']');
        sb.Replace('＾', '^');
        sb.Replace('＿', '_');
        sb.Replace('｀', '`');
        sb.Replace('｛', '{');
        sb.Replace('｜', '|');
        sb.Replace('｝', '}');
        sb.Replace('￣', '~');
        // Example: 「はい」。 becomes ｢はい｣｡, since only the marks are narrowed and the hiragana stays
        // wide.
        sb.Replace('。', '｡');
        sb.Replace('「', '｢');
        sb.Replace('」', '｣');
        sb.Replace('、', '､');
        sb.Replace('・', '･');
        sb.Replace('ー', 'ｰ');
        sb.Replace('゛', 'ﾞ');
        sb.Replace('゜', 'ﾟ');
    }
}
