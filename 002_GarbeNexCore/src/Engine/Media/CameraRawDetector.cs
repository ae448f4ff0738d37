/*
 * Decides whether a stream that starts with a TIFF byte-order header is really a camera RAW file.
 * It checks for the CR marker right after the header, then looks for one tag in the first IFD and
 * another in a second IFD. The offset of that second IFD comes back through the ref argument of
 * the first lookup. The string overload only opens the file and delegates, and any read or parse
 * failure gives false rather than an exception.
 */
using System.IO;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// ディスク上の拡張子が .raw でも、先頭バイト列が TIFF ベースのデジタルカメラ用 RAW
/// （CR2 / DNG / MakerNote 付き）なら、バイナリプロファイルから外す。
/// 検出は軽量（先頭ヘッダと IFD の読取のみ）。
/// </summary>
public static partial class CameraRawDetector
{
    /// <summary>
    /// Returns true on the first positive signal: the CR marker, then the tag looked up in IFD0,
    /// then the tag looked up in the second IFD. Every other path returns false.
    /// </summary>
    public static bool IsDisguisedRaw(Stream stream)
    {
        try
        {
            // Rewinds unconditionally, so the stream must support seeking; only the three
            // exception types in the filter below are turned into false.
            stream.Position = 0;
            Span<byte> head = stackalloc byte[16];
            var n = ReadUpTo(stream, head);
            // Eight bytes are the minimum that hold the two-byte order mark and the four-byte IFD0
            // offset at bytes 4 to 7.
            if (n < 8)
            {
                return false;
            }

            // The byte-order mark chooses how every later multi-byte value is read; a file with
            // neither mark is never treated as RAW.
            var littleEndian = head[0] == (byte)'I' && head[1] == (byte)'I';
            var bigEndian = head[0] == (byte)'M' && head[1] == (byte)'M';
            if (!littleEndian && !bigEndian)
            {
                return false;
            }

            // Canon CR2
            if (n >= 10 && head[8] == (byte)'C' && head[9] == (byte)'R')
            {
                return true;
            }

            // The first IFD offset sits at bytes 4 to 7. For example, bytes 08 00 00 00 under II
            // give 8.
            var ifd0 = ReadU32(head, 4, littleEndian);
            uint exifOffset = 0;
            if (IfdContainsTag(stream, ifd0, littleEndian, 0xC612, ref exifOffset))
            {
                return true;
            }

            // Zero means the first lookup left the ref value unset, so there is no second IFD to
            // search.
            if (exifOffset != 0)
            {
                uint makerNoteOffset = 0;
                if (IfdContainsTag(stream, exifOffset, littleEndian, 0x927C, ref makerNoteOffset))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or CorruptMediaContainerException or ArgumentOutOfRangeException)
        {
            // Truncated or malformed headers, including offsets past the end, end here as not RAW.
            return false;
        }
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite so that a file another process is writing can still
    /// be checked; the handle is disposed on return.
    /// </summary>
    public static bool IsDisguisedRaw(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return IsDisguisedRaw(fs);
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so this loops until the buffer is full or Read
    /// returns 0 at end of stream. The result can be smaller than the buffer.
    /// </summary>
    private static int ReadUpTo(Stream s, Span<byte> buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = s.Read(buffer[total..]);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    /// <summary>
    /// The le flag selects which byte is the low-order one.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> b, int pos, bool le) =>
        le ? (ushort)(b[pos] | (b[pos + 1] << 8)) : (ushort)((b[pos] << 8) | b[pos + 1]);

    /// <summary>
    /// For example, bytes 01 02 03 04 give 0x04030201 when little-endian and 0x01020304 when
    /// big-endian.
    /// </summary>
    private static uint ReadU32(ReadOnlySpan<byte> b, int pos, bool le) =>
        le
            ? (uint)(b[pos] | (b[pos + 1] << 8) | (b[pos + 2] << 16) | (b[pos + 3] << 24))
            : (uint)((b[pos] << 24) | (b[pos + 1] << 16) | (b[pos + 2] << 8) | b[pos + 3]);
}
