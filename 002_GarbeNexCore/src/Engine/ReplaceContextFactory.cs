/*
 * Builds one ReplaceContext from a pattern. Option tags are normalized to their Japanese canonical
 * form, and regex options are derived from them. The search and substitution strings can be
 * aligned to the target line ending, and the line-ending kind becomes its literal string.
 * HasAutoCrlf answers the same tag question without building a context.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>
/// パターン 1 行 (<see cref="PatternEntry"/>) から置換エンジンに渡す <see cref="ReplaceContext"/> を組み立てる。
/// バイナリ側の対は <see cref="BinaryReplaceContextFactory"/>。
/// </summary>
public static class ReplaceContextFactory
{
    private const string MatchLineEndingTag = "[改行合せ]";

    /// <summary>
    /// オプションは和文タグ (正規形) にそろえて渡す。エンジンは和文タグで判定する。
    /// [改行合せ] のある側は、検索/置換文字列の改行を <paramref name="lineEnding"/> にそろえる。
    /// </summary>
    public static ReplaceContext Build(string? loadText, PatternEntry pattern, LineEndingHelper.LineEndingKind lineEnding, bool compiled)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // Both option strings are normalized once here and stored normalized in the context, so
        // the engine only has to recognize the Japanese tags.
        var searchOpt = OptionTagMapping.Normalize(pattern.SearchOpt, toEnglish: false);
        var substOpt = OptionTagMapping.Normalize(pattern.SubstOpt, toEnglish: false);

        var regOpt = RegexOptionsBuilder.Build(pattern.Type, searchOpt);
        // Compiled is added after the type-specific options and affects only regex construction
        // cost, not matching results.
        if (compiled) regOpt |= RegexOptions.Compiled;

        var search = pattern.Search;
        var subst = pattern.Subst;
        // Mixed / None は 1 種の改行に決まらないため、文字列の改行はそのまま使う。
        var fixedEnding = lineEnding is LineEndingHelper.LineEndingKind.Crlf
            or LineEndingHelper.LineEndingKind.Lf
            or LineEndingHelper.LineEndingKind.Cr;
        // Search and substitution are aligned independently: each side is passed through
        // LineEndingHelper.Normalize only when its own option string carries the tag and the
        // ending is Crlf, Lf or Cr.
        if (fixedEnding && searchOpt.Contains(MatchLineEndingTag, StringComparison.Ordinal))
            search = LineEndingHelper.Normalize(search, lineEnding);
        if (fixedEnding && substOpt.Contains(MatchLineEndingTag, StringComparison.Ordinal))
            subst = LineEndingHelper.Normalize(subst, lineEnding);

        // Null load text becomes an empty string. Mixed and None leave the strings untouched but
        // still produce "\r\n" as the LineEnding literal.
        return new ReplaceContext
        {
            LoadText = loadText ?? string.Empty,
            SearchString = search,
            SearchOpt = searchOpt,
            SubstString = subst,
            SubstOpt = substOpt,
            RegOpt = regOpt,
            LineEnding = lineEnding switch
            {
                LineEndingHelper.LineEndingKind.Lf => "\n",
                LineEndingHelper.LineEndingKind.Cr => "\r",
                _ => "\r\n",
            },
            GrepOutputMode = GrepOutputModeTags.Parse(searchOpt),
        };
    }

    /// <summary>検索/置換オプションのいずれかに [改行合せ] があるか (英語表記も可)。</summary>
    public static bool HasAutoCrlf(PatternEntry pattern)
    {
        // Checks the search and substitution options separately after normalizing each, so the tag
        // on either side, in either language, counts.
        return OptionTagMapping.Normalize(pattern.SearchOpt, toEnglish: false).Contains(MatchLineEndingTag, StringComparison.Ordinal)
            || OptionTagMapping.Normalize(pattern.SubstOpt, toEnglish: false).Contains(MatchLineEndingTag, StringComparison.Ordinal);
    }
}
