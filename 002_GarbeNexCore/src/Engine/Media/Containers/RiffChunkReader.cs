/*
 * Reads the chunk table of the first RIFF segment of an AVI file, then either returns that
 * segment's first INFO list as a FourCC-to-value dictionary or streams a copy with that list
 * edited. ScanFirstSegment checks the header and records each chunk's offset and padded length
 * without reading payloads. Only INFO lists are loaded into memory, capped at 64 MB by LoadChunk.
 * WriteInfoStreaming copies the other chunks by range and patches the RIFF size at the end. Both
 * input and output must be seekable, because positions are set and the size field is written after
 * the body.
 */
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Containers;

// AVI (RIFF) の先頭セグメントのチャンク列を読み、INFO リストを読み書きする。
// RIFF コンテナは [8 バイト チャンクヘッダ (4 バイト FourCC + 4 バイト リトルエンディアン サイズ)]
// [ペイロード] を 2 バイト境界で連結する形式。
// RIFF サイズは 32 ビットなので、4 GB - 8 バイトを超える出力は書き込めず
// `CorruptMediaContainerException` を発する。
internal static class RiffChunkReader
{
    // 先頭 RIFF セグメントの最初の INFO リストを (FourCC→値) の辞書として読み出す。
    // INFO リストがなければ空の辞書を返す。
    public static Dictionary<string, string> ReadInfo(Stream input)
    {
        // Scans the whole segment first and loads only the matching chunk, so payloads before it
        // are never read.
        foreach (var chunk in ScanFirstSegment(input).Chunks)
        {
            if (chunk.Id == "LIST" && chunk.ListType == "INFO")
            {
                return ParseInfoSubchunks(LoadChunk(input, chunk));
            }
        }

        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    // AVI ファイルを読み、INFO リストに変更を適用して出力ストリームへ書き出す。
    // INFO リスト以外のチャンクは入力から直接コピーするので、大容量の AVI でも
    // メモリ使用量は INFO リストのサイズに比例するまま保つ。
    public static void WriteInfoStreaming(
        Stream input,
        Stream output,
        IReadOnlyList<(string Attribute, string? Value)> changes)
    {
        // 先頭 RIFF セグメント内の全チャンクの位置を走査する。データ本文は読み込まない。
        var (chunks, segmentEnd, fileLength) = ScanFirstSegment(input);

        // Only the first INFO list feeds the merge; entries in any later INFO list are lost, since
        // the loop below drops those lists.
        var info = ReadInfoFromChunks(input, chunks);
        foreach (var (attribute, value) in changes)
        {
            // 値が null の属性は削除し、それ以外は設定する。
            if (value == null)
            {
                info.Remove(attribute);
            }
            else
            {
                info[attribute] = value;
            }
        }

        // 属性が 1 つも残らない場合は INFO リストを書き出さない。
        var infoList = info.Count > 0 ? BuildInfoList(info) : null;

        // The copy may start at any output offset, so the size patch at the end is made relative
        // to this start.
        var start = output.Position;
        var header = new byte[12];
        // The 12-byte header is copied verbatim, old size included; the size is overwritten once
        // the new length is known.
        input.Position = 0;
        input.ReadExactly(header);
        output.Write(header, 0, 12);

        var wroteInfo = false;
        foreach (var chunk in chunks)
        {
            if (chunk.Id == "LIST" && chunk.ListType == "INFO")
            {
                if (infoList != null && !wroteInfo)
                {
                    output.Write(infoList, 0, infoList.Length);
                }

                // This is set even when infoList is null, so with no attributes left every INFO
                // list is dropped and none is inserted.
                wroteInfo = true; // 2 つ目以降の INFO リストは削除する
                continue;
            }

            // If an INFO list comes only after movi, it is still placed before movi here, and the
            // later original is skipped by the branch above.
            if (!wroteInfo && infoList != null && chunk.Id == "LIST" && chunk.ListType == "movi")
            {
                // INFO リストを持たない入力では movi の直前に INFO リストを差し込む。
                output.Write(infoList, 0, infoList.Length);
                wroteInfo = true;
            }

            // Copies the chunk's Total bytes (header, data and any padding) unchanged.
            IsobmffMetaEditor.CopyRange(input, chunk.Start, chunk.Total, output);
        }

        // If there was neither an INFO list nor a movi list, the new list goes at the end of the
        // segment.
        if (!wroteInfo && infoList != null)
        {
            output.Write(infoList, 0, infoList.Length);
        }

        var written = output.Position - start;
        // The RIFF size excludes the 8-byte "RIFF"+size header; for example, 12 header bytes plus
        // 100 chunk bytes gives 112 written and a size of 104.
        if (written - 8 > uint.MaxValue)
        {
            // RIFF チャンクのサイズは 32 ビットなので 4 GB - 8 バイトを超えると書き込めない。
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                "RIFF セグメントが 4GB を超えるため書き込めません (RIFF 規格の上限)",
                "Cannot write: the RIFF segment would exceed 4 GB (the RIFF format limit)."));
        }

        var newSize = (uint)(written - 8);
        // Bytes after the segment are copied only after newSize is taken, so they are not counted
        // in the first segment's size.
        if (segmentEnd < fileLength)
        {
            // 先頭セグメント以降のデータ (後続の RIFF セグメントなど) をそのままコピーする。
            IsobmffMetaEditor.CopyRange(input, segmentEnd, fileLength - segmentEnd, output);
        }

        // 先頭 RIFF チャンクのサイズを書き換える。
        var end = output.Position;
        // Writes newSize little-endian over the original size field, then returns to the end so
        // the caller sees the stream positioned after the copy.
        output.Position = start + 4;
        output.WriteByte((byte)newSize);
        output.WriteByte((byte)(newSize >> 8));
        output.WriteByte((byte)(newSize >> 16));
        output.WriteByte((byte)(newSize >> 24));
        output.Position = end;
    }

    // INFO リストチャンク (4 バイト "LIST" + サイズ + "INFO" + INFO サブチャンク) を組み立てる。
    private static byte[] BuildInfoList(Dictionary<string, string> info)
    {
        var subchunks = new MemoryStream();
        var keys = new List<string>(info.Keys);
        keys.Sort(StringComparer.Ordinal); // 出力は決定論的でなければならない
        foreach (var key in keys)
        {
            // 値は NUL 終端の UTF-8 で書き、奇数長なら 1 バイトのパディングを付ける。
            var data = Encoding.UTF8.GetBytes(info[key] + "\0");
            // The key's Latin-1 bytes are used directly as the subchunk id.
            subchunks.Write(Encoding.Latin1.GetBytes(key));
            WriteU32LE(subchunks, (uint)data.Length);
            subchunks.Write(data);
            if (data.Length % 2 == 1)
            {
                subchunks.WriteByte(0);
            }
        }

        var list = new MemoryStream();
        list.Write(Encoding.Latin1.GetBytes("LIST"));
        // The list size covers the "INFO" tag plus the subchunks, which are already padded to even
        // lengths.
        WriteU32LE(list, (uint)(4 + subchunks.Length));
        list.Write(Encoding.Latin1.GetBytes("INFO"));
        subchunks.WriteTo(list); // MemoryStream.ToArray のコピーを避ける
        return list.ToArray();
    }

    // 事前に走査済みのチャンク一覧から最初の INFO リストを読み出す。
    private static Dictionary<string, string> ReadInfoFromChunks(Stream input, List<ChunkPos> chunks)
    {
        foreach (var chunk in chunks)
        {
            if (chunk.Id == "LIST" && chunk.ListType == "INFO")
            {
                return ParseInfoSubchunks(LoadChunk(input, chunk));
            }
        }

        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    // INFO サブチャンクを (FourCC→値) の辞書に読み出す
    // (値: 末尾の NUL を除いた UTF-8; 不正な表記は U+FFFD に置き換える)。
    private static Dictionary<string, string> ParseInfoSubchunks(byte[] raw)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // raw holds the whole chunk, header included, so parsing starts past its 12 bytes.
        var pos = 12; // "LIST" + サイズ + "INFO"
        while (pos + 8 <= raw.Length)
        {
            var id = Encoding.Latin1.GetString(raw, pos, 4);
            var size = ReadU32LE(raw, pos + 4);
            // Sizes of 2^31 or more come back negative from ReadU32LE and are rejected here,
            // together with sizes that run past the buffer.
            if (size < 0 || size > raw.Length - pos - 8)
            {
                break; // 破損。残りのスキャンを打ち切る
            }

            // 値末尾の NUL 終端を除去する。
            var end = size;
            // Strips every trailing NUL, not only the terminator, so a value of only NULs ends at
            // length 0.
            while (end > 0 && raw[pos + 8 + end - 1] == 0)
            {
                end--;
            }

            // Empty values are skipped, and a repeated id keeps the value read last.
            if (end > 0)
            {
                values[id] = Encoding.UTF8.GetString(raw, pos + 8, end);
            }

            // Skips header, data and pad; for example, size 5 advances pos by 14.
            pos += 8 + size + (size % 2);
        }

        return values;
    }

    // INFO チャンクを読み込む際の安全上限 (64 MB)。上限を超えるチャンクは破損として
    // `CorruptMediaContainerException` を発する。
    private const int MaxInfoListSize = 64 * 1024 * 1024;

    private static byte[] LoadChunk(Stream input, ChunkPos chunk)
    {
        // Total includes the 8-byte header and padding, so the limit applies to the whole chunk;
        // the check also makes the int cast below fit.
        if (chunk.Total > MaxInfoListSize)
        {
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                "INFO チャンクが大きすぎます (メタデータ領域の安全上限超過)",
                "The INFO chunk is too large (it exceeds the safety limit for the metadata area)."));
        }

        var raw = new byte[(int)chunk.Total];
        input.Position = chunk.Start;
        input.ReadExactly(raw);
        return raw;
    }

    // 先頭 RIFF セグメントを走査して、全チャンクの位置を返す。
    private static (List<ChunkPos> Chunks, long SegmentEnd, long FileLength) ScanFirstSegment(Stream input)
    {
        var length = input.Length;
        var header = new byte[12];
        if (length < 12)
        {
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                "AVI (RIFF) ヘッダがありません",
                "The AVI (RIFF) header is missing."));
        }

        input.Position = 0;
        input.ReadExactly(header);
        // Requires the "RIFF" id and the "AVI " form type; any other form is rejected.
        var isRiff = header[0] == 'R' && header[1] == 'I' && header[2] == 'F' && header[3] == 'F'
            && header[8] == 'A' && header[9] == 'V' && header[10] == 'I' && header[11] == ' ';
        if (!isRiff)
        {
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                "AVI (RIFF) ヘッダがありません",
                "The AVI (RIFF) header is missing."));
        }

        var riffSize = header[4] | ((uint)header[5] << 8) | ((uint)header[6] << 16) | ((uint)header[7] << 24);
        // For example, riffSize 1000 in a 600-byte file gives segmentEnd 600.
        var segmentEnd = Math.Min(8L + riffSize, length); // 宣言サイズがファイル長を超える場合はファイル末尾まで

        var chunks = new List<ChunkPos>();
        var hdr = new byte[12];
        var pos = 12L;
        while (pos + 8 <= segmentEnd)
        {
            input.Position = pos;
            input.ReadExactly(hdr, 0, 8);
            var id = Encoding.Latin1.GetString(hdr, 0, 4);
            // The uint cast keeps a size with the top bit set positive once it is widened to long.
            long size = (uint)(hdr[4] | (hdr[5] << 8) | (hdr[6] << 16) | (hdr[7] << 24));
            if (pos + 8 + size > segmentEnd)
            {
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                    "AVI チャンクサイズが不正です (id=" + id + ")",
                    "The AVI chunk size is invalid (id=" + id + ")."));
            }

            var total = 8 + size + (size % 2); // ヘッダ + データ + 2 byte 境界パディング
            // For example, pos 100, size 9 and segmentEnd 117 give a total of 18, which is trimmed
            // to 17.
            if (pos + total > segmentEnd)
            {
                // 奇数サイズの最終チャンクのパディングが切り落とされている場合は
                // セグメント末尾までとする。
                total = segmentEnd - pos;
            }

            string? listType = null;
            // The list type is read only when the data holds at least 4 bytes, so it stays inside
            // the chunk.
            if (id == "LIST" && size >= 4)
            {
                input.ReadExactly(hdr, 8, 4);
                listType = Encoding.Latin1.GetString(hdr, 8, 4);
            }

            chunks.Add(new ChunkPos(id, listType, pos, total));
            pos += total;
        }

        return (chunks, segmentEnd, length);
    }

    /// <summary>
    /// Start is the header offset; Total is header plus data plus padding, possibly trimmed at the
    /// segment end.
    /// </summary>
    private sealed record ChunkPos(string Id, string? ListType, long Start, long Total);

    /// <summary>
    /// The result is a signed int, so values of 2^31 or more come back negative.
    /// </summary>
    private static int ReadU32LE(byte[] b, int pos) =>
        b[pos] | (b[pos + 1] << 8) | (b[pos + 2] << 16) | (b[pos + 3] << 24);

    private static void WriteU32LE(Stream s, uint v)
    {
        s.WriteByte((byte)v);
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 24));
    }
}
