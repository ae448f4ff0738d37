/*
 * Reads and writes video metadata for MP4, MOV and AVI containers, with AVI going through the RIFF
 * INFO list. MP4/MOV reading uses ATL's Track and falls back to parsing the moov box directly when
 * ATL throws; a missing location is then filled from udta ©xyz or keyed ISO 6709 data. MP4/MOV
 * writing first tries ATL into the output stream and keeps the result only if the first mdat
 * payload is byte-identical and the output still detects as MP4/MOV. Otherwise, or when forced,
 * when location removal is requested, or when the input exceeds 256 MiB, the output is cleared and
 * IsobmffMetaEditor rewrites the fields instead.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ATL;
using GarbeNex.Core.Engine.Media.Containers;
using GarbeNex.Core.IO;

namespace GarbeNex.Core.Engine.Media.Providers;

/// <summary>
/// 動画メタ: MP4/MOV は ATL.NET で ilst を読み書きし、ATL が失敗した場合や
/// mdat が変化した場合は自前 ilst 編集へフォールバック。AVI は INFO チャンクの書換。
/// 位置情報の削除が有効な場合、256MB を超えるファイル、または自前編集が指定された場合は
/// 自前 ilst 編集経路で保存する。</summary>
public sealed class VideoMetadataProvider : IMediaMetadataProvider
{
    /// <summary>
    /// When true, MP4/MOV writes skip ATL entirely; the parameterless constructor sets it to false.
    /// </summary>
    private readonly bool _forceOwnIsobmffEditor;
    public IReadOnlyCollection<MediaContainerType> Supported { get; } = new[] { MediaContainerType.Mp4, MediaContainerType.Mov, MediaContainerType.Avi };

    public VideoMetadataProvider()
        : this(false)
    {
    }

    public VideoMetadataProvider(bool forceOwnIsobmffEditor)
    {
        _forceOwnIsobmffEditor = forceOwnIsobmffEditor;
    }

    public MediaMetadata Read(Stream input, MediaContainerType container)
        => container == MediaContainerType.Avi ? ReadAvi(input) : ReadIsobmff(input);

    public void Write(Stream input, Stream output, MediaMetadata metadata, MediaContainerType container, MediaWriteOptions options)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        if (container == MediaContainerType.Avi) { WriteAvi(input, output, metadata); return; }

        // 位置情報の削除が有効、または大きなファイルは自前 ilst 編集で保存する。
        if (_forceOwnIsobmffEditor || metadata.RemoveLocation || input.Length > 256L * 1024 * 1024 || !TryAtlWrite(input, output, metadata))
        {
            // The conditions short-circuit, so ATL is tried only when none of the earlier ones
            // hold. A failed ATL attempt may have left bytes in output, which is why the stream is
            // truncated and rewound before the own editor writes. The size limit 256L * 1024 *
            // 1024 is 268,435,456 bytes.
            output.SetLength(0); output.Position = 0;
            IsobmffMetaEditor.ApplyFieldsStreaming(input, output, metadata);
        }
    }

    // ---------------------------------------------------------- ISOBMFF

    private static MediaMetadata ReadIsobmff(Stream input)
    {
        var meta = new MediaMetadata();
        byte[]? moov = null;
        try
        {
            input.Position = 0;
            var track = new Track(new NonClosingStream(input), ".mp4");
            meta.Title = MediaFieldFormat.Normalize(track.Title);
            meta.Comment = MediaFieldFormat.Normalize(track.Comment);
            meta.Author = MediaFieldFormat.Normalize(track.Artist);
            meta.DateTaken = MediaFieldFormat.NormalizeDate(track.Date);
            meta.Copyright = MediaFieldFormat.Normalize(track.Copyright);
            meta.Description = MediaFieldFormat.Normalize(track.Description);
            meta.Album = MediaFieldFormat.Normalize(track.Album);
            meta.AlbumArtist = MediaFieldFormat.Normalize(track.AlbumArtist);
            meta.Genre = MediaFieldFormat.Normalize(track.Genre);
            meta.Composer = MediaFieldFormat.Normalize(track.Composer);
            meta.Track = MediaFieldFormat.CombineNumberTotal(MediaFieldFormat.Normalize(track.TrackNumberStr), track.TrackTotal);
            // A disc number that is null or not above zero counts as absent before it is combined
            // with the total.
            meta.Disc = MediaFieldFormat.CombineNumberTotal(track.DiscNumber is > 0 ? track.DiscNumber.Value.ToString() : null, track.DiscTotal);
            meta.Software = MediaFieldFormat.Normalize(track.Encoder);
            if (track.AdditionalFields.TryGetValue("keyw", out var keyw) && !string.IsNullOrEmpty(keyw))
                meta.Keywords.AddRange(SplitKeywords(keyw));
            // ATL exposes the ©xyz atom through AdditionalFields. If its text gives no location,
            // Location stays null and the udta/keys step below can still fill it.
            if (track.AdditionalFields.TryGetValue("\u00A9xyz", out var xyzAtl))
                meta.Location = IsobmffMetaEditor.ParseIso6709(xyzAtl);
            // Every ATL additional field, including keyw and ©xyz, is also kept as a raw entry.
            foreach (var kv in track.AdditionalFields)
                meta.Raw.Add(new MediaRawField("MP4 ilst", kv.Key, kv.Key, kv.Value));
        }
        catch (Exception ex)
        {
            // ATL の読取に失敗したら自前 ilst 読みへフォールバック
            ErrorLogger.SaveDebugOnly(ex, "VideoMetadataProvider.ReadIsobmff", "ATL 解析失敗 → 自前 ilst 読みへフォールバック");
            // The moov bytes loaded here are reused by the location step below instead of being
            // loaded a second time.
            moov = IsobmffMetaEditor.LoadMoov(input);
            if (moov != null) ReadIsobmffOwn(meta, moov);
        }
        // 位置情報が無ければ udta の ©xyz や keys の ISO6709 から補完
        moov ??= IsobmffMetaEditor.LoadMoov(input);
        if (moov != null && meta.Location is null)
            meta.Location = IsobmffMetaEditor.ParseIso6709(IsobmffMetaEditor.ReadClassicUdtaXyz(moov))
                ?? IsobmffMetaEditor.ParseIso6709(IsobmffMetaEditor.ReadKeyedIso6709(moov));
        return meta;
    }

    /// <summary>
    /// Sets each field straight from one ilst atom in the moov bytes, overwriting anything set
    /// earlier. Unlike the ATL path it adds no raw entries, and the caller's udta/keys step can
    /// still fill a missing location.
    /// </summary>
    private static void ReadIsobmffOwn(MediaMetadata meta, byte[] bytes)
    {
        meta.Title = IsobmffMetaEditor.ReadIlstText(bytes, 0xA96E616Du); // ©nam
        meta.Comment = IsobmffMetaEditor.ReadIlstText(bytes, 0xA9636D74u); // ©cmt
        meta.Author = IsobmffMetaEditor.ReadIlstText(bytes, 0xA9415254u); // ©ART
        meta.Copyright = IsobmffMetaEditor.ReadIlstText(bytes, 0x63707274u); // cprt
        meta.Description = IsobmffMetaEditor.ReadIlstText(bytes, 0x64657363u); // desc
        meta.Album = IsobmffMetaEditor.ReadIlstText(bytes, 0xA9616C62u); // ©alb
        meta.AlbumArtist = IsobmffMetaEditor.ReadIlstText(bytes, 0x61415254u); // aART
        meta.Genre = IsobmffMetaEditor.ReadIlstText(bytes, 0xA967656Eu); // ©gen
        meta.Composer = IsobmffMetaEditor.ReadIlstText(bytes, 0xA9777274u); // ©wrt
        meta.Software = IsobmffMetaEditor.ReadIlstText(bytes, 0xA9746F6Fu); // ©too
        meta.Track = IsobmffMetaEditor.ReadIlstNumberPair(bytes, 0x74726B6Eu); // trkn
        meta.Disc = IsobmffMetaEditor.ReadIlstNumberPair(bytes, 0x6469736Bu); // disk
        meta.DateTaken = ParseIsoDate(IsobmffMetaEditor.ReadIlstText(bytes, 0xA9646179u)); // ©day
        var keyw = IsobmffMetaEditor.ReadIlstText(bytes, 0x6B657977u); // keyw
        if (!string.IsNullOrEmpty(keyw)) meta.Keywords.AddRange(SplitKeywords(keyw));
        meta.Location = IsobmffMetaEditor.ParseIso6709(IsobmffMetaEditor.ReadIlstXyz(bytes));
    }

    private static bool TryAtlWrite(Stream input, Stream output, MediaMetadata meta)
    {
        try
        {
            input.Position = 0;
            var track = new Track(new NonClosingStream(input), ".mp4");
            if (meta.Title != null) track.Title = meta.Title;
            if (meta.Comment != null) track.Comment = meta.Comment;
            if (meta.Author != null) track.Artist = meta.Author;
            if (meta.Copyright != null) track.Copyright = meta.Copyright;
            if (meta.Description != null) track.Description = meta.Description;
            if (meta.Album != null) track.Album = meta.Album;
            if (meta.AlbumArtist != null) track.AlbumArtist = meta.AlbumArtist;
            if (meta.Genre != null) track.Genre = meta.Genre;
            if (meta.Composer != null) track.Composer = meta.Composer;
            if (meta.Software != null) track.Encoder = meta.Software;
            if (meta.DateTaken != null) track.Date = meta.DateTaken.Value.DateTime;
            if (meta.Track != null) ApplyTrackNumber(track, meta.Track);
            if (meta.Disc != null) ApplyDiscNumber(track, meta.Disc);
            // RemoveKeywords takes precedence over a non-empty Keywords list; the "; " joiner is
            // one of the separators SplitKeywords splits on when reading.
            if (meta.RemoveKeywords)
                track.AdditionalFields.Remove("keyw");
            else if (meta.Keywords.Count > 0)
                track.AdditionalFields["keyw"] = string.Join("; ", meta.Keywords);
            if (meta.Location != null)
            {
                // Out-of-range coordinates throw MediaEditException, which the first catch
                // rethrows, so the caller gets the error instead of a fallback to the own editor.
                if (Math.Abs(meta.Location.Latitude) > 90 || Math.Abs(meta.Location.Longitude) > 180)
                    throw new MediaEditException(Localization.UiLocaleHelper.Pick($"緯度・経度が範囲外です ({meta.Location.Latitude}, {meta.Location.Longitude})", $"The latitude/longitude is out of range ({meta.Location.Latitude}, {meta.Location.Longitude})."));
                track.AdditionalFields["\u00A9xyz"] = IsobmffMetaEditor.FormatIso6709(meta.Location);
            }

            // A false result from SaveTo, like any later failed check, returns false and sends
            // Write to the own editor.
            output.SetLength(0); output.Position = 0;
            if (!track.SaveTo(new NonClosingStream(output), null)) return false;
            output.Flush();
            // ATL's output is accepted only if the first mdat payload is unchanged and the stream
            // still detects as MP4 or MOV.
            if (!MdatStreamEquals(input, output)) return false; // mdat の中身が変わっていないことを確認

            output.Position = 0;
            var detected = MediaContainerDetector.Detect(output);
            return detected is MediaContainerType.Mp4 or MediaContainerType.Mov;
        }
        catch (MediaEditException) { throw; }
        catch (Exception ex)
        {
            // Any other exception, such as a short read during the mdat comparison, is logged and
            // turned into a fallback.
            ErrorLogger.SaveDebugOnly(ex, "VideoMetadataProvider.TryAtlWrite", "ATL 書き込み失敗 → 自前 ISOBMFF 編集へフォールバック");
            return false;
        }
    }

    /// <summary>
    /// An empty string clears both number and total. Otherwise only the number part is checked:
    /// NumberStyles.None accepts digits alone, so a sign or a space makes it throw
    /// MediaEditException. The text is stored, not the parsed value.
    /// </summary>
    private static void ApplyTrackNumber(Track track, string value)
    {
        if (value.Length == 0)
        {
            track.TrackNumberStr = "";
            track.TrackTotal = null;
            return;
        }
        var (n, total) = MediaFieldFormat.SplitNumberTotal(value);
        if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            throw new MediaEditException(Localization.UiLocaleHelper.Pick($"トラック番号を数値として解釈できません: \"{value}\"", $"The track number is not a valid number: \"{value}\""));
        track.TrackNumberStr = n;
        track.TrackTotal = total;
    }

    /// <summary>
    /// Same rules as the track number, except that the parsed integer is what gets stored.
    /// </summary>
    private static void ApplyDiscNumber(Track track, string value)
    {
        if (value.Length == 0)
        {
            track.DiscNumber = null;
            track.DiscTotal = null;
            return;
        }
        var (n, total) = MediaFieldFormat.SplitNumberTotal(value);
        if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var v))
            throw new MediaEditException(Localization.UiLocaleHelper.Pick($"ディスク番号を数値として解釈できません: \"{value}\"", $"The disc number is not a valid number: \"{value}\""));
        track.DiscNumber = v;
        track.DiscTotal = total;
    }

    /// <summary>
    /// Trailing Z characters are trimmed before matching, so a UTC-marked timestamp parses with the
    /// T-separated format; the result keeps the parsed clock time with a zero offset.
    /// </summary>
    private static DateTimeOffset? ParseIsoDate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        string[] formats = { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy" };
        return DateTime.TryParseExact(text.Trim().TrimEnd('Z'), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? new DateTimeOffset(d.Ticks, TimeSpan.Zero) : null;
    }

    /// <summary>
    /// Splits on both ';' and ',', trims each piece and drops empty ones, so "a; b,,c" gives a, b
    /// and c.
    /// </summary>
    private static IEnumerable<string> SplitKeywords(string joined)
        => joined.Split(';', ',').Select(k => k.Trim()).Where(k => k.Length > 0);

    /// <summary>
    /// Compares only the payload of the first top-level mdat box in each stream. If neither stream
    /// has one, they count as equal; if only one has one, or the lengths differ, they do not. Bytes
    /// are compared in 1 MiB chunks, so a 2.5 MiB payload takes reads of 1, 1 and 0.5 MiB.
    /// </summary>
    private static bool MdatStreamEquals(Stream first, Stream second)
    {
        var rangeFirst = FindFirstMdatPayloadRange(first);
        var rangeSecond = FindFirstMdatPayloadRange(second);
        if (rangeFirst == null || rangeSecond == null)
            return rangeFirst == null && rangeSecond == null;
        if (rangeFirst.Value.length != rangeSecond.Value.length) return false;

        var bufferFirst = new byte[1 << 20];
        var bufferSecond = new byte[1 << 20];
        first.Position = rangeFirst.Value.offset;
        second.Position = rangeSecond.Value.offset;
        long remaining = rangeFirst.Value.length;
        while (remaining > 0)
        {
            int chunk = (int)Math.Min(1 << 20, remaining);
            first.ReadExactly(bufferFirst, 0, chunk);
            second.ReadExactly(bufferSecond, 0, chunk);
            if (!bufferFirst.AsSpan(0, chunk).SequenceEqual(bufferSecond.AsSpan(0, chunk))) return false;
            remaining -= chunk;
        }
        return true;
    }

    /// <summary>
    /// The range excludes the box header. For example, a box at offset 40 with an 8-byte header and
    /// a total size of 1000 gives offset 48 and length 992. Null means no top-level mdat was found.
    /// </summary>
    private static (long offset, long length)? FindFirstMdatPayloadRange(Stream file)
    {
        foreach (var box in IsobmffMetaEditor.ScanTopLevelBoxes(file))
        {
            if (box.Type == 0x6D646174u) // mdat
                return (box.Start + box.HeaderLen, box.TotalSize - box.HeaderLen);
        }
        return null;
    }

    // ---------------------------------------------------------- AVI

    private static MediaMetadata ReadAvi(Stream input)
    {
        // Each INFO id fills one field, and every entry read, mapped or not, is also added to Raw.
        var info = RiffChunkReader.ReadInfo(input);
        var meta = new MediaMetadata
        {
            Title = info.GetValueOrDefault("INAM"),
            Author = info.GetValueOrDefault("IART"),
            Comment = info.GetValueOrDefault("ICMT"),
            Copyright = info.GetValueOrDefault("ICOP"),
            Genre = info.GetValueOrDefault("IGNR"),
            Software = info.GetValueOrDefault("ISFT"),
            DateTaken = ParseRiffDate(info.GetValueOrDefault("ICRD"))
        };
        foreach (var kv in info) meta.Raw.Add(new MediaRawField("RIFF INFO", kv.Key, kv.Key, kv.Value));
        return meta;
    }

    private static void WriteAvi(Stream input, Stream output, MediaMetadata meta)
    {
        var changes = new List<(string id, string? value)>();
        // Null fields are skipped; an empty string is passed on as a null value.
        void Add(string id, string? value) { if (value != null) changes.Add((id, value.Length == 0 ? null : value)); }
        Add("INAM", meta.Title);
        Add("IART", meta.Author);
        Add("ICMT", meta.Comment);
        Add("ICOP", meta.Copyright);
        Add("IGNR", meta.Genre);
        Add("ISFT", meta.Software);
        if (meta.DateTaken != null)
        {
            var local = meta.DateTaken.Value.DateTime;
            changes.Add(("ICRD", local.TimeOfDay == TimeSpan.Zero
                ? local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        }
        // With no changes, the input is copied verbatim from its start in 1 MiB blocks.
        if (changes.Count == 0) { input.Position = 0; input.CopyTo(output, 1 << 20); return; }
        RiffChunkReader.WriteInfoStreaming(input, output, changes);
    }

    /// <summary>
    /// The exact formats are tried first, then a general invariant-culture parse; null is returned
    /// only when both fail. The parsed clock time gets a zero offset.
    /// </summary>
    private static DateTimeOffset? ParseRiffDate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy" };
        return DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
               || DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
            ? new DateTimeOffset(d.Ticks, TimeSpan.Zero) : null;
    }
}
