/*
 * Grep output selections; MatchedLines is 0 and therefore the default.
 */
namespace GarbeNex.Core.Models
{
    public enum GrepOutputMode
    {
        MatchedLines,
        MatchedParts,
        NonMatchedLines,
        NonMatchedParts,
        ReplaceMatchedParts,
    }
}
