// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>An image opened for metadata editing: JPEG (Exif APP1) or PNG (text chunks).</summary>
public abstract class ImageFile
{
    public ExifPropertyCollection<ExifProperty> Properties { get; } = new();

    /// <summary>Opens the image in the buffer, chosen by its signature.</summary>
    public static ImageFile FromBuffer(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8) return new JPEGFile(data);
        if (data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(PNGFile.Signature)) return new PNGFile(data);
        if (data.Length >= 4 && (data[0] == 'I' && data[1] == 'I' && data[2] == 42 || data[0] == 'M' && data[1] == 'M' && data[3] == 42))
            throw new NotValidTIFFileException("TIFF images are not opened by this library; only JPEG and PNG are.");
        if (data.Length >= 4 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8')
            throw new NotValidGIFFileException("GIF images are not opened by this library; only JPEG and PNG are.");
        throw new NotValidImageFileException("The data is not a JPEG or PNG image.");
    }

    /// <summary>Writes the whole image, with the current properties, to the stream.</summary>
    public abstract void Save(Stream stream);
}
