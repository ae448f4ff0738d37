/*
 * Decides whether an ISOBMFF stream carries encryption markers by walking its box tree from
 * position 0 to the stream's length. IsProtected hands the whole range to ScanChildren, which
 * reads each header with ReadBoxHeader, recurses into container boxes under a depth limit, and
 * passes stsd payloads to ScanStsdPayload. ScanStsdPayload runs a structural pass and then a
 * byte-by-byte search. The methods share the stream's position as state, so ScanChildren reseeks
 * to each box's end after a child scan moves it. Bad sizes, excessive nesting and truncated reads
 * throw CorruptMediaContainerException instead of returning false.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>
/// ISOBMFF (MP4 など) のボックス木を最小限だけ歩き、DRM を示すボックスを探す。
///
/// 歩く経路: <c>pssh</c> / <c>tenc</c> を見つけたら即返す。それ以外のコンテナボックスは再帰、
/// <c>stsd</c> は中身を総当たりしてサンプルエントリの暗号化名と <c>sinf</c> の暗号化方式を探す。
/// </summary>
internal static class IsobmffBoxReader
{
    /// <summary>
    /// Only these types are recursed into; any other box, such as mdat, is skipped by its size
    /// without reading its payload.
    /// </summary>
    private static readonly HashSet<string> ContainerBoxes = new(StringComparer.Ordinal)
    {
        "moov", "trak", "mdia", "minf", "stbl",   // 視聴用の木
        "moof", "traf", "mvex",                    // フラグメント
        "udta", "edts", "dinf", "sinf", "schi",
    };

    /// <summary>暗号化を示すサンプルエントリ型。</summary>
    private static readonly HashSet<string> EncryptedSampleEntryTypes = new(StringComparer.Ordinal)
    {
        "encv", "enca", "encs", "enct",
    };

    /// <summary>暗号化方式を示す scheme type。</summary>
    private static readonly HashSet<string> EncryptedSchemeTypes = new(StringComparer.Ordinal)
    {
        "cenc", "cbcs", "cbc1", "cens",
    };

    public static bool IsProtected(Stream stream)
    {
        // Setting Position and reading Length requires a seekable stream.
        stream.Position = 0;
        return ScanChildren(stream, 0, stream.Length, 0);
    }

    /// <summary>指定範囲の子ボックスを走査する。<c>pssh</c> / <c>tenc</c> で true を返す。</summary>
    private static bool ScanChildren(Stream stream, long start, long end, int depth)
    {
        // Depth 0 is the top level, so 17 levels are scanned before nesting counts as corrupt,
        // which bounds recursion on crafted input.
        if (depth > 16)
        {
            throw new CorruptMediaContainerException(
                Localization.UiLocaleHelper.Pick(
                    "ISOBMFF の入れ子が深すぎます (破損の疑い)",
                    "The ISOBMFF box nesting is too deep (possibly corrupt)."));
        }

        stream.Position = start;
        // Fewer than 8 remaining bytes cannot hold a header, so trailing bytes end the loop
        // without error.
        while (stream.Position + 8 <= end)
        {
            var (type, payloadStart, payloadLength) = ReadBoxHeader(stream, end);

            if (type == "pssh" || type == "tenc")
                return true;

            if (type == "stsd")
            {
                if (ScanStsdPayload(stream, payloadStart, payloadLength))
                    return true;
            }
            else if (ContainerBoxes.Contains(type))
            {
                if (ScanChildren(stream, payloadStart, payloadStart + payloadLength, depth + 1))
                    return true;
            }

            // A child scan or stsd read leaves the position inside the box, so this reseek is
            // required. ReadBoxHeader rejects sizes below the header length, so each pass advances
            // at least 8 bytes.
            stream.Position = payloadStart + payloadLength;
        }

        return false;
    }

    /// <summary>
    /// box header を読み、現在位置をペイロード開始に進める。<c>size=0</c> はコンテナ末尾、
    /// <c>size=1</c> は直後の 64bit largesize を採用する。範囲外サイズは破損として扱う
    /// (重いループに入らせない)。
    /// </summary>
    private static (string type, long payloadStart, long payloadLength) ReadBoxHeader(Stream stream, long parentEnd)
    {
        long boxStart = stream.Position;

        Span<byte> header = stackalloc byte[8];
        ReadExactly(stream, header);

        // The size is big-endian, so bytes 00 00 00 18 give 24, which leaves a 16-byte payload
        // after the 8-byte header.
        long size = (long)header[0] << 24 | (long)header[1] << 16 | (long)header[2] << 8 | header[3];
        string type = Encoding.ASCII.GetString(header[4..8]);

        long headerLength = 8;
        if (size == 1)
        {
            Span<byte> largeSize = stackalloc byte[8];
            ReadExactly(stream, largeSize);
            ulong value = 0;
            for (int i = 0; i < 8; i++)
                value = value << 8 | largeSize[i];
            // Rejecting values above long.MaxValue keeps the cast below from turning negative.
            if (value > long.MaxValue)
            {
                throw new CorruptMediaContainerException(
                    Localization.UiLocaleHelper.Pick("ISOBMFF largesize が不正です", "The ISOBMFF box largesize is invalid."));
            }

            size = (long)value;
            headerLength = 16;
        }
        else if (size == 0)
        {
            // A box at offset 100 inside a parent ending at 500 gets size 400.
            size = parentEnd - boxStart;
        }

        // This check keeps each child inside its parent's range, so recursion ranges never widen.
        if (size < headerLength || boxStart + size > parentEnd)
        {
            throw new CorruptMediaContainerException(
                Localization.UiLocaleHelper.Pick(
                    $"ISOBMFF ボックスサイズが不正です (type={type}, size={size})",
                    $"The ISOBMFF box size is invalid (type={type}, size={size})."));
        }

        return (type, boxStart + headerLength, size - headerLength);
    }

    /// <summary>
    /// <c>stsd</c> ペイロードを走査する。先頭の構造 (version / entry_count / サンプルエントリ) を
    /// 辿れれば正確に判定し、途中で崩れていても暗号化名・<c>sinf</c> の暗号化方式を総当たりで
    /// 探す。
    /// </summary>
    private static bool ScanStsdPayload(Stream stream, long payloadStart, long payloadLength)
    {
        stream.Position = payloadStart;
        // At most 1 MiB of the payload is read, so a larger stsd is searched only in that prefix.
        int length = (int)Math.Min(payloadLength, 1024 * 1024);
        if (length < 8)
            return false;

        byte[] data = new byte[length];
        ReadExactly(stream, data);

        // 構造的な走査: FullBox(4) + entry_count(4) + サンプルエントリの列
        int offset = 8;
        // The first 8 bytes hold version/flags and entry_count. An entry at offset 8 with size
        // 0x56 moves the next entry to offset 94.
        while (offset + 8 <= data.Length)
        {
            long entrySize = (long)data[offset] << 24 | (long)data[offset + 1] << 16
                | (long)data[offset + 2] << 8 | data[offset + 3];
            string entryType = Encoding.ASCII.GetString(data, offset + 4, 4);
            if (EncryptedSampleEntryTypes.Contains(entryType))
                return true;
            // An entry that is too small or overruns the buffer ends the structural pass, and the
            // byte search below runs instead.
            if (entrySize < 8 || offset + entrySize > data.Length)
                break;
            offset += (int)entrySize;
        }

        // 総当たり: 'schm' の scheme_type か 'tenc' の出現
        for (int i = 4; i + 4 <= data.Length; i++)
        {
            if (data[i] == 's' && data[i + 1] == 'c' && data[i + 2] == 'h' && data[i + 3] == 'm')
            {
                // The scheme_type sits 8 bytes after the schm tag, past the 4-byte tag and the
                // 4-byte version/flags, so 12 bytes must fit.
                if (i + 12 <= data.Length)
                {
                    string schemeType = Encoding.ASCII.GetString(data, i + 8, 4);
                    if (EncryptedSchemeTypes.Contains(schemeType))
                        return true;
                }
            }
            else if (data[i] == 't' && data[i + 1] == 'e' && data[i + 2] == 'n' && data[i + 3] == 'c')
            {
                return true;
            }
        }

        return false;
    }

    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        int total = 0;
        // Read may return fewer bytes than requested, so the loop repeats until the span is full.
        // A zero read means the stream ended early.
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer[total..]);
            if (read == 0)
            {
                throw new CorruptMediaContainerException(
                    Localization.UiLocaleHelper.Pick("ISOBMFF が途中で切れています", "The ISOBMFF file is truncated."));
            }

            total += read;
        }
    }
}
