/*
 * Holds the per-container field rules and the bridge between MediaField keys and the boolean
 * switches in MediaFormatSettings. IsAvailable decides which fields a container offers. IsEnabled
 * and SetEnabled read and write the matching setting, and GetFormatSettings picks the settings
 * object for a container. A new field must be added to both the IsEnabled and SetEnabled switches,
 * because an unlisted field reads as false and is silently ignored on write.
 */
using System.Collections.Generic;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 項目キーの単一の正。
/// DisplayName はここに持たず表示層 (PresentationCatalog) に持つ (レイヤー境界)。
/// </summary>
public static class MediaFieldMap
{
    /// <summary>
    /// Enum.GetValues returns the members ordered by their underlying values, and the array serves
    /// directly as the read-only list.
    /// </summary>
    public static readonly IReadOnlyList<MediaField> AllFields = Enum.GetValues<MediaField>();
    /// <summary>形式別の対象項目。</summary>
    public static bool IsAvailable(MediaContainerType container, MediaField field)
    {
        // Mov is judged as Mp4 and Webm as Mkv, so each pair offers the same fields; for example,
        // Album on Mov maps to Mp4 and returns true. This differs from GetFormatSettings, where
        // Mov keeps its own settings object and only Webm shares Mkv's.
        var family = container switch
        {
            MediaContainerType.Mov => MediaContainerType.Mp4,
            MediaContainerType.Webm => MediaContainerType.Mkv,
            _ => container,
        };
        // Containers outside IsMediaFormat after folding, such as Unknown, Mpeg or Asf, get false
        // for every field, because each explicit list also stays within that set. GIF offers only
        // Comment. Png allows Description but not Keywords.
        return field switch
        {
            MediaField.Title => family != MediaContainerType.Gif && IsMediaFormat(family),
            MediaField.Comment => IsMediaFormat(family),
            MediaField.Author => family != MediaContainerType.Gif && IsMediaFormat(family),
            MediaField.DateTaken => family != MediaContainerType.Gif && IsMediaFormat(family),
            MediaField.Copyright => family != MediaContainerType.Gif && IsMediaFormat(family),
            MediaField.Description => family is MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Tiff or MediaContainerType.Mp4,
            MediaField.Keywords => family is MediaContainerType.Jpeg or MediaContainerType.Tiff or MediaContainerType.Mp4,
            MediaField.Location => family is MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Tiff or MediaContainerType.Mp4,
            MediaField.Album => family is MediaContainerType.Mp3 or MediaContainerType.Wav or MediaContainerType.Mp4,
            MediaField.AlbumArtist => family is MediaContainerType.Mp3 or MediaContainerType.Mp4,
            MediaField.Genre => family is MediaContainerType.Mp3 or MediaContainerType.Wav or MediaContainerType.Mp4 or MediaContainerType.Avi or MediaContainerType.Mkv,
            MediaField.Composer => family is MediaContainerType.Mp3 or MediaContainerType.Mp4 or MediaContainerType.Mkv,
            MediaField.Track => family is MediaContainerType.Mp3 or MediaContainerType.Wav or MediaContainerType.Mp4,
            MediaField.Disc => family is MediaContainerType.Mp3 or MediaContainerType.Mp4,
            MediaField.CameraMake or MediaField.CameraModel or MediaField.CameraSerial
                => family is MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Tiff,
            MediaField.Software => family != MediaContainerType.Gif && IsMediaFormat(family),
            MediaField.PlaceCity => family is MediaContainerType.Jpeg or MediaContainerType.Tiff or MediaContainerType.Mkv,
            MediaField.PlaceCountry => family is MediaContainerType.Jpeg or MediaContainerType.Tiff,
            _ => false,
        };
    }

    /// <summary>
    /// Lists the containers that can carry any field at all; Mov and Webm are absent because
    /// IsAvailable folds them first.
    /// </summary>
    private static bool IsMediaFormat(MediaContainerType c) => c is
        MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Gif or MediaContainerType.Tiff
        or MediaContainerType.Mp3 or MediaContainerType.Wav or MediaContainerType.Mp4 or MediaContainerType.Avi or MediaContainerType.Mkv;

    /// <summary>
    /// Each field reads the same-named boolean on the settings; a field missing from this switch
    /// reads false.
    /// </summary>
    public static bool IsEnabled(MediaFormatSettings settings, MediaField field) => field switch
    {
        MediaField.Title => settings.Title,
        MediaField.Comment => settings.Comment,
        MediaField.Author => settings.Author,
        MediaField.DateTaken => settings.DateTaken,
        MediaField.Copyright => settings.Copyright,
        MediaField.Description => settings.Description,
        MediaField.Keywords => settings.Keywords,
        MediaField.Location => settings.Location,
        MediaField.Album => settings.Album,
        MediaField.AlbumArtist => settings.AlbumArtist,
        MediaField.Genre => settings.Genre,
        MediaField.Composer => settings.Composer,
        MediaField.Track => settings.Track,
        MediaField.Disc => settings.Disc,
        MediaField.CameraMake => settings.CameraMake,
        MediaField.CameraModel => settings.CameraModel,
        MediaField.CameraSerial => settings.CameraSerial,
        MediaField.Software => settings.Software,
        MediaField.PlaceCity => settings.PlaceCity,
        MediaField.PlaceCountry => settings.PlaceCountry,
        _ => false,
    };

    /// <summary>
    /// Writes the same-named boolean; a field not listed here is a no-op and raises no exception.
    /// </summary>
    public static void SetEnabled(MediaFormatSettings settings, MediaField field, bool value)
    {
        switch (field)
        {
            case MediaField.Title: settings.Title = value; break;
            case MediaField.Comment: settings.Comment = value; break;
            case MediaField.Author: settings.Author = value; break;
            case MediaField.DateTaken: settings.DateTaken = value; break;
            case MediaField.Copyright: settings.Copyright = value; break;
            case MediaField.Description: settings.Description = value; break;
            case MediaField.Keywords: settings.Keywords = value; break;
            case MediaField.Location: settings.Location = value; break;
            case MediaField.Album: settings.Album = value; break;
            case MediaField.AlbumArtist: settings.AlbumArtist = value; break;
            case MediaField.Genre: settings.Genre = value; break;
            case MediaField.Composer: settings.Composer = value; break;
            case MediaField.Track: settings.Track = value; break;
            case MediaField.Disc: settings.Disc = value; break;
            case MediaField.CameraMake: settings.CameraMake = value; break;
            case MediaField.CameraModel: settings.CameraModel = value; break;
            case MediaField.CameraSerial: settings.CameraSerial = value; break;
            case MediaField.Software: settings.Software = value; break;
            case MediaField.PlaceCity: settings.PlaceCity = value; break;
            case MediaField.PlaceCountry: settings.PlaceCountry = value; break;
        }
    }

    /// <summary>コンテナ種別に対応する形式別設定を返す。</summary>
    public static MediaFormatSettings? GetFormatSettings(MediaReplaceSettings media, MediaContainerType container)
        => container switch
        {
            MediaContainerType.Jpeg => media.Jpeg,
            MediaContainerType.Png => media.Png,
            MediaContainerType.Tiff => media.Tiff,
            MediaContainerType.Gif => media.Gif,
            MediaContainerType.Mp3 => media.Mp3,
            MediaContainerType.Wav => media.Wav,
            MediaContainerType.Mp4 => media.Mp4,
            MediaContainerType.Mov => media.Mov,
            MediaContainerType.Avi => media.Avi,
            MediaContainerType.Mkv or MediaContainerType.Webm => media.Mkv,
            _ => null,
        };
}
