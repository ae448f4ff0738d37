/*
 * Maps Matroska/WebM tag names onto the shared MediaMetadata fields in both directions. Read gets
 * the tag list from MatroskaTagEditor, keeps the first value seen for each mapped name and records
 * every tag, mapped or not, as a raw field. Write builds a change list from the non-null metadata
 * fields, turning an empty string into a null value. It hands that list to the streaming tag
 * editor, or copies the input unchanged when the list is empty.
 */
using System.Globalization;
using System.IO;
using GarbeNex.Core.Engine.Media.Containers;
using GarbeNex.Core.IO;

namespace GarbeNex.Core.Engine.Media.Providers;

/// <summary>MKV/WebM の Tags(タイトル・コメント・著者・コピーライト・ジャンル・作曲者・Encoder・録画場所・録画日時)を読み書きする。
/// 書き込みはストリーミングで行う。</summary>
public sealed class MatroskaMetadataProvider : IMediaMetadataProvider
{
    public IReadOnlyCollection<MediaContainerType> Supported { get; } = new[] { MediaContainerType.Mkv, MediaContainerType.Webm };

    public MediaMetadata Read(Stream input, MediaContainerType container)
    {
        var tags = MatroskaTagEditor.ReadTags(input);
        var meta = new MediaMetadata();
        // Because of ??=, a repeated tag name keeps its first value; the later duplicates are
        // still added to Raw.
        foreach (var (name, value) in tags)
        {
            switch (name)
            {
                case "TITLE": meta.Title ??= MediaFieldFormat.Normalize(value); break;
                case "COMMENT": meta.Comment ??= MediaFieldFormat.Normalize(value); break;
                case "ARTIST": meta.Author ??= MediaFieldFormat.Normalize(value); break;
                case "COPYRIGHT": meta.Copyright ??= MediaFieldFormat.Normalize(value); break;
                case "GENRE": meta.Genre ??= MediaFieldFormat.Normalize(value); break;
                case "COMPOSER": meta.Composer ??= MediaFieldFormat.Normalize(value); break;
                case "ENCODER": meta.Software ??= MediaFieldFormat.Normalize(value); break;
                case "RECORDING_LOCATION": meta.PlaceCity ??= MediaFieldFormat.Normalize(value); break;
                case "DATE_RECORDED": meta.DateTaken ??= ParseMatroskaDate(value); break;
            }
            meta.Raw.Add(new MediaRawField("Matroska Tags", name, name, value));
        }
        return meta;
    }

    public void Write(Stream input, Stream output, MediaMetadata metadata, MediaContainerType container, MediaWriteOptions options)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var changes = new List<(string name, string? value)>();
        // Null fields are left out of the list, so those tags are not touched; an empty string is
        // passed on as a null value, which keeps it apart from fields that were never set.
        void Add(string name, string? value) { if (value != null) changes.Add((name, value.Length == 0 ? null : value)); }
        Add("TITLE", metadata.Title);
        Add("COMMENT", metadata.Comment);
        Add("ARTIST", metadata.Author);
        Add("COPYRIGHT", metadata.Copyright);
        Add("GENRE", metadata.Genre);
        Add("COMPOSER", metadata.Composer);
        Add("ENCODER", metadata.Software);
        Add("RECORDING_LOCATION", metadata.PlaceCity);
        if (metadata.DateTaken != null)
        {
            // Taking DateTime drops the offset, so the stored clock time is written as is, with no
            // conversion; a time of exactly midnight is written as the date alone.
            var local = metadata.DateTaken.Value.DateTime;
            var s = local.TimeOfDay == TimeSpan.Zero
                ? local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            changes.Add(("DATE_RECORDED", s));
        }

        if (changes.Count == 0)
        {
            // With nothing to change, the input is rewound and copied byte for byte in 1 MiB
            // blocks.
            input.Position = 0;
            input.CopyTo(output, 1 << 20);
            return;
        }
        MatroskaTagEditor.ApplyTagsStreaming(input, output, changes);
    }

    private static DateTimeOffset? ParseMatroskaDate(string? text)
    {
        // Formats are tried in list order against the trimmed text; the parsed clock time gets a
        // zero offset, and text that matches none of them yields null rather than an error.
        if (string.IsNullOrEmpty(text)) return null;
        string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM", "yyyy" };
        return DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? new DateTimeOffset(d.Ticks, TimeSpan.Zero) : null;
    }
}
