/*
 * Reads and rewrites Matroska/WebM Tags metadata without loading the whole file into memory. The
 * Segment header is parsed from the stream, its top-level children are located by reading headers
 * only, and only the Tags elements are pulled into byte arrays to be parsed element by element. On
 * writing, each old Tags element is overwritten in place by a Void element of the same length.
 * Kept Tag elements lose the SimpleTags whose names are being changed, and one new Tags element is
 * appended at the end of the Segment. The Segment size is rewritten as an 8-byte VINT, and
 * SeekHead entries for Tags are then patched by seeking back in the output stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>Matroska の <c>Tags</c> 要素読み書き。</summary>
/// <remarks>
/// 構造は <c>EBML(1A45DFA3) + Segment(18538067)</c> で、メタデータは Segment の子 Tags(1254C367) が持つ。
/// Tags は <c>Tag(7373) →(Targets 50 省略可)→ SimpleTag(67C8、TagName 45A3・TagString 4487)</c>。
/// WebM は Matroska の制約付きサブセットで構造が同じなので、同じ処理をそのまま適用する。
/// ファイルに対して一度だけシークで要素を数え、メタデータ部分のみバッファへ読み込む方式。
/// </remarks>
internal static class MatroskaTagEditor
{
    /// <summary>
    /// Element IDs keep their VINT length-marker bits, exactly as stored on disk. WriteIdBytes
    /// writes them back using their minimal big-endian byte count.
    /// </summary>
    private const ulong IdSegment = 0x18538067;
    private const ulong IdTags = 0x1254C367;
    private const ulong IdTag = 0x7373;
    private const ulong IdTargets = 0x63C0;
    private const ulong IdSimpleTag = 0x67C8;
    private const ulong IdTagName = 0x45A3;
    private const ulong IdTagString = 0x4487;
    private const ulong IdLanguage = 0x447A;
    private const ulong IdVoid = 0xEC;
    private const ulong IdSeekHead = 0x114D9B74;
    private const ulong IdSeek = 0x4DBB;
    private const ulong IdSeekId = 0x53AB;
    private const ulong IdSeekPosition = 0x53AC;

    /// <summary>
    /// Returns every SimpleTag that has a TagName, in file order across all top-level Tags and Tag
    /// elements. Duplicates are kept. Targets and SimpleTags nested inside other SimpleTags are not
    /// visited.
    /// </summary>
    public static List<(string Name, string Value)> ReadTags(Stream input)
    {
        var tags = new List<(string, string)>();
        var headers = ParseHeadersStream(input);
        foreach (var child in ScanChildrenStream(input, headers.DataStart, headers.SegmentEnd))
        {
            if (child.Id != IdTags) continue;
            var load = LoadTagsElement(input, child);
            var file = load.Bytes;
            var start = load.Start;
            var end = load.End;
            foreach (var tag in EnumerateElements(file, start, end))
            {
                if (tag.Id != IdTag) continue;
                foreach (var item in EnumerateElements(file, tag.DataStart, tag.DataStart + tag.DataLength))
                {
                    if (item.Id != IdSimpleTag) continue;
                    var (name, value) = ReadSimpleTag(file, item);
                    // A SimpleTag with no TagName is dropped. One with a TagName but no TagString
                    // is reported with an empty value.
                    if (name != null) tags.Add((name, value ?? ""));
                }
            }
        }
        return tags;
    }

    /// <summary>Tags を書き換えて出力先ストリームへ書き込む（ファイルを丸ごとバッファへ読まない）。</summary>
    public static void ApplyTagsStreaming(Stream input, Stream output, IReadOnlyList<(string Name, string? Value)> changes)
    {
        // With no changes, the input is copied verbatim from position 0 in 1 MiB blocks.
        if (changes.Count == 0)
        {
            input.Position = 0;
            input.CopyTo(output, 1 << 20);
            return;
        }
        var headers = ParseHeadersStream(input);
        // Ordinal comparison, so names that differ only in case count as different tags.
        var changedNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, _) in changes) changedNames.Add(name);
        var keptTags = new List<byte[]>();
        var oldTagsRanges = new List<(long Start, long Total)>();
        var children = ScanChildrenStream(input, headers.DataStart, headers.SegmentEnd);
        foreach (var child in children)
        {
            if (child.Id != IdTags) continue;
            // Ranges are recorded in ascending file order, which the gap-copy loop below depends
            // on.
            oldTagsRanges.Add((child.Start, child.Total));
            var load = LoadTagsElement(input, child);
            var file = load.Bytes;
            var start = load.Start;
            var end = load.End;
            foreach (var tag in EnumerateElements(file, start, end))
            {
                if (tag.Id != IdTag) continue;
                // Every SimpleTag named in changes is removed here, whether the change sets a
                // value or deletes the tag.
                var kept = FilterTag(file, tag, changedNames);
                if (kept != null) keptTags.Add(kept);
            }
        }
        var newItems = new List<byte[]>();
        foreach (var (name, value) in changes)
        {
            // A null value means delete. Its old SimpleTag was already filtered out, and no
            // replacement is built.
            if (value != null) newItems.Add(BuildSimpleTag(name, value));
        }
        byte[]? newTags = null;
        // When nothing is kept and nothing is added, no Tags is appended at all; the old Tags just
        // become Void.
        if (keptTags.Count > 0 || newItems.Count > 0)
        {
            var tagBodies = new List<byte[]>(keptTags);
            if (newItems.Count > 0)
            {
                // New entries go into one fresh Tag with an empty Targets element, placed after
                // all kept Tag elements.
                var items = new List<byte[]> { BuildElement(IdTargets) };
                items.AddRange(newItems);
                tagBodies.Add(BuildElement(IdTag, items.ToArray()));
            }
            newTags = BuildElement(IdTags, tagBodies.ToArray());
        }
        // The EBML header and any bytes before the Segment are copied unchanged.
        IsobmffMetaEditor.CopyRange(input, 0, headers.SegmentStart, output);
        // The old Tags space stays occupied by equal-sized Voids, so only the appended Tags grows
        // the data. Example: 1000 data bytes plus a 60-byte new Tags gives 1060.
        long newDataSize = headers.SegmentEnd - headers.DataStart + (newTags != null ? newTags.Length : 0);
        WriteIdBytes(output, IdSegment);
        // The size is always written 8 bytes wide, whatever the original width, so the data start
        // can shift; outputDataStart records where it lands. An unknown size stays a one-byte
        // all-ones VINT.
        if (headers.SizeKnown) WriteSizeVintFixed8(output, newDataSize);
        else output.WriteByte(0xFF); // 不明サイズのまま
        long outputDataStart = output.Position;
        long pos = headers.DataStart;
        // Gaps are copied 1:1 and each Tags range is replaced by a Void of identical total length.
        // This keeps every other child at the same offset from the Segment data start.
        foreach (var (start, total) in oldTagsRanges)
        {
            IsobmffMetaEditor.CopyRange(input, pos, start - pos, output);
            // LoadTagsElement has already rejected any range over 64 MiB, so this cast stays
            // within int.
            var v = BuildVoid(checked((int)total));
            output.Write(v, 0, v.Length);
            pos = start + total;
        }
        IsobmffMetaEditor.CopyRange(input, pos, headers.SegmentEnd - pos, output);
        if (newTags != null)
        {
            output.Write(newTags, 0, newTags.Length);
            // The appended Tags starts exactly at the old data length, measured from the data
            // start. Example: 1000 old data bytes means SeekPosition 1000.
            RepointSeekHead(input, output, children, headers.DataStart, outputDataStart, headers.SegmentEnd - headers.DataStart);
        }
    }

    /// <summary>
    /// SeekHead の Tags 参照 (Segment データ先頭からの位置) を末尾に追記した Tags へ向け直す。
    /// 元の SeekPosition の桁に収まらなければ、その Seek を同じ長さの Void にして古い位置を指さないようにする。
    /// </summary>
    private static void RepointSeekHead(Stream input, Stream output, List<ChildPos> children, long inputDataStart, long outputDataStart, long newTagsPosition)
    {
        // The output position is restored at the end, so callers keep writing after the appended
        // Tags.
        long resume = output.Position;
        foreach (var head in children)
        {
            // SeekHeads larger than 1 MiB are left untouched rather than buffered.
            if (head.Id != IdSeekHead || head.Total > 1 << 20) continue;
            var bytes = new byte[head.Total];
            input.Position = head.Start;
            input.ReadExactly(bytes);
            // Offsets here are relative to head.Start, because the buffer begins at the SeekHead's
            // own ID.
            foreach (var seek in EnumerateElements(bytes, (int)(head.DataStart - head.Start), head.Total))
            {
                if (seek.Id != IdSeek) continue;
                Element? seekId = null, seekPosition = null;
                foreach (var e in EnumerateElements(bytes, seek.DataStart, seek.DataStart + seek.DataLength))
                {
                    if (e.Id == IdSeekId) seekId = e;
                    else if (e.Id == IdSeekPosition) seekPosition = e;
                }
                // Only Seek entries with both children present and a SeekID equal to the bytes of
                // IdTags are patched.
                if (seekId is null || seekPosition is null || !bytes.AsSpan(seekId.DataStart, (int)seekId.DataLength).SequenceEqual(new byte[] { 0x12, 0x54, 0xC3, 0x67 })) continue;
                int width = (int)seekPosition.DataLength;
                // Width 8 always fits; otherwise the new position must have no bits above the
                // existing width. Example: width 2 with position 1000 fits (1000>>16 is 0), but
                // 70000>>16 is 1, so that Seek is voided instead.
                bool fits = width is > 0 and <= 8 && (width == 8 || newTagsPosition >> (8 * width) == 0);
                var patch = fits ? new byte[width] : BuildVoid(seek.Total);
                // Big-endian, overwriting the old SeekPosition bytes in place.
                if (fits) for (int i = 0; i < width; i++) patch[i] = (byte)(newTagsPosition >> (8 * (width - 1 - i)));
                // Input offsets map to output offsets by a constant shift from the data start,
                // because everything inside the Segment was copied byte-for-byte apart from
                // equal-length Voids. A fitting patch covers only the SeekPosition data; otherwise
                // it covers the whole Seek.
                output.Position = outputDataStart + (head.Start - inputDataStart) + (fits ? seekPosition.DataStart : seek.Start);
                output.Write(patch);
            }
        }
        output.Position = resume;
    }

    /// <summary>
    /// A negative size from TryReadSizeStream is treated as unknown. In that case the Segment is
    /// taken to run to the end of the file.
    /// </summary>
    private static (long SegmentStart, long DataStart, long SegmentEnd, bool SizeKnown) ParseHeadersStream(Stream input)
    {
        input.Position = 0;
        if (!EbmlReader.TryReadIdStream(input, out var id) || id != 0x1A45DFA3)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML ヘッダがありません", "The EBML header is missing."));
        if (!EbmlReader.TryReadSizeStream(input, out var headerLength) || headerLength < 0)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML ヘッダサイズが不正です", "The EBML header size is invalid."));
        // Skips the EBML header body, which is not otherwise validated.
        input.Seek(headerLength, SeekOrigin.Current);
        long segmentStart = input.Position;
        if (!EbmlReader.TryReadIdStream(input, out id) || id != IdSegment)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment がありません", "The Segment element is missing."));
        if (!EbmlReader.TryReadSizeStream(input, out var segmentSize))
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment サイズが読めません", "The Segment size could not be read."));
        long dataStart = input.Position;
        bool sizeKnown = segmentSize >= 0;
        long segmentEnd = sizeKnown ? dataStart + segmentSize : input.Length;
        if (segmentEnd > input.Length)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Segment サイズがファイル長を超えています", "The Segment size exceeds the file length."));
        return (segmentStart, dataStart, segmentEnd, sizeKnown);
    }

    /// <summary>子要素の位置を、データ本体を読まず走査で集める（ヘッダだけ読んで次へシークする）。</summary>
    private readonly record struct ChildPos(ulong Id, long Start, long DataStart, long DataLength, long Total);

    /// <summary>
    /// Walks sibling headers only, seeking past each body. An unreadable ID ends the scan quietly,
    /// while a bad size, an unknown size or an overrun of end throws. Total covers the header plus
    /// the data.
    /// </summary>
    private static List<ChildPos> ScanChildrenStream(Stream input, long start, long end)
    {
        var children = new List<ChildPos>();
        long pos = start;
        while (pos < end)
        {
            input.Position = pos;
            if (!EbmlReader.TryReadIdStream(input, out var id)) break;
            if (!EbmlReader.TryReadSizeStream(input, out var size))
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML 要素サイズが読めません", "An EBML element size could not be read."));
            if (size < 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("不明サイズの子要素は編集できません (ライブ録画途中のファイル等)", "Child elements with an unknown size cannot be edited (for example, a file still being recorded live)."));
            long dataStart = input.Position;
            if (dataStart + size > end)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML 要素がはみ出しています", "An EBML element extends beyond its parent."));
            children.Add(new ChildPos(id, pos, dataStart, size, dataStart + size - pos));
            pos = dataStart + size;
        }
        return children;
    }

    /// <summary>Tags 要素を丸ごとバッファへ読む（メタデータ領域のサイズを安全上限で検査する）。</summary>
    private static (byte[] Bytes, int Start, long End) LoadTagsElement(Stream input, ChildPos child)
    {
        // Caps what is buffered at 64 MiB. The returned buffer starts at the Tags ID, and
        // Start/End bound its data.
        if (child.Total > 64L * 1024 * 1024)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Tags 要素が大きすぎます (メタデータ領域の安全上限超過)", "The Tags element is too large (it exceeds the safety limit for the metadata area)."));
        var bytes = new byte[(int)child.Total];
        input.Position = child.Start;
        input.ReadExactly(bytes);
        int pos = 0;
        if (!EbmlReader.TryReadId(bytes, ref pos, out var id)
            || !EbmlReader.TryReadSize(bytes, ref pos, out var size) || size < 0)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Tags 要素ヘッダが不正です", "The Tags element header is invalid."));
        return (bytes, pos, pos + size);
    }

    /// <summary>
    /// Offsets are int positions within a single buffer; Total is the header length plus the data
    /// length.
    /// </summary>
    private sealed record Element(ulong Id, int Start, int DataStart, long DataLength, int Total);

    /// <summary>
    /// Lazily enumerates siblings, so exceptions surface only while iterating. An unreadable ID
    /// stops the walk without an error.
    /// </summary>
    private static IEnumerable<Element> EnumerateElements(byte[] file, int start, long end)
    {
        int pos = start;
        while (pos < end)
        {
            int elementStart = pos;
            if (!EbmlReader.TryReadId(file, ref pos, out var id)) yield break;
            if (!EbmlReader.TryReadSize(file, ref pos, out var size))
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML 要素サイズが読めません", "An EBML element size could not be read."));
            if (size < 0)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("不明サイズの子要素は編集できません (ライブ録画途中のファイル等)", "Child elements with an unknown size cannot be edited (for example, a file still being recorded live)."));
            if (pos + size > end)
                throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML 要素がはみ出しています", "An EBML element extends beyond its parent."));
            yield return new Element(id, elementStart, pos, size, (int)(pos + size - elementStart));
            pos += (int)size;
        }
    }

    /// <summary>
    /// If TagName or TagString repeats, the last one wins. Trailing NUL padding is trimmed from
    /// both.
    /// </summary>
    private static (string? Name, string? Value) ReadSimpleTag(byte[] file, Element simpleTag)
    {
        string? name = null;
        string? value = null;
        foreach (var item in EnumerateElements(file, simpleTag.DataStart, simpleTag.DataStart + simpleTag.DataLength))
        {
            if (item.Id == IdTagName) name = Encoding.UTF8.GetString(file, item.DataStart, (int)item.DataLength).TrimEnd('\0');
            else if (item.Id == IdTagString) value = Encoding.UTF8.GetString(file, item.DataStart, (int)item.DataLength).TrimEnd('\0');
        }
        return (name, value);
    }

    /// <summary>Tag から対象の SimpleTag を除き、Targets 単独が残る場合は Tag ごと捨てる。SimpleTag が残らなければ null。</summary>
    private static byte[]? FilterTag(byte[] file, Element tag, HashSet<string> changedNames)
    {
        var keptParts = new List<byte[]>();
        bool hasSimpleTag = false;
        foreach (var item in EnumerateElements(file, tag.DataStart, tag.DataStart + tag.DataLength))
        {
            if (item.Id == IdSimpleTag)
            {
                var (name, _) = ReadSimpleTag(file, item);
                if (name != null && changedNames.Contains(name)) continue;
                hasSimpleTag = true;
            }
            keptParts.Add(file.AsSpan(item.Start, item.Total).ToArray());
        }
        if (!hasSimpleTag) return null;
        var body = new List<byte>();
        foreach (var part in keptParts) body.AddRange(part);
        // Re-wrapped with a minimal-width size, so the Tag may end up shorter than its original
        // header.
        return BuildElement(IdTag, body.ToArray());
    }

    private static byte[] BuildSimpleTag(string name, string value)
    {
        // Language is written as "und", and no Targets is added here.
        return BuildElement(IdSimpleTag,
            BuildElement(IdTagName, Encoding.UTF8.GetBytes(name)),
            BuildElement(IdLanguage, Encoding.ASCII.GetBytes("und")),
            BuildElement(IdTagString, Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>子要素群から要素ヘッダ + 本体のバイト列を組み立てる（サイズ VINT は最短幅）。</summary>
    private static byte[] BuildElement(ulong id, params byte[][] parts)
    {
        // The body length is summed first, because the size VINT must precede the body.
        long len = 0;
        foreach (var p in parts) len += p.Length;
        using var ms = new MemoryStream();
        WriteIdBytes(ms, id);
        WriteSizeVintMinimal(ms, len);
        foreach (var p in parts) ms.Write(p);
        return ms.ToArray();
    }

    /// <summary>totalSize バイトを Void 要素で埋める（ID 1 バイト + 最短幅のサイズ VINT）。</summary>
    private static byte[] BuildVoid(int totalSize)
    {
        // Width 1 is chosen when the data size totalSize-2 stays at or below 126, the largest
        // 1-byte size. Example: 200 gives width 8 and 191 data bytes. A total of 2 gives an empty
        // Void.
        if (totalSize < 2)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("Void 化できない要素サイズです", "The element size is too small to be replaced with a Void element."));
        int width = totalSize <= 128 ? 1 : 8;
        long dataSize = totalSize - 1 - width;
        var b = new byte[totalSize];
        b[0] = (byte)IdVoid;
        WriteSizeVintTo(b, 1, dataSize, width);
        return b;
    }

    private static void WriteIdBytes(Stream s, ulong id)
    {
        // The width comes from the ID's magnitude; it relies on IDs already carrying their marker
        // bits.
        int width = id <= 0xFF ? 1 : id <= 0xFFFF ? 2 : id <= 0xFFFFFF ? 3 : 4;
        for (int i = width - 1; i >= 0; i--) s.WriteByte((byte)(id >> (8 * i)));
    }

    private static void WriteSizeVintMinimal(Stream s, long value)
    {
        for (int width = 1; width <= 8; width++)
        {
            // The all-ones value of each width is reserved for unknown size, hence the -2.
            // Example: width 1 allows up to 126, so 127 moves to width 2.
            long max = (1L << (7 * width)) - 2;
            if (value <= max)
            {
                var b = new byte[width];
                WriteSizeVintTo(b, 0, value, width);
                s.Write(b);
                return;
            }
        }
        throw new CorruptMediaContainerException(UiLocaleHelper.Pick("EBML サイズが大きすぎます", "The EBML size is too large."));
    }

    private static void WriteSizeVintFixed8(Stream s, long value)
    {
        var b = new byte[8];
        WriteSizeVintTo(b, 0, value, 8);
        s.Write(b);
    }

    private static void WriteSizeVintTo(byte[] buffer, int offset, long value, int width)
    {
        // The first byte ORs the length marker with the value's highest bits. Example: width 2 and
        // value 300 give 0x41 followed by 0x2C.
        buffer[offset] = (byte)(0x80 >> (width - 1) | (byte)(value >> (8 * (width - 1))));
        for (int i = 1; i < width; i++) buffer[offset + i] = (byte)(value >> (8 * (width - 1 - i)));
    }
}
