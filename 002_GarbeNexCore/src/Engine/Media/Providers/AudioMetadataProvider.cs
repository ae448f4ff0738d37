/*
 * Reads and writes the tags of MP3 and WAV files through ATL.Track. Read and Write both open the
 * track with OpenTrack, which rewinds the input and maps the container to a file extension, so ATL
 * picks the matching format parser. Read copies the track's fields into a MediaMetadata and adds
 * each additional tag as a raw field, labelled by tag format. Write applies the given metadata to
 * the track with ApplyTo, then saves to the output stream.
 */
using ATL;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Media.Providers;

/// <summary>
/// 音声コンテナのタグ ( MP3 / WAV ) を<see cref="ATL.Track"/>経由で読み書きする Provider 。
/// <para>
/// 書込み時に ATL の<c>SaveTo</c>が失敗を返した場合は
/// <see cref="CorruptMediaContainerException"/>を投出する。
/// </para>
/// </summary>
public sealed class AudioMetadataProvider : IMediaMetadataProvider
{
    /// <summary>
    /// These two values are the only containers OpenTrack maps to an extension; any other value
    /// throws there.
    /// </summary>
    public IReadOnlyCollection<MediaContainerType> Supported { get; } =
        [MediaContainerType.Mp3, MediaContainerType.Wav];

    public MediaMetadata Read(Stream input, MediaContainerType container)
    {
        // OpenTrack rewinds the stream first, so Read works even on a stream that was already
        // read.
        var track = OpenTrack(input, container);

        // The disc number goes to CombineNumberTotal only when it is above zero; a missing or zero
        // disc passes null. The track number is passed as ATL's string instead.
        var meta = new MediaMetadata
        {
            Title = MediaFieldFormat.Normalize(track.Title),
            Comment = MediaFieldFormat.Normalize(track.Comment),
            Author = MediaFieldFormat.Normalize(track.Artist),
            DateTaken = MediaFieldFormat.NormalizeDate(track.Date),
            Copyright = MediaFieldFormat.Normalize(track.Copyright),
            Album = MediaFieldFormat.Normalize(track.Album),
            AlbumArtist = MediaFieldFormat.Normalize(track.AlbumArtist),
            Genre = MediaFieldFormat.Normalize(track.Genre),
            Composer = MediaFieldFormat.Normalize(track.Composer),
            Track = MediaFieldFormat.CombineNumberTotal(
                MediaFieldFormat.Normalize(track.TrackNumberStr), track.TrackTotal),
            Disc = MediaFieldFormat.CombineNumberTotal(
                track.DiscNumber is > 0 ? track.DiscNumber.Value.ToString() : null,
                track.DiscTotal),
            Software = MediaFieldFormat.Normalize(track.Encoder),
        };

        // 追加の生タグ。MP3 は ID3v2 フレーム、WAV は RIFF INFO チャンク。
        string rawFormat = container == MediaContainerType.Mp3 ? "ID3v2" : "RIFF INFO";
        // Each additional field becomes one raw entry, with its key passed as both name arguments.
        // The label is "ID3v2" for Mp3 and "RIFF INFO" for any other container, which here can
        // only be Wav.
        foreach (var kv in track.AdditionalFields)
            meta.Raw.Add(new MediaRawField(rawFormat, kv.Key, kv.Key, kv.Value));

        return meta;
    }

    public void Write(
        Stream input, Stream output, MediaMetadata metadata,
        MediaContainerType container, MediaWriteOptions options)
    {
        // This check runs before the input is touched, so a null metadata argument reads nothing
        // from either stream.
        ArgumentNullException.ThrowIfNull(metadata, nameof(metadata));
        // options は受け取るが参照しない。

        var track = OpenTrack(input, container);

        // ApplyTo can throw MediaEditException for a non-numeric track or disc number. That
        // happens before SaveTo, so such input is never passed to SaveTo.
        ApplyTo(track, metadata);

        // SaveTo reports failure by returning false, not by throwing, so the result must be
        // checked here.
        if (!track.SaveTo(output))
            throw new CorruptMediaContainerException(UiLocaleHelper.Pick(
                $"ATL がタグの書き込みに失敗しました ({container})",
                $"ATL failed to write the metadata tags ({container})."));
    }

    private static ATL.Track OpenTrack(Stream input, MediaContainerType container)
    {
        // The position is reset because ATL reads the stream from its current position.
        input.Position = 0;
        string extension = container switch
        {
            MediaContainerType.Mp3 => ".mp3",
            MediaContainerType.Wav => ".wav",
            _ => throw new UnsupportedMediaContainerException(UiLocaleHelper.Pick(
                $"AudioMetadataProvider は {container} を扱えません",
                $"AudioMetadataProvider cannot handle {container}.")),
        };
        return new ATL.Track(input, extension);
    }

    /// <summary>
    /// メタデータを<see cref="ATL.Track"/>へ反映する。値が<c>null</c>のフィールドは現状を
    /// 保持し、空文字列は明示的に消去を表す。
    /// </summary>
    private static void ApplyTo(ATL.Track track, MediaMetadata metadata)
    {
        if (metadata.Title is not null) track.Title = metadata.Title;
        if (metadata.Comment is not null) track.Comment = metadata.Comment;
        if (metadata.Author is not null) track.Artist = metadata.Author;
        if (metadata.Copyright is not null) track.Copyright = metadata.Copyright;
        if (metadata.Album is not null) track.Album = metadata.Album;
        if (metadata.AlbumArtist is not null) track.AlbumArtist = metadata.AlbumArtist;
        if (metadata.Genre is not null) track.Genre = metadata.Genre;
        if (metadata.Composer is not null) track.Composer = metadata.Composer;
        if (metadata.Software is not null) track.Encoder = metadata.Software;

        // 日時 ( DateTaken ) は<see cref="DateTimeOffset"/>から<see cref="DateTime"/>へ縮約して渡す。
        if (metadata.DateTaken is { } dt)
            track.Date = dt.DateTime;

        // トラック / ディスク番号・総数を書き、明示的な空指定で消去する。
        if (metadata.Track is not null)
        {
            // An empty string clears both the number and the total. A null value skips this whole
            // block and keeps what the file has.
            if (metadata.Track.Length == 0)
            {
                track.TrackNumberStr = "";
                track.TrackTotal = null;
            }
            else
            {
                var (number, total) = MediaFieldFormat.SplitNumberTotal(metadata.Track);
                // The parsed value is discarded. Only the check matters, and the string itself is
                // stored, so a number such as "03" keeps its leading zero.
                if (!int.TryParse(number, out _))
                    throw new MediaEditException(UiLocaleHelper.Pick(
                        $"トラック番号を数値として解釈できません: \"{metadata.Track}\"",
                        $"The track number is not a valid number: \"{metadata.Track}\""));
                track.TrackNumberStr = number;
                track.TrackTotal = total;
            }
        }
        // This follows the same null, empty and split rules as the track number.
        if (metadata.Disc is not null)
        {
            if (metadata.Disc.Length == 0)
            {
                track.DiscNumber = null;
                track.DiscTotal = null;
            }
            else
            {
                var (number, total) = MediaFieldFormat.SplitNumberTotal(metadata.Disc);
                // Unlike the track number, the parsed integer is stored, so a disc number written
                // as "02" is saved as 2.
                if (!int.TryParse(number, out int n))
                    throw new MediaEditException(UiLocaleHelper.Pick(
                        $"ディスク番号を数値として解釈できません: \"{metadata.Disc}\"",
                        $"The disc number is not a valid number: \"{metadata.Disc}\""));
                track.DiscNumber = n;
                track.DiscTotal = total;
            }
        }
    }
}
