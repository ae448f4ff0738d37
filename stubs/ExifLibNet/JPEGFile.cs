// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>
/// A JPEG file: the marker segments before SOS are kept in order, the Exif APP1 segment is read
/// into <see cref="ImageFile.Properties"/>, and everything from SOS on is kept byte for byte.
/// </summary>
internal sealed class JPEGFile : ImageFile
{
    private static readonly byte[] ExifHeader = "Exif\0\0"u8.ToArray();

    private readonly List<(byte Marker, byte[]? Payload)> _segments = [];
    private readonly byte[] _tail;
    private readonly int _exifIndex = -1;
    private readonly bool _littleEndian = true;
    private readonly byte[]? _thumbnail;

    public JPEGFile(byte[] data)
    {
        int i = 2;
        byte[]? tail = null;
        while (tail is null)
        {
            if (i + 2 > data.Length) throw new NotValidJPEGFileException("The JPEG file ends before its image data (no SOS marker).");
            if (data[i] != 0xFF) throw new NotValidJPEGFileException($"No JPEG marker at offset {i}.");
            // Fill bytes: a marker may be preceded by any number of 0xFF.
            if (data[i + 1] == 0xFF) { i++; continue; }
            byte marker = data[i + 1];
            if (marker is 0xDA or 0xD9)
            {
                // Start of scan (or an image with no scan): the rest of the file is kept as it is.
                tail = data.AsSpan(i).ToArray();
                break;
            }
            if (marker is 0x01 or (>= 0xD0 and <= 0xD7))
            {
                _segments.Add((marker, null));
                i += 2;
                continue;
            }
            if (i + 4 > data.Length) throw new NotValidJPEGFileException($"The JPEG segment at offset {i} is cut off.");
            int length = (data[i + 2] << 8) | data[i + 3];
            if (length < 2 || i + 2 + length > data.Length) throw new NotValidJPEGFileException($"The JPEG segment at offset {i} has an invalid length.");
            var payload = data.AsSpan(i + 4, length - 2).ToArray();
            if (marker == 0xE1 && _exifIndex < 0 && payload.AsSpan().StartsWith(ExifHeader))
            {
                _exifIndex = _segments.Count;
                var props = ExifBlock.Read(payload[ExifHeader.Length..], out _littleEndian, out _thumbnail);
                foreach (var p in props) Properties.Set(p);
            }
            _segments.Add((marker, payload));
            i += 2 + length;
        }
        _tail = tail;
    }

    public override void Save(Stream stream)
    {
        var segments = new List<(byte Marker, byte[]? Payload)>(_segments);
        bool hasExif = Properties.Count > 0 || _thumbnail is not null;
        byte[]? exif = null;
        if (hasExif)
        {
            byte[] tiff = ExifBlock.Write(Properties, _littleEndian, _thumbnail);
            exif = new byte[ExifHeader.Length + tiff.Length];
            ExifHeader.CopyTo(exif, 0);
            tiff.CopyTo(exif, ExifHeader.Length);
            if (exif.Length + 2 > ushort.MaxValue) throw new InvalidOperationException("The Exif data is larger than one JPEG segment (64 KB).");
        }

        if (_exifIndex >= 0)
        {
            // The Exif segment keeps its place; with no properties left it is dropped.
            if (exif is not null) segments[_exifIndex] = (0xE1, exif);
            else segments.RemoveAt(_exifIndex);
        }
        else if (exif is not null)
        {
            // A new Exif segment goes after a leading JFIF APP0, else first.
            int at = segments.Count > 0 && segments[0].Marker == 0xE0 ? 1 : 0;
            segments.Insert(at, (0xE1, exif));
        }

        stream.WriteByte(0xFF);
        stream.WriteByte(0xD8);
        foreach (var (marker, payload) in segments)
        {
            stream.WriteByte(0xFF);
            stream.WriteByte(marker);
            if (payload is null) continue;
            int length = payload.Length + 2;
            stream.WriteByte((byte)(length >> 8));
            stream.WriteByte((byte)length);
            stream.Write(payload);
        }
        stream.Write(_tail);
    }
}
