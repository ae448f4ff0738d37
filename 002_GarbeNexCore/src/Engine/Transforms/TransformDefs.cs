/*
 * Defines line-ending transforms and a transform that swaps ordinary ideographs for Kangxi radical
 * code points from a pair table. It also holds a one-time, lock-guarded initializer for the OpenCC
 * converter, which loads its dictionaries from folders under the application base directory.
 */
using System;
using System.IO;
using System.Text;
using OpenCCNET;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class NewlineToCr : IEnhancedTransform
{
    public string Tag => "[Cr]";
    public void Apply(StringBuilder sb) => sb
        .Replace("\r\n", "\r")
        .Replace("\n", "\r");
}

public sealed class NewlineToLf : IEnhancedTransform
{
    public string Tag => "[Lf]";
    public void Apply(StringBuilder sb) => sb
        .Replace("\r\n", "\n")
        .Replace("\r", "\n");
}

public sealed class NewlineToCrlf : IEnhancedTransform
{
    public string Tag => "[CrLf]";
    /// <summary>
    /// Collapsing to LF first keeps existing CRLF pairs from doubling; without it, \r\n would end
    /// up as \r\r\n.
    /// </summary>
    public void Apply(StringBuilder sb) => sb
        .Replace("\r\n", "\n")
        .Replace("\r", "\n")
        .Replace("\n", "\r\n");
}

public sealed class NormalToKangxi : IEnhancedTransform
{
    public string Tag => "[一般⇒康煕]";
    public void Apply(StringBuilder sb)
    {
        foreach (var (kangxiCp, normalCp) in KangxiRadicalsTable.Pairs)
            sb.Replace((char)normalCp, (char)kangxiCp);
    }
}
//APIは静的変数に保存するようだから、通常インスタンス化ではなく、静的なインスタンスとして、すべてのTransformで共有する
internal static class OpenCcInitializer
{
    private static readonly object _lock = new();
    private static bool _initialized = false;

    public static void EnsureInitialized()
    {
        if (_initialized) return;

        lock (_lock)
        {
            // Checked again inside the lock, so a thread that waited on it does not initialize a
            // second time.
            if (_initialized) return;

            string baseDir = AppContext.BaseDirectory;

            string dictDir = Path.Combine(baseDir, "Dictionary");
            string jiebaDir = Path.Combine(baseDir, "JiebaResource");

            ZhConverter.Initialize(dictDir, jiebaDir, false, default(SegmentMode));

            _initialized = true;
        }
    }
}
