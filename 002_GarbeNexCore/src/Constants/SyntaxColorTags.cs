/*
 * Keeps a syntax-colour id inside a search-option string as a "[SyntaxColor:id]" tag. Parse reads
 * the first tag's id, StripTags removes every tag, and SetLanguage strips all tags, then appends
 * one new tag unless the id is empty.
 */
using System.Text.RegularExpressions;

namespace GarbeNex.Core.Constants;

public static class SyntaxColorTags
{
    /// <summary>
    /// The id group allows zero characters, so "[SyntaxColor:]" still matches and parses to an
    /// empty id.
    /// </summary>
    private static readonly Regex TagRegex = new("\\[SyntaxColor:([A-Za-z0-9_\\-]*)\\]", RegexOptions.Multiline);

    public static string Parse(string searchOpt)
    {
        if (string.IsNullOrEmpty(searchOpt)) return string.Empty;
        var match = TagRegex.Match(searchOpt);
        return match.Success ? match.Groups[1].Value : string.Empty;
    }

    public static string StripTags(string searchOpt)
    {
        return string.IsNullOrEmpty(searchOpt) ? string.Empty : TagRegex.Replace(searchOpt, string.Empty);
    }

    public static string SetLanguage(string searchOpt, string catalogId)
    {
        var clean = StripTags(searchOpt);
        return string.IsNullOrEmpty(catalogId) ? clean : $"{clean}[SyntaxColor:{catalogId}]";
    }
}
