/*
 * Replaces the buffer's text with its OpenCC Simplified-to-Traditional Chinese conversion.
 */
using System.Text;
using OpenCCNET;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class ChineseSimplifiedToTraditional : IEnhancedTransform
{
    /// <summary>
    /// Calls the shared OpenCC setup before this type is first used.
    /// </summary>
    static ChineseSimplifiedToTraditional()
    {
        OpenCcInitializer.EnsureInitialized();
    }

    public string Tag => "[言词⇒言詞]";

    public void Apply(StringBuilder sb)
    {
        var s = sb.ToString();
        var converted = ZhConverter.HansToHant(s);
        sb.Clear();
        sb.Append(converted);
    }
}
