/*
 * Classifies a media stream by fixed byte patterns in its first 512 bytes, with one small parse
 * step for EBML files. It also maps the container type to a broad image, audio or video kind. The
 * checks run in a fixed order, and the first match wins. The loose MPEG audio frame-sync test
 * comes last, so every more specific signature is tried before it.
 */
using System.IO;
using GarbeNex.Core.Engine.Media.Containers;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 先頭シグネチャと軽量パーサでコンテナ種別を判定する（スキャン用には巨大な汎用ライブラリを使わない）。
/// </summary>
public static class MediaContainerDetector
{
    /// <summary>
    /// Null throws. A seekable stream is rewound first; a non-seekable one is read from its current
    /// position, so the caller must position it at the start.
    /// </summary>
    public static MediaContainerType Detect(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        // 512 bytes are enough for every fixed-offset test below, including the transport-stream
        // test that reaches index 376.
        Span<byte> head = stackalloc byte[512];
        var n = ReadAtLeast(stream, head);
        // Four bytes is the least that every later check reads without its own length guard.
        if (n < 4)
        {
            return MediaContainerType.Unknown;
        }

        var head0 = head[..n];
        // The JPEG start is FF D8 FF; the fourth byte is not examined.
        if (head0[0] == (byte)0xFF && head0[1] == (byte)0xD8 && head0[2] == (byte)0xFF)
        {
            return MediaContainerType.Jpeg;
        }

        // The full eight-byte PNG signature must match, so a PNG header cut short below 8 bytes
        // falls through to later checks.
        if (n >= 8 && head0[0] == (byte)0x89 && head0[1] == (byte)0x50 && head0[2] == (byte)0x4E && head0[3] == (byte)0x47 &&
            head0[4] == (byte)0x0D && head0[5] == (byte)0x0A && head0[6] == (byte)0x1A && head0[7] == (byte)0x0A)
        {
            return MediaContainerType.Png;
        }

        // Only the first four bytes are compared, so any text after them is accepted.
        if (head0[0] == (byte)0x47 && head0[1] == (byte)0x49 && head0[2] == (byte)0x46 && head0[3] == (byte)0x38)
        {
            return MediaContainerType.Gif;
        }

        // These are the two TIFF byte orders, each followed by the value 42 in that order. Camera
        // RAW files built on TIFF also end up here.
        if (head0[0] == (byte)0x49 && head0[1] == (byte)0x49 && head0[2] == (byte)0x2A && head0[3] == (byte)0x00 ||
            head0[0] == (byte)0x4D && head0[1] == (byte)0x4D && head0[2] == (byte)0x00 && head0[3] == (byte)0x2A)
        {
            return MediaContainerType.Tiff;
        }

        // Only the RIFF form type at bytes 8 to 11 is compared. A RIFF file of any other form
        // returns Unknown at once, without trying the later signatures.
        if (n >= 12 && head0[0] == (byte)'R' && head0[1] == (byte)'I' && head0[2] == (byte)'F' && head0[3] == (byte)'F')
        {
            if (head0[8] == (byte)'W' && head0[9] == (byte)'A' && head0[10] == (byte)'V' && head0[11] == (byte)'E')
            {
                return MediaContainerType.Wav;
            }
            if (head0[8] == (byte)'A' && head0[9] == (byte)'V' && head0[10] == (byte)'I' && head0[11] == (byte)' ')
            {
                return MediaContainerType.Avi;
            }

            // Returns here rather than falling through, so RIFF data can never be classified as
            // MPEG or MP3 by the later checks.
            return MediaContainerType.Unknown;
        }

        // ISO BMFF（.mp4 / .mov は同一コンテナ）
        if (n >= 12 && head0[4] == (byte)'f' && head0[5] == (byte)'t' && head0[6] == (byte)'y' && head0[7] == (byte)'p')
        {
            // Bytes 4 to 7 spell ftyp and bytes 8 to 11 hold the major brand. Only the brand "qt"
            // followed by two spaces means Mov; every other brand is reported as Mp4.
            if (head0[8] == (byte)'q' && head0[9] == (byte)'t' && head0[10] == (byte)' ' && head0[11] == (byte)' ')
            {
                return MediaContainerType.Mov;
            }
            return MediaContainerType.Mp4;
        }

        if (head0[0] == (byte)0x1A && head0[1] == (byte)0x45 && head0[2] == (byte)0xDF && head0[3] == (byte)0xA3)
        {
            // The DocType is looked up only within the bytes already read. Any result other than
            // the two known names gives Unknown.
            var docType = EbmlReader.TryReadDocType(head0);
            return docType switch
            {
                "matroska" => MediaContainerType.Mkv,
                "webm" => MediaContainerType.Webm,
                _ => MediaContainerType.Unknown,
            };
        }

        // The first eight bytes are matched against a fixed prefix; the rest of the 16-byte header
        // is not checked.
        if (n >= 8 && head0[0] == (byte)0x30 && head0[1] == (byte)0x26 && head0[2] == (byte)0xB2 && head0[3] == (byte)0x75 &&
            head0[4] == (byte)0x8E && head0[5] == (byte)0x66 && head0[6] == (byte)0xCF && head0[7] == (byte)0x11)
        {
            return MediaContainerType.Asf;
        }

        // MPEG-1/2 Program Stream / Video Sequenceの先頭は 00 00 01 Ba / 00 00 01 B3
        if (head0[0] == (byte)0x00 && head0[1] == (byte)0x00 && head0[2] == (byte)0x01)
        {
            // Only the two start codes named above count; a 00 00 01 prefix followed by any other
            // byte falls through.
            if (head0[3] == (byte)0xBA || head0[3] == (byte)0xB3)
            {
                return MediaContainerType.Mpeg;
            }
        }

        // Needs the sync byte at the start of three consecutive 188-byte packets, at indices 0,
        // 188 and 376, so at least 377 bytes must have been read.
        if (head0[0] == (byte)0x47 && n >= 377 && head0[188] == (byte)0x47 && head0[376] == (byte)0x47)
        {
            return MediaContainerType.Mpeg;
        }

        // An ID3 tag at the start is taken as MP3 whatever follows it.
        if (head0[0] == (byte)'I' && head0[1] == (byte)'D' && head0[2] == (byte)'3')
        {
            return MediaContainerType.Mp3;
        }

        // A frame-sync check: FF, then a byte whose top three bits are set. For example, FF FB
        // passes because FB & E0 = E0.
        if (head0[0] == (byte)0xFF && (head0[1] & 0xE0) == 0xE0)
        {
            return MediaContainerType.Mp3;
        }

        // Anything shorter than a signature needs, or matching none of them, ends as Unknown.
        return MediaContainerType.Unknown;
    }

    /// <summary>
    /// Unknown and any value not listed map to MediaKind.Unknown.
    /// </summary>
    public static MediaKind GetKind(MediaContainerType container) => container switch
    {
        MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Gif or MediaContainerType.Tiff => MediaKind.Image,
        MediaContainerType.Mp3 or MediaContainerType.Wav => MediaKind.Audio,
        MediaContainerType.Mp4 or MediaContainerType.Mov or MediaContainerType.Avi or MediaContainerType.Mpeg
            or MediaContainerType.Mkv or MediaContainerType.Webm or MediaContainerType.Asf => MediaKind.Video,
        _ => MediaKind.Unknown,
    };

    /// <summary>
    /// Reads until the buffer is full or the stream ends, returning the count actually read, which
    /// may be below the buffer length.
    /// </summary>
    private static int ReadAtLeast(Stream stream, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer[total..]);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }
}
