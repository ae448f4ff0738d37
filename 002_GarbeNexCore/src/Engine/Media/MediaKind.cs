/*
 * Broad media category; Unknown is 0, the default when unset.
 */
namespace GarbeNex.Core.Engine.Media
{
    public enum MediaKind
    {
        Unknown,
        Image,
        Audio,
        Video
    }
}
