/*
 * Code-page preset kinds; Manual is 0, the default when unset.
 */
namespace GarbeNex.Core.IO
{
    public enum CodePagePresetKind
    {
        Manual,
        Language,
        Other,
    }
}
