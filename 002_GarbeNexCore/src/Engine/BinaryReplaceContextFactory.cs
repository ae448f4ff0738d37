/*
 * Turns a PatternEntry's search and replacement into the hyphenated hex strings that BinaryReplace
 * uses as regex pattern and replacement. Option tags are normalized first. Each side is then read
 * either as hex input or as text encoded in the code page from its [CP_n] tag, falling back to
 * fallbackCodePage. Wildcard conversion applies only when the search is hex and either it contains
 * wildcards or both sides are hex and the replacement has a template; otherwise both sides become
 * literal hex.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>
/// バイナリ置換コンテキストを構築するファクトリ
/// <see cref="BinaryReplaceContext.LoadBytes"/> のバイト列と
/// <see cref="PatternEntry"/> から、<see cref="BinaryReplace"/> に渡す HEX 文字列とオプションを構築します。
/// </summary>
public static class BinaryReplaceContextFactory
{
    private static readonly Regex CodePageRegex = new(@"\[CP_(\d+)\]", RegexOptions.Compiled);

    /// <summary>
    /// バイナリ置換に必要なコンテキスト情報を構築します。
    /// </summary>
    /// <param name="loadBytes">読み込んだファイルのバイト列</param>
    /// <param name="pattern">検索・置換対象パターン</param>
    /// <param name="fallbackCodePage">SearchOpt/SubstOpt にコードページが指定されていない場合の既定コードページ</param>
    /// <returns>構築されたコンテキスト</returns>
    public static BinaryReplaceContext Build(byte[] loadBytes, PatternEntry pattern, int fallbackCodePage = 65001)
    {
        var searchOpt = OptionTagMapping.Normalize(pattern.SearchOpt, false);
        var substOpt  = OptionTagMapping.Normalize(pattern.SubstOpt, false);

        var searchIsHex = searchOpt.Contains("[16進数入力]");
        var substIsHex  = substOpt.Contains("[16進数入力]");

        var searchCodePage = ExtractCodePage(searchOpt) ?? fallbackCodePage;
        var substCodePage  = ExtractCodePage(substOpt)  ?? fallbackCodePage;

        // ワイルドカードを最長一致でマッチさせるか
        var longest  = searchOpt.Contains("[WC最長ﾏｯﾁ]");
        // 検索パターンに WC、置換パターンにテンプレートが含まれるか
        var searchHasWc  = searchIsHex  && BinaryWildcardConverter.ContainsWildcard(pattern.Search);
        // A template is looked for only when both sides are hex input, so a text replacement is
        // never treated as a template.
        var substHasTmpl = searchIsHex && substIsHex && BinaryWildcardConverter.ContainsTemplate(pattern.Subst);
        // いずれかに WC の場合はワイルドカードモード
        var useWildcardConvert = searchIsHex && (searchHasWc || substHasTmpl);

        string searchHex;
        string substHex;

        if (useWildcardConvert)
        {
            // The template is converted first because its nibble slots feed the search conversion.
            var replaceConv = substHasTmpl
                ? BinaryWildcardConverter.ConvertReplace(pattern.Subst)
                : default;
            var searchConv = BinaryWildcardConverter.ConvertSearch(
                pattern.Search, longest, substHasTmpl ? replaceConv.NibbleSlots : null);

            // A template that refers to a group number above the search's group count throws here
            // instead of yielding a context, and nothing in this method catches it.
            if (substHasTmpl && replaceConv.UsesBackref && replaceConv.MaxBackref > searchConv.GroupCount)
                throw new BinaryWildcardException(BinaryWildcardError.BackrefToMissingGroup, replaceConv.MaxBackref);

            searchHex = searchConv.Pattern;
            substHex  = substHasTmpl
                ? replaceConv.Template
                : substIsHex
                    ? BinaryConverter.ToHyphenated(BinaryConverter.ParseHexInput(pattern.Subst))
                    : BinaryConverter.ToHyphenated(BinaryConverter.TextToHex(pattern.Subst, substCodePage));
        }
        else
        {
            searchHex = searchIsHex
                ? BinaryConverter.ToHyphenated(BinaryConverter.ParseHexInput(pattern.Search))
                : BinaryConverter.ToHyphenated(BinaryConverter.TextToHex(pattern.Search, searchCodePage));

            substHex = substIsHex
                ? BinaryConverter.ToHyphenated(BinaryConverter.ParseHexInput(pattern.Subst))
                : BinaryConverter.ToHyphenated(BinaryConverter.TextToHex(pattern.Subst, substCodePage));
        }

        // SubstIsTemplate is true only in wildcard mode with a template, so a wildcard search with
        // a fixed replacement still inserts that replacement literally. RegOpt, MatchTimeout and
        // BaseOffset keep their defaults of no options, 15 seconds and 0.
        return new BinaryReplaceContext
        {
            LoadBytes = loadBytes,
            SearchHexHyphenated = searchHex,
            SubstHexHyphenated = substHex,
            SubstIsTemplate = useWildcardConvert && substHasTmpl,
        };
    }

    /// <summary>
    /// SearchOpt/SubstOpt から [CP_65001] などのコードページ番号を抽出します。
    /// 指定がなければ null。
    /// </summary>
    public static int? ExtractCodePage(string? opt)
    {
        if (string.IsNullOrEmpty(opt)) return null;
        var m = CodePageRegex.Match(opt);
        // Only the first [CP_n] tag counts, so "[CP_12345]" yields 12345, while digits too large
        // for an int fail TryParse and yield null, which makes the caller use its fallback.
        return m.Success && int.TryParse(m.Groups[1].Value, out var cp) ? cp : null;
    }
}
