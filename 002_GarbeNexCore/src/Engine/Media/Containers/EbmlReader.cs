/*
 * Reads EBML-structured Matroska/WebM data in two ways: from an in-memory header span to get the
 * DocType string, and from a seekable stream to classify encryption. Both paths use the same
 * variable-length integer decoding. IDs keep their length-marker bits, sizes drop them, and an
 * all-ones size value becomes -1 (unknown length). The stream path walks the EBML header, Segment,
 * Tracks, TrackEntry, ContentEncodings, ContentEncoding and ContentEncryption in that order. Each
 * nested scan moves the shared stream position and resets it to the element end afterwards. A
 * truncated or malformed varint throws CorruptMediaContainerException, while running out of data
 * before an element ID ends a scan quietly.
 */
namespace GarbeNex.Core.Engine.Media.Containers;

// 最小EBMLリーダー（Matroska / WebM の共通基盤）。
//
// 設計方針: 復号は行いません。「先頭EBMLヘッダから DocType を取り出す」ことと、「Segment直下の
// Tracksを走査し、各TrackEntry配下のContentEncodingsを辿ってContentEncAlgoを拾う」ことだけを行います。
//
// Cluster に到達した時点で走査を打ち切るため、Segment 全体は走査しません。
// サイズ不明 Segment（サイズの値ビットがすべて1）はストリーム終端までとして扱います。

using GarbeNex.Core.Localization;

/// <summary>Matroska / WebM の EBML ヘッダ読み取りとID/サイズ可変長整数のデコード。</summary>
internal static class EbmlReader
{
    // ---------------------------------------------------------------
    // EBML ヘッダからの DocType の取り出し
    // ---------------------------------------------------------------

    /// <summary>
    /// 先頭バイト列の EBML ヘッダ（0x1A45DFA3）を解析し、DocType（0x4282）の値を返します。
    /// 末尾の 0x00 は取り除きます。ヘッダが不正、または DocType が見つからない場合は null を返します。
    /// </summary>
    public static string? TryReadDocType(ReadOnlySpan<byte> header)
    {
        // pos is advanced through ref by TryReadId and TryReadSize, so each call consumes its
        // bytes; the span must begin with the EBML header ID, length-marker bits included.
        int pos = 0;
        if (!TryReadId(header, ref pos, out ulong id) || id != 0x1A45DFA3) return null;
        // A negative size here can only be the unknown-size -1 from TryReadSize, and the span
        // reader rejects it instead of scanning to the end.
        if (!TryReadSize(header, ref pos, out long headerSize) || headerSize < 0) return null;
        // Clamp to the span so a header declared larger than the bytes given is scanned as far as
        // they go; e.g. a 40-byte span with pos 5 and headerSize 100 gives headerEnd 40.
        long headerEnd = Math.Min(header.Length, pos + headerSize);
        while (pos < headerEnd)
        {
            if (!TryReadId(header, ref pos, out ulong childId)) return null;
            if (!TryReadSize(header, ref pos, out long childSize) || childSize < 0) return null;
            // A child running past headerEnd fails the whole header; this also guarantees the
            // Slice and int casts below stay inside the span.
            if (pos + childSize > headerEnd) return null;

            if (childId == 0x4282)                      // DocType
            {
                var doc = header.Slice(pos, (int)childSize);
                int trim = doc.Length;
                while (trim > 0 && doc[trim - 1] == 0x00) trim--;
                return System.Text.Encoding.ASCII.GetString(doc[..trim]);
            }

            // Any other header child is skipped by its declared size without being read.
            pos += (int)childSize;
        }
        // Reached when the header children run out without a DocType.
        return null;
    }

    // ---------------------------------------------------------------
    // ストリームからの暗号化判定
    // ---------------------------------------------------------------

    /// <summary>
    /// ストリームを走査して暗号化状態を判定します。
    /// 手順: EBMLヘッダ（0x1A45DFA3）を読む → サイズ分スキップ →
    /// Segment（0x18538067）を読む → Segment 直下を走査し、Cluster（0x1F43B675）に
    /// 到達したら打ち切り → Tracks（0x1654AE6B）を見つけたら ScanTracks へ。
    /// サイズ不明 Segment（全ビット1）はストリーム終端までとして扱います。
    /// </summary>
    public static MediaProtectionStatus DetectEncryption(Stream stream)
    {
        // Detection always starts from offset 0 regardless of where the caller left the stream, so
        // the stream must support seeking.
        stream.Position = 0;

        // EBMLヘッダ
        if (!TryReadIdStream(stream, out ulong id) || id != 0x1A45DFA3)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML ヘッダがありません", "The EBML header is missing."));
        // The unknown size (-1) is rejected here because the header body is skipped by an exact
        // byte count.
        if (!TryReadSizeStream(stream, out long ebmlSize) || ebmlSize < 0)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML ヘッダサイズが不正です", "The EBML header size is invalid."));
        // The header body is skipped unread on this path; the DocType is not checked.
        stream.Seek(ebmlSize, SeekOrigin.Current);

        // Segment
        if (!TryReadIdStream(stream, out id) || id != 0x18538067)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment がありません", "The Segment element is missing."));
        // Unlike the EBML header, an unknown Segment size is accepted; a size of 1000 read with
        // Position at 12 gives segmentEnd 1012.
        if (!TryReadSizeStream(stream, out long segmentSize))
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment サイズが読めません", "The Segment size could not be read."));
        // サイズ不明（全ビット1）は EOF で区切る。
        long segmentEnd = segmentSize < 0 ? long.MaxValue : stream.Position + segmentSize;

        // Segment 直下の要素は最大 4096 個まで走査する。
        const int segmentScanLimit = 4096;
        // The loop ends at the scan limit, at segmentEnd, or on a return; with an unknown size
        // only the limit, end of stream or a return can stop it.
        for (int scanned = 0; scanned < segmentScanLimit && stream.Position < segmentEnd; scanned++)
        {
            // Running out of bytes before an ID counts as no protection found, not as corruption.
            if (!TryReadIdStream(stream, out id)) return MediaProtectionStatus.None;      // ファイル終端
            if (!TryReadSizeStream(stream, out long size))
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment 子要素サイズが読めません", "The size of a Segment child element could not be read."));

            switch (id)
            {
                case 0x1F43B675:                        // Cluster
                    return MediaProtectionStatus.None;  // Tracks を探さず打ち切り
                case 0x1654AE6B:                        // Tracks
                    // An unknown-size Tracks cannot be bounded, so detection gives up with None
                    // rather than scanning it.
                    if (size < 0) return MediaProtectionStatus.None;
                    // The Tracks result is the final answer; no later Segment children are
                    // examined.
                    return ScanTracks(stream, stream.Position + size);
                default:
                    // An unknown-size child cannot be skipped, so scanning stops here.
                    if (size < 0) return MediaProtectionStatus.None;
                    stream.Seek(size, SeekOrigin.Current);  // その他の要素は読み飛ばす
                    break;
            }
        }
        // Reached after 4096 children or at segmentEnd without meeting Tracks or Cluster.
        return MediaProtectionStatus.None;
    }

    /// <summary>Tracks 配下の TrackEntry → ContentEncodings → ContentEncoding を走査。</summary>
    private static MediaProtectionStatus ScanTracks(Stream stream, long tracksEnd)
    {
        // Remembers that some TrackEntry came back Unknown, so Unknown outranks None but an
        // Encrypted result from any later track still wins.
        bool sawIncomplete = false;
        while (stream.Position < tracksEnd)
        {
            if (!TryReadIdStream(stream, out ulong id)) break;
            if (!TryReadSizeStream(stream, out long size) || size < 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("TrackEntry サイズが不正です", "The TrackEntry size is invalid."));
            // entryEnd is fixed before the nested scan so the position can be restored however far
            // ScanNested read.
            long entryEnd = stream.Position + size;

            if (id == 0xAE)                             // TrackEntry
            {
                // Searches the TrackEntry for ContentEncodings (0x6D80) and, inside it, each
                // ContentEncoding (0x6240).
                var result = ScanNested(stream, entryEnd, 0x6D80, 0x6240);
                // The first Encrypted track ends the whole scan immediately.
                if (result == MediaProtectionStatus.Encrypted) return MediaProtectionStatus.Encrypted;
                if (result == MediaProtectionStatus.Unknown) sawIncomplete = true;
            }

            // Re-seek to the entry end whether or not it was a TrackEntry, which also skips
            // non-track children of Tracks.
            stream.Position = entryEnd;
        }
        return sawIncomplete ? MediaProtectionStatus.Unknown : MediaProtectionStatus.None;
    }

    /// <summary>TrackEntry / ContentEncodings を辿り、ContentEncoding ごとに ScanContentEncoding で判定。</summary>
    private static MediaProtectionStatus ScanNested(Stream stream, long entryEnd, ulong level1Id, ulong level2Id)
    {
        // Starts at None and can only move to Unknown; Encrypted is returned at once instead of
        // being stored.
        MediaProtectionStatus result = MediaProtectionStatus.None;
        while (stream.Position < entryEnd)
        {
            if (!TryReadIdStream(stream, out ulong id)) break;
            if (!TryReadSizeStream(stream, out long size) || size < 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("要素サイズが不正です", "The element size is invalid."));
            long elementEnd = stream.Position + size;

            if (id == level1Id)                         // ContentEncodings / ContentEncoding
            {
                // The inner loop walks the children of the level-one element up to elementEnd on
                // the same stream.
                while (stream.Position < elementEnd)
                {
                    if (!TryReadIdStream(stream, out ulong id2)) break;
                    if (!TryReadSizeStream(stream, out long size2) || size2 < 0)
                        throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ContentEncoding サイズが不正です", "The ContentEncoding size is invalid."));
                    long elementEnd2 = stream.Position + size2;

                    // Only level2Id children are inspected; any other child is skipped by the
                    // re-seek below.
                    if (id2 == level2Id)
                    {
                        var inner = ScanContentEncoding(stream, elementEnd2);
                        if (inner == MediaProtectionStatus.Encrypted) return MediaProtectionStatus.Encrypted;
                        if (inner == MediaProtectionStatus.Unknown) result = MediaProtectionStatus.Unknown;
                    }
                    // Restoring the position keeps the inner loop aligned even when
                    // ScanContentEncoding returned partway through its element.
                    stream.Position = elementEnd2;
                }
            }
            stream.Position = elementEnd;
        }
        return result;
    }

    /// <summary>
    /// ContentEncryption を走査し ContentEncAlgo の値から判定。
    /// 値が 0 以外なら暗号化、0 または ContentEncAlgo が無ければ不明とします。
    /// </summary>
    private static MediaProtectionStatus ScanContentEncoding(Stream stream, long encodingEnd)
    {
        while (stream.Position < encodingEnd)
        {
            if (!TryReadIdStream(stream, out ulong id)) break;
            if (!TryReadSizeStream(stream, out long size) || size < 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ContentEncryption サイズが不正です", "The ContentEncryption size is invalid."));
            long entryEnd = stream.Position + size;

            if (id == 0x5035)                           // ContentEncryption
            {
                while (stream.Position < entryEnd)
                {
                    if (!TryReadIdStream(stream, out ulong id2)) break;
                    if (!TryReadSizeStream(stream, out long size2) || size2 < 0)
                        throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ContentEncAlgo サイズが不正です", "The ContentEncAlgo size is invalid."));
                    long childEnd = stream.Position + size2;

                    if (id2 == 0x47E1)                  // ContentEncAlgo
                    {
                        ulong value = 0;
                        // The value is read big-endian over size2 bytes; e.g. bytes 00 05 give 5,
                        // and a zero-length value stays 0.
                        for (long i = 0; i < size2; i++)
                        {
                            int b = stream.ReadByte();
                            if (b < 0) throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ContentEncAlgo が途中で切れています", "The ContentEncAlgo value is truncated."));
                            value = (value << 8) | (byte)b;
                        }
                        // Returns without restoring the position; ScanNested re-seeks to the
                        // ContentEncoding end afterwards.
                        if (value == 0) return MediaProtectionStatus.Unknown;
                        return MediaProtectionStatus.Encrypted;
                    }
                    stream.Position = childEnd;
                }
                // A ContentEncryption with no ContentEncAlgo child yields Unknown, whereas a
                // ContentEncoding with no ContentEncryption at all falls through to None below.
                return MediaProtectionStatus.Unknown;
            }

            stream.Position = entryEnd;
        }
        return MediaProtectionStatus.None;
    }

    // ---------------------------------------------------------------
    // ID / サイズ可変長整数のデコード
    // ---------------------------------------------------------------

    /// <summary>要素IDを先頭1バイトの上位ビットから決まる長さ（1〜4バイト）で読み取る。長さビットは ID に含めたまま返す。</summary>
    internal static bool TryReadId(ReadOnlySpan<byte> b, ref int pos, out ulong id)
    {
        id = 0;
        if (pos >= b.Length) return false;
        // Up to three leading zero bits are allowed; a first byte below 0x10 gives length 0 and
        // the read fails.
        int length = IdLength(b[pos]);
        // Fails without moving pos when the ID would run past the span.
        if (length == 0 || pos + length > b.Length) return false;
        ulong value = 0;
        // Bytes are combined big-endian with the marker kept, so the EBML header reads back as
        // 0x1A45DFA3, matching the constants callers compare against.
        for (int i = 0; i < length; i++) value = (value << 8) | b[pos + i];
        pos += length;
        id = value;
        return true;
    }

    /// <summary>
    /// サイズ値を読み取る。先頭バイトの上位ビットから可変長1〜8バイトを読み、
    /// 長さビットを除いた値として結合します。値ビットがすべて1の場合はサイズ不明として
    /// -1（ulong.MaxValue をそのまま long にしたもの）を返します。
    /// </summary>
    internal static bool TryReadSize(ReadOnlySpan<byte> b, ref int pos, out long size)
    {
        size = 0;
        if (pos >= b.Length) return false;
        int length = SizeLength(b[pos]);
        if (length == 0 || pos + length > b.Length) return false;
        // For length 2 the mask is 0x3F, keeping the six value bits after the 01 prefix; for
        // length 1 it is 0x7F.
        int marker = 0xFF >> length;                    // 先頭バイトから長さ値を取り除くビット
        ulong value = (ulong)(b[pos] & marker);
        // allOnes starts from the first byte's value bits and is cleared by any later byte other
        // than 0xFF; e.g. 0xFF alone or 0x7F 0xFF both mean unknown size.
        bool allOnes = (b[pos] & marker) == marker;
        for (int i = 1; i < length; i++)
        {
            byte next = b[pos + i];
            value = (value << 8) | next;
            if (next != 0xFF) allOnes = false;
        }
        pos += length;
        // Unknown size becomes -1, which callers test with size < 0; an eight-byte size carries at
        // most 56 value bits, so it fits in a long.
        size = allOnes ? unchecked((long)ulong.MaxValue) : checked((long)value);
        return true;
    }

    /// <summary>
    /// Stream form of TryReadId: returns false only when the stream is already at its end, and
    /// throws on an invalid first byte or a truncated ID instead of returning false.
    /// </summary>
    internal static bool TryReadIdStream(Stream s, out ulong id)
    {
        id = 0;
        int first = s.ReadByte();
        if (first < 0) return false;
        int length = IdLength((byte)first);
        if (length == 0) throw new CorruptMediaContainerException(UiLocaleHelper.Pick($"EBML ID 先頭バイトが不正です (0x{first:X2})", $"The first byte of the EBML ID is invalid (0x{first:X2})."));
        ulong value = (byte)first;
        for (int i = 1; i < length; i++)
        {
            int next = s.ReadByte();
            if (next < 0) throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML ID が途中で切れています", "The EBML ID is truncated."));
            value = (value << 8) | (byte)next;
        }
        id = value;
        return true;
    }

    /// <summary>
    /// Stream form of TryReadSize with the same mask and all-ones rules; returns false only at end
    /// of stream and throws on an invalid first byte or truncation.
    /// </summary>
    internal static bool TryReadSizeStream(Stream s, out long size)
    {
        size = 0;
        int first = s.ReadByte();
        if (first < 0) return false;
        int length = SizeLength((byte)first);
        if (length == 0)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick($"EBML サイズ先頭バイトが不正です (0x{first:X2})", $"The first byte of the EBML size is invalid (0x{first:X2})."));
        int marker = 0xFF >> length;
        ulong value = (ulong)(first & marker);
        bool allOnes = (first & marker) == marker;
        for (int i = 1; i < length; i++)
        {
            int next = s.ReadByte();
            if (next < 0) throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML サイズが途中で切れています", "The EBML size is truncated."));
            value = (value << 8) | (byte)next;
            if (next != 0xFF) allOnes = false;
        }
        size = allOnes ? unchecked((long)ulong.MaxValue) : checked((long)value);
        return true;
    }

    /// <summary>ID先頭バイトの上位ビットから ID の長さ（1〜4バイト）を判定。不正な場合は 0。</summary>
    private static int IdLength(byte first)
    {
        // e.g. 0x1A has 0x10 set but none of the three higher bits, giving length 4.
        if ((first & 0x80) != 0) return 1;
        if ((first & 0x40) != 0) return 2;
        if ((first & 0x20) != 0) return 3;
        if ((first & 0x10) != 0) return 4;
        return 0;
    }

    /// <summary>
    /// サイズ値の先頭バイトから値の長さ（バイト数）を判定します。
    /// 最上位から数えて最初に立っているビットの位置が長さ（1〜8）を表し、無ければ 0 を返します。
    /// </summary>
    private static int SizeLength(byte first)
    {
        // e.g. 0x42 has its first set bit at 0x40, giving length 2; only 0x00 yields 0.
        byte marker = 0x80;
        for (int length = 1; length <= 8; length++)
        {
            if ((first & marker) != 0) return length;
            marker >>= 1;
        }
        return 0;
    }
}
