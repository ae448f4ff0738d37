/*
 * Reads and writes the descriptive metadata of JPEG, TIFF, PNG and GIF images, mapping it to and
 * from one MediaMetadata object. Read and Write check the stream size, copy the whole stream into
 * a byte array, and dispatch on the container type to a per-format routine. Reads fill the logical
 * fields first and then add a raw list of every tag MetadataExtractor finds. Writes build a new
 * byte array and copy it to the output, so the input stream is never changed. In every writer, a
 * null field means "leave as is", an empty string means "remove", and any other value replaces the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExifLibrary;
using MetadataExtractor;
using MetadataExtractor.Formats.Iptc;
using MetadataExtractor.Formats.Xmp;
using GarbeNex.Core.Engine.Media.Containers;
using XmpCore;
using XmpCore.Options;

namespace GarbeNex.Core.Engine.Media.Providers;

/// <summary>
/// 静止画（JPEG / PNG / TIFF / GIF）のメタデータプロバイダ。
/// 読込は Exif を ExifLibrary（TIFF は自前の IFD 走査）、IPTC-IIM / XMP と原物一覧を MetadataExtractor で行う。
/// 書込は Exif 層を ExifLibrary、IPTC / XMP 層を既存バイト列へのパッチ編集（JpegSegmentReader / TiffIfdCodec / IptcBlockCodec）と
/// XmpCore で行う。
/// </summary>
public sealed class ImageMetadataProvider : IMediaMetadataProvider
{
    /// <summary>
    /// Dublin Core namespace URI, used for every dc:title, dc:description, dc:rights, dc:creator
    /// and dc:subject lookup and edit in XMP.
    /// </summary>
    private const string Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>
    /// Exactly the four containers that Read and Write dispatch on; any other type makes them throw
    /// UnsupportedMediaContainerException.
    /// </summary>
    public IReadOnlyCollection<MediaContainerType> Supported { get; } = new[]
    {
        MediaContainerType.Jpeg, MediaContainerType.Png, MediaContainerType.Tiff, MediaContainerType.Gif,
    };

    // ---------------- Read ----------------

    public MediaMetadata Read(Stream input, MediaContainerType container)
    {
        // The size check runs before ReadAll, so an oversized seekable stream is rejected before
        // it is buffered.
        ThrowIfImageTooLarge(input);
        byte[] bytes = ReadAll(input);
        return container switch
        {
            MediaContainerType.Jpeg => ReadJpeg(bytes),
            MediaContainerType.Tiff => ReadTiff(bytes),
            MediaContainerType.Png => ReadPng(bytes),
            MediaContainerType.Gif => ReadGif(bytes),
            _ => throw new UnsupportedMediaContainerException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick($"ImageMetadataProvider は {container} を扱えません", $"ImageMetadataProvider cannot handle {container}.")),
        };
    }

    /// <summary>
    /// ExifLibrary supplies the Exif text, date, camera and GPS fields. Then ReadIptcXmpInto fills
    /// Title, place and keywords, which Exif does not set, and appends the raw tag list.
    /// </summary>
    private static MediaMetadata ReadJpeg(byte[] bytes)
    {
        var img = LoadImage(bytes);

        var meta = new MediaMetadata();
        ReadExifInto(meta, img, textFields: true, cameraFields: true);
        // Exif 層は ExifLibrary、IPTC/XMP 層は MetadataExtractor で読む
        ReadIptcXmpInto(meta, bytes);

        return meta;
    }

    /// <summary>
    /// A TIFF file is itself an IFD structure, so tags are read directly through TiffIfdCodec, and
    /// ExifLibrary is not used.
    /// </summary>
    private static MediaMetadata ReadTiff(byte[] bytes)
    {
        // The UserComment UNICODE payload is stored in the file's own byte order, so the decoder
        // needs the TIFF header's endianness.
        bool littleEndian = TiffIfdCodec.IsLittleEndian(bytes);
        var meta = new MediaMetadata
        {
            // TIFF は独自 IFD 走査。baseline IFD0 = ImageDescription/Software/Artist/Copyright、
            // Exif サブ IFD = UserComment/日付/機材シリアル、GPS サブ IFD = 緯度経度。
            Description = TiffAscii(bytes, 270),
            Software = TiffAscii(bytes, 305),
            Author = TiffAscii(bytes, 315),
            Copyright = TiffAscii(bytes, 0x8298),
            Comment = DecodeUserComment(TiffIfdCodec.ReadSubIfdTagValue(bytes, 0x8769, 0x9286), littleEndian),
        };
        // The Exif sub-IFD DateTimeOriginal (0x9003) is preferred; the baseline IFD0 DateTime
        // (306) is only the fallback when it is absent or does not parse.
        meta.DateTaken = ParseExifAsciiDate(TiffSubAscii(bytes, 0x8769, 0x9003))
            ?? ParseExifAsciiDate(TiffAscii(bytes, 306));
        ReadTiffCameraGpsInto(meta, bytes);
        // IPTC-NAA / XMP も読む
        ReadIptcXmpInto(meta, bytes);
        return meta;
    }

    /// <summary>
    /// Shared by the TIFF reader and the PNG eXIf reader, because an eXIf chunk holds a bare TIFF
    /// structure. 0x8769 points to the Exif sub-IFD and 0x8825 to the GPS sub-IFD.
    /// </summary>
    private static void ReadTiffCameraGpsInto(MediaMetadata meta, byte[] tiff)
    {
        bool le = TiffIfdCodec.IsLittleEndian(tiff);
        meta.CameraMake = TiffAscii(tiff, 0x010F);
        meta.CameraModel = TiffAscii(tiff, 0x0110);
        meta.CameraSerial = TiffSubAscii(tiff, 0x8769, 0xA431);
        string? latRef = TiffSubAscii(tiff, 0x8825, 0x0001), lonRef = TiffSubAscii(tiff, 0x8825, 0x0003);
        byte[]? latV = TiffIfdCodec.ReadSubIfdTagValue(tiff, 0x8825, 0x0002);
        byte[]? lonV = TiffIfdCodec.ReadSubIfdTagValue(tiff, 0x8825, 0x0004);
        // Each coordinate is three TIFF RATIONALs (degrees, minutes, seconds) of 8 bytes each, so
        // at least 24 bytes are needed. Shorter values leave Location unset.
        if (latV is not null && latV.Length >= 24 && lonV is not null && lonV.Length >= 24)
        {
            double[] la = TiffIfdCodec.ReadRationals(latV, le), lo = TiffIfdCodec.ReadRationals(lonV, le);
            // Worked example: values 35, 30 and 36 give 35 + 30/60 + 36/3600 = 35.51 degrees.
            double lat = la[0] + la[1] / 60d + la[2] / 3600d, lon = lo[0] + lo[1] / 60d + lo[2] / 3600d;
            // A zero denominator can produce NaN or infinity, and such a location is dropped
            // rather than stored.
            if (double.IsFinite(lat) && double.IsFinite(lon))
            {
                // The sign comes only from the reference tags, because the rationals are unsigned.
                // A missing ref leaves the value positive.
                if (latRef == "S") lat = -lat;
                if (lonRef == "W") lon = -lon;
                meta.Location = new MediaGeoLocation(lat, lon);
            }
        }
    }

    private static string? TiffAscii(byte[] tiff, ushort tag) => DecodeAsciiZ(TiffIfdCodec.ReadIfd0TagValue(tiff, tag));
    private static string? TiffSubAscii(byte[] tiff, ushort pointerTag, ushort tag) => DecodeAsciiZ(TiffIfdCodec.ReadSubIfdTagValue(tiff, pointerTag, tag));
    /// <summary>
    /// Strips trailing NUL padding and then decodes as UTF-8, so values written by AsciiZ,
    /// including non-ASCII text, read back unchanged. A value that is all NULs becomes null through
    /// Normalize.
    /// </summary>
    private static string? DecodeAsciiZ(byte[]? value)
    {
        if (value is null || value.Length == 0) return null;
        int n = value.Length;
        while (n > 0 && value[n - 1] == 0) n--;
        return Normalize(Encoding.UTF8.GetString(value, 0, n));
    }

    /// <summary>
    /// An Exif UserComment starts with an 8-byte character-code prefix. A value of 8 bytes or fewer
    /// has no text and yields null.
    /// </summary>
    private static string? DecodeUserComment(byte[]? value, bool littleEndian)
    {
        if (value is null || value.Length <= 8) return null;
        string prefix = Encoding.ASCII.GetString(value, 0, 8);
        var rest = value.AsSpan(8);
        string text;
        // UNICODE text uses the UTF-16 byte order of the enclosing TIFF, the same rule
        // BuildUserCommentBytes uses when writing. Any prefix that is neither UNICODE nor ASCII
        // falls back to UTF-8.
        if (prefix.StartsWith("UNICODE", StringComparison.Ordinal)) text = (littleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode).GetString(rest);
        else if (prefix.StartsWith("ASCII", StringComparison.Ordinal)) text = Encoding.ASCII.GetString(rest);
        else text = Encoding.UTF8.GetString(rest);
        return Normalize(text.TrimEnd('\0'));
    }

    /// <summary>
    /// Exif dates have no time zone, so the parsed clock time is wrapped with a zero offset.
    /// Date-only values ("yyyy:MM:dd") are accepted too, and anything else gives null.
    /// </summary>
    private static DateTimeOffset? ParseExifAsciiDate(string? text)
        => string.IsNullOrEmpty(text) ? null
            : DateTime.TryParseExact(text.Trim(), new[] { "yyyy:MM:dd HH:mm:ss", "yyyy:MM:dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? new DateTimeOffset(dt.Ticks, TimeSpan.Zero) : null;

    private static MediaMetadata ReadPng(byte[] bytes)
    {
        // ExifLibrary exposes the PNG tEXt/iTXt chunks under PNG-specific ExifTag values. This
        // line throws CorruptMediaContainerException when the file cannot be parsed.
        var img = LoadImage(bytes);              // PNG テキストチャンク由来の論理フィールド

        var meta = new MediaMetadata
        {
            Title = GetString(img, ExifTag.PNGTitle),
            Author = GetString(img, ExifTag.PNGAuthor),
            Description = GetString(img, ExifTag.PNGDescription),
            Copyright = GetString(img, ExifTag.PNGCopyright),
            Software = GetString(img, ExifTag.PNGSoftware),
            Comment = GetString(img, ExifTag.PNGComment),
            DateTaken = ParsePngDate(GetString(img, ExifTag.PNGCreationTime)),
        };

        // eXIf チャンクの生バイトを自力で TIFF として解析し、位置情報・機材情報を読む。
        byte[]? exif = PngChunkCodec.GetChunk(bytes, "eXIf");
        // A PNG without an eXIf chunk simply has no camera or location fields.
        if (exif is not null)
        {
            // 解析に失敗しても位置情報・機材情報が欠けるだけで続行する。
            try { ReadTiffCameraGpsInto(meta, exif); }
            catch (Exception ex) { GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "ImageMetadataProvider.ReadPng", "eXIf 解析失敗 (位置情報/機材は未取得のまま続行)"); }
        }

        // PNG has no IPTC/XMP reading here; only the raw tag list is collected.
        AppendRawTags(meta, bytes);              // 全ディレクトリのタグの原物一覧
        return meta;
    }

    private static MediaMetadata ReadGif(byte[] bytes)
    {
        // GIF carries only comment extensions, so Comment is the single logical field that a read
        // can fill.
        var meta = new MediaMetadata { Comment = Normalize(GifCommentCodec.ReadComment(bytes)) };
        AppendRawTags(meta, bytes);
        return meta;
    }

    // --------- Exif 層（位置情報・Exif 由来の論理フィールド：v1 対応） ---------

    private static void ReadExifInto(MediaMetadata meta, ImageFile img, bool textFields, bool cameraFields)
    {
        // The flags let a caller read only one group; ReadJpeg turns both on.
        if (textFields)
        {
            meta.Comment = GetString(img, ExifTag.UserComment);
            meta.Author = GetString(img, ExifTag.Artist);
            meta.Copyright = GetString(img, ExifTag.Copyright);
            meta.Description = GetString(img, ExifTag.ImageDescription);
            meta.Software = GetString(img, ExifTag.Software);
            // Falls through DateTimeOriginal, then DateTimeDigitized, then DateTime. GetDateTime
            // treats DateTime.MinValue as missing, so an empty tag moves on to the next one.
            meta.DateTaken = GetDateTime(img, ExifTag.DateTimeOriginal)
                             ?? GetDateTime(img, ExifTag.DateTimeDigitized)
                             ?? GetDateTime(img, ExifTag.DateTime);
        }
        if (cameraFields)
        {
            meta.CameraMake = GetString(img, ExifTag.Make);
            meta.CameraModel = GetString(img, ExifTag.Model);
            meta.CameraSerial = GetString(img, ExifTag.BodySerialNumber);
            meta.Location = ReadGps(img);
        }
    }

    // --------- IPTC / XMP 層 ---------

    private static void ReadIptcXmpInto(MediaMetadata meta, byte[] bytes)
    {
        // Any exception from MetadataExtractor is logged and swallowed. The fields already read
        // from Exif or TIFF stay, but IPTC/XMP fields and raw tags from the failing parse may be
        // partly filled.
        try
        {
            // MetadataExtractor reads the same bytes again from a new MemoryStream, independent of
            // the ExifLibrary parse.
            foreach (var dir in MetadataExtractor.ImageMetadataReader.ReadMetadata(new MemoryStream(bytes)))
            {
                if (dir is IptcDirectory iptc)
                {
                    // "??=" keeps the first value found. Whichever of the IPTC or XMP directories
                    // is enumerated first supplies Title.
                    meta.Title ??= Normalize(iptc.GetString(IptcDirectory.TagObjectName));
                    meta.PlaceCity ??= Normalize(iptc.GetString(IptcDirectory.TagCity));
                    meta.PlaceCountry ??= Normalize(iptc.GetString(IptcDirectory.TagCountryOrPrimaryLocationName));
                    // Keywords are taken from one source only: the first directory that adds at
                    // least one entry. If all IPTC keywords are empty, the list stays empty and
                    // XMP dc:subject can still fill it.
                    if (meta.Keywords.Count == 0)
                    {
                        // IPTC Keywords は複数値（配列）の場合と単一値の場合がある。
                        object? tagValue = iptc.GetObject(IptcDirectory.TagKeywords);
                        // "and not string" stops a single keyword string from being enumerated
                        // character by character.
                        if (tagValue is System.Collections.IEnumerable many and not string)
                        {
                            foreach (var k in many)
                            {
                                var s = k?.ToString();
                                if (!string.IsNullOrEmpty(s)) meta.Keywords.Add(s!);
                            }
                        }
                        else
                        {
                            var s = tagValue?.ToString();
                            if (!string.IsNullOrEmpty(s)) meta.Keywords.Add(s!);
                        }
                    }
                }
                else if (dir is XmpDirectory xmpDir && xmpDir.XmpMeta is { } xmp)
                {
                    // XMP は XmpCore で dc:title（言語別テキスト）と dc:subject（配列）を参照する。
                    meta.Title ??= Normalize(xmp.GetLocalizedText(Dc, "title", null, "x-default")?.Value);
                    if (meta.Keywords.Count == 0)
                    {
                        // XMP array indices are 1-based, so the loop runs from 1 to n inclusive. A
                        // missing dc:subject counts as 0 items.
                        int n = xmp.CountArrayItems(Dc, "subject");
                        for (int i = 1; i <= n; i++)
                        {
                            var it = xmp.GetArrayItem(Dc, "subject", i)?.Value;
                            if (!string.IsNullOrEmpty(it)) meta.Keywords.Add(it!);
                        }
                    }
                }

                // 全タグ一覧をディレクトリ名付きで並べる。
                foreach (var tag in dir.Tags) meta.Raw.Add(new MediaRawField(dir.Name, tag.Type.ToString(), tag.Name, tag.Description));
            }
        }
        catch (Exception ex)
        {
            // 壊れた画像で MetadataExtractor が例外を投げても Exif 分だけで続行する。
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "ImageMetadataProvider.ReadIptcXmp", "MetadataExtractor 解析失敗 (Exif 分のみで続行)");
        }
    }

    /// <summary>画像ファイルに含まれている全メタデータの原物一覧。MetadataExtractor の全ディレクトリのタグを並べる。</summary>
    private static void AppendRawTags(MediaMetadata meta, byte[] bytes)
    {
        // Only the raw list depends on this parse. A failure is logged and the logical fields
        // already set stay as they are.
        try
        {
            foreach (var dir in MetadataExtractor.ImageMetadataReader.ReadMetadata(new MemoryStream(bytes)))
                foreach (var tag in dir.Tags)
                    meta.Raw.Add(new MediaRawField(dir.Name, tag.Type.ToString(), tag.Name, tag.Description));
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "ImageMetadataProvider.AppendRawTags", "Raw 一覧の取得失敗 (論理フィールドは取得済・続行)");
        }
    }

    // --------- Write ---------

    public void Write(Stream input, Stream output, MediaMetadata metadata, MediaContainerType container, MediaWriteOptions options)
    {
        // Checked before any stream access, so a null metadata argument fails before the input is
        // read.
        ArgumentNullException.ThrowIfNull(metadata);
        ThrowIfImageTooLarge(input);
        byte[] bytes = ReadAll(input);
        byte[] result = container switch
        {
            MediaContainerType.Jpeg => WriteJpeg(bytes, metadata),
            MediaContainerType.Tiff => WriteTiff(bytes, metadata),
            MediaContainerType.Png => WritePng(bytes, metadata),
            MediaContainerType.Gif => WriteGif(bytes, metadata),
            _ => throw new UnsupportedMediaContainerException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick($"ImageMetadataProvider は {container} を扱えません", $"ImageMetadataProvider cannot handle {container}.")),
        };
        // The result is written in one call at the output's current position; neither stream is
        // rewound or closed here.
        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// XMP and APP13 are taken from the original bytes before ExifLibrary rewrites the file.
    /// Whatever such segments the rewritten file holds is then removed, and the newly built ones
    /// are inserted, so each block appears once and reflects the edit.
    /// </summary>
    private static byte[] WriteJpeg(byte[] bytes, MediaMetadata meta)
    {
        // 元の XMP パケットと APP13 を取っておく → Exif 層は ExifLibrary で書く
        // → APP13 と XMP パケットはバイト直編集で再注入する。
        var parsed0 = JpegSegmentReader.Parse(bytes);
        byte[]? origPacket = parsed0.GetXmpPacket();
        byte[]? origApp13 = parsed0.GetApp13Payload();

        var img = LoadImage(bytes);
        ApplyExif(img, meta, textFields: true, cameraFields: true);
        byte[] tmpJpeg = SaveImage(img);                       // Exif 層は反映済み

        // May be null when the source had no APP13 and no IPTC field is requested.
        byte[]? newApp13 = BuildApp13Payload(origApp13, meta);
        // allowCreate is true, so a JPEG with no XMP gains a new packet when any XMP field is
        // requested.
        byte[]? newPacket = BuildXmpPacket(origPacket, meta, allowCreate: true);

        var parsed = JpegSegmentReader.Parse(tmpJpeg);
        parsed.RemoveXmpAndApp13();
        parsed.InsertMetadataSegments(newPacket, newApp13);
        return parsed.Rebuild();
    }

    /// <summary>
    /// Unlike JPEG, ExifLibrary is not used for writing here: every change is a byte-level IFD edit
    /// on a copy, applied in turn to the result of the previous step.
    /// </summary>
    private static byte[] WriteTiff(byte[] bytes, MediaMetadata meta)
    {
        // TIFF 形式のカメラ RAW は編集すると現像ソフトで破損扱いになるため、検出して編集を拒否する
        bool rawDerivative;
        // The probe uses its own MemoryStream over the same bytes, so the later edits see the
        // buffer unchanged.
        using (var probe = new MemoryStream(bytes)) rawDerivative = CameraRawDetector.IsDisguisedRaw(probe);
        if (rawDerivative) throw new UnsupportedMediaContainerException(
            GarbeNex.Core.Localization.UiLocaleHelper.Pick("カメラ RAW (TIFF 偽装) のため編集しません (現像ソフトでの破損扱いを防ぐ安全側・doc49 追加6)", "Not edited: this is a camera RAW file in TIFF disguise (editing is blocked so that RAW development software does not treat it as corrupt)."));
        // Baseline text, camera, Exif sub-IFD and GPS edits come first. The IPTC and XMP originals
        // below are read from the unedited bytes but written into this edited result.
        byte[] result = ApplyTiffMetadata(bytes, meta, textFields: true);

        // IPTC-IIM（baseline tag 0x83BB）→ IIM バイト列直編集
        if (HasIptcField(meta))
        {
            byte[]? origIim = TiffIfdCodec.ReadIfd0TagValue(bytes, 0x83BB);
            var datasets = origIim is not null ? IptcBlockCodec.ParseIim(origIim) : new List<IptcBlockCodec.Dataset>();
            datasets = IptcBlockCodec.ApplyManagedFields(datasets, meta.Title, KeywordsArg(meta), meta.PlaceCity, meta.PlaceCountry);
            // Type 7 is TIFF UNDEFINED, so the IIM block is stored as opaque bytes.
            result = TiffIfdCodec.SetIfd0Tag(result, 0x83BB, 7, IptcBlockCodec.BuildIim(datasets));
        }

        // XMP（tag 0x02BC）→ 既存パケットがあるときだけ XmpCore で編集して書き戻す
        if (HasXmpField(meta))
        {
            // An XMP packet is only rewritten when the file already has one; a TIFF without one
            // gets no new packet.
            byte[]? origPacket = TiffIfdCodec.ReadIfd0TagValue(bytes, 0x02BC);
            if (origPacket is not null)
            {
                byte[]? newPacket = BuildXmpPacket(origPacket, meta, allowCreate: false);
                // newPacket cannot be null here: origPacket is non-null and HasXmpField is true,
                // so BuildXmpPacket returns a serialized buffer. Type 1 is TIFF BYTE.
                result = TiffIfdCodec.SetIfd0Tag(result, 0x02BC, 1, newPacket!);
            }
        }

        return result;
    }

    // 画像の一次メタデータ（IFD0 baseline と Exif サブ IFD・GPS サブ IFD）を書く。
    // textFields が false のときは機材情報・位置情報だけを書く。
    private static byte[] ApplyTiffMetadata(byte[] tiff, MediaMetadata meta, bool textFields)
    {
        // Order matters only because each call returns a new array that the next call must take.
        // Every edit is applied to the latest tiff.
        if (textFields)
        {
            tiff = ApplyTiffIfd0Text(tiff, 0x010E, meta.Description);
            tiff = ApplyTiffIfd0Text(tiff, 0x0131, meta.Software);
            tiff = ApplyTiffIfd0Text(tiff, 0x013B, meta.Author);
            tiff = ApplyTiffIfd0Text(tiff, 0x8298, meta.Copyright);
        }
        tiff = ApplyTiffIfd0Text(tiff, 0x010F, meta.CameraMake);
        tiff = ApplyTiffIfd0Text(tiff, 0x0110, meta.CameraModel);

        // Endianness is read again from the edited buffer so the multi-byte values below match the
        // file's byte order.
        bool le = TiffIfdCodec.IsLittleEndian(tiff);
        // A null Value in an edit tuple asks SetSubIfdTags to drop that tag. This is how an empty
        // Comment or CameraSerial removes the tag.
        var exifEdits = new List<(ushort Tag, ushort Type, byte[]? Value)>();
        // Type 7 (UNDEFINED) for UserComment, type 2 (ASCII) for the date and serial.
        if (textFields && meta.Comment is not null) exifEdits.Add((0x9286, 7, meta.Comment.Length == 0 ? null : BuildUserCommentBytes(meta.Comment, le)));
        // Only the clock part of DateTaken is written, since DateTimeOffset.DateTime drops the
        // offset. DateTaken can be set here but never removed.
        if (textFields && meta.DateTaken is not null) exifEdits.Add((0x9003, 2, AsciiZ(meta.DateTaken.Value.DateTime.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))));
        if (meta.CameraSerial is not null) exifEdits.Add((0xA431, 2, meta.CameraSerial.Length == 0 ? null : AsciiZ(meta.CameraSerial)));
        if (exifEdits.Count > 0) tiff = TiffIfdCodec.SetSubIfdTags(tiff, 0x8769, exifEdits);

        // RemoveLocation takes priority: the whole GPS pointer is dropped, and Location is
        // ignored.
        if (meta.RemoveLocation) tiff = TiffIfdCodec.RemoveIfd0Tag(tiff, 0x8825);
        else if (meta.Location is { } loc)
        {
            // The range is checked before any GPS bytes are built, so an out-of-range value throws
            // MediaEditException and no output is produced.
            if (Math.Abs(loc.Latitude) > 90 || Math.Abs(loc.Longitude) > 180)
                throw new MediaEditException(
                    GarbeNex.Core.Localization.UiLocaleHelper.Pick($"緯度・経度が範囲外です ({loc.Latitude}, {loc.Longitude})", $"The latitude/longitude is out of range ({loc.Latitude}, {loc.Longitude})."));
            var gps = new List<(ushort, ushort, byte[]?)>
            {
                (0x0000, 1, new byte[] { 2, 3, 0, 0 }),
                (0x0001, 2, AsciiZ(loc.Latitude >= 0 ? "N" : "S")),
                (0x0002, 5, GpsRationalBytes(Math.Abs(loc.Latitude), le)),
                (0x0003, 2, AsciiZ(loc.Longitude >= 0 ? "E" : "W")),
                (0x0004, 5, GpsRationalBytes(Math.Abs(loc.Longitude), le)),
            };
            tiff = TiffIfdCodec.SetSubIfdTags(tiff, 0x8825, gps);
        }
        return tiff;
    }

    /// <summary>
    /// Three-way rule: null leaves the tag, empty removes it, and anything else writes it as a
    /// NUL-terminated ASCII (type 2) value.
    /// </summary>
    private static byte[] ApplyTiffIfd0Text(byte[] tiff, ushort tag, string? value)
    {
        if (value is null) return tiff;
        return value.Length == 0 ? TiffIfdCodec.RemoveIfd0Tag(tiff, tag)
            : TiffIfdCodec.SetIfd0Tag(tiff, tag, 2, AsciiZ(value));
    }

    /// <summary>
    /// Writes the form that DecodeUserComment reads back: the 8-byte "UNICODE\0" prefix followed by
    /// UTF-16 text in the file's byte order, with no terminator.
    /// </summary>
    private static byte[] BuildUserCommentBytes(string text, bool littleEndian)
    {
        byte[] prefix = Encoding.ASCII.GetBytes("UNICODE\0");
        byte[] textBytes = (littleEndian ? Encoding.Unicode : Encoding.BigEndianUnicode).GetBytes(text);
        byte[] v = new byte[prefix.Length + textBytes.Length];
        prefix.CopyTo(v, 0);
        textBytes.CopyTo(v, prefix.Length);
        return v;
    }

    /// <summary>
    /// UTF-8 bytes plus one trailing NUL; for example, "N" becomes 2 bytes.
    /// </summary>
    private static byte[] AsciiZ(string value) { byte[] b = Encoding.UTF8.GetBytes(value), v = new byte[b.Length + 1]; b.CopyTo(v, 0); return v; }

    // GPS 座標 = rational×3（度・分・秒。秒は 1/10000 単位）。
    private static byte[] GpsRationalBytes(double absDegrees, bool littleEndian)
    {
        // Worked example: 35.51 gives 35, 30 and about 36. The result is 35/1, 30/1 and
        // 360000/10000, so seconds keep four decimal places after rounding.
        var (d, m, sec) = ToDms(absDegrees);
        var triples = new[] { ((uint)d, 1u), ((uint)m, 1u), ((uint)Math.Round(sec * 10000d), 10000u) };
        // 24 bytes hold three RATIONALs, each a numerator and denominator of 4 bytes.
        var v = new byte[24];
        for (int i = 0; i < triples.Length; i++)
        {
            WriteU32At(v, i * 8, triples[i].Item1, littleEndian);
            WriteU32At(v, i * 8 + 4, triples[i].Item2, littleEndian);
        }
        return v;
    }

    /// <summary>
    /// Writes one unsigned 32-bit value at the offset: least significant byte first for
    /// little-endian, most significant first for big-endian.
    /// </summary>
    private static void WriteU32At(byte[] buffer, int offset, uint value, bool littleEndian)
    {
        if (littleEndian) { buffer[offset] = (byte)value; buffer[offset + 1] = (byte)(value >> 8); buffer[offset + 2] = (byte)(value >> 16); buffer[offset + 3] = (byte)(value >> 24); }
        else { buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16); buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value; }
    }

    /// <summary>
    /// ExifLibrary rewrites only the text chunks. The eXIf chunk is then set back from the original
    /// bytes, edited only if camera or location fields were requested, so the chunk in the result
    /// always matches this edit.
    /// </summary>
    private static byte[] WritePng(byte[] bytes, MediaMetadata meta)
    {
        // eXIf チャンクが既にある PNG に限り位置情報・機材情報を編集できる。テキスト系の論理フィールドは
        // ExifLibrary で書き、eXIf は自力で TIFF として編集して PngChunkCodec で差し替える。
        byte[]? exifChunk = PngChunkCodec.GetChunk(bytes, "eXIf");
        // Any non-null camera field, a Location, or RemoveLocation counts, so even an empty string
        // (meaning "remove") requires an eXIf chunk.
        bool wantsLocationOrCamera = meta.Location is not null || meta.RemoveLocation
            || meta.CameraMake is not null || meta.CameraModel is not null || meta.CameraSerial is not null;
        if (wantsLocationOrCamera && exifChunk is null)
            throw new MediaEditException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick("PNG は eXIf チャンクが存在する場合のみ位置情報・機材情報を編集できます (eXIf の新規追加はしません)", "In PNG files, location and camera information can be edited only when an eXIf chunk already exists (a new eXIf chunk is never added)."));

        var img = LoadImage(bytes);
        ApplyPngText(img, meta);
        byte[] result = SaveImage(img);

        if (exifChunk is not null)
        {
            byte[] edited = exifChunk;
            // textFields is false because PNG text fields live in the text chunks written above,
            // not in eXIf.
            if (wantsLocationOrCamera) edited = ApplyTiffMetadata(exifChunk, meta, textFields: false);
            result = PngChunkCodec.ReplaceOrInsertChunk(result, "eXIf", edited);
        }
        return result;
    }

    private static byte[] WriteGif(byte[] bytes, MediaMetadata meta)
    {
        // Any non-comment field, even an empty string meaning "remove", is rejected before
        // anything is written.
        if (meta.Title is not null || meta.Author is not null || meta.DateTaken is not null || meta.Copyright is not null
            || meta.Description is not null || meta.Keywords.Count > 0 || meta.Location is not null || meta.RemoveLocation
            || meta.CameraMake is not null || meta.CameraModel is not null || meta.CameraSerial is not null || meta.Software is not null || meta.PlaceCity is not null || meta.PlaceCountry is not null)
            throw new MediaEditException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick("GIF はコメントのみ編集できます (規格上ほかのメタデータ枠がありません)", "In GIF files, only the comment can be edited (the format has no standard container for other metadata)."));
        if (meta.Comment is not null)
            return GifCommentCodec.WriteComment(bytes, meta.Comment);
        // With no comment requested, the original bytes are returned unchanged.
        return bytes;
    }

    // --------- Exif 層 書込（位置情報：v1 対応） ---------

    private static void ApplyExif(ImageFile img, MediaMetadata meta, bool textFields, bool cameraFields)
    {
        var p = img.Properties;
        if (textFields)
        {
            // An empty Comment removes UserComment; a non-empty one replaces it with UTF-16 text
            // through ExifEncodedString.
            if (meta.Comment is not null)
            {
                p.Remove(ExifTag.UserComment);
                if (meta.Comment.Length > 0) p.Set(new ExifEncodedString(ExifTag.UserComment, meta.Comment, Encoding.Unicode));
            }
            SetOrRemoveAscii(p, ExifTag.Artist, meta.Author);
            SetOrRemoveAscii(p, ExifTag.Copyright, meta.Copyright);
            SetOrRemoveAscii(p, ExifTag.ImageDescription, meta.Description);
            SetOrRemoveAscii(p, ExifTag.Software, meta.Software);
            // Only DateTimeOriginal is written, although the reader also falls back to
            // DateTimeDigitized and DateTime. DateTaken is never removed here.
            if (meta.DateTaken is not null) p.Set(new ExifDateTime(ExifTag.DateTimeOriginal, meta.DateTaken.Value.DateTime));
        }
        if (cameraFields)
        {
            SetOrRemoveAscii(p, ExifTag.Make, meta.CameraMake);
            SetOrRemoveAscii(p, ExifTag.Model, meta.CameraModel);
            SetOrRemoveAscii(p, ExifTag.BodySerialNumber, meta.CameraSerial);
            if (meta.RemoveLocation)
            {
                // GPS IFD ごと削除
                p.Remove(IFD.GPS);
            }
            else if (meta.Location is { } loc)
            {
                WriteGps(p, loc);
            }
        }
    }

    /// <summary>
    /// The old tag is removed first, so an empty value leaves the tag absent and a new value never
    /// sits beside a stale one.
    /// </summary>
    private static void SetOrRemoveAscii(ExifPropertyCollection<ExifProperty> p, ExifTag tag, string? value)
    {
        if (value is null) return;
        p.Remove(tag);
        if (value.Length == 0) return;
        // 非 ASCII を含む値も扱えるよう、UTF-8 の各バイトを Latin-1 文字（U+0000〜U+00FF）に写して格納する。
        string latin1 = Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(value));
        p.Set(new ExifAscii(tag, latin1, Encoding.Latin1));
    }

    // PNG テキストチャンクは Latin-1 範囲だけなら PNGText、それ以外は PNGInternationalText に格納する。
    private static void ApplyPngText(ImageFile img, MediaMetadata meta)
    {
        // The second argument is the PNG text keyword stored in the chunk.
        SetOrRemovePngText(img, ExifTag.PNGTitle, "Title", meta.Title);
        SetOrRemovePngText(img, ExifTag.PNGAuthor, "Author", meta.Author);
        SetOrRemovePngText(img, ExifTag.PNGDescription, "Description", meta.Description);
        SetOrRemovePngText(img, ExifTag.PNGCopyright, "Copyright", meta.Copyright);
        SetOrRemovePngText(img, ExifTag.PNGSoftware, "Software", meta.Software);
        SetOrRemovePngText(img, ExifTag.PNGComment, "Comment", meta.Comment);
        // Written as "yyyy-MM-dd HH:mm:ss", the first format ParsePngDate accepts. DateTaken is
        // only ever set, never removed.
        if (meta.DateTaken is not null)
            SetOrRemovePngText(img, ExifTag.PNGCreationTime, "Creation Time", meta.DateTaken.Value.DateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The same null/empty/value rule as SetOrRemoveAscii. A value with any char above U+00FF goes
    /// to an international text chunk, and all other values go to a plain text chunk.
    /// </summary>
    private static void SetOrRemovePngText(ImageFile img, ExifTag tag, string keyword, string? value)
    {
        if (value is null) return;
        img.Properties.Remove(tag);
        if (value.Length == 0) return;
        if (!IsLatin1(value)) img.Properties.Set(new PNGInternationalText(tag, keyword, value, false, "", ""));
        else img.Properties.Set(new PNGText(tag, keyword, value, false));
    }

    private static bool IsLatin1(string value)
    {
        foreach (char c in value) if (c > 0xFF) return false;
        return true;
    }

    /// <summary>
    /// These are the fields the IPTC block carries (title, city, country, keywords) plus an
    /// explicit keyword removal. When this is false, IPTC data is left untouched.
    /// </summary>
    private static bool HasIptcField(MediaMetadata meta)
        => meta.Title is not null || meta.PlaceCity is not null || meta.PlaceCountry is not null || meta.Keywords.Count > 0 || meta.RemoveKeywords;

    private static bool HasXmpField(MediaMetadata meta)
        => meta.Title is not null || meta.Description is not null || meta.Author is not null || meta.Copyright is not null || meta.Keywords.Count > 0 || meta.RemoveKeywords;

    /// <summary>
    /// Encodes three states for ApplyManagedFields: an empty array for RemoveKeywords, the list
    /// when keywords are given, and null when keywords are not part of the edit.
    /// </summary>
    private static IReadOnlyList<string>? KeywordsArg(MediaMetadata meta)
        => meta.RemoveKeywords ? Array.Empty<string>() : (meta.Keywords.Count > 0 ? meta.Keywords : null);

    // APP13 の IPTC-IIM データセットだけを書き換え、ほかの Photoshop リソースは元のまま保つ。
    private static byte[]? BuildApp13Payload(byte[]? origApp13, MediaMetadata meta)
    {
        bool wantsIptc = HasIptcField(meta);

        // With no original APP13 and nothing to write, no APP13 is produced at all.
        if (origApp13 is null && !wantsIptc) return null;
        // When no IPTC field is requested, the original payload is kept byte for byte.
        if (!wantsIptc) return origApp13;

        // resources is null when there is no original APP13; BuildApp13 then receives only the new
        // IIM block.
        var resources = origApp13 is not null ? IptcBlockCodec.ParseApp13(origApp13) : null;
        byte[]? origIim = origApp13 is not null ? IptcBlockCodec.GetIimFromApp13(origApp13) : null;
        var datasets = origIim is not null ? IptcBlockCodec.ParseIim(origIim) : new List<IptcBlockCodec.Dataset>();
        datasets = IptcBlockCodec.ApplyManagedFields(datasets, meta.Title, KeywordsArg(meta), meta.PlaceCity, meta.PlaceCountry);
        return IptcBlockCodec.BuildApp13(resources, IptcBlockCodec.BuildIim(datasets));
    }

    // 既存の XMP パケットを XmpCore で編集する（allowCreate のときは無ければ新規作成する）。
    private static byte[]? BuildXmpPacket(byte[]? origPacket, MediaMetadata meta, bool allowCreate)
    {
        // When no XMP field is requested, the original packet, which may be null, is returned
        // unchanged.
        if (!HasXmpField(meta)) return origPacket;
        if (origPacket is null && !allowCreate) return null;

        try
        {
            // Edits the parsed original when present; otherwise, when allowCreate is true, starts
            // from an empty packet.
            var xmp = origPacket is not null ? XmpMetaFactory.ParseFromBuffer(origPacket, new ParseOptions()) : XmpMetaFactory.Create();

            SetOrDeleteLangAlt(xmp, "title", meta.Title);
            SetOrDeleteLangAlt(xmp, "description", meta.Description);
            SetOrDeleteLangAlt(xmp, "rights", meta.Copyright);

            // dc:creator は既存の項目を削除してから作成者 1 件に置き換える。
            if (meta.Author is not null)
            {
                xmp.DeleteProperty(Dc, "creator");
                // creator is written as an ordered array holding the single author.
                if (meta.Author.Length > 0) xmp.AppendArrayItem(Dc, "creator", new PropertyOptions { IsArray = true, IsArrayOrdered = true }, meta.Author, null);
            }

            // RemoveKeywords wins over any listed keywords. When keywords are given, dc:subject is
            // rebuilt as an unordered array, and empty keywords are skipped.
            if (meta.RemoveKeywords)
            {
                xmp.DeleteProperty(Dc, "subject");
            }
            else if (meta.Keywords.Count > 0)
            {
                xmp.DeleteProperty(Dc, "subject");
                foreach (var k in meta.Keywords.Where(k => k.Length > 0))
                    xmp.AppendArrayItem(Dc, "subject", new PropertyOptions { IsArray = true }, k, null);
            }

            return XmpMetaFactory.SerializeToBuffer(xmp, new SerializeOptions { UseCompactFormat = true });
        }
        catch (XmpException ex)
        {
            // Any XmpCore failure, in parsing or serializing, is reported as MediaEditException
            // with the original exception attached.
            throw new MediaEditException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick("XMP パケットを解析できません: " + ex.Message, "The XMP packet could not be parsed: " + ex.Message), ex);
        }
    }

    /// <summary>
    /// Only the x-default entry is written; an empty value deletes the whole property, including
    /// all of its language entries.
    /// </summary>
    private static void SetOrDeleteLangAlt(IXmpMeta xmp, string property, string? value)
    {
        if (value is null) return;
        if (value.Length == 0) { xmp.DeleteProperty(Dc, property); return; }
        xmp.SetLocalizedText(Dc, property, null, "x-default", value);
    }

    // --------- Exif 層 GPS 読み書きヘルパー ---------

    private static MediaGeoLocation? ReadGps(ImageFile img)
    {
        var lat = img.Properties.Get(ExifTag.GPSLatitude) as GPSLatitudeLongitude;
        var lon = img.Properties.Get(ExifTag.GPSLongitude) as GPSLatitudeLongitude;
        // Both coordinates are required; if either one is missing, no location is returned.
        if (lat is null || lon is null) return null;
        double latD = ToDecimalDegrees(lat);
        double lonD = ToDecimalDegrees(lon);
        if (!double.IsFinite(latD) || !double.IsFinite(lonD)) return null;
        var latRef = img.Properties.Get(ExifTag.GPSLatitudeRef)?.Value;
        var lonRef = img.Properties.Get(ExifTag.GPSLongitudeRef)?.Value;
        // The sign comes only from the ref tags, matching how WriteGps stores absolute values.
        if (latRef is GPSLatitudeRef lr && lr == GPSLatitudeRef.South) latD = -latD;
        if (lonRef is GPSLongitudeRef lor && lor == GPSLongitudeRef.West) lonD = -lonD;
        return new MediaGeoLocation(latD, lonD);
    }

    private static double ToDecimalDegrees(GPSLatitudeLongitude dms)
        => dms.Degrees + dms.Minutes / 60.0 + dms.Seconds / 3600.0;

    /// <summary>
    /// Checks the range, clears the whole GPS IFD so no earlier GPS tags remain, then writes the
    /// absolute degrees and minutes with N/S and E/W refs.
    /// </summary>
    private static void WriteGps(ExifPropertyCollection<ExifProperty> p, MediaGeoLocation location)
    {
        if (Math.Abs(location.Latitude) > 90 || Math.Abs(location.Longitude) > 180)
            throw new MediaEditException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick($"緯度・経度が範囲外です ({location.Latitude}, {location.Longitude})", $"The latitude/longitude is out of range ({location.Latitude}, {location.Longitude})."));
        p.Remove(IFD.GPS);
        var (latDeg, latMin, latSec) = ToDms(Math.Abs(location.Latitude));
        var (lonDeg, lonMin, lonSec) = ToDms(Math.Abs(location.Longitude));
        p.Set(new GPSLatitudeLongitude(ExifTag.GPSLatitude, latDeg, latMin, latSec));
        p.Set(ExifTag.GPSLatitudeRef, location.Latitude >= 0 ? GPSLatitudeRef.North : GPSLatitudeRef.South);
        p.Set(new GPSLatitudeLongitude(ExifTag.GPSLongitude, lonDeg, lonMin, lonSec));
        p.Set(ExifTag.GPSLongitudeRef, location.Longitude >= 0 ? GPSLongitudeRef.East : GPSLongitudeRef.West);
    }

    // 10 進度 → 度・分（整数）と秒（小数）。
    private static (float Degrees, float Minutes, float Seconds) ToDms(double absDegrees)
    {
        // Expects a non-negative value; every caller passes Math.Abs. Example: 35.51 gives deg 35,
        // minutesTotal 30.6, min 30, and sec about 36.
        double deg = Math.Floor(absDegrees);
        double minutesTotal = (absDegrees - deg) * 60.0;
        double min = Math.Floor(minutesTotal);
        double sec = (minutesTotal - min) * 60.0;
        // The float conversion limits precision; GpsRationalBytes then rounds the seconds to
        // 1/10000.
        return ((float)deg, (float)min, (float)sec);
    }

    // --------- 共通 ---------

    private static ImageFile LoadImage(byte[] bytes)
    {
        // Only ExifLibrary's format exceptions become CorruptMediaContainerException; any other
        // exception propagates unchanged.
        try { return ImageFile.FromBuffer(bytes); }
        catch (Exception ex) when (ex is NotValidImageFileException or NotValidJPEGFileException or NotValidPNGFileException or NotValidTIFFileException or NotValidGIFFileException)
        {
            throw new CorruptMediaContainerException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick("画像の解析に失敗しました: " + ex.Message, "Failed to parse the image: " + ex.Message), ex);
        }
    }

    /// <summary>
    /// Serializes the edited ImageFile into a new byte array.
    /// </summary>
    private static byte[] SaveImage(ImageFile img)
    {
        using var ms = new MemoryStream();
        img.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Non-string values and empty strings both give null.
    /// </summary>
    private static string? GetString(ImageFile img, ExifTag tag) => Normalize(img.Properties.Get(tag)?.Value as string);

    private static DateTimeOffset? GetDateTime(ImageFile img, ExifTag tag)
    {
        object? value = img.Properties.Get(tag)?.Value;
        // DateTime.MinValue counts as no value, so the fallback chain in ReadExifInto moves on to
        // the next tag.
        if (value is DateTime dt && dt != DateTime.MinValue)
            return new DateTimeOffset(dt.Ticks, TimeSpan.Zero);
        return null;
    }

    private static DateTimeOffset? ParsePngDate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Tries the format this class writes first, then any invariant-culture date. The result
        // takes a zero offset either way.
        if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var dt)
            || DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
            return new DateTimeOffset(dt.Ticks, TimeSpan.Zero);
        return null;
    }

    // 空文字は「値なし」として null に揃える。
    private static string? Normalize(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Rewinds to the start first, so a stream that has already been read is still copied in full.
    /// This requires a seekable stream.
    /// </summary>
    private static byte[] ReadAll(Stream input)
    {
        input.Position = 0;
        using var ms = new MemoryStream();
        input.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>画像全体をメモリ上に読み込んで処理するため、上限サイズを超える入力は処理前に拒否する。</summary>
    private static void ThrowIfImageTooLarge(Stream input)
    {
        // 64L << 20 is 64 MiB, shown as 64 in the message. The limit applies only to seekable
        // streams, whose Length is known.
        const long MaxBytes = 64L << 20;
        if (input.CanSeek && input.Length > MaxBytes)
            throw new MediaEditException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick($"この画像はサイズが大きすぎるため処理できません（上限: {MaxBytes >> 20}MB）", $"This image is too large to process (limit: {MaxBytes >> 20} MB)."));
    }
}
