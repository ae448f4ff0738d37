/*
 * Names the media container formats; Unknown is value 0, so an unset field reads as Unknown.
 */
namespace GarbeNex.Core.Engine.Media
{
    public enum MediaContainerType
    {
        Unknown,
        Jpeg,
        Png,
        Gif,
        Tiff,
        Mp3,
        Wav,
        Mp4,
        Mov,
        Avi,
        Mpeg,
        Mkv,
        Webm,
        Asf
    }
}
