/*
 * Holds a master TreatAsMedia switch plus one MediaFormatSettings for each image, audio and video
 * format listed.
 */
namespace GarbeNex.Core.Models.Settings;

/// <summary>
/// 画像・音声置換対象メタデータ細目指定。
/// </summary>
public sealed class MediaReplaceSettings
{
    public bool TreatAsMedia { get; set; } = true;

    /// <summary>
    /// Each format gets its own instance, so changing the Jpeg switches leaves Png and the other
    /// formats untouched.
    /// </summary>
    public MediaFormatSettings Jpeg { get; set; } = new();
    public MediaFormatSettings Png { get; set; } = new();
    public MediaFormatSettings Tiff { get; set; } = new();
    public MediaFormatSettings Gif { get; set; } = new();
    public MediaFormatSettings Mp3 { get; set; } = new();
    public MediaFormatSettings Wav { get; set; } = new();
    public MediaFormatSettings Mp4 { get; set; } = new();
    public MediaFormatSettings Mov { get; set; } = new();
    public MediaFormatSettings Avi { get; set; } = new();
    public MediaFormatSettings Mkv { get; set; } = new();
}
