/*
 * Edits TIFF metadata as raw bytes. Entries are read from IFD0, or from a sub-IFD reached through
 * a pointer tag in IFD0, and edited as a list. RewriteIfd writes them back: it copies the whole
 * file, appends new long values, then writes the sorted table either in place or at the end. Every
 * public method first detects the byte order from the header and reads the IFD0 offset at byte 4.
 * Callers pass a byte array and get a new array back; malformed offsets raise
 * CorruptMediaContainerException.
 */
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>
/// TIFF（および PNG eXIf）の IFD0 と Exif / GPS サブ IFD をバイト単位で読み書きする。
/// 既存のエントリ・値・画像データは元の位置のまま残し、新しい値は末尾に追記する。
/// IFD 表はエントリ数が増えなければ元の位置で書き換え、増えるときは末尾に新しい表を置いて参照を付け替える。
/// </summary>
internal static class TiffIfdCodec
{
    private const ushort TypeLong = 4;

    /// <summary>One IFD entry: Raw is the original 12 bytes of an untouched entry, Value the bytes of a new one.</summary>
    private sealed class Entry
    {
        public ushort Tag;
        public byte[]? Raw;
        public ushort Type;
        public byte[]? Value;
        /// <summary>
        /// File offset of a new value longer than four bytes, assigned by RewriteIfd when it
        /// appends the value.
        /// </summary>
        public uint DataOffset;
    }

    public static bool IsLittleEndian(byte[] tiff)
    {
        if (tiff.Length >= 8 && tiff[0] == (byte)'I' && tiff[1] == (byte)'I') return true;
        if (tiff.Length >= 8 && tiff[0] == (byte)'M' && tiff[1] == (byte)'M') return false;
        throw new CorruptMediaContainerException(UiLocaleHelper.Pick("TIFF のバイト順マークがありません", "The TIFF byte-order mark is missing."));
    }

    public static byte[]? ReadIfd0TagValue(byte[] tiff, ushort tag)
    {
        bool le = IsLittleEndian(tiff);
        var (entries, _) = ReadIfd(tiff, U32(tiff, 4, le), le);
        return ValueOf(tiff, entries.Find(e => e.Tag == tag), le);
    }

    public static byte[]? ReadSubIfdTagValue(byte[] tiff, ushort pointerTag, ushort tag)
    {
        bool le = IsLittleEndian(tiff);
        var (ifd0, _) = ReadIfd(tiff, U32(tiff, 4, le), le);
        var pointer = ValueOf(tiff, ifd0.Find(e => e.Tag == pointerTag), le);
        // A missing pointer tag, or a pointer shorter than four bytes, means the sub-IFD is
        // absent.
        if (pointer is null || pointer.Length < 4) return null;
        var (sub, _) = ReadIfd(tiff, U32(pointer, 0, le), le);
        return ValueOf(tiff, sub.Find(e => e.Tag == tag), le);
    }

    /// <summary>RATIONAL values (numerator / denominator pairs) as doubles; a zero denominator gives NaN or infinity.</summary>
    public static double[] ReadRationals(byte[] value, bool littleEndian)
    {
        // Each RATIONAL takes 8 bytes and trailing bytes are ignored; for example, 20 bytes give
        // two values.
        var result = new double[value.Length / 8];
        for (int i = 0; i < result.Length; i++)
            result[i] = (double)U32(value, i * 8, littleEndian) / U32(value, i * 8 + 4, littleEndian);
        return result;
    }

    public static byte[] SetIfd0Tag(byte[] tiff, ushort tag, ushort type, byte[] value)
    {
        bool le = IsLittleEndian(tiff);
        uint offset = U32(tiff, 4, le);
        var (entries, next) = ReadIfd(tiff, offset, le);
        int oldCount = entries.Count;
        // Any existing copies of the tag are dropped and one new entry is added, so the count
        // grows by one only when the tag was absent.
        entries.RemoveAll(e => e.Tag == tag);
        entries.Add(new Entry { Tag = tag, Type = type, Value = value });
        var result = RewriteIfd(tiff, offset, oldCount, entries, next, le, out uint newOffset);
        // The header offset is always rewritten: it changes when the table moved to the end, and
        // is written back unchanged otherwise.
        PutU32(result, 4, newOffset, le);
        return result;
    }

    public static byte[] RemoveIfd0Tag(byte[] tiff, ushort tag)
    {
        bool le = IsLittleEndian(tiff);
        uint offset = U32(tiff, 4, le);
        var (entries, next) = ReadIfd(tiff, offset, le);
        int oldCount = entries.Count;
        if (entries.RemoveAll(e => e.Tag == tag) == 0) return tiff;
        // One entry fewer always fits, so the table is rewritten where it is.
        return RewriteIfd(tiff, offset, oldCount, entries, next, le, out _);
    }

    /// <summary>
    /// Applies the edits (a null value removes the tag) to the sub-IFD behind the IFD0 pointer tag,
    /// creating the sub-IFD and its pointer when absent.
    /// </summary>
    public static byte[] SetSubIfdTags(byte[] tiff, ushort pointerTag, List<(ushort Tag, ushort Type, byte[]? Value)> edits)
    {
        bool le = IsLittleEndian(tiff);
        var (ifd0, _) = ReadIfd(tiff, U32(tiff, 4, le), le);
        var pointer = ValueOf(tiff, ifd0.Find(e => e.Tag == pointerTag), le);
        // Zero marks a missing sub-IFD. The read is skipped, editing starts from an empty list,
        // and RewriteIfd treats offset 0 as needing a new table at the end.
        uint subOffset = pointer is { Length: >= 4 } ? U32(pointer, 0, le) : 0;
        var (sub, next) = subOffset != 0 ? ReadIfd(tiff, subOffset, le) : ([], 0u);
        int oldCount = sub.Count;
        foreach (var (tag, type, value) in edits)
        {
            sub.RemoveAll(e => e.Tag == tag);
            if (value is not null) sub.Add(new Entry { Tag = tag, Type = type, Value = value });
        }
        var result = RewriteIfd(tiff, subOffset, oldCount, sub, next, le, out uint newOffset);
        // A new or relocated sub-IFD needs its pointer in IFD0 updated, and that update may itself
        // relocate IFD0 if the pointer tag is new.
        if (newOffset != subOffset)
        {
            var v = new byte[4];
            PutU32(v, 0, newOffset, le);
            result = SetIfd0Tag(result, pointerTag, TypeLong, v);
        }
        return result;
    }

    private static (List<Entry> Entries, uint Next) ReadIfd(byte[] tiff, uint offset, bool le)
    {
        // The first 8 bytes are the header, so an IFD cannot start before them.
        if (offset < 8 || (long)offset + 2 > tiff.Length)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("TIFF の IFD 位置が不正です", "The TIFF IFD offset is invalid."));
        int count = U16(tiff, offset, le);
        // The table is a two-byte count plus 12 bytes per entry, followed by the 4-byte next-IFD
        // offset. For example, offset 8 with 3 entries gives end 46, so the array must hold at
        // least 50 bytes.
        long end = offset + 2L + 12L * count;
        if (end + 4 > tiff.Length)
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick("TIFF の IFD が途中で切れています", "The TIFF IFD is truncated."));
        var entries = new List<Entry>(count);
        for (int i = 0; i < count; i++)
        {
            long p = offset + 2L + 12L * i;
            // Raw keeps the original 12 bytes, so untouched entries are written back bit for bit,
            // including their value offsets.
            entries.Add(new Entry { Tag = U16(tiff, p, le), Type = U16(tiff, p + 2, le), Raw = tiff.AsSpan((int)p, 12).ToArray() });
        }
        return (entries, U32(tiff, end, le));
    }

    /// <summary>The value bytes of an entry (inline or at its offset); null when absent or out of range.</summary>
    private static byte[]? ValueOf(byte[] tiff, Entry? entry, bool le)
    {
        if (entry?.Raw is not { } raw) return null;
        // Size is the type size times the count; unknown types have size 0 and give an empty
        // array. Values of four bytes or fewer are stored inline in bytes 8 to 11 of the entry.
        long size = (long)TypeSize(entry.Type) * U32(raw, 4, le);
        if (size <= 4) return raw.AsSpan(8, (int)size).ToArray();
        long at = U32(raw, 8, le);
        return at + size > tiff.Length ? null : tiff.AsSpan((int)at, (int)size).ToArray();
    }

    private static byte[] RewriteIfd(byte[] tiff, uint oldOffset, int oldCount, List<Entry> entries, uint next, bool le, out uint newOffset)
    {
        using var ms = new MemoryStream();
        // Starting from a full copy of the input keeps existing values and image data at their
        // offsets.
        ms.Write(tiff);
        // New values longer than four bytes go to the end, each on a word boundary.
        foreach (var e in entries)
        {
            if (e.Value is not { Length: > 4 } v) continue;
            if (ms.Length % 2 == 1) ms.WriteByte(0);
            e.DataOffset = (uint)ms.Length;
            ms.Write(v);
        }
        // Entries are sorted by tag after the values are placed, since TIFF requires ascending
        // tags within an IFD.
        entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        var table = new byte[2 + 12 * entries.Count + 4];
        PutU16(table, 0, (ushort)entries.Count, le);
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            int p = 2 + 12 * i;
            if (e.Raw is not null) { e.Raw.CopyTo(table, p); continue; }
            var v = e.Value!;
            PutU16(table, p, e.Tag, le);
            PutU16(table, p + 2, e.Type, le);
            // The count is the value's byte length divided by the type size; for example, a
            // 16-byte RATIONAL value gives count 2. An unknown type is divided by 1.
            PutU32(table, p + 4, (uint)(v.Length / Math.Max(1, TypeSize(e.Type))), le);
            if (v.Length <= 4) v.CopyTo(table, p + 8);
            else PutU32(table, p + 8, e.DataOffset, le);
        }
        PutU32(table, table.Length - 4, next, le);

        // The table stays where it is when the IFD already existed and has no more entries than
        // before. Otherwise it goes to the even-padded end, and the caller must update whatever
        // points to it.
        if (oldOffset != 0 && entries.Count <= oldCount)
        {
            newOffset = oldOffset;
        }
        else
        {
            if (ms.Length % 2 == 1) ms.WriteByte(0);
            newOffset = (uint)ms.Length;
        }
        ms.Position = newOffset;
        ms.Write(table);
        return ms.ToArray();
    }

    /// <summary>
    /// Byte size of one element of each TIFF field type; unknown types give 0.
    /// </summary>
    private static int TypeSize(ushort type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 or 13 => 4,
        5 or 10 or 12 => 8,
        _ => 0,
    };

    private static ushort U16(byte[] b, long p, bool le) => le ? (ushort)(b[p] | (b[p + 1] << 8)) : (ushort)((b[p] << 8) | b[p + 1]);

    private static uint U32(byte[] b, long p, bool le) => le
        ? (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24))
        : (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);

    private static void PutU16(byte[] b, int p, ushort v, bool le)
    {
        if (le) { b[p] = (byte)v; b[p + 1] = (byte)(v >> 8); }
        else { b[p] = (byte)(v >> 8); b[p + 1] = (byte)v; }
    }

    private static void PutU32(byte[] b, int p, uint v, bool le)
    {
        if (le) { b[p] = (byte)v; b[p + 1] = (byte)(v >> 8); b[p + 2] = (byte)(v >> 16); b[p + 3] = (byte)(v >> 24); }
        else { b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v; }
    }
}
