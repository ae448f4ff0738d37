/*
 * Holds one file's metadata as plain values: one property per MediaField, plus removal flags and a
 * raw field list.
 */
namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// primitives 形式の統一メタデータ。内部形式であり、UI へ露出するのは
/// MediaFieldMap の項目キーのみ。
/// </summary>
public sealed class MediaMetadata
{
    public string? Title { get; set; }
    public string? Comment { get; set; }
    public string? Author { get; set; }
    public DateTimeOffset? DateTaken { get; set; }
    public string? Copyright { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Keywords and Raw are get-only lists created empty, so they are never null and are filled in
    /// place rather than replaced.
    /// </summary>
    public List<string> Keywords { get; } = [];
    public MediaGeoLocation? Location { get; set; }
    public string? Album { get; set; }
    public string? AlbumArtist { get; set; }
    public string? Genre { get; set; }
    public string? Composer { get; set; }
    /// <summary>「3/12」形式の番号+総数 (総数がない場合は番号のみ)。</summary>
    public string? Track { get; set; }
    public string? Disc { get; set; }
    public string? CameraMake { get; set; }
    public string? CameraModel { get; set; }
    public string? CameraSerial { get; set; }
    public string? Software { get; set; }

    public string? PlaceCity { get; set; }

    public string? PlaceCountry { get; set; }

    /// <summary>
    /// Removal is requested through these flags, kept apart from the Location and Keywords values
    /// themselves.
    /// </summary>
    public bool RemoveLocation { get; set; }
    public bool RemoveKeywords { get; set; }

    public List<MediaRawField> Raw { get; } = [];
}
