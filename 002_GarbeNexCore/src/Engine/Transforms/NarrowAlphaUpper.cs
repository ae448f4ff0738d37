/*
 * Uppercases ASCII a to z in place; other characters, including full-width letters, stay.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class NarrowAlphaUpper : IEnhancedTransform
{
    public string Tag => "[abc⇒ABC]";

    public void Apply(StringBuilder sb)
    {
        for (var i = 0; i < sb.Length; i++)
        {
            var ch = sb[i];
            if (ch is >= 'a' and <= 'z')
            {
                // 'a' is 97, and subtracting 32 gives 65, which is 'A'.
                sb[i] = (char)(ch - 32);
            }
        }
    }
}
