// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

using System.Text;

namespace ExifLibrary;

/// <summary>
/// A PNG file: tEXt, zTXt and iTXt chunks whose keyword GarbeNex manages (Title, Author, …) are read
/// into <see cref="ImageFile.Properties"/>; every other chunk is kept byte for byte and in order.
/// </summary>
internal sealed class PNGFile : ImageFile
{
    internal static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Chunks in file order; Owner is the property a managed text chunk was read into.</summary>
    private readonly List<(string Type, byte[] Data, ExifProperty? Owner)> _chunks = [];

    public PNGFile(byte[] data)
    {
        int p = 8;
        while (p < data.Length)
        {
            if (p + 12 > data.Length) throw new NotValidPNGFileException($"The PNG chunk at offset {p} is cut off.");
            long length = Bytes.U32(data, p, le: false);
            if (length > int.MaxValue || p + 12 + length > data.Length) throw new NotValidPNGFileException($"The PNG chunk at offset {p} has an invalid length.");
            string type = Encoding.ASCII.GetString(data, p + 4, 4);
            var body = data.AsSpan(p + 8, (int)length).ToArray();
            var owner = TryReadText(type, body);
            // Only the first chunk of each managed keyword becomes the property; later repeats
            // belong to it too, so replacing the property replaces them all.
            ExifProperty? existing = owner is null ? null : Properties.Get(owner.Tag);
            if (owner is not null && existing is null) Properties.Set(owner);
            _chunks.Add((type, body, existing ?? owner));
            p += 12 + (int)length;
            if (type == "IEND") break;
        }
        if (!_chunks.Any(c => c.Type == "IHDR")) throw new NotValidPNGFileException("The PNG file has no IHDR chunk.");
    }

    private static PNGText? TryReadText(string type, byte[] body)
    {
        int nul = Array.IndexOf(body, (byte)0);
        if (nul <= 0) return null;
        string keyword = Encoding.Latin1.GetString(body, 0, nul);
        if (!TagMap.PngKeywords.TryGetValue(keyword, out var tag)) return null;
        try
        {
            switch (type)
            {
                case "tEXt":
                    return new PNGText(tag, keyword, Encoding.Latin1.GetString(body, nul + 1, body.Length - nul - 1), false);
                case "zTXt":
                    if (nul + 2 > body.Length) return null;
                    return new PNGText(tag, keyword, Encoding.Latin1.GetString(Zlib.Decompress(body.AsSpan(nul + 2))), true);
                case "iTXt":
                {
                    if (nul + 3 > body.Length) return null;
                    bool compressed = body[nul + 1] != 0;
                    int langEnd = Array.IndexOf(body, (byte)0, nul + 3);
                    if (langEnd < 0) return null;
                    int transEnd = Array.IndexOf(body, (byte)0, langEnd + 1);
                    if (transEnd < 0) return null;
                    string lang = Encoding.ASCII.GetString(body, nul + 3, langEnd - nul - 3);
                    string translated = Encoding.UTF8.GetString(body, langEnd + 1, transEnd - langEnd - 1);
                    var textBytes = body.AsSpan(transEnd + 1);
                    string text = Encoding.UTF8.GetString(compressed ? Zlib.Decompress(textBytes) : textBytes);
                    return new PNGInternationalText(tag, keyword, text, compressed, lang, translated);
                }
                default:
                    return null;
            }
        }
        catch (InvalidDataException)
        {
            // A compressed text that does not inflate stays an opaque chunk.
            return null;
        }
    }

    public override void Save(Stream stream)
    {
        var current = Properties.OfType<PNGText>().ToList();
        // Properties not read from a chunk of this file (new or replaced) are written before the
        // first IDAT, or before IEND when there is none.
        var added = current.Where(p => !_chunks.Any(c => ReferenceEquals(c.Owner, p))).ToList();
        int insertAt = _chunks.FindIndex(c => c.Type == "IDAT");
        if (insertAt < 0) insertAt = _chunks.FindIndex(c => c.Type == "IEND");
        if (insertAt < 0) insertAt = _chunks.Count;

        stream.Write(Signature);
        for (int i = 0; i <= _chunks.Count; i++)
        {
            if (i == insertAt)
                foreach (var p in added) { var (t, d) = p.ToChunk(); WriteChunk(stream, t, d); }
            if (i == _chunks.Count) break;
            var (type, data, owner) = _chunks[i];
            // A managed chunk is written back unchanged while its property is still present;
            // removed or replaced properties drop it.
            if (owner is not null && !current.Any(p => ReferenceEquals(p, owner))) continue;
            WriteChunk(stream, type, data);
        }
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        byte[] name = Encoding.ASCII.GetBytes(type);
        Bytes.WriteU32BE(stream, (uint)data.Length);
        stream.Write(name);
        stream.Write(data);
        Bytes.WriteU32BE(stream, Crc32.Compute(name, data));
    }
}
