/*
 * Widens ASCII letters in place, keeping their case.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class NarrowAlphaToWide : IEnhancedTransform
{
    public string Tag => "[Abc⇒Ａｂｃ]";

    public void Apply(StringBuilder sb)
    {
        for (var i = 0; i < sb.Length; i++)
        {
            var ch = sb[i];
            if ((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z'))
            {
                // 65248 is the full-width offset: 'A' (65) plus 65248 is 65313, U+FF21 'Ａ'.
                sb[i] = (char)(ch + 65248);
            }
        }
    }
}
