/*
 * Builds the media preview text: rows for file type, protection, each field MediaFieldMap allows
 * for the container, and a GIF note, with absent values shown as a no-value string. Keys are
 * padded to the widest key's display width, counting 1 for chars up to 0xFF and 2 otherwise;
 * Japanese cultures pad with full-width spaces and use a full-width colon. Warning lines from
 * editability come first, followed by a blank line, and their count is returned through
 * noticeLineCount.
 */
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine.Media;

namespace GarbeNex.App.Services;

/// <summary>
/// メディアファイルのメタデータを表示用テキストに整形する。
/// コンテナごとに表示する項目は MediaFieldMap（コア）から読む。
/// </summary>
public static class MediaMetadataFormatter
{
    /// <summary>
    /// ファイル種別・保護状態・各メタデータ項目を「項目名：値」の行にまとめたテキストを返す。
    /// 編集できない理由があれば先頭に警告行として付け、その行数を noticeLineCount に返す。
    /// 項目名は表示幅で揃える。
    /// </summary>
    public static string Format(MediaProbeResult probe, MediaMetadata metadata, MediaEditability? editability, out int noticeLineCount)
    {
        var loc = Loc.Instance;
        // Any culture name starting with "ja", e.g. "ja-JP", selects Japanese padding and
        // separator.
        bool isJa = loc.CurrentCulture.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        var noValue = loc["Media.Preview.NoValue.Text"];
        var rows = new List<(string Key, string Value)>
        {
            (loc["Media.Preview.FileTypeLabel.Text"], BuildFileTypeText(probe, loc)),
            (loc["Media.Preview.ProtectionLabel.Text"],
                probe.Protection == MediaProtectionStatus.Signed
                    ? loc["Media.Preview.ProtectionSigned.Text"]
                    : loc["Media.Preview.ProtectionNone.Text"]),
        };
        foreach (var field in MediaFieldMap.AllFields)
        {
            if (!MediaFieldMap.IsAvailable(probe.Container, field))
            {
                continue;
            }

            // Field labels come from the option window's resource keys, built from the field's
            // enum name.
            rows.Add((loc[$"OptionWindow.TabMediaField{field}.Content"], GetFieldText(metadata, field) ?? noValue));
        }

        if (probe.Container == MediaContainerType.Gif)
        {
            rows.Add((loc["Media.Preview.NoteLabel.Text"], loc["Media.Preview.GifNote.Text"]));
        }

        int keyWidth = 0;
        foreach (var (key, _) in rows)
        {
            // All keys are measured before output so every row pads to the same column.
            keyWidth = Math.Max(keyWidth, MeasureWidth(key));
        }

        var sb = new System.Text.StringBuilder();
        noticeLineCount = 0;
        if (editability is not null)
        {
            foreach (var warning in CollectWarnings(editability))
            {
                sb.Append("⚠ ").Append(warning).Append('\n');
                noticeLineCount++;
            }

            // The blank separator line is added only when a warning was written, and it is not
            // counted in noticeLineCount.
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
        }

        string separator = isJa ? "：" : " : ";
        bool first = true;
        foreach (var (key, value) in rows)
        {
            if (!first)
            {
                sb.Append('\n');
            }

            first = false;
            sb.Append(key);
            // Padding fills the gap between this key's width and the widest key's, so all
            // separators line up.
            AppendPadding(sb, keyWidth - MeasureWidth(key), isJa);
            sb.Append(separator).Append(value);
        }

        return sb.ToString();
    }

    private static IEnumerable<string> CollectWarnings(MediaEditability editability)
    {
        // When the whole file can't be edited, only its reason is shown and per-field reasons are
        // skipped; a null or empty reason yields no warning.
        if (!editability.CanEditFile)
        {
            if (!string.IsNullOrEmpty(editability.FileReason))
            {
                yield return editability.FileReason;
            }

            yield break;
        }

        // A reason shared by several fields is shown once.
        foreach (var reason in new HashSet<string>(editability.DisabledFields.Values))
        {
            yield return reason;
        }
    }

    public static string BuildFileTypeText(MediaProbeResult probe, Loc loc)
    {
        string container = GetContainerShortName(probe.Container);
        string kind = probe.Kind switch
        {
            MediaKind.Image => loc["Media.Preview.KindImage.Text"],
            MediaKind.Audio => loc["Media.Preview.KindAudio.Text"],
            MediaKind.Video => loc["Media.Preview.KindVideo.Text"],
            _ => string.Empty
        };

        // Unknown kinds give just the container name, e.g. "PNG"; otherwise the localized kind
        // follows it after a space.
        return kind.Length > 0 ? $"{container} {kind}" : container;
    }

    /// <summary>
    /// Containers not listed give "?".
    /// </summary>
    public static string GetContainerShortName(MediaContainerType container) => container switch
    {
        MediaContainerType.Jpeg => "JPEG",
        MediaContainerType.Png => "PNG",
        MediaContainerType.Tiff => "TIFF",
        MediaContainerType.Gif => "GIF",
        MediaContainerType.Mp3 => "MP3",
        MediaContainerType.Wav => "WAV",
        MediaContainerType.Mp4 => "MP4",
        MediaContainerType.Mov => "MOV",
        MediaContainerType.Avi => "AVI",
        MediaContainerType.Mpeg => "MPEG",
        MediaContainerType.Mkv => "MKV",
        MediaContainerType.Webm => "WebM",
        MediaContainerType.Asf => "ASF",
        _ => "?"
    };

    /// <summary>
    /// Null means no value, which Format replaces with the no-value text; a Keywords list with zero
    /// entries also gives null, while dates and locations go through their own format helpers.
    /// </summary>
    private static string? GetFieldText(MediaMetadata m, MediaField field) => field switch
    {
        MediaField.Title => m.Title,
        MediaField.Comment => m.Comment,
        MediaField.Author => m.Author,
        MediaField.DateTaken => MediaDateFormat.ToText(m.DateTaken),
        MediaField.Copyright => m.Copyright,
        MediaField.Description => m.Description,
        MediaField.Keywords => m.Keywords.Count > 0 ? string.Join(", ", m.Keywords) : null,
        MediaField.Location => MediaGeoFormat.ToText(m.Location),
        MediaField.Album => m.Album,
        MediaField.AlbumArtist => m.AlbumArtist,
        MediaField.Genre => m.Genre,
        MediaField.Composer => m.Composer,
        MediaField.Track => m.Track,
        MediaField.Disc => m.Disc,
        MediaField.CameraMake => m.CameraMake,
        MediaField.CameraModel => m.CameraModel,
        MediaField.CameraSerial => m.CameraSerial,
        MediaField.Software => m.Software,
        MediaField.PlaceCity => m.PlaceCity,
        MediaField.PlaceCountry => m.PlaceCountry,
        _ => null
    };

    /// <summary>文字列の表示幅（全角2・半角1）。</summary>
    internal static int MeasureWidth(string text)
    {
        int width = 0;
        foreach (char c in text)
        {
            // For example "Title" measures 5, and a two-kanji label measures 4.
            width += c <= 0xFF ? 1 : 2;
        }

        return width;
    }

    private static void AppendPadding(System.Text.StringBuilder sb, int diff, bool isJa)
    {
        if (!isJa)
        {
            // A negative difference adds nothing.
            sb.Append(' ', Math.Max(0, diff));
            return;
        }

        // Each full-width space covers width 2 and an odd leftover unit gets one half-width space,
        // e.g. diff 5 gives two full-width spaces plus one half-width space.
        for (int i = 0; i < diff / 2; i++)
        {
            sb.Append('　');
        }

        if (diff % 2 == 1)
        {
            sb.Append(' ');
        }
    }
}
