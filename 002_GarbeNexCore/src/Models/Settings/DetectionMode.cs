/*
 * Auto or Manual selection; Auto is 0, the default when unset.
 */
namespace GarbeNex.Core.Models.Settings
{
    public enum DetectionMode
    {
        Auto,
        Manual,
    }
}
