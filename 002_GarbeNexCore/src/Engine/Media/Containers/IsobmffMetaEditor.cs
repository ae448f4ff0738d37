/*
 * Rewrites the metadata of an MP4/QuickTime file and reads it back. On the write path,
 * ApplyFieldsStreaming turns a MediaMetadata into a list of ilst edits and finds the top-level
 * boxes without reading their payloads. It loads only moov into memory and rebuilds the moov →
 * udta → meta → ilst tree as byte arrays with BuildBox. It then shifts stco/co64 chunk offsets by
 * the moov size change and streams every top-level box out in its original order. On the read
 * path, the public Read* methods take a buffer whose top level contains moov (the whole file, or
 * the array from LoadMoov) and descend with ParseChildren. All sizes, types and numbers are
 * big-endian, and the input stream must be seekable because Position is set directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>
/// ISOBMFF (QuickTime / MP4) コンテナの上位ボックス列を走査・編集するヘルパー。
///
/// 編集対象は moov 配下のメタデータのみ:
/// - iTunes 形式: udta → meta → ilst (©nam / ©ART / ©xyz など、data の type は UTF-8 (1))
/// - 従来 QuickTime 形式: udta 直下の ©xyz (削除のみ)
/// - QuickTime keyed 形式: meta → keys (com.apple.quicktime.location.ISO6709) + ilst の key index (削除のみ)
/// 位置情報は ISO 6709 表記 (例: "+35.660000+139.700000/")。
///
/// moov は元の位置で置き換え、moov のサイズ変化で旧 moov 終端以降のデータがずれる分だけ
/// stco/co64 のチャンクオフセットを補正する。
/// </summary>
internal static class IsobmffMetaEditor
{
    /// <summary>©xyz のアイテム型</summary>
    private const uint GpsType = 0xA978797A; // '©','x','y','z'

    /// <summary>
    /// Type is the four-character code as a big-endian uint; Start is the absolute offset of the
    /// box header; TotalSize includes the header; HeaderLen is 16 when the 64-bit largesize form is
    /// used and 8 otherwise.
    /// </summary>
    internal readonly record struct TopBox(uint Type, long Start, long TotalSize, int HeaderLen);

    /// <summary>
    /// 入力ストリームを走査し、moov だけを書き換えて出力ストリームへ書き出す。
    /// moov 以外の上位ボックスは原本のまま順にコピーされる。
    /// </summary>
    public static void ApplyFieldsStreaming(Stream input, Stream output, MediaMetadata meta)
    {
        // A null payload in this list means delete that item; a non-null payload is a complete
        // data-box body to write.
        List<(uint Type, byte[]? ValuePayload)> ilstEdits = BuildIlstEdits(meta);
        // With no edits and no location removal, the file is copied byte for byte; RemoveKeywords
        // alone still adds an edit, so it does not take this path.
        if (ilstEdits.Count == 0 && !meta.RemoveLocation)
        {
            // Rewinds first because the caller may already have read from the stream.
            input.Position = 0;
            input.CopyTo(output, 1 << 20); // 変更なし
            return;
        }

        List<TopBox> top = ScanTopLevelBoxes(input);
        // Only the first moov is edited; any later box of the same type is copied unchanged by the
        // loop below.
        int moovIndex = top.FindIndex(b => b.Type == 0x6D6F6F76); // 'moov'
        if (moovIndex < 0)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("moov がありません", "The moov box is missing."));

        TopBox oldMoov = top[moovIndex];
        // Rebuilt boxes always get an 8-byte header from BuildBox, and ParseChildren below skips
        // exactly 8 bytes, so a 16-byte header is rejected rather than misparsed.
        if (oldMoov.HeaderLen != 8)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("64bit サイズ (largesize) の moov は未対応です", "A moov box with a 64-bit size (largesize) is not supported."));
        // abuse guard: moov 全体は小さいメタデータボックスのはずで、極端に大きいものは読み込まない
        if (oldMoov.TotalSize > 512L * 1024 * 1024)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("moov が大きすぎます (メタデータ領域の安全上限超過)", "The moov box is too large (it exceeds the safety limit for the metadata area)."));

        // The 512 MiB limit keeps the (int) cast in range, so the whole moov fits in one array;
        // its children are parsed after the 8-byte header and rebuilt.
        List<byte[]> newMoovChildren = MutateMoovChildren(ParseChildren(ReadRange(input, oldMoov.Start, (int)oldMoov.TotalSize), 8),
            ilstEdits, meta.RemoveLocation);
        byte[] newMoov = BuildBox(0x6D6F6F76, newMoovChildren.ToArray());

        // Example: a moov at offset 32 growing from 1000 to 1200 bytes gives delta = 200 and
        // oldMoovEnd = 1032; a chunk offset of 5000 becomes 5200, while an offset of 20 (mdat
        // before moov) stays as it is.
        long delta = newMoov.Length - oldMoov.TotalSize;          // moov 以降ペイロード全体の移動量
        long oldMoovEnd = oldMoov.Start + oldMoov.TotalSize;
        // Only the new moov buffer is patched, starting after its 8-byte header; if every mdat
        // lies before moov, no entry reaches oldMoovEnd and nothing changes.
        if (delta != 0)
            PatchRange(newMoov, 8, newMoov.Length, oldMoovEnd, delta); // moov 内の stco/co64

        // 上位ボックスを順に書き出し、moov だけ置き換える
        foreach (TopBox box in top)
        {
            // Matches on Start rather than on type, so only the edited moov is replaced and every
            // other box, including another moov, is copied from the input.
            if (box.Start == oldMoov.Start)
                output.Write(newMoov, 0, newMoov.Length);
            else
                CopyRange(input, box.Start, box.TotalSize, output);
        }
    }

    /// <summary>moov ボックス全体をメモリへ読む。moov が無ければ null。</summary>
    public static byte[]? LoadMoov(Stream input)
    {
        // Applies the same header-length and size checks as ApplyFieldsStreaming and returns the
        // first moov found.
        foreach (TopBox box in ScanTopLevelBoxes(input))
        {
            if (box.Type == 0x6D6F6F76)
            {
                if (box.HeaderLen != 8)
                    throw new CorruptMediaContainerException(UiLocaleHelper.Pick("64bit サイズ (largesize) の moov は未対応です", "A moov box with a 64-bit size (largesize) is not supported."));
                if (box.TotalSize > 512L * 1024 * 1024)
                    throw new CorruptMediaContainerException(UiLocaleHelper.Pick("moov が大きすぎます (メタデータ領域の安全上限超過)", "The moov box is too large (it exceeds the safety limit for the metadata area)."));
                return ReadRange(input, box.Start, (int)box.TotalSize);
            }
        }
        return null;
    }

    /// <summary>
    /// ストリームを走査して上位ボックスのヘッダ情報 (位置・サイズ) だけを集める。
    /// ペイロードは読み込まない。
    /// </summary>
    internal static List<TopBox> ScanTopLevelBoxes(Stream input)
    {
        List<TopBox> list = [];
        // Reading Length requires a seekable stream; the scan never reads box payloads.
        long fileLength = input.Length;
        long pos = 0;

        // 先頭から順にボックスヘッダを読み、次のボックスのオフセットへ移る
        Span<byte> hdr = stackalloc byte[16];
        // Stops once fewer than 8 bytes remain; such a trailing fragment is not added to the list,
        // so ApplyFieldsStreaming does not write it.
        while (pos + 8 <= fileLength)
        {
            input.Position = pos;
            // ReadExactly throws EndOfStreamException if the stream is shorter than Length
            // claimed.
            input.ReadExactly(hdr[..8]);
            long size = ReadU32Span(hdr, 0);       // big-endian 32bit サイズ
            uint type = ReadU32Span(hdr, 4);       // ボックス型の 'xxxx' コード
            int headerLen = 8;

            // A 32-bit size of 1 means a 64-bit size follows the type field, making the header 16
            // bytes.
            if (size == 1)
            {
                // 64bit 拡張サイズ
                if (pos + 16 > fileLength)
                    throw new CorruptMediaContainerException(UiLocaleHelper.Pick("largesize が途中で切れています", "The largesize field is truncated."));
                input.ReadExactly(hdr.Slice(8, 8));
                // If the high bit of the 64-bit value is set, the long becomes negative and the
                // size check below rejects it.
                size = ((long)ReadU32Span(hdr, 8) << 32) | ReadU32Span(hdr, 12);
                headerLen = 16;
            }
            else if (size == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                size = fileLength - pos; // 末尾までのボックス
            }

            // Every accepted size is at least the header length, so pos strictly increases and the
            // loop ends; boxes running past the end of the file are rejected.
            if (size < headerLen || pos + size > fileLength)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ISOBMFF ボックスサイズが不正です", "The ISOBMFF box size is invalid."));

            list.Add(new TopBox(type, pos, size, headerLen));
            pos += size;
        }

        return list;
    }

    private static byte[] ReadRange(Stream input, long start, int length)
    {
        byte[] b = new byte[length];
        input.Position = start;
        // Throws if the stream ends before length bytes have been read.
        input.ReadExactly(b);
        return b;
    }

    internal static void CopyRange(Stream input, long start, long length, Stream output)
    {
        input.Position = start;
        // The buffer is at most 1 MiB and no larger than the box, so a small box does not allocate
        // a large buffer; a length of 0 gives an empty buffer and the loop is skipped.
        byte[] buf = new byte[(int)Math.Min(1 << 20, length)];
        long remaining = length;
        while (remaining > 0)
        {
            int read = input.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
            // Read returns 0 only at the end of the stream, which means the box extends past the
            // real data.
            if (read <= 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("コピー中に入力が途中で切れました", "The input ended unexpectedly while copying."));
            output.Write(buf, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Big-endian: byte pos is the most significant, so 00 00 01 00 reads as 256.
    /// </summary>
    private static uint ReadU32Span(ReadOnlySpan<byte> b, int pos)
        => ((uint)b[pos] << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3];

    /// <summary>moov 内の stco/co64 のうち旧 moov 終端以降を指すオフセットを delta だけずらす</summary>
    private static void PatchRange(byte[] buffer, int start, int end, long oldMoovEnd, long delta)
    {
        // Walks the sibling boxes between start and end and recurses into containers that can hold
        // sample tables.
        int p = start;
        while (p + 8 <= end)
        {
            long boxSize = ReadU32(buffer, p);
            uint boxType = ReadU32(buffer, p + 4);
            // A size of 0 extends the box to the end of the enclosing range rather than the end of
            // the file.
            if (boxSize == 0) boxSize = end - p; // 末尾までのボックス
            // Ensures each step moves forward by at least 8 bytes and stays inside the parent.
            if (boxSize < 8 || p + boxSize > end)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("moov 内のボックスサイズが不正です (stco 補正中)", "A box size inside moov is invalid (while adjusting stco)."));

            // stco layout: 8-byte header, 4 bytes version/flags, entry count at p+12, then 4-byte
            // offsets from p+16.
            if (boxType == 0x7374636F && p + 16 <= end) // 'stco': エントリ数 + uint32 エントリ
            {
                uint count = ReadU32(buffer, p + 12);
                // Bounded by both the declared count and the box end, so a count larger than the
                // box can hold stops at the last complete entry.
                for (int i = 0; i < count && p + 16 + i * 4 + 4 <= p + boxSize; i++)
                {
                    int entryPos = p + 16 + i * 4;
                    uint offset = ReadU32(buffer, entryPos);
                    // Offsets that point before the old moov end are left alone; for example, with
                    // oldMoovEnd = 1032, offset 1031 is unchanged while 1032 moves by delta.
                    if (offset >= oldMoovEnd)
                        WriteU32(buffer, entryPos, (uint)(offset + delta));
                }
            }
            else if (boxType == 0x636F3634 && p + 16 <= end) // 'co64': エントリ数 + uint64 エントリ
            {
                uint count = ReadU32(buffer, p + 12);
                for (int i = 0; i < count && p + 16 + i * 8 + 8 <= p + boxSize; i++)
                {
                    int entryPos = p + 16 + i * 8;
                    // co64 entries are 64-bit; the high and low 32-bit words are combined here and
                    // written back in the same order below.
                    ulong offset = ((ulong)ReadU32(buffer, entryPos) << 32) | ReadU32(buffer, entryPos + 4);
                    if (offset >= (ulong)oldMoovEnd)
                    {
                        // For a negative delta, the unsigned addition wraps modulo 2^64, which has
                        // the same effect as subtracting the moov shrinkage.
                        ulong patched = offset + (ulong)delta;
                        WriteU32(buffer, entryPos, (uint)(patched >> 32));
                        WriteU32(buffer, entryPos + 4, (uint)patched);
                    }
                }
            }
            else if (boxType == 0x6D646961 || boxType == 0x6D696E66 || boxType == 0x7374626C || boxType == 0x7472616B)
            {
                // mdia / minf / stbl / trak は stco/co64 を含みうるので中へ降りる
                PatchRange(buffer, p + 8, p + (int)boxSize, oldMoovEnd, delta);
            }

            // The size check above keeps this cast and step within the buffer.
            p += (int)boxSize;
        }
    }

    /// <summary>
    /// Rebuilds the moov child list in its original order. Each udta carries the ilst edits, and a
    /// meta directly under moov is passed to RemoveKeyedIso6709Value only when location removal is
    /// requested.
    /// </summary>
    private static List<byte[]> MutateMoovChildren(List<byte[]> children, List<(uint Type, byte[]? ValuePayload)> edits, bool removeLocation)
    {
        List<byte[]> output = [];
        bool udtaFound = false;

        foreach (byte[] child in children)
        {
            uint childType = TypeOf(child);
            if (childType == 0x75647461) // 'udta'
            {
                udtaFound = true;
                output.Add(MutateUdta(child, edits, removeLocation));
            }
            else if (childType == 0x6D657461 && removeLocation) // 'meta' (keyed location)
            {
                output.Add(RemoveKeyedIso6709Value(child));
            }
            else
            {
                output.Add(child);
            }
        }

        // A new udta is created only when there is something to write; a removal-only request on a
        // file with no udta changes nothing here.
        if (!udtaFound && edits.Count > 0)
            output.Add(MutateUdta(BuildBox(0x75647461, []), edits, removeLocation));

        return output;
    }

    /// <summary>
    /// Every meta under udta receives the same edits; a classic ©xyz directly under udta is dropped
    /// when location removal is requested.
    /// </summary>
    private static byte[] MutateUdta(byte[] udta, List<(uint Type, byte[]? ValuePayload)> edits, bool removeLocation)
    {
        List<byte[]> output = [];
        bool metaFound = false;

        foreach (byte[] child in ParseChildren(udta, 8))
        {
            uint childType = TypeOf(child);
            if (childType == 0x6D657461) // 'meta'
            {
                metaFound = true;
                output.Add(MutateIlstMeta(child, edits, removeLocation));
            }
            else if (childType == GpsType && removeLocation) // 従来形式の ©xyz
            {
                continue;
            }
            else
            {
                output.Add(child);
            }
        }

        // No meta under udta: one is created with NewIlstMeta so the edits have an ilst to go
        // into.
        if (!metaFound && edits.Count > 0)
            output.Add(MutateIlstMeta(NewIlstMeta(), edits, removeLocation));

        // BuildBox recomputes the udta size from its rebuilt children.
        return BuildBox(0x75647461, output.ToArray());
    }

    /// <summary>新規 meta ボックス (hdlr + 空の ilst)</summary>
    private static byte[] NewIlstMeta()
    {
        // hdlr body: 4 bytes version/flags, 4 zero bytes, handler type "mdir", the four bytes
        // "appl", 8 zero bytes and a one-byte empty name, giving a 33-byte hdlr.
        byte[] hdlr = BuildBox(0x68646C72, // 'hdlr'
            new byte[4], new byte[4], Encoding.Latin1.GetBytes("mdir"), Encoding.Latin1.GetBytes("appl"), new byte[8], new byte[] { 0 });
        // The result is 53 bytes: 8 header + 4 version/flags + 33 hdlr + 8 for the empty ilst.
        return BuildBox(0x6D657461, new byte[4], hdlr, BuildBox(0x696C7374)); // meta: version/flags + hdlr + ilst
    }

    /// <summary>meta ボックス内の ilst を編集する (QuickTime / keyed 両形式の meta を受け付ける)</summary>
    private static byte[] MutateIlstMeta(byte[] meta, List<(uint Type, byte[]? ValuePayload)> edits, bool removeLocation)
    {
        // The header length decides where children start; 12 skips the version/flags of an
        // ISO-style full box.
        int headerLen = MetaHeaderLength(meta);
        List<byte[]> output = [];
        bool ilstFound = false;

        foreach (byte[] child in ParseChildren(meta, headerLen))
        {
            if (TypeOf(child) == 0x696C7374) // 'ilst'
            {
                ilstFound = true;
                output.Add(MutateIlst(child, edits, removeLocation));
            }
            else
            {
                output.Add(child); // hdlr/keys/free はそのまま
            }
        }

        // A meta without ilst (for example one holding only hdlr) gets a new ilst appended after
        // its other children.
        if (!ilstFound && edits.Count > 0)
            output.Add(MutateIlst(BuildBox(0x696C7374), edits, removeLocation));

        // Re-inserts the 4 version/flags bytes after the new header so the meta keeps its original
        // form; since 12 is chosen only when those bytes are zero, this prefix is always four zero
        // bytes.
        byte[] prefix = headerLen == 12 ? meta.AsSpan(8, 4).ToArray() : [];
        List<byte[]> parts = [prefix];
        parts.AddRange(output);
        return BuildBox(0x6D657461, parts.ToArray());
    }

    /// <summary>
    /// Works in two passes. The first drops every existing item whose type matches any edit,
    /// whether a replacement or a deletion, and drops ©xyz on location removal. The second appends
    /// the new items, so replaced items move to the end of ilst.
    /// </summary>
    private static byte[] MutateIlst(byte[] ilst, List<(uint Type, byte[]? ValuePayload)> edits, bool removeLocation)
    {
        List<byte[]> keep = [];
        foreach (byte[] item in ParseChildren(ilst, 8))
        {
            uint type = TypeOf(item);
            if (removeLocation && type == GpsType)
                continue;
            bool replaced = false;
            // Example: ilst [©nam, ©ART, trkn] with edits [(©nam, text), (trkn, null)] keeps only
            // ©ART; the next loop then appends the new ©nam, giving [©ART, ©nam].
            foreach ((uint t, _) in edits)
            {
                if (type == t)
                {
                    replaced = true;
                    break;
                }
            }
            if (!replaced)
                keep.Add(item);
        }

        foreach ((uint t, byte[]? value) in edits)
        {
            if (value != null)
                keep.Add(BuildBox(t, BuildBox(0x64617461, value))); // item > data
        }

        return BuildBox(0x696C7374, keep.ToArray());
    }

    /// <summary>QuickTime keyed 形式: com.apple.quicktime.location.ISO6709 の値を削除する (key index の整合を壊さないよう keys の行は残す)</summary>
    private static byte[] RemoveKeyedIso6709Value(byte[] meta)
    {
        int headerLen = MetaHeaderLength(meta);
        // In the keyed form, ilst items are named by the 1-based position of their key in the keys
        // box, not by a four-character code.
        int keyIndex = FindKeyIndex(meta, headerLen, "com.apple.quicktime.location.ISO6709");
        // 0 means the key is absent, so the meta is returned unchanged.
        if (keyIndex <= 0)
            return meta; // keyed 位置情報が無い
        List<byte[]> output = [];
        foreach (byte[] child in ParseChildren(meta, headerLen))
        {
            if (TypeOf(child) == 0x696C7374) // 'ilst'
            {
                List<byte[]> keep = [];
                foreach (byte[] item in ParseChildren(child, 8))
                {
                    // An item for key index 3 has the box type 0x00000003. Only the value item is
                    // removed; the keys entry stays so the indices of the other keys still match.
                    if ((int)TypeOf(item) != keyIndex)
                        keep.Add(item);
                }
                output.Add(BuildBox(0x696C7374, keep.ToArray()));
            }
            else
            {
                output.Add(child);
            }
        }

        // Same version/flags handling as in MutateIlstMeta.
        byte[] prefix = headerLen == 12 ? meta.AsSpan(8, 4).ToArray() : [];
        List<byte[]> parts = [prefix];
        parts.AddRange(output);
        return BuildBox(0x6D657461, parts.ToArray());
    }

    /// <summary>keys テーブルから指定キー名の内部 key index (1 始まり) を得る。無ければ 0。</summary>
    private static int FindKeyIndex(byte[] meta, int headerLen, string name)
    {
        foreach (byte[] child in ParseChildren(meta, headerLen))
        {
            if (TypeOf(child) == 0x6B657973 && child.Length >= 16) // 'keys'
            {
                // keys layout: 8-byte header, 4 bytes version/flags, entry count at offset 12,
                // then entries from offset 16. Each entry is a 4-byte size, a 4-byte namespace and
                // the key name.
                uint count = ReadU32(child, 12);
                int p = 16;
                // Indices count from 1 within each keys box; the first exact match wins.
                for (int i = 1; i <= count && p + 8 <= child.Length; i++)
                {
                    uint size = ReadU32(child, p);
                    // A malformed entry ends the scan of this keys box, but any later keys box is
                    // still searched.
                    if (size < 8 || p + size > child.Length)
                        break;
                    // The name runs from p+8 to the end of the entry; for this 36-byte key, a
                    // matching entry has size 44.
                    if (Encoding.UTF8.GetString(child, p + 8, (int)size - 8) == name)
                        return i;
                    p += (int)size;
                }
            }
        }
        return 0;
    }

    /// <summary>メタデータから ilst へ書き込むエントリ (null は削除) を組み立てる</summary>
    private static List<(uint Type, byte[]? ValuePayload)> BuildIlstEdits(MediaMetadata meta)
    {
        // The order of the calls below sets the order in which new items are appended to ilst. A
        // null property leaves an item untouched, and an empty string deletes it.
        List<(uint Type, byte[]? ValuePayload)> edits = [];
        AddText(edits, 0xA96E616D, meta.Title);        // ©nam
        AddText(edits, 0xA9636D74, meta.Comment);      // ©cmt
        AddText(edits, 0xA9415254, meta.Author);       // ©ART
        AddText(edits, 0x63707274, meta.Copyright);    // cprt
        AddText(edits, 0x64657363, meta.Description);  // desc
        AddText(edits, 0xA9616C62, meta.Album);        // ©alb
        AddText(edits, 0x61415254, meta.AlbumArtist);  // aART
        AddText(edits, 0xA967656E, meta.Genre);        // ©gen
        AddText(edits, 0xA9777274, meta.Composer);     // ©wrt
        AddText(edits, 0xA9746F6F, meta.Software);     // ©too
        if (meta.DateTaken.HasValue)
            AddText(edits, 0xA9646179, meta.DateTaken.Value.DateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)); // ©day

        // keyw: キーワードは "; " 区切りの 1 文字列
        if (meta.RemoveKeywords)
        {
            // RemoveKeywords overrides any Keywords; an empty Keywords list without RemoveKeywords
            // leaves keyw unchanged.
            edits.Add((0x6B657977, null)); // keyw 削除
        }
        else if (meta.Keywords.Count > 0)
        {
            AddText(edits, 0x6B657977, string.Join("; ", meta.Keywords)); // keyw
        }

        // ©xyz (ISO 6709)
        if (!meta.RemoveLocation && meta.Location != null)
        {
            // Coordinates out of range throw instead of being clamped; a location being removed is
            // not checked, because it is handled in the tree walk, not as an edit.
            if (Math.Abs(meta.Location.Latitude) > 90 || Math.Abs(meta.Location.Longitude) > 180)
                throw new MediaEditException(UiLocaleHelper.Pick($"緯度・経度が範囲外です ({meta.Location.Latitude}, {meta.Location.Longitude})", $"The latitude/longitude is out of range ({meta.Location.Latitude}, {meta.Location.Longitude})."));

            AddText(edits, GpsType, FormatIso6709(meta.Location));
        }

        // The last argument is the number of zero bytes after the pair: trkn gets a 16-byte
        // payload and disk a 14-byte one.
        AddNumberPair(edits, 0x74726B6E, meta.Track, 2);  // trkn (末尾 2 バイト)
        AddNumberPair(edits, 0x6469736B, meta.Disc, 0);   // disk

        return edits;
    }

    private static void AddText(List<(uint Type, byte[]? ValuePayload)> edits, uint type, string? value)
    {
        if (value == null) return; // 変更なし
        if (value.Length == 0) { edits.Add((type, null)); return; } // 空文字は削除
        // The payload layout is a 4-byte type indicator, 4 bytes of locale, then the text.
        byte[] b = Encoding.UTF8.GetBytes(value);
        // data ペイロード: type=1 (UTF-8) + locale 0 + 本文
        byte[] payload = new byte[8 + b.Length];
        // Sets the type indicator to 1 (UTF-8). Example: "Hi" gives the 10 bytes 00 00 00 01 00 00
        // 00 00 48 69.
        payload[3] = 1;
        b.CopyTo(payload, 8);
        edits.Add((type, payload));
    }

    /// <summary>番号ペア (trkn / disk)。"1/10" または "1" を受け付ける。</summary>
    private static void AddNumberPair(List<(uint Type, byte[]? ValuePayload)> edits, uint type, string? value, int trailingBytes)
    {
        if (value == null) return; // 変更なし
        if (value.Length == 0) { edits.Add((type, null)); return; } // 空文字は削除
        // Example: "3/12" gives index 3 and total 12, while "5" gives index 5 and total 0.
        int slash = value.IndexOf('/');
        // NumberStyles.None rejects signs and inner spaces, so "-1" or "+3" throws; surrounding
        // spaces are already trimmed.
        if (!int.TryParse(slash < 0 ? value.Trim() : value[..slash].Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            throw new MediaEditException(UiLocaleHelper.Pick("トラック/ディスク番号を数値として解釈できません: \"" + value + "\"", "The track/disc number is not a valid number: \"" + value + "\""));
        int total = 0;
        if (slash >= 0)
            int.TryParse(value[(slash + 1)..].Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out total);
        // Layout: 4 bytes type indicator (0) + 4 bytes locale + 2 reserved bytes, then index and
        // total as 16-bit big-endian numbers, then the trailing zero bytes. For "3/12" this gives
        // 00 03 00 0C at bytes 10–13.
        byte[] payload = new byte[14 + trailingBytes];
        payload[9] = 0;
        payload[10] = (byte)(index >> 8); payload[11] = (byte)index;
        payload[12] = (byte)(total >> 8); payload[13] = (byte)total;
        edits.Add((type, payload));
    }

    private static byte[]? FindTopLevel(byte[] file, uint type)
    {
        // Returns a copy of the first top-level box of the given type, or null if there is none.
        var range = FindTopLevelRange(file, type);
        return range is { } r ? file.AsSpan(r.start, r.length).ToArray() : null;
    }

    private static (int start, int length)? FindTopLevelRange(byte[] file, uint type)
    {
        int pos = 0;
        // Uses the same validation as ScanTopLevelBoxes but works on an in-memory buffer and
        // rejects the largesize form for every box it passes over.
        while (pos + 8 <= file.Length)
        {
            long boxSize = ReadU32(file, pos);
            uint boxType = ReadU32(file, pos + 4);
            if (boxSize == 1)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("64bit サイズ (largesize) の moov は未対応です", "A moov box with a 64-bit size (largesize) is not supported."));
            // A size of 0 extends the box to the end of the buffer.
            if (boxSize == 0) boxSize = file.Length - pos;
            if (boxSize < 8 || pos + boxSize > file.Length)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ISOBMFF ボックスサイズが不正です", "The ISOBMFF box size is invalid."));

            if (boxType == type)
                return (pos, (int)boxSize);

            pos += (int)boxSize;
        }

        return null;
    }

    private static List<byte[]> ParseChildren(byte[] box, int headerLen)
    {
        List<byte[]> children = [];
        // Each child is copied with its header into its own array, so edits to a child never
        // affect the parent buffer.
        int pos = headerLen;
        // Fewer than 8 leftover bytes at the end of a box are ignored rather than treated as an
        // error.
        while (pos + 8 <= box.Length)
        {
            long size = ReadU32(box, pos);
            // A size of 0 makes the child run to the end of its parent.
            if (size == 0) size = box.Length - pos;
            if (size < 8 || pos + size > box.Length)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("ISOBMFF 子ボックスサイズが不正です", "The ISOBMFF child box size is invalid."));
            children.Add(box.AsSpan(pos, (int)size).ToArray());
            pos += (int)size;
        }
        return children;
    }

    /// <summary>meta ボックスのヘッダ長 8 (バージョン/フラグ無し) か 12 (バージョン/フラグ付き) を判定する</summary>
    private static int MetaHeaderLength(byte[] meta)
        => meta.Length >= 12 && meta[8] == 0 && meta[9] == 0 && meta[10] == 0 && meta[11] == 0 ? 12 : 8;

    /// <summary>
    /// Reads bytes 4–7; callers pass arrays that ParseChildren or BuildBox produced, which are at
    /// least 8 bytes long.
    /// </summary>
    private static uint TypeOf(byte[] box) => ReadU32(box, 4);

    /// <summary>
    /// Concatenates the parts after an 8-byte header that holds the total size. For example,
    /// BuildBox with no parts and type ilst gives 00 00 00 08 followed by "ilst".
    /// </summary>
    private static byte[] BuildBox(uint type, params byte[][] parts)
    {
        int size = 8;
        foreach (byte[] part in parts)
            size += part.Length;
        byte[] b = new byte[size];
        WriteU32(b, 0, (uint)size);
        WriteU32(b, 4, type);
        int pos = 8;
        foreach (byte[] part in parts)
        {
            part.CopyTo(b, pos);
            pos += part.Length;
        }
        return b;
    }

    /// <summary>moov/udta/meta/ilst 内の指定アイテムの data ペイロード (type/locale 込み) を読む</summary>
    private static byte[]? FindIlstDataPayload(byte[] file, uint itemType)
    {
        // Searches moov → udta → meta → ilst → item → data and returns the first matching data
        // body without its 8-byte header. That body starts with the type indicator and locale.
        byte[]? mov = FindTopLevel(file, 0x6D6F6F76);
        if (mov == null)
            return null;
        foreach (byte[] child in ParseChildren(mov, 8))
        {
            if (TypeOf(child) != 0x75647461) continue; // 'udta'
            foreach (byte[] meta in ParseChildren(child, 8))
            {
                if (TypeOf(meta) != 0x6D657461) continue; // 'meta'
                foreach (byte[] ils in ParseChildren(meta, MetaHeaderLength(meta)))
                {
                    if (TypeOf(ils) != 0x696C7374) continue; // 'ilst'
                    foreach (byte[] item in ParseChildren(ils, 8))
                    {
                        if (TypeOf(item) != itemType) continue;
                        foreach (byte[] data in ParseChildren(item, 8))
                        {
                            if (TypeOf(data) == 0x64617461 && data.Length >= 8) // 'data'
                            {
                                return data.AsSpan(8).ToArray();
                            }
                        }
                    }
                }
            }
        }
        return null;
    }

    public static string? ReadIlstText(byte[] file, uint itemType)
    {
        byte[]? payload = FindIlstDataPayload(file, itemType);
        // At least 8 bytes are required for the type indicator and locale before any text.
        if (payload == null || payload.Length < 8) return null;
        uint vtype = ReadU32(payload, 0);
        // Any type other than 1 (for example binary or numeric data) is treated as absent.
        if (vtype != 1) return null; // UTF-8 の文字に限定する
        return NormalizeText(Encoding.UTF8.GetString(payload, 8, payload.Length - 8));
    }

    /// <summary>trkn/disk の番号ペアを "1/10" もしくは "1" の表記で返す (無ければ null)。</summary>
    public static string? ReadIlstNumberPair(byte[] file, uint itemType)
    {
        byte[]? payload = FindIlstDataPayload(file, itemType);
        // Needs 14 bytes so that index and total at offsets 10–13 are present.
        if (payload == null || payload.Length < 14) return null;
        int index = (payload[10] << 8) | payload[11];
        int total = (payload[12] << 8) | payload[13];
        // Index 0 is treated as not set; for example, bytes 00 03 00 0C give "3/12", and 00 03 00
        // 00 give "3".
        if (index <= 0) return null;
        return total > 0 ? $"{index}/{total}" : index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>ilst 内の ©xyz の ISO 6709 文字列を返す</summary>
    public static string? ReadIlstXyz(byte[] file)
        => ReadIlstText(file, GpsType);

    /// <summary>従来 QuickTime 形式の udta 配下 ©xyz (2 バイト長 + 2 バイト言語 + 文字列) を返す</summary>
    public static string? ReadClassicUdtaXyz(byte[] file)
    {
        byte[]? mov = FindTopLevel(file, 0x6D6F6F76); // moov
        if (mov == null)
            return null;
        foreach (byte[] child in ParseChildren(mov, 8))
        {
            if (TypeOf(child) != 0x75647461) continue; // 'udta'
            foreach (byte[] gps in ParseChildren(child, 8))
            {
                if (TypeOf(gps) != GpsType) continue; // ©xyz
                if (gps.Length < 12) continue;
                // Classic layout: 8-byte header, 2-byte string length, 2-byte language code, then
                // the text from offset 12. Entries too short for their declared length are
                // skipped, and the first complete one is returned.
                int strSize = (gps[8] << 8) | gps[9];
                if (12 + strSize <= gps.Length)
                    return NormalizeText(Encoding.UTF8.GetString(gps, 12, strSize));
            }
        }
        return null;
    }

    /// <summary>QuickTime keyed 形式 (meta + keys/ilst → com.apple.quicktime.location.ISO6709: UTF-8) の値を返す</summary>
    public static string? ReadKeyedIso6709(byte[] file)
    {
        // Only meta boxes directly under moov are checked here, not those under udta.
        byte[]? mov = FindTopLevel(file, 0x6D6F6F76);
        if (mov == null)
            return null;
        foreach (byte[] child in ParseChildren(mov, 8))
        {
            if (TypeOf(child) != 0x6D657461) continue; // meta
            int headerLen = MetaHeaderLength(child);
            int keyIndex = FindKeyIndex(child, headerLen, "com.apple.quicktime.location.ISO6709");
            if (keyIndex <= 0) continue;
            foreach (byte[] ils in ParseChildren(child, headerLen))
            {
                if (TypeOf(ils) != 0x696C7374) continue; // ilst
                foreach (byte[] item in ParseChildren(ils, 8))
                {
                    if ((int)TypeOf(item) != keyIndex) continue;
                    foreach (byte[] data in ParseChildren(item, 8))
                    {
                        // The text begins at offset 16, after the 8-byte data header, 4 bytes of
                        // type indicator and 4 bytes of locale.
                        if (TypeOf(data) == 0x64617461 && data.Length >= 16)
                            return NormalizeText(Encoding.UTF8.GetString(data, 16, data.Length - 16));
                    }
                }
            }
        }
        return null;
    }

    /// <summary>緯度・経度を ISO 6709 表記 (例: "+35.660000+139.700000/") にする。</summary>
    public static string FormatIso6709(MediaGeoLocation location)
        => location.Latitude.ToString("+0.000000;-0.000000", CultureInfo.InvariantCulture)
           + location.Longitude.ToString("+0.000000;-0.000000", CultureInfo.InvariantCulture) + "/";

    /// <summary>ISO 6709 文字列の先頭ペア (緯度 - 経度) を読む。表記が不正なら null。</summary>
    public static MediaGeoLocation? ParseIso6709(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        // Only the leading latitude and longitude are read; any altitude and the trailing "/" are
        // ignored. For example, "+35.66+139.70+10.0/" gives (35.66, 139.70).
        Match m = Regex.Match(text.Trim(), @"^([+-]\d+(?:\.\d+)?)([+-]\d+(?:\.\d+)?)");
        if (!m.Success
            || !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
            || !double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            return null;
        // A value in degrees-and-minutes form such as "+3540.0" reads as 3540 and fails this
        // check, so the result is null.
        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            return null;
        return new MediaGeoLocation(lat, lon);
    }

    /// <summary>末尾の NUL を除き、空なら null を返す</summary>
    private static string? NormalizeText(string value)
    {
        // Only trailing NUL characters are removed; whitespace is kept.
        string trimmed = value.TrimEnd('\0');
        return trimmed.Length != 0 ? trimmed : null;
    }

    /// <summary>
    /// Big-endian 32-bit read from an array; the caller must ensure that pos + 4 does not go past
    /// the end.
    /// </summary>
    private static uint ReadU32(byte[] b, int pos)
        => ((uint)b[pos] << 24) | ((uint)b[pos + 1] << 16) | ((uint)b[pos + 2] << 8) | b[pos + 3];

    /// <summary>
    /// Writes the most significant byte first, matching ReadU32, so WriteU32 followed by ReadU32
    /// returns the same value.
    /// </summary>
    private static void WriteU32(byte[] b, int pos, uint v)
    {
        b[pos] = (byte)(v >> 24);
        b[pos + 1] = (byte)(v >> 16);
        b[pos + 2] = (byte)(v >> 8);
        b[pos + 3] = (byte)v;
    }
}
