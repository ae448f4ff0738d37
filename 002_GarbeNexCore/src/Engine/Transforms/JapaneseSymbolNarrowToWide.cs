/*
 * Widens narrow ASCII symbols and half-width Japanese punctuation to their full-width forms, one
 * char-to-char Replace pass each, so the length is unchanged. It uses the same 40 pairs as
 * JapaneseSymbolWideToNarrow, read the other way; letters, digits, spaces and half-width kana
 * letters are left alone.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class JapaneseSymbolNarrowToWide : IEnhancedTransform
{
    public string Tag => "[ﾞﾟ･⇒゛゜・]";

    public void Apply(StringBuilder sb)
    {
        sb.Replace('!', '！');
        sb.Replace('"', '”');
        sb.Replace('#', '＃');
        sb.Replace('$', '＄');
        sb.Replace('%', '％');
        sb.Replace('&', '＆');
        sb.Replace('\'', '’');
        sb.Replace('(', '（');
        sb.Replace(')', '）');
        sb.Replace('*', '＊');
        sb.Replace('+', '＋');
        // ASCII comma and period become the full-width ， and ．, while the half-width ､ and ｡
        // further down become the ideographic 、 and 。.
        sb.Replace(',', '，');
        sb.Replace('-', '－');
        sb.Replace('.', '．');
        sb.Replace('/', '／');
        sb.Replace(':', '：');
        sb.Replace(';', '；');
        sb.Replace('<', '＜');
        sb.Replace('=', '＝');
        sb.Replace('>', '＞');
        sb.Replace('?', '？');
        sb.Replace('@', '＠');
        sb.Replace('[', '［');
        sb.Replace('\\', '￥');
        sb.Replace(']', '］');
        sb.Replace('^', '＾');
        sb.Replace('_', '＿');
        sb.Replace('`', '｀');
        sb.Replace('{', '｛');
        sb.Replace('|', '｜');
        sb.Replace('}', '｝');
        sb.Replace('~', '￣');
        sb.Replace('｡', '。');
        sb.Replace('｢', '「');
        sb.Replace('｣', '」');
        sb.Replace('､', '、');
        sb.Replace('･', '・');
        sb.Replace('ｰ', 'ー');
        sb.Replace('ﾞ', '゛');
        sb.Replace('ﾟ', '゜');
    }
}
