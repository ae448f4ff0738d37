/*
 * Rewrites ASCII punctuation in the builder in place as wide forms, with one whole-buffer
 * replacement per symbol. Letters, digits and spaces are left unchanged.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

/// <summary>
/// AsciiSymbolNarrowToWide : 半角ASCII記号→全角。
/// </summary>
public sealed class AsciiSymbolNarrowToWide : IEnhancedTransform
{
    public string Tag => "[#$%⇒＃＄％]";

    public void Apply(StringBuilder sb)
    {
            // None of the output characters is one of the replaced ASCII symbols, so the order of
            // these calls does not change the result.
            sb.Replace('!', '！');
            // The quote characters become typographic right quotation marks rather than ＂ and ＇.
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
            // Backslash becomes the full-width yen sign and tilde becomes the full-width macron.
            sb.Replace('\\', '￥');
            sb.Replace(']', '］');
            sb.Replace('^', '＾');
            sb.Replace('_', '＿');
            sb.Replace('`', '｀');
            sb.Replace('{', '｛');
            sb.Replace('|', '｜');
            sb.Replace('}', '｝');
            sb.Replace('~', '￣');
    }
}
