/*
 * Builds each sample from byte helpers. Cat joins arrays, the BE and LE helpers write big- and
 * little-endian integers, and Box, El and PngChunk wrap bodies in the length-prefixed framing of
 * their formats. Build picks a builder by extension key, where drm.mp4, dng.tif and seek.mkv
 * select variants of the same builder. It returns the file bytes together with the slice a test
 * looks for after an edit.
 */
using System.IO.Compression;
using System.Text;

namespace GarbeNex.Tests.Media;

/// <summary>
/// Smallest well-formed files of each media container, built in memory. Each sample also returns
/// the span of its media data, which a metadata edit must carry over unchanged.
/// </summary>
internal static class MediaSamples
{
    /// <summary>A recognisable run of bytes placed in each sample's media data.</summary>
    private static readonly byte[] Mark = Encoding.ASCII.GetBytes("GARBENEX-MEDIA-DATA-0123456789");

    /// <summary>
    /// The second value is the scan segment for JPEG, the IDAT chunk for PNG, the strip for TIFF,
    /// the whole file for MP3 and the cluster for Matroska.
    /// </summary>
    public static (byte[] Bytes, byte[] Data) Build(string ext) => ext switch
    {
        "jpg" => Jpeg(),
        "png" => Png(),
        "tif" => Tiff(dng: false),
        "dng.tif" => Tiff(dng: true),
        "gif" => Gif(),
        "mp3" => Mp3(),
        "wav" => Wav(),
        "mp4" => Isobmff("isom"),
        "mov" => Isobmff("qt  "),
        "drm.mp4" => Isobmff("isom", protectedBox: true),
        "avi" => Avi(),
        "mkv" => Matroska("matroska"),
        "webm" => Matroska("webm"),
        "seek.mkv" => Matroska("matroska", seekHead: true),
        "mpg" => (Cat([0, 0, 1, 0xBA], Mark), Mark),
        _ => throw new ArgumentOutOfRangeException(nameof(ext)),
    };

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    private static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
    private static byte[] BE16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] BE32(long v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    private static byte[] LE16(int v) => [(byte)v, (byte)(v >> 8)];
    private static byte[] LE32(long v) => [(byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24)];

    private static (byte[], byte[]) Jpeg()
    {
        // The two-byte length counts itself but not the marker, hence payload length plus 2.
        byte[] Seg(int marker, byte[] payload) => Cat([0xFF, (byte)marker], BE16(payload.Length + 2), payload);
        // The scan header length of 8 is its six bytes plus the length field. The mark follows as
        // scan data, then the end-of-image marker.
        var scan = Cat([0xFF, 0xDA], BE16(8), [1, 1, 0, 0, 63, 0], Mark, [0xFF, 0xD9]);
        var bytes = Cat([0xFF, 0xD8],
            Seg(0xE0, Cat(A("JFIF\0"), [1, 1, 0], BE16(1), BE16(1), [0, 0])),
            Seg(0xDB, Cat([0], Enumerable.Repeat((byte)1, 64).ToArray())),
            Seg(0xC0, [8, 0, 1, 0, 1, 1, 1, 0x11, 0]),
            scan);
        return (bytes, scan);
    }

    private static byte[] PngChunk(string type, byte[] data)
    {
        var name = A(type);
        // PNG's CRC-32 with the reflected polynomial, an all-ones start and a final inversion,
        // taken over the chunk type and data but not the length.
        uint crc = 0xFFFFFFFF;
        foreach (var b in name.Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return Cat(BE32(data.Length), name, data, BE32(crc ^ 0xFFFFFFFF));
    }

    private static (byte[], byte[]) Png()
    {
        using var z = new MemoryStream();
        // The inner using disposes the zlib stream before z is read, which writes out the
        // compressed tail. leaveOpen true keeps z usable afterwards.
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(Cat([0, 0x80], Mark));
        var idat = PngChunk("IDAT", z.ToArray());
        var bytes = Cat([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A],
            PngChunk("IHDR", Cat(BE32(1), BE32(1), [8, 0, 0, 0, 0])), idat, PngChunk("IEND", []));
        return (bytes, idat);
    }

    private static (byte[], byte[]) Tiff(bool dng)
    {
        // IFD0 at 8 with 9 entries (2 + 108 + 4 bytes), strip data right after it; a DNG also
        // carries DNGVersion (0xC612), one entry more.
        byte[] E(int tag, int type, long value) => Cat(LE16(tag), LE16(type), LE32(type == 1 ? 4 : 1), type == 3 ? Cat(LE16((int)value), [0, 0]) : LE32(value));
        // The strip offset is header 8 + count 2 + 12 bytes per entry + next-IFD 4: 8+2+108+4 =
        // 122 for nine entries, and 8+2+120+4 = 134 for ten.
        int strip = dng ? 134 : 122;
        var ifd = Cat(LE16(dng ? 10 : 9), E(256, 3, 1), E(257, 3, 1), E(258, 3, 8), E(259, 3, 1), E(262, 3, 1),
            E(273, 4, strip), E(277, 3, 1), E(278, 3, 1), E(279, 4, Mark.Length), dng ? E(0xC612, 1, 0x0401) : [], LE32(0));
        return (Cat(A("II"), LE16(42), LE32(8), ifd, Mark), Mark);
    }

    private static (byte[], byte[]) Gif()
    {
        var image = Cat([0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0], [2, 2, 0x44, 0x01, 0]);
        // An application extension with an 11-byte identifier, then the 30-byte mark in a single
        // sub-block and a zero terminator.
        var app = Cat([0x21, 0xFF, 11], A("GARBENEX1.0"), [(byte)Mark.Length], Mark, [0]);
        return (Cat(A("GIF89a"), [1, 0, 1, 0, 0x80, 0, 0], [0, 0, 0, 255, 255, 255], app, image, [0x3B]), Cat(app, image));
    }

    private static (byte[], byte[]) Mp3()
    {
        // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz: 417-byte frames.
        var frames = new MemoryStream();
        // Twenty 417-byte frames, 8,340 bytes in all, each with the mark copied in at offset 40,
        // after the four-byte header.
        for (int i = 0; i < 20; i++)
        {
            var frame = new byte[417];
            frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
            Mark.CopyTo(frame, 40);
            frames.Write(frame);
        }
        var data = frames.ToArray();
        return (data, data);
    }

    private static (byte[], byte[]) Wav()
    {
        // The mark plus 2,000 zero bytes, 2,030 in all, form the data chunk the edit must keep.
        var samples = Cat(Mark, new byte[2000]);
        var body = Cat(A("WAVE"), A("fmt "), LE32(16), LE16(1), LE16(1), LE32(8000), LE32(16000), LE16(2), LE16(16),
            A("data"), LE32(samples.Length), samples);
        return (Cat(A("RIFF"), LE32(body.Length), body), samples);
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        var body = Cat(content);
        // The 32-bit size includes the 8-byte size-and-type header.
        return Cat(BE32(body.Length + 8), A(type), body);
    }

    private static (byte[], byte[]) Isobmff(string brand, bool protectedBox = false)
    {
        var identity = Cat(BE32(0x10000), BE32(0), BE32(0), BE32(0), BE32(0x10000), BE32(0), BE32(0), BE32(0), BE32(0x40000000));
        var mvhd = Box("mvhd", BE32(0), BE32(0), BE32(0), BE32(1000), BE32(1000), BE32(0x10000), BE16(0x100), new byte[10], identity, new byte[24], BE32(2));
        var mdat = Box("mdat", Mark);
        // A protected file carries a protection-system header (pssh) in its moov.
        var moov = protectedBox ? Box("moov", mvhd, Box("pssh", new byte[20])) : Box("moov", mvhd);
        var bytes = Cat(Box("ftyp", A(brand), BE32(0x200), A(brand), A("mp41")), moov, mdat);
        return (bytes, mdat);
    }

    private static (byte[], byte[]) Avi()
    {
        // RIFF chunks are padded to an even length, so the 30-byte mark needs no pad byte.
        byte[] Chunk(string id, byte[] data) => Cat(A(id), LE32(data.Length), data, data.Length % 2 == 1 ? [0] : []);
        byte[] List(string type, params byte[][] chunks) { var b = Cat(A(type), Cat(chunks)); return Cat(A("LIST"), LE32(b.Length), b); }
        var movi = List("movi", Chunk("00dc", Mark));
        var body = Cat(A("AVI "), List("hdrl", Chunk("avih", new byte[56])), movi, Chunk("idx1", Cat(A("00dc"), LE32(0x10), LE32(4), LE32(Mark.Length))));
        return (Cat(A("RIFF"), LE32(body.Length), body), movi);
    }

    private static byte[] El(long id, params byte[][] content)
    {
        var body = Cat(content);
        // Drops the leading zero bytes of the four-byte form, so 0x4286 becomes two bytes and 0xAE
        // one.
        var idBytes = BE32(id).SkipWhile(b => b == 0).ToArray();
        // Eight-byte size field: 0x01 then the length in seven bytes.
        var size = Cat([0x01, 0, 0, 0], BE32(body.Length));
        // Every element header is the ID plus eight bytes. With a four-byte ID the body starts 12
        // bytes in, which is the offset the seek-head test adds after finding the Segment ID.
        return Cat(idBytes, size, body);
    }

    private static (byte[], byte[]) Matroska(string docType, bool seekHead = false)
    {
        var header = El(0x1A45DFA3, El(0x4286, [1]), El(0x42F7, [1]), El(0x42F2, [4]), El(0x42F3, [8]), El(0x4282, A(docType)), El(0x4287, [4]), El(0x4285, [2]));
        var info = El(0x1549A966, El(0x2AD7B1, BE32(1000000).Skip(1).ToArray()), El(0x4D80, A("garbenex")), El(0x5741, A("garbenex")));
        var tracks = El(0x1654AE6B, El(0xAE, El(0xD7, [1]), El(0x73C5, [1]), El(0x83, [2]), El(0x86, A("A_PCM/INT/LIT"))));
        var cluster = El(0x1F43B675, El(0xE7, [0]), El(0xA3, Cat([0x81, 0, 0, 0x80], Mark)));
        if (!seekHead) return (Cat(header, El(0x18538067, info, tracks, cluster)), cluster);
        // A SeekHead whose Tags entry (a 4-byte SeekPosition) points at a Tags element holding a title.
        var tags = El(0x1254C367, El(0x7373, El(0x63C0), El(0x67C8, El(0x45A3, A("TITLE")), El(0x4487, A("old")))));
        // SeekPosition is always four bytes, so the head's length does not depend on the value
        // written.
        byte[] Head(long tagsAt) => El(0x114D9B74, El(0x4DBB, El(0x53AB, [0x12, 0x54, 0xC3, 0x67]), El(0x53AC, BE32(tagsAt))));
        var head = Head(0);
        // The first build with 0 only measures the head. The real offset counts from the start of
        // the Segment body past head, info and tracks, because tags come right after them.
        head = Head(head.Length + info.Length + tracks.Length);
        return (Cat(header, El(0x18538067, head, info, tracks, tags, cluster)), cluster);
    }
}
