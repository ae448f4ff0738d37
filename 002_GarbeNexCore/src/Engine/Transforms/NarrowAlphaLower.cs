/*
 * Lowercases ASCII A to Z in place; other characters, including full-width letters, stay.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class NarrowAlphaLower : IEnhancedTransform
{
    public string Tag => "[ABC⇒abc]";

    public void Apply(StringBuilder sb)
    {
        for (var i = 0; i < sb.Length; i++)
        {
            var ch = sb[i];
            if (ch is >= 'A' and <= 'Z')
            {
                // 'A' is 65, and adding 32 gives 97, which is 'a'.
                sb[i] = (char)(ch + 32);
            }
        }
    }
}
