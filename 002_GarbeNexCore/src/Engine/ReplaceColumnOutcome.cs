/*
 * Replace outcome codes; an unset value reads as Success (0).
 */
namespace GarbeNex.Core.Engine
{
    public enum ReplaceColumnOutcome
    {
        Success,
        NoMatch,
        UnsavedSuccess,
        Error,
        Cancelled,
        CodePageUnknown,
    }
}
