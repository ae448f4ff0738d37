/*
 * Reads and writes the grep output-mode tag carried inside a search-options string. Parse reads
 * the first tag, StripModeTags removes every tag, and SetMode replaces them all with exactly one
 * appended at the end.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Constants;

/// <summary>
/// SearchOpt に埋め込む Grep 表示モードタグ ([GrepMode:MatchedParts] など) の読み書き。
/// タグが無いときは既定の <see cref="GrepOutputMode.MatchedLines"/>。
/// </summary>
public static class GrepOutputModeTags
{
    private static readonly Regex TagRegex = new("\\[GrepMode:([A-Za-z]*)\\]", RegexOptions.Multiline);

    public static GrepOutputMode Parse(string searchOpt)
    {
        if (string.IsNullOrEmpty(searchOpt)) return GrepOutputMode.MatchedLines;
        // Only the first match counts, and the name match is case-sensitive, so
        // [GrepMode:matchedparts] or an empty name falls back to MatchedLines.
        var match = TagRegex.Match(searchOpt);
        // 未知の名前は既定モードとして扱う。
        return match.Success && Enum.TryParse<GrepOutputMode>(match.Groups[1].Value, out var mode)
               && Enum.IsDefined(mode)
            ? mode
            : GrepOutputMode.MatchedLines;
    }

    public static string StripModeTags(string searchOpt)
    {
        return string.IsNullOrEmpty(searchOpt) ? string.Empty : TagRegex.Replace(searchOpt, string.Empty);
    }

    /// <summary>既存のモードタグをすべて外してから 1 個だけ付け直す。</summary>
    public static string SetMode(string searchOpt, GrepOutputMode mode)
    {
        return $"{StripModeTags(searchOpt)}[GrepMode:{mode}]";
    }
}
