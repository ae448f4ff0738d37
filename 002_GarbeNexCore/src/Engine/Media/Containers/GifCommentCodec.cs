/*
 * Reads and rewrites the comment extension blocks of a GIF held entirely in memory.
 * EnumerateBlocks walks the blocks after the header, logical screen descriptor and any global
 * color table, yielding the byte range of each extension and image block. ReadComment and
 * StripComments pick out extension blocks labelled 0xFE from that walk. WriteComment strips every
 * such block, then places one new block just before the trailer. Unknown block bytes or truncated
 * data throw CorruptMediaContainerException.
 */
namespace GarbeNex.Core.Engine.Media.Containers;

using GarbeNex.Core.Localization;

// GIF のブロック列を走査し、Comment 拡張（0x21 0xFE）を読み書きします。
// コメントは UTF-8 として 255 バイト以下のサブブロックに分割して書き込み、
// 読み取り時は最初のコメント拡張のサブブロックを連結して返します。

/// <summary>GIF の GIF Comment 拡張ブロックを読み書きします。</summary>
internal static class GifCommentCodec
{
    /// <summary>コメント拡張内のサブブロックを連結して返します。コメントがなければ null。</summary>
    public static string? ReadComment(byte[] gif)
    {
        foreach (var block in EnumerateBlocks(gif))
        {
            // block.start + 1 is in range because EnumerateBlocks yields an extension block only
            // after checking that its two introducer bytes exist.
            if (gif[block.start] == 0x21 && gif[block.start + 1] == 0xFE)
            {
                var ms = new MemoryStream();
                int pos = block.dataStart;
                while (pos < block.end)
                {
                    // Each sub-block is a length byte followed by that many bytes; the zero length
                    // byte ends the block, and block.end lies just past it.
                    int len = gif[pos++];
                    if (len == 0) break;
                    ms.Write(gif, pos, len);
                    pos += len;
                }
                // Invalid UTF-8 bytes decode to replacement characters rather than throwing.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        return null;
    }

    /// <summary>
    /// 既存コメントを除いた上で、末尾トレーラの直前にコメント拡張を挿入します。
    /// コメントが空の場合は除去のみを行います。
    /// </summary>
    public static byte[] WriteComment(byte[] gif, string comment)
    {
        byte[] stripped = StripComments(gif);
        // An empty string therefore removes every comment and adds none.
        if (comment.Length == 0) return stripped;

        // トレーラ（0x3B）の直前に挿入する。
        int trailer = stripped.Length - 1;
        // The stripped data must end exactly with the trailer byte; any bytes after the trailer
        // cause this exception.
        if (trailer < 0 || stripped[trailer] != 0x3B)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("GIF トレーラがありません", "The GIF trailer is missing."));

        var ms = new MemoryStream();
        ms.Write(stripped, 0, trailer);
        ms.WriteByte(0x21);
        ms.WriteByte(0xFE);
        byte[] text = System.Text.Encoding.UTF8.GetBytes(comment);
        // Split into sub-blocks of at most 255 bytes; e.g. 600 bytes become lengths 255, 255 and
        // 90.
        for (int i = 0; i < text.Length; i += 255)
        {
            int chunk = Math.Min(255, text.Length - i);
            ms.WriteByte((byte)chunk);
            ms.Write(text, i, chunk);
        }
        // Block terminator, then the trailer that was left out when copying above.
        ms.WriteByte(0x00);
        ms.WriteByte(0x3B);
        return ms.ToArray();
    }

    /// <summary>コメント拡張ブロックをすべて除去します（バイト列の再構成）。</summary>
    public static byte[] StripComments(byte[] gif)
    {
        // Collects the ranges between comment blocks; each comment found closes the current range
        // at its start and opens the next at its end.
        var kept = new List<(int start, int end)>();
        int last = 0;
        foreach (var block in EnumerateBlocks(gif))
        {
            if (gif[block.start] == 0x21 && gif[block.start + 1] == 0xFE)
            {
                kept.Add((last, block.start));
                last = block.end;
            }
        }
        // The last range runs to the end of the array, so the trailer and anything after it are
        // kept.
        kept.Add((last, gif.Length));
        var ms = new MemoryStream();
        foreach (var (s, e) in kept) ms.Write(gif, s, e - s);
        return ms.ToArray();
    }

    /// <summary>
    /// 拡張ブロックと画像ブロックを反復します。不明なブロック種別は GIF ファイル構成が
    /// 壊れているため、例外を投げます。
    /// </summary>
    private static IEnumerable<(int start, int dataStart, int end)> EnumerateBlocks(byte[] gif)
    {
        // The 13 bytes are the 6-byte header and 7-byte logical screen descriptor counted below;
        // only the first three signature bytes are compared.
        if (gif.Length < 13 || gif[0] != 0x47 || gif[1] != 0x49 || gif[2] != 0x46)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("GIF ヘッダがありません", "The GIF header is missing."));

        int pos = 13;                         // Header(6) + LSD(7)
        // Byte 10 is the descriptor's packed field; with its top bit set, the low three bits n
        // give 3 × 2^(n+1) table bytes, e.g. n = 7 gives 768.
        if ((gif[10] & 0x80) != 0)
            pos += 3 * (1 << ((gif[10] & 0x07) + 1));  // グローバルカラーテーブル

        while (pos < gif.Length)
        {
            int intro = pos;
            byte b = gif[pos];
            // Enumeration stops at the trailer, so nothing after it is visited.
            if (b == 0x3B) yield break;                // トレーラ
            if (b == 0x21)                             // 拡張ブロック
            {
                if (pos + 2 > gif.Length)
                    throw new CorruptMediaContainerException(UiLocaleHelper.Pick("GIF 拡張ブロックが途中で切れています", "The GIF extension block is truncated."));
                pos += 2;                              // 導入子とラベル
                int dataStart = pos;
                pos = SkipSubBlocks(gif, pos);
                yield return (intro, dataStart, pos);
            }
            else if (b == 0x2C)                        // 画像ブロック
            {
                pos += 10;                             // Separator(1)+位置とサイズ(8)+Packed(1)
                if (pos > gif.Length)
                    throw new CorruptMediaContainerException(UiLocaleHelper.Pick("GIF 画像記述子が途中で切れています", "The GIF image descriptor is truncated."));
                // Same color-table rule as the global table, using the packed byte of this image
                // descriptor.
                if ((gif[intro + 9] & 0x80) != 0)
                    pos += 3 * (1 << ((gif[intro + 9] & 0x07) + 1));  // ローカルカラーテーブル
                pos++;                                 // LZW 最小コードサイズ
                pos = SkipSubBlocks(gif, pos);
                // For image blocks dataStart equals start; ReadComment reads sub-block data only
                // for comment extensions.
                yield return (intro, intro, pos);
            }
            else
            {
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick($"GIF の不明ブロック (0x{b:X2})", $"Unknown GIF block (0x{b:X2})."));
            }
        }
    }

    /// <summary>サブブロック列を長さ0のブロックまでスキップし、次の位置を返します。</summary>
    private static int SkipSubBlocks(byte[] gif, int pos)
    {
        // Returns the position just past the zero terminator; a length that jumps past the array
        // ends the loop and reaches the throw.
        while (pos < gif.Length)
        {
            int len = gif[pos++];
            if (len == 0) return pos;
            pos += len;
        }
        throw new CorruptMediaContainerException(UiLocaleHelper.Pick("GIF サブブロックが途中で切れています", "The GIF sub-block is truncated."));
    }
}
