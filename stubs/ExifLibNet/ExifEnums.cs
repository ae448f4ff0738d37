// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>
/// Image file directories. A tag's <see cref="ExifTag"/> value is the directory base plus the
/// 16-bit tag number, so the directory of any tag, known or not, follows from its value.
/// </summary>
public enum IFD
{
    Zeroth = 100000,
    EXIF = 200000,
    GPS = 300000,
    Interop = 400000,
    First = 500000,
}

/// <summary>Tags GarbeNex reads or writes: Exif tags by directory, then the PNG text keywords.</summary>
public enum ExifTag
{
    ImageDescription = IFD.Zeroth + 0x010E,
    Make = IFD.Zeroth + 0x010F,
    Model = IFD.Zeroth + 0x0110,
    Software = IFD.Zeroth + 0x0131,
    DateTime = IFD.Zeroth + 0x0132,
    Artist = IFD.Zeroth + 0x013B,
    Copyright = IFD.Zeroth + 0x8298,

    DateTimeOriginal = IFD.EXIF + 0x9003,
    DateTimeDigitized = IFD.EXIF + 0x9004,
    UserComment = IFD.EXIF + 0x9286,
    BodySerialNumber = IFD.EXIF + 0xA431,

    GPSLatitudeRef = IFD.GPS + 0x0001,
    GPSLatitude = IFD.GPS + 0x0002,
    GPSLongitudeRef = IFD.GPS + 0x0003,
    GPSLongitude = IFD.GPS + 0x0004,

    PNGTitle = 900001,
    PNGAuthor = 900002,
    PNGDescription = 900003,
    PNGCopyright = 900004,
    PNGSoftware = 900005,
    PNGComment = 900006,
    PNGCreationTime = 900007,
}

/// <summary>GPS latitude reference; the value is the ASCII letter stored in the file.</summary>
public enum GPSLatitudeRef
{
    North = 'N',
    South = 'S',
}

/// <summary>GPS longitude reference; the value is the ASCII letter stored in the file.</summary>
public enum GPSLongitudeRef
{
    East = 'E',
    West = 'W',
}

internal static class TagMap
{
    private const int DirectorySpan = 100000;

    /// <summary>Directory of an Exif tag; false for PNG text tags.</summary>
    public static bool TryGetIfd(ExifTag tag, out IFD ifd)
    {
        int v = (int)tag;
        ifd = (IFD)(v / DirectorySpan * DirectorySpan);
        return ifd is IFD.Zeroth or IFD.EXIF or IFD.GPS or IFD.Interop or IFD.First;
    }

    public static ushort TagNumber(ExifTag tag) => (ushort)((int)tag % DirectorySpan);

    public static ExifTag Compose(IFD ifd, ushort number) => (ExifTag)((int)ifd + number);

    /// <summary>PNG text keywords GarbeNex manages, by tag.</summary>
    public static readonly IReadOnlyDictionary<string, ExifTag> PngKeywords = new Dictionary<string, ExifTag>(StringComparer.Ordinal)
    {
        ["Title"] = ExifTag.PNGTitle,
        ["Author"] = ExifTag.PNGAuthor,
        ["Description"] = ExifTag.PNGDescription,
        ["Copyright"] = ExifTag.PNGCopyright,
        ["Software"] = ExifTag.PNGSoftware,
        ["Comment"] = ExifTag.PNGComment,
        ["Creation Time"] = ExifTag.PNGCreationTime,
    };
}
