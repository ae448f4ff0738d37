using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.IO;

/// <summary>
/// ファイル先頭の N バイトによる文字コード判定 (BOM → meta charset → 既定の判定エンジン)、
/// charset 名の解決、ファイル一覧用の文字コード表示ラベル。
/// </summary>
public static class EncodingDetector
{
    private static readonly Dictionary<string, int> CharsetTable = new(StringComparer.OrdinalIgnoreCase)
    {
        ["shift_jis"] = 932, ["shift-jis"] = 932, ["sjis"] = 932, ["x-sjis"] = 932,
        ["windows-31j"] = 932, ["cp932"] = 932, ["ms932"] = 932, ["ms_kanji"] = 932,
        ["euc-jp"] = 51932, ["x-euc-jp"] = 51932, ["eucjp"] = 51932,
        ["iso-2022-jp"] = 50220, ["jis"] = 50220,
        ["utf-8"] = 65001, ["utf8"] = 65001,
        ["utf-16"] = 1200, ["utf-16le"] = 1200, ["utf-16be"] = 1201,
        ["utf-32"] = 12000, ["utf-32le"] = 12000, ["utf-32be"] = 12001,
        ["us-ascii"] = 20127, ["ascii"] = 20127,
        ["iso-8859-1"] = 28591, ["latin1"] = 28591, ["windows-1252"] = 1252,
        ["gb2312"] = 936, ["gbk"] = 936, ["gb18030"] = 54936, ["big5"] = 950,
        ["euc-kr"] = 51949, ["ks_c_5601-1987"] = 949,
    };

    /// <summary>先頭 <paramref name="maxBytes"/> バイトで判定する。meta charset は checkMeta のときだけ見る。</summary>
    public static EncodingDetectionResult DetectFromFile(string path, bool checkMeta, int maxBytes)
    {
        var bytes = DetectionEngineFactory.ReadHead(path, maxBytes);
        var settings = new EncodingSettings { MetaTagEnabled = checkMeta, MetaTagSearchByteLimit = maxBytes };
        return DetectionEngineFactory.DetectFromBytesWithSettings(bytes, settings);
    }

    /// <summary>代表的な charset 表記のコードページ。表に無い名前は 0。</summary>
    public static int MetaCharsetToCodePage(string charsetName)
    {
        if (string.IsNullOrWhiteSpace(charsetName)) return 0;
        return CharsetTable.TryGetValue(charsetName.Trim(), out var cp) ? cp : 0;
    }

    /// <summary>
    /// 判定結果の表示ラベル ("932 - Shift-JIS" / "65001 - UTF-8 with BOM")。未判定は空文字。
    /// 手動指定のときは BOM の有無も設定の指定に従う。
    /// </summary>
    public static string BuildVbCompatibleCodePageLabel(EncodingDetectionResult detection, EncodingSettings? settings)
    {
        if (detection.IsUndetected) return string.Empty;
        var item = EncodingCatalog.GetAll().FirstOrDefault(i => i.CodePage == detection.CodePage);
        if (item is null) return string.Empty;
        var withBom = settings?.DetectionMode == DetectionMode.Manual
            ? settings.ManualCodePageWithBom
            : detection.Bom != BomKind.None;
        var label = EncodingCatalog.FormatLabel(item);
        return withBom ? label + " with BOM" : label;
    }
}
