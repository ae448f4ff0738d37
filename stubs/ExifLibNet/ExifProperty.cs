// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

using System.Globalization;
using System.Text;

namespace ExifLibrary;

/// <summary>One metadata value of an image: an Exif IFD entry or a PNG text chunk.</summary>
public abstract class ExifProperty
{
    protected ExifProperty(ExifTag tag) => Tag = tag;

    public ExifTag Tag { get; }

    /// <summary>The value in its natural .NET form (string, DateTime, enum, numbers).</summary>
    public abstract object Value { get; }

    public override string ToString() => Value?.ToString() ?? string.Empty;
}

/// <summary>A property that is stored as one TIFF IFD entry.</summary>
internal interface IIfdValue
{
    TiffEntry ToEntry(bool littleEndian);
}

/// <summary>One IFD entry: tag number, field type, count and the value bytes in the file's byte order.</summary>
internal sealed record TiffEntry(ushort Tag, ushort Type, uint Count, byte[] Data)
{
    public const ushort Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5, Undefined = 7;

    public static int TypeSize(ushort type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 or 13 => 4,
        5 or 10 or 12 => 8,
        _ => 0,
    };

    public static TiffEntry AsciiZ(ushort tag, byte[] text)
    {
        var data = new byte[text.Length + 1];
        text.CopyTo(data, 0);
        return new TiffEntry(tag, Ascii, (uint)data.Length, data);
    }
}

/// <summary>Base for properties read from a file: re-saving an untouched one writes its original bytes.</summary>
public abstract class ExifIfdProperty : ExifProperty, IIfdValue
{
    protected ExifIfdProperty(ExifTag tag) : base(tag) { }

    internal TiffEntry? Source { get; init; }

    internal abstract TiffEntry Encode(bool littleEndian);

    TiffEntry IIfdValue.ToEntry(bool littleEndian) => Source ?? Encode(littleEndian);

    internal static string DecodeText(ReadOnlySpan<byte> bytes)
    {
        int n = bytes.Length;
        while (n > 0 && bytes[n - 1] == 0) n--;
        bytes = bytes[..n];
        // UTF-8 covers plain ASCII; bytes that are not valid UTF-8 are read as Latin-1.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }
}

/// <summary>ASCII (type 2) text, written with the given encoding and a terminating NUL.</summary>
public sealed class ExifAscii : ExifIfdProperty
{
    private readonly string _value;

    public ExifAscii(ExifTag tag, string value, Encoding encoding) : base(tag)
    {
        _value = value;
        Encoding = encoding;
    }

    public Encoding Encoding { get; }

    public override object Value => _value;

    internal override TiffEntry Encode(bool littleEndian) => TiffEntry.AsciiZ(TagMap.TagNumber(Tag), Encoding.GetBytes(_value));
}

/// <summary>Text with the 8-byte character-code prefix (UserComment).</summary>
public sealed class ExifEncodedString : ExifIfdProperty
{
    private static readonly byte[] AsciiCode = "ASCII\0\0\0"u8.ToArray();
    private static readonly byte[] UnicodeCode = "UNICODE\0"u8.ToArray();
    private readonly string _value;

    public ExifEncodedString(ExifTag tag, string value, Encoding encoding) : base(tag)
    {
        _value = value;
        Encoding = encoding;
    }

    public Encoding Encoding { get; }

    public override object Value => _value;

    internal override TiffEntry Encode(bool littleEndian)
    {
        byte[] prefix;
        byte[] text;
        if (Encoding.CodePage is 1200 or 1201)
        {
            // UTF-16 follows the byte order of the TIFF block it is stored in.
            prefix = UnicodeCode;
            text = (littleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode).GetBytes(_value);
        }
        else if (Encoding.CodePage == 20127)
        {
            prefix = AsciiCode;
            text = Encoding.ASCII.GetBytes(_value);
        }
        else
        {
            // Undefined character code: eight zero bytes, then the text in the given encoding.
            prefix = new byte[8];
            text = Encoding.GetBytes(_value);
        }
        var data = new byte[prefix.Length + text.Length];
        prefix.CopyTo(data, 0);
        text.CopyTo(data, prefix.Length);
        return new TiffEntry(TagMap.TagNumber(Tag), TiffEntry.Undefined, (uint)data.Length, data);
    }

    internal static ExifEncodedString Decode(ExifTag tag, TiffEntry entry, bool littleEndian)
    {
        var data = entry.Data;
        if (data.Length < 8)
            return new ExifEncodedString(tag, DecodeText(data), Encoding.UTF8) { Source = entry };
        var prefix = data.AsSpan(0, 8);
        var rest = data.AsSpan(8);
        string text;
        Encoding enc;
        if (prefix.SequenceEqual(UnicodeCode))
        {
            enc = littleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode;
            text = enc.GetString(rest).TrimEnd('\0');
        }
        else if (prefix.SequenceEqual(AsciiCode))
        {
            enc = Encoding.ASCII;
            text = Encoding.ASCII.GetString(rest).TrimEnd('\0');
        }
        else
        {
            enc = Encoding.UTF8;
            text = DecodeText(rest);
        }
        return new ExifEncodedString(tag, text, enc) { Source = entry };
    }
}

/// <summary>Date and time stored as ASCII "yyyy:MM:dd HH:mm:ss".</summary>
public sealed class ExifDateTime : ExifIfdProperty
{
    private const string Format = "yyyy:MM:dd HH:mm:ss";
    private readonly DateTime _value;

    public ExifDateTime(ExifTag tag, DateTime value) : base(tag) => _value = value;

    /// <summary>DateTime.MinValue when the stored text is not a valid date.</summary>
    public override object Value => _value;

    internal override TiffEntry Encode(bool littleEndian)
        => TiffEntry.AsciiZ(TagMap.TagNumber(Tag), Encoding.ASCII.GetBytes(_value.ToString(Format, CultureInfo.InvariantCulture)));

    internal static ExifDateTime Decode(ExifTag tag, TiffEntry entry)
    {
        string text = DecodeText(entry.Data).Trim();
        var value = DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTime.MinValue;
        return new ExifDateTime(tag, value) { Source = entry };
    }
}

/// <summary>GPS latitude or longitude as three rationals: degrees, minutes, seconds.</summary>
public sealed class GPSLatitudeLongitude : ExifIfdProperty
{
    public GPSLatitudeLongitude(ExifTag tag, float degrees, float minutes, float seconds) : base(tag)
    {
        Degrees = degrees;
        Minutes = minutes;
        Seconds = seconds;
    }

    public float Degrees { get; }
    public float Minutes { get; }
    public float Seconds { get; }

    public override object Value => new[] { Degrees, Minutes, Seconds };

    internal override TiffEntry Encode(bool littleEndian)
    {
        var data = new byte[24];
        float[] parts = [Degrees, Minutes, Seconds];
        for (int i = 0; i < 3; i++)
        {
            // Whole values are stored over 1, others to four decimals over 10000.
            double v = parts[i];
            (uint num, uint den) = v == Math.Floor(v) ? ((uint)v, 1u) : ((uint)Math.Round(v * 10000d), 10000u);
            Bytes.PutU32(data, i * 8, num, littleEndian);
            Bytes.PutU32(data, i * 8 + 4, den, littleEndian);
        }
        return new TiffEntry(TagMap.TagNumber(Tag), TiffEntry.Rational, 3, data);
    }

    internal static GPSLatitudeLongitude Decode(ExifTag tag, TiffEntry entry, bool littleEndian)
    {
        float Part(int i) => (float)Bytes.U32(entry.Data, i * 8, littleEndian) / Bytes.U32(entry.Data, i * 8 + 4, littleEndian);
        return new GPSLatitudeLongitude(tag, Part(0), Part(1), Part(2)) { Source = entry };
    }
}

/// <summary>A one-letter ASCII value named by an enum (the GPS references).</summary>
public sealed class ExifEnumProperty<T> : ExifIfdProperty where T : struct, Enum
{
    private readonly T _value;

    public ExifEnumProperty(ExifTag tag, T value) : base(tag) => _value = value;

    public override object Value => _value;

    internal override TiffEntry Encode(bool littleEndian)
        => TiffEntry.AsciiZ(TagMap.TagNumber(Tag), [(byte)Convert.ToInt32(_value, CultureInfo.InvariantCulture)]);

    internal static bool TryDecode(ExifTag tag, TiffEntry entry, out ExifEnumProperty<T>? property)
    {
        property = null;
        string text = DecodeText(entry.Data).Trim();
        if (text.Length != 1) return false;
        foreach (var v in Enum.GetValues<T>())
        {
            if (Convert.ToInt32(v, CultureInfo.InvariantCulture) == text[0])
            {
                property = new ExifEnumProperty<T>(tag, v) { Source = entry };
                return true;
            }
        }
        return false;
    }
}

/// <summary>An entry this library does not interpret; kept byte for byte.</summary>
internal sealed class ExifRawProperty : ExifIfdProperty
{
    public ExifRawProperty(ExifTag tag, TiffEntry entry) : base(tag) => Source = entry;

    public override object Value => Source!.Data.ToArray();

    internal override TiffEntry Encode(bool littleEndian) => Source!;
}

/// <summary>Latin-1 PNG text chunk: tEXt, or zTXt when compressed.</summary>
public class PNGText : ExifProperty
{
    public PNGText(ExifTag tag, string keyword, string text, bool compressed) : base(tag)
    {
        Keyword = keyword;
        Text = text;
        Compressed = compressed;
    }

    public string Keyword { get; }
    public string Text { get; }
    public bool Compressed { get; }

    public override object Value => Text;

    internal virtual (string Type, byte[] Data) ToChunk()
    {
        var ms = new MemoryStream();
        ms.Write(Encoding.Latin1.GetBytes(Keyword));
        ms.WriteByte(0);
        if (Compressed)
        {
            ms.WriteByte(0);
            ms.Write(Zlib.Compress(Encoding.Latin1.GetBytes(Text)));
            return ("zTXt", ms.ToArray());
        }
        ms.Write(Encoding.Latin1.GetBytes(Text));
        return ("tEXt", ms.ToArray());
    }
}

/// <summary>UTF-8 PNG text chunk (iTXt) with language tag and translated keyword.</summary>
public sealed class PNGInternationalText : PNGText
{
    public PNGInternationalText(ExifTag tag, string keyword, string text, bool compressed, string languageTag, string translatedKeyword)
        : base(tag, keyword, text, compressed)
    {
        LanguageTag = languageTag;
        TranslatedKeyword = translatedKeyword;
    }

    public string LanguageTag { get; }
    public string TranslatedKeyword { get; }

    internal override (string Type, byte[] Data) ToChunk()
    {
        var ms = new MemoryStream();
        ms.Write(Encoding.Latin1.GetBytes(Keyword));
        ms.WriteByte(0);
        ms.WriteByte(Compressed ? (byte)1 : (byte)0);
        ms.WriteByte(0);
        ms.Write(Encoding.ASCII.GetBytes(LanguageTag));
        ms.WriteByte(0);
        ms.Write(Encoding.UTF8.GetBytes(TranslatedKeyword));
        ms.WriteByte(0);
        byte[] text = Encoding.UTF8.GetBytes(Text);
        ms.Write(Compressed ? Zlib.Compress(text) : text);
        return ("iTXt", ms.ToArray());
    }
}
