using System.Text;
using GarbeNex.Core.IO.Detection;

namespace GarbeNex.Core.IO;

/// <summary>コードページ番号からの Encoding 取得と、文字コード不明のバイト列の読み取り。</summary>
public static class EncodingFallbackHelper
{
    /// <summary>未対応・不正なコードページでは例外を出さずに UTF-8 (BOM 無し) を返す。</summary>
    public static Encoding GetEncodingSafe(int codePage)
    {
        try
        {
            return codePage == 65001 ? new UTF8Encoding(false) : Encoding.GetEncoding(codePage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return new UTF8Encoding(false);
        }
    }

    /// <summary>
    /// バイト列の文字コードを判定して文字列にする。判定できなければ <paramref name="defaultCodePage"/> で読む。
    /// 戻り値は (本文, 読み取りに使ったコードページ)。BOM は本文に含めない。
    /// </summary>
    public static (string Text, int CodePage) TryReadText(byte[] data, int defaultCodePage)
    {
        var detected = DetectionEngineFactory.DetectFromBytesWithSettings(data, null).CodePage;
        var codePage = detected != 0 ? detected : defaultCodePage;
        var encoding = GetEncodingSafe(codePage);
        using var reader = new StreamReader(new MemoryStream(data), encoding, detectEncodingFromByteOrderMarks: true);
        return (reader.ReadToEnd(), encoding.CodePage);
    }
}
