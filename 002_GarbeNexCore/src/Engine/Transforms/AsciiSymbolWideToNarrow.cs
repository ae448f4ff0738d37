/*
 * Narrows full-width ASCII punctuation in place, one Replace pass per symbol pair; letters, digits
 * and spaces are not touched. No replacement produces a character that a later line looks for, so
 * the order of the lines does not change the result.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class AsciiSymbolWideToNarrow : IEnhancedTransform
{
    public string Tag => "[＃＄％⇒#$%]";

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
        // The full-width yen sign is mapped to a backslash, not to a yen sign.
        sb.Replace('￥', '\\');
        sb.Replace('］', ']');
        sb.Replace('＾', '^');
        sb.Replace('＿', '_');
        sb.Replace('｀', '`');
        sb.Replace('｛', '{');
        sb.Replace('｜', '|');
        sb.Replace('｝', '}');
        sb.Replace('￣', '~');
    }
}
