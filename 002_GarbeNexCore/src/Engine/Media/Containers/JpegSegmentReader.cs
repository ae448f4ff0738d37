/*
 * Splits a JPEG byte array into the marker segments that come before the start-of-scan marker,
 * keeps everything from that marker onward as an opaque tail, and can write the list back out.
 * Parse is the only way to get an instance. Callers then read or edit the shared Segments list and
 * call Rebuild to get new bytes. XMP and Photoshop APP13 blocks are found by marker plus payload
 * prefix, so other APP1 and APP13 content is left alone. InsertMetadataSegments adds blocks
 * without removing existing ones, so calling RemoveXmpAndApp13 first avoids duplicates.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>
/// JPEG の SOI〜SOS 前セグメント列を順序通りに保持する読み書き器。
/// </summary>
internal sealed class JpegSegmentReader
{
    /// <summary>
    /// <see cref="JpegSegmentReader"/> に関する メタデータ表現を保持します。
    /// </summary>
    /// <param name="Marker">Marker の値。</param>
    /// <param name="Payload">Payload の値。</param>
    public sealed record Segment(byte Marker, byte[] Payload);

    /// <summary>
    /// These prefixes tell XMP, Exif and Photoshop payloads apart from other APP1 and APP13
    /// segments; each includes its trailing zero bytes.
    /// </summary>
    private static readonly byte[] XmpHeader = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0");
    private static readonly byte[] ExifHeader = Encoding.ASCII.GetBytes("Exif\0\0");
    private static readonly byte[] PhotoshopHeader = Encoding.ASCII.GetBytes("Photoshop 3.0\0");

    /// <summary>
    /// 保持している Segments。
    /// </summary>
    /// <returns>計算結果。</returns>
    public List<Segment> Segments { get; } = [];

    /// <summary>
    /// 保持している Tail。
    /// </summary>
    /// <returns>取得した値を返します。</returns>
    public byte[] Tail { get; private set; } = [];

    /// <summary>
    /// The constructor is private so that instances only come from Parse, which leaves Tail
    /// starting at the SOS marker.
    /// </summary>
    private JpegSegmentReader()
    {
    }

    /// <summary>
    /// <c>Parse</c> の処理を行います。
    /// </summary>
    /// <param name="jpeg">Jpeg の値。</param>
    /// <returns>処理結果を <see cref="JpegSegmentReader"/> で返します。</returns>
    public static JpegSegmentReader Parse(byte[] jpeg)
    {
        // Four bytes is the smallest input that passes the SOI check and can still enter the
        // marker loop.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            throw new CorruptMediaContainerException(Localization.UiLocaleHelper.Pick("JPEG SOI がありません", "The JPEG SOI marker is missing."));
        }

        var reader = new JpegSegmentReader();
        var index = 2;
        // Each iteration needs four bytes even for a marker without a length, so input that ends
        // within four bytes of a marker fails with the missing-SOS error.
        while (index + 4 <= jpeg.Length)
        {
            if (jpeg[index] != 0xFF)
            {
                throw new CorruptMediaContainerException(Localization.UiLocaleHelper.Pick("JPEG マーカー境界が不正です", "The JPEG marker boundary is invalid."));
            }

            var marker = jpeg[index + 1];
            if (marker == 0xDA)
            {
                // The tail keeps the SOS marker itself, plus all following scan data and markers,
                // unparsed.
                reader.Tail = jpeg.AsSpan(index).ToArray();
                return reader;
            }

            // Standalone markers carry no length field, so they are stored with an empty payload
            // and the index advances past only the two marker bytes.
            if (marker is 0xD8 or (>= 0xD0 and <= 0xD9) or 0x01)
            {
                reader.Segments.Add(new Segment(marker, []));
                index += 2;
                continue;
            }

            // The big-endian length counts its own two bytes but not the marker. For bytes 0x00
            // 0x10 the length is 16, the payload is the 14 bytes at index+4, and index moves
            // forward by 18.
            var length = (jpeg[index + 2] << 8) | jpeg[index + 3];
            if (length < 2 || index + 2 + length > jpeg.Length)
            {
                throw new CorruptMediaContainerException(Localization.UiLocaleHelper.Pick("JPEG セグメント長が不正です", "The JPEG segment length is invalid."));
            }

            reader.Segments.Add(new Segment(marker, jpeg.AsSpan(index + 4, length - 2).ToArray()));
            index += 2 + length;
        }
        throw new CorruptMediaContainerException(Localization.UiLocaleHelper.Pick("JPEG に SOS がありません", "The JPEG file has no SOS marker."));
    }

    /// <summary>
    /// バッファを再構築します。
    /// </summary>
    /// <returns>変換した <see cref="byte"/> の配列。</returns>
    public byte[] Rebuild()
    {
        var output = new MemoryStream();
        output.WriteByte(0xFF);
        output.WriteByte(0xD8);
        foreach (var segment in Segments)
        {
            output.WriteByte(0xFF);
            output.WriteByte(segment.Marker);
            // Only standalone markers with an empty payload are written bare; any other empty
            // segment still gets a length of 2.
            if (segment.Payload.Length == 0 && IsStandalone(segment.Marker))
            {
                continue;
            }

            var length = segment.Payload.Length + 2;
            // For example, a 14-byte payload gives length 16, written as 0x00 0x10, while a
            // payload over 65533 bytes cannot be encoded.
            if (length > ushort.MaxValue)
            {
                throw new CorruptMediaContainerException(Localization.UiLocaleHelper.Pick("JPEG セグメントが 64KB を超えます (Extended XMP は未対応)", "The JPEG segment exceeds 64 KB (Extended XMP is not supported)."));
            }

            output.WriteByte((byte)(length >> 8));
            output.WriteByte((byte)length);
            output.Write(segment.Payload);
        }
        // Tail already begins with 0xFF 0xDA, so no marker is written before it.
        output.Write(Tail);
        return output.ToArray();
    }

    private static bool IsStandalone(byte marker)
    {
        return marker == 1 || marker >= 0xD0 && marker <= 0xD9;
    }

    /// <summary>
    /// <c>GetXmpPacket</c> の処理を行います。
    /// </summary>
    /// <returns>該当値がない場合は <see langword="null"/>。</returns>
    public byte[]? GetXmpPacket()
    {
        foreach (var segment in Segments)
        {
            // Only the first matching segment is used, and its header is stripped from the result.
            if (segment.Marker == 0xE1 && StartsWith(segment.Payload, XmpHeader))
            {
                return segment.Payload.AsSpan(XmpHeader.Length).ToArray();
            }
        }
        return null;
    }

    /// <summary>
    /// <c>GetApp13Payload</c> の処理を行います。
    /// </summary>
    /// <returns>該当値がない場合は <see langword="null"/>。</returns>
    public byte[]? GetApp13Payload()
    {
        foreach (var segment in Segments)
        {
            // Unlike the XMP case, the Photoshop header stays part of the returned payload.
            if (segment.Marker == 0xED && StartsWith(segment.Payload, PhotoshopHeader))
            {
                return segment.Payload;
            }
        }
        return null;
    }

    /// <summary>
    /// <c>RemoveXmpAndApp13</c> の処理を行います。
    /// </summary>
    /// <remarks>Removes the xmp and app13.</remarks>
    public void RemoveXmpAndApp13()
    {
        Segments.RemoveAll(segment => segment.Marker == 0xE1 && StartsWith(segment.Payload, XmpHeader)
                                     || segment.Marker == 0xED && StartsWith(segment.Payload, PhotoshopHeader));
    }

    /// <summary>
    /// <c>InsertMetadataSegments</c> の処理を行います。
    /// </summary>
    /// <remarks>値を挿入します。</remarks>
    /// <param name="xmpPacket">XMP packet の値。</param>
    /// <param name="app13Payload">App13 payload の値。</param>
    public void InsertMetadataSegments(byte[]? xmpPacket, byte[]? app13Payload)
    {
        var insert = 0;
        for (var index = 0; index < Segments.Count; index++)
        {
            // An Exif segment wins: placement goes right after the first Exif APP1 and the search
            // stops; otherwise it goes after the last APP0 seen, or at the front. For example,
            // APP0, APP1 Exif, DQT gives position 2.
            if (Segments[index].Marker == 0xE1 && StartsWith(Segments[index].Payload, ExifHeader))
            {
                insert = index + 1;
                break;
            }
            if (Segments[index].Marker == 0xE0)
            {
                insert = index + 1;
            }
        }
        if (xmpPacket != null)
        {
            var payload = new byte[XmpHeader.Length + xmpPacket.Length];
            XmpHeader.CopyTo(payload, 0);
            xmpPacket.CopyTo(payload, XmpHeader.Length);
            // insert is advanced so that APP13 lands directly after the new XMP segment.
            Segments.Insert(insert++, new Segment(0xE1, payload));
        }
        if (app13Payload != null)
        {
            Segments.Insert(insert, new Segment(0xED, app13Payload));
        }
    }

    private static bool StartsWith(byte[] data, byte[] prefix)
    {
        // The length check keeps the slice in range, since a payload shorter than the prefix
        // cannot match.
        return data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);
    }
}
