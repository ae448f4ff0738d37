using System.Text;
using System.Text.RegularExpressions;
using GarbeNex.Core.IO.Detection.NkfManaged;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.IO.Detection
{
    /// <summary>
    /// 設定 (<see cref="EncodingSettings"/>) に従って文字コードを判定する窓口。
    /// 手動指定 → BOM → 判定エンジン (<see cref="EncodingSettings.DetectionEngine"/>) と meta charset の
    /// 優先順位 (<see cref="EncodingSettings.MetaConflictResolution"/>) の順で確定する。
    /// </summary>
    public static class DetectionEngineFactory
    {
        /// <summary>ファイルから判定に使う最大バイト数。</summary>
        private const int MaxDetectBytes = 1024 * 1024;

        private static readonly Regex MetaCharsetRegex = new(
            @"charset\s*=\s*[""']?([A-Za-z0-9_\-:.]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static ICharsetDetectionEngine Create(DetectionEngineKind kind) => kind switch
        {
            DetectionEngineKind.NkfManaged => new NkfManagedEngine(),
            DetectionEngineKind.UtfUnknown => new UtfUnknownEngine(),
            _ => new DobonExtendedEngine(),
        };

        public static EncodingDetectionResult DetectFromFileWithSettings(string path, EncodingSettings? settings)
        {
            return DetectFromBytesWithSettings(ReadHead(path, MaxDetectBytes), settings);
        }

        public static EncodingDetectionResult DetectFromBytesWithSettings(byte[] bytes, EncodingSettings? settings)
        {
            settings ??= new EncodingSettings();
            var (bom, bomCodePage) = DetectBom(bytes);

            if (settings.DetectionMode == DetectionMode.Manual)
            {
                return new EncodingDetectionResult
                {
                    CodePage = settings.ManualCodePage,
                    Bom = bom,
                    Method = DetectionMethod.Heuristic,
                };
            }

            if (bom != BomKind.None)
            {
                return new EncodingDetectionResult { CodePage = bomCodePage, Bom = bom, Method = DetectionMethod.Bom };
            }

            var engineResult = Create(settings.DetectionEngine).DetectFromBytes(bytes, settings);
            if (!settings.MetaTagEnabled)
            {
                return engineResult;
            }

            var metaName = FindMetaCharset(bytes, settings.MetaTagSearchByteLimit);
            if (metaName is null)
            {
                return engineResult;
            }
            var metaCp = ResolveCharsetName(metaName);
            var metaResult = new EncodingDetectionResult
            {
                CodePage = metaCp,
                Method = metaCp != 0 ? DetectionMethod.Meta : DetectionMethod.Failed,
                MetaCharset = metaName,
                // 解決できない charset 名は警告付きで返す。
                Warning = metaCp == 0,
            };
            var engineWithMeta = engineResult with { MetaCharset = metaName };

            return settings.MetaConflictResolution switch
            {
                MetaConflictResolution.MetaOnly => metaResult,
                MetaConflictResolution.MetaThenGarbeNex => metaCp != 0 ? metaResult : engineWithMeta,
                MetaConflictResolution.GarbeNexThenMeta => engineResult.CodePage != 0 ? engineWithMeta : metaResult,
                MetaConflictResolution.MetaEqualsGarbeNex => engineWithMeta with
                {
                    // 食い違いは判定結果を採って警告を立てる。
                    Warning = engineResult.Warning || metaCp != engineResult.CodePage,
                },
                _ => engineWithMeta,
            };
        }

        internal static byte[] ReadHead(string path, int maxBytes)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var length = (int)Math.Min(fs.Length, maxBytes);
            var buffer = new byte[length];
            var read = fs.ReadAtLeast(buffer, length, throwOnEndOfStream: false);
            return read == length ? buffer : buffer[..read];
        }

        internal static (BomKind Bom, int CodePage) DetectBom(byte[] b)
        {
            // UTF-32LE (FF FE 00 00) は UTF-16LE (FF FE) より先に見る。
            if (b.Length >= 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0xFE && b[3] == 0xFF) return (BomKind.Utf32Be, 12001);
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0x00 && b[3] == 0x00) return (BomKind.Utf32Le, 12000);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return (BomKind.Utf8, 65001);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return (BomKind.Utf16Be, 1201);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return (BomKind.Utf16Le, 1200);
            return (BomKind.None, 0);
        }

        /// <summary>先頭 limit バイトから charset= の指定を探す。</summary>
        internal static string? FindMetaCharset(byte[] bytes, int limit)
        {
            var n = Math.Min(bytes.Length, limit > 0 ? limit : bytes.Length);
            var head = Encoding.Latin1.GetString(bytes, 0, n);
            var m = MetaCharsetRegex.Match(head);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>charset 名をコードページにする。代表的な表記は表で、それ以外は .NET の名前解決で。不明は 0。</summary>
        internal static int ResolveCharsetName(string name)
        {
            var mapped = EncodingDetector.MetaCharsetToCodePage(name);
            if (mapped > 0) return mapped;
            try
            {
                return Encoding.GetEncoding(name).CodePage;
            }
            catch (ArgumentException)
            {
                return 0;
            }
        }

        /// <summary>全バイトが 0x80 未満か。</summary>
        internal static bool IsAscii(byte[] bytes)
        {
            foreach (var b in bytes)
            {
                if (b >= 0x80) return false;
            }
            return true;
        }

        internal static EncodingDetectionResult Result(int codePage, DetectionMethod method, bool warning = false)
            => new()
            {
                CodePage = codePage,
                Method = codePage != 0 ? method : DetectionMethod.Failed,
                Warning = warning,
            };
    }

    /// <summary>nkf の推定 (<see cref="NkfManagedDetector"/>) をコードページへ写す。</summary>
    internal sealed class NkfManagedEngine : ICharsetDetectionEngine
    {
        public EncodingDetectionResult DetectFromBytes(byte[] bytes, EncodingSettings? settings = null)
        {
            var name = new NkfManagedDetector().Detect(bytes);
            var cp = name switch
            {
                "Shift_JIS" => 932,
                "EUC-JP" => 51932,
                "ISO-2022-JP" => 50220,
                "UTF-8" => 65001,
                "UTF-16LE" => 1200,
                "UTF-16BE" => 1201,
                "UTF-32LE" => 12000,
                "UTF-32BE" => 12001,
                // ASCII だけの内容は UTF-8 として扱う (置換で非 ASCII が入っても失われない)。
                "ASCII" => 65001,
                _ => 0, // BINARY
            };
            return DetectionEngineFactory.Result(cp, DetectionMethod.Heuristic);
        }
    }

    /// <summary>UTF.Unknown (Mozilla Universal Charset Detector) による判定。</summary>
    internal sealed class UtfUnknownEngine : ICharsetDetectionEngine
    {
        public EncodingDetectionResult DetectFromBytes(byte[] bytes, EncodingSettings? settings = null)
        {
            if (bytes.Length == 0) return DetectionEngineFactory.Result(65001, DetectionMethod.Heuristic);
            // NUL を含むものは日本語向けの判定と同じく UTF-16 (BOM 無し) かバイナリ。
            if (Array.IndexOf(bytes, (byte)0x00) >= 0)
                return DetectionEngineFactory.Result(DobonExtendedEngine.GuessUtf16WithoutBom(bytes), DetectionMethod.Heuristic);
            // 厳密な UTF-8 として読めて非 ASCII を含むものは UTF-8 (短い内容ではパッケージの推定が外れる)。
            if (System.Text.Unicode.Utf8.IsValid(bytes) && !DetectionEngineFactory.IsAscii(bytes))
                return DetectionEngineFactory.Result(65001, DetectionMethod.Heuristic);
            var detail = UtfUnknown.CharsetDetector.DetectFromBytes(bytes).Detected;
            if (detail is null) return DetectionEngineFactory.Result(0, DetectionMethod.Failed);
            var cp = detail.Encoding?.CodePage ?? DetectionEngineFactory.ResolveCharsetName(detail.EncodingName ?? "");
            if (cp == 20127) cp = 65001; // ASCII だけの内容は UTF-8 として扱う。
            return DetectionEngineFactory.Result(cp, DetectionMethod.Heuristic, warning: detail.Confidence < 0.5f);
        }
    }

    /// <summary>
    /// 日本語向けの判定。NUL を含むものは UTF-16 (BOM 無し) かバイナリ、ESC シーケンスは ISO-2022-JP、
    /// それ以外は UTF-8 / Shift_JIS / EUC-JP のうち文法上成り立つものを採る
    /// (複数成り立つときは 2 バイト文字として読める数の多いもの、同数なら UTF-8 → Shift_JIS → EUC-JP)。
    /// </summary>
    internal sealed class DobonExtendedEngine : ICharsetDetectionEngine
    {
        public EncodingDetectionResult DetectFromBytes(byte[] bytes, EncodingSettings? settings = null)
        {
            if (bytes.Length == 0) return DetectionEngineFactory.Result(65001, DetectionMethod.Dobon);

            if (Array.IndexOf(bytes, (byte)0x00) >= 0)
            {
                return DetectionEngineFactory.Result(GuessUtf16WithoutBom(bytes), DetectionMethod.Dobon);
            }

            if (DetectionEngineFactory.IsAscii(bytes))
            {
                // ESC $ / ESC ( があれば JIS (ISO-2022-JP)。
                for (var i = 0; i + 1 < bytes.Length; i++)
                {
                    if (bytes[i] == 0x1B && (bytes[i + 1] == (byte)'$' || bytes[i + 1] == (byte)'('))
                        return DetectionEngineFactory.Result(50220, DetectionMethod.Dobon);
                }
                return DetectionEngineFactory.Result(65001, DetectionMethod.Dobon);
            }

            var utf8 = CountUtf8(bytes);
            var sjis = CountSjis(bytes);
            var euc = CountEuc(bytes);
            var best = 0;
            var bestScore = -1;
            foreach (var (cp, score) in new[] { (65001, utf8), (932, sjis), (51932, euc) })
            {
                if (score > bestScore)
                {
                    best = cp;
                    bestScore = score;
                }
            }
            // どの文字コードでも読めなければバイナリ扱い (0)。
            return bestScore < 0
                ? DetectionEngineFactory.Result(0, DetectionMethod.Failed)
                : DetectionEngineFactory.Result(best, DetectionMethod.Dobon);
        }

        /// <summary>偶数/奇数位置の NUL の偏りで UTF-16 を見分ける。どちらでもなければ 0 (バイナリ)。</summary>
        internal static int GuessUtf16WithoutBom(byte[] b)
        {
            int evenZero = 0, oddZero = 0;
            for (var i = 0; i < b.Length; i++)
            {
                if (b[i] != 0) continue;
                if ((i & 1) == 0) evenZero++; else oddZero++;
            }
            var half = b.Length / 2;
            if (half == 0) return 0;
            // ASCII 主体の UTF-16LE は奇数位置がほぼ NUL、BE は偶数位置がほぼ NUL。
            if (oddZero * 10 >= half * 7 && evenZero * 10 <= half) return 1200;
            if (evenZero * 10 >= half * 7 && oddZero * 10 <= half) return 1201;
            return 0;
        }

        /// <summary>UTF-8 として正しければ多バイト文字数、誤りがあれば -1。末尾で切れた文字は許す。</summary>
        private static int CountUtf8(byte[] b)
        {
            var count = 0;
            var i = 0;
            while (i < b.Length)
            {
                var c = b[i];
                int len;
                if (c < 0x80) { i++; continue; }
                if (c >= 0xC2 && c <= 0xDF) len = 2;
                else if (c >= 0xE0 && c <= 0xEF) len = 3;
                else if (c >= 0xF0 && c <= 0xF4) len = 4;
                else return -1;
                for (var k = 1; k < len; k++)
                {
                    if (i + k >= b.Length) return count; // 末尾で切れている
                    if ((b[i + k] & 0xC0) != 0x80) return -1;
                }
                // 3 バイト以上の文字は 2 バイト文字 2 個分の重み (日本語の 1 文字は UTF-8 で 3 バイト)。
                count += len >= 3 ? 2 : 1;
                i += len;
            }
            return count;
        }

        /// <summary>Shift_JIS として正しければ 2 バイト文字数、誤りがあれば -1。</summary>
        private static int CountSjis(byte[] b)
        {
            var count = 0;
            var i = 0;
            while (i < b.Length)
            {
                var c = b[i];
                if (c < 0x80 || (c >= 0xA1 && c <= 0xDF)) { i++; continue; } // ASCII / 半角カナ
                if ((c >= 0x81 && c <= 0x9F) || (c >= 0xE0 && c <= 0xFC))
                {
                    if (i + 1 >= b.Length) return count;
                    var t = b[i + 1];
                    if (t < 0x40 || t == 0x7F || t > 0xFC) return -1;
                    count++;
                    i += 2;
                    continue;
                }
                return -1;
            }
            return count;
        }

        /// <summary>EUC-JP として正しければ 2 バイト文字数、誤りがあれば -1。</summary>
        private static int CountEuc(byte[] b)
        {
            var count = 0;
            var i = 0;
            while (i < b.Length)
            {
                var c = b[i];
                if (c < 0x80) { i++; continue; }
                var len = c == 0x8F ? 3 : 2; // 0x8F: JIS X 0212 の 3 バイト
                if (c != 0x8E && c != 0x8F && (c < 0xA1 || c > 0xFE)) return -1;
                for (var k = 1; k < len; k++)
                {
                    if (i + k >= b.Length) return count;
                    var t = b[i + k];
                    if (t < 0xA1 || t > 0xFE) return -1;
                }
                count++;
                i += len;
            }
            return count;
        }
    }
}
