// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>
/// Reads and writes the TIFF structure inside a JPEG Exif segment: IFD0, the Exif, GPS and
/// Interoperability sub-IFDs, and IFD1 with its JPEG thumbnail. Writing lays every directory out
/// afresh; entries this library does not interpret are carried over byte for byte.
/// </summary>
internal static class ExifBlock
{
    private const ushort ExifPointer = 0x8769, GpsPointer = 0x8825, InteropPointer = 0xA005;
    private const ushort ThumbnailOffset = 0x0201, ThumbnailLength = 0x0202;

    public static List<ExifProperty> Read(byte[] tiff, out bool littleEndian, out byte[]? thumbnail)
    {
        if (tiff.Length < 8) throw new NotValidTIFFileException("The Exif block is shorter than a TIFF header.");
        if (tiff[0] == 'I' && tiff[1] == 'I') littleEndian = true;
        else if (tiff[0] == 'M' && tiff[1] == 'M') littleEndian = false;
        else throw new NotValidTIFFileException("The Exif block has no TIFF byte-order mark.");
        bool le = littleEndian;
        if (Bytes.U16(tiff, 2, le) != 42) throw new NotValidTIFFileException("The Exif block has no TIFF magic number.");

        var props = new List<ExifProperty>();
        thumbnail = null;
        var visited = new HashSet<uint>();

        var ifd0 = ReadIfd(tiff, Bytes.U32(tiff, 4, le), le, visited, out uint ifd1Offset);
        foreach (var e in ifd0)
        {
            if (e.Tag == ExifPointer)
            {
                var exif = ReadIfd(tiff, Pointer(e, le), le, visited, out _);
                foreach (var x in exif)
                {
                    if (x.Tag == InteropPointer) AddAll(props, IFD.Interop, ReadIfd(tiff, Pointer(x, le), le, visited, out _), le);
                    else props.Add(Decode(IFD.EXIF, x, le));
                }
            }
            else if (e.Tag == GpsPointer) AddAll(props, IFD.GPS, ReadIfd(tiff, Pointer(e, le), le, visited, out _), le);
            else props.Add(Decode(IFD.Zeroth, e, le));
        }

        if (ifd1Offset != 0)
        {
            uint thumbOffset = 0, thumbLength = 0;
            foreach (var e in ReadIfd(tiff, ifd1Offset, le, visited, out _))
            {
                if (e.Tag == ThumbnailOffset) thumbOffset = Pointer(e, le);
                else if (e.Tag == ThumbnailLength) thumbLength = Pointer(e, le);
                else props.Add(Decode(IFD.First, e, le));
            }
            if (thumbOffset != 0 && thumbLength != 0 && (long)thumbOffset + thumbLength <= tiff.Length)
                thumbnail = tiff.AsSpan((int)thumbOffset, (int)thumbLength).ToArray();
        }
        return props;
    }

    private static void AddAll(List<ExifProperty> props, IFD ifd, List<TiffEntry> entries, bool le)
    {
        foreach (var e in entries) props.Add(Decode(ifd, e, le));
    }

    /// <summary>A LONG or SHORT entry's first value (pointers, thumbnail offset and length).</summary>
    private static uint Pointer(TiffEntry e, bool le)
        => e.Type == TiffEntry.Short && e.Data.Length >= 2 ? Bytes.U16(e.Data, 0, le)
            : e.Data.Length >= 4 ? Bytes.U32(e.Data, 0, le) : 0;

    private static List<TiffEntry> ReadIfd(byte[] t, uint offset, bool le, HashSet<uint> visited, out uint next)
    {
        next = 0;
        var entries = new List<TiffEntry>();
        // A directory outside the block, or one already read (a loop), reads as empty.
        if (offset < 8 || (long)offset + 2 > t.Length || !visited.Add(offset)) return entries;
        int count = Bytes.U16(t, offset, le);
        long pos = offset + 2;
        for (int i = 0; i < count && pos + 12 <= t.Length; i++, pos += 12)
        {
            ushort tag = Bytes.U16(t, pos, le), type = Bytes.U16(t, pos + 2, le);
            uint n = Bytes.U32(t, pos + 4, le);
            long size = (long)TiffEntry.TypeSize(type) * n;
            // Unknown field types, and values pointing outside the block, are dropped.
            if (TiffEntry.TypeSize(type) == 0) continue;
            long at = size <= 4 ? pos + 8 : Bytes.U32(t, pos + 8, le);
            if (at + size > t.Length) continue;
            entries.Add(new TiffEntry(tag, type, n, t.AsSpan((int)at, (int)size).ToArray()));
        }
        if (pos + 4 <= t.Length && entries.Count == count) next = Bytes.U32(t, pos, le);
        return entries;
    }

    /// <summary>
    /// Only the listed text, date, user comment and GPS tags become typed properties in this stub;
    /// every other tag, whatever its field type, becomes a raw property whose value is its bytes.
    /// ExifLibNet instead decodes standard tags into typed properties by field type, such as
    /// unsigned shorts and rationals.
    /// </summary>
    private static ExifProperty Decode(IFD ifd, TiffEntry e, bool le)
    {
        var tag = TagMap.Compose(ifd, e.Tag);
        switch (tag)
        {
            case ExifTag.ImageDescription or ExifTag.Make or ExifTag.Model or ExifTag.Software or ExifTag.Artist
                or ExifTag.Copyright or ExifTag.BodySerialNumber when e.Type == TiffEntry.Ascii:
                return new ExifAscii(tag, ExifIfdProperty.DecodeText(e.Data), System.Text.Encoding.UTF8) { Source = e };
            case ExifTag.DateTime or ExifTag.DateTimeOriginal or ExifTag.DateTimeDigitized when e.Type == TiffEntry.Ascii:
                return ExifDateTime.Decode(tag, e);
            case ExifTag.UserComment:
                return ExifEncodedString.Decode(tag, e, le);
            case ExifTag.GPSLatitude or ExifTag.GPSLongitude when e.Type == TiffEntry.Rational && e.Count == 3:
                return GPSLatitudeLongitude.Decode(tag, e, le);
            case ExifTag.GPSLatitudeRef when ExifEnumProperty<GPSLatitudeRef>.TryDecode(tag, e, out var latRef):
                return latRef!;
            case ExifTag.GPSLongitudeRef when ExifEnumProperty<GPSLongitudeRef>.TryDecode(tag, e, out var lonRef):
                return lonRef!;
            default:
                return new ExifRawProperty(tag, e);
        }
    }

    public static byte[] Write(IEnumerable<ExifProperty> properties, bool le, byte[]? thumbnail)
    {
        var dirs = new Dictionary<IFD, List<TiffEntry>>
        {
            [IFD.Zeroth] = [], [IFD.EXIF] = [], [IFD.Interop] = [], [IFD.GPS] = [], [IFD.First] = [],
        };
        foreach (var p in properties)
        {
            if (p is IIfdValue v && TagMap.TryGetIfd(p.Tag, out var ifd)) dirs[ifd].Add(v.ToEntry(le));
        }

        bool hasInterop = dirs[IFD.Interop].Count > 0;
        bool hasExif = dirs[IFD.EXIF].Count > 0 || hasInterop;
        bool hasGps = dirs[IFD.GPS].Count > 0;
        bool hasFirst = dirs[IFD.First].Count > 0 || thumbnail is not null;

        // Pointer entries go in with placeholder values, which are filled once every directory
        // has its offset (a LONG is inline, so the value does not change any size).
        if (hasExif) dirs[IFD.Zeroth].Add(LongEntry(ExifPointer, 0, le));
        if (hasGps) dirs[IFD.Zeroth].Add(LongEntry(GpsPointer, 0, le));
        if (hasInterop) dirs[IFD.EXIF].Add(LongEntry(InteropPointer, 0, le));
        if (thumbnail is not null)
        {
            dirs[IFD.First].Add(LongEntry(ThumbnailOffset, 0, le));
            dirs[IFD.First].Add(LongEntry(ThumbnailLength, (uint)thumbnail.Length, le));
        }

        var order = new List<IFD> { IFD.Zeroth };
        if (hasExif) order.Add(IFD.EXIF);
        if (hasInterop) order.Add(IFD.Interop);
        if (hasGps) order.Add(IFD.GPS);
        if (hasFirst) order.Add(IFD.First);

        var offsets = new Dictionary<IFD, uint>();
        uint cursor = 8;
        foreach (var ifd in order)
        {
            offsets[ifd] = cursor;
            cursor += (uint)IfdSize(dirs[ifd]);
        }
        uint thumbAt = cursor;

        if (hasExif) SetPointer(dirs[IFD.Zeroth], ExifPointer, offsets[IFD.EXIF], le);
        if (hasGps) SetPointer(dirs[IFD.Zeroth], GpsPointer, offsets[IFD.GPS], le);
        if (hasInterop) SetPointer(dirs[IFD.EXIF], InteropPointer, offsets[IFD.Interop], le);
        if (thumbnail is not null) SetPointer(dirs[IFD.First], ThumbnailOffset, thumbAt, le);

        var output = new byte[thumbAt + (thumbnail?.Length ?? 0)];
        output[0] = output[1] = le ? (byte)'I' : (byte)'M';
        Bytes.PutU16(output, 2, 42, le);
        Bytes.PutU32(output, 4, 8, le);
        foreach (var ifd in order)
        {
            uint next = ifd == IFD.Zeroth && hasFirst ? offsets[IFD.First] : 0;
            WriteIfd(output, (int)offsets[ifd], dirs[ifd], next, le);
        }
        thumbnail?.CopyTo(output, (int)thumbAt);
        return output;
    }

    private static TiffEntry LongEntry(ushort tag, uint value, bool le)
    {
        var data = new byte[4];
        Bytes.PutU32(data, 0, value, le);
        return new TiffEntry(tag, TiffEntry.Long, 1, data);
    }

    private static void SetPointer(List<TiffEntry> entries, ushort tag, uint value, bool le)
    {
        int i = entries.FindIndex(e => e.Tag == tag);
        entries[i] = LongEntry(tag, value, le);
    }

    /// <summary>Count, entries, next-IFD offset, then the values longer than four bytes, each padded to an even length.</summary>
    private static int IfdSize(List<TiffEntry> entries)
        => 2 + 12 * entries.Count + 4 + entries.Where(e => e.Data.Length > 4).Sum(e => (e.Data.Length + 1) & ~1);

    private static void WriteIfd(byte[] output, int offset, List<TiffEntry> entries, uint next, bool le)
    {
        entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        Bytes.PutU16(output, offset, (ushort)entries.Count, le);
        int pos = offset + 2;
        int data = offset + 2 + 12 * entries.Count + 4;
        foreach (var e in entries)
        {
            Bytes.PutU16(output, pos, e.Tag, le);
            Bytes.PutU16(output, pos + 2, e.Type, le);
            Bytes.PutU32(output, pos + 4, e.Count, le);
            if (e.Data.Length <= 4) e.Data.CopyTo(output, pos + 8);
            else
            {
                Bytes.PutU32(output, pos + 8, (uint)data, le);
                e.Data.CopyTo(output, data);
                data += (e.Data.Length + 1) & ~1;
            }
            pos += 12;
        }
        Bytes.PutU32(output, pos, next, le);
    }
}
