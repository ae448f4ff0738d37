/*
 * Per-format metadata switches, ranging from title and comments through album and track data to
 * camera and place fields, each independently on or off.
 */
namespace GarbeNex.Core.Models.Settings;

/// <summary>
/// 画像・音声形式 1 形態分のメタデータ項目指定。
/// </summary>
public sealed class MediaFormatSettings
{
    /// <summary>当該形式が置換対象か否か。</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Every field switch defaults to true, and each one is stored separately from the others and
    /// from Enabled.
    /// </summary>
    public bool Title { get; set; } = true;
    public bool Comment { get; set; } = true;
    public bool Author { get; set; } = true;
    public bool DateTaken { get; set; } = true;
    public bool Copyright { get; set; } = true;
    public bool Description { get; set; } = true;
    public bool Keywords { get; set; } = true;
    public bool Location { get; set; } = true;
    public bool Album { get; set; } = true;
    public bool AlbumArtist { get; set; } = true;
    public bool Genre { get; set; } = true;
    public bool Composer { get; set; } = true;
    public bool Track { get; set; } = true;
    public bool Disc { get; set; } = true;
    public bool CameraMake { get; set; } = true;
    public bool CameraModel { get; set; } = true;
    public bool CameraSerial { get; set; } = true;
    public bool Software { get; set; } = true;
    public bool PlaceCity { get; set; } = true;
    public bool PlaceCountry { get; set; } = true;
}
