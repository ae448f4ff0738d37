/*
 * Turns a pattern type and its option tags into RegexOptions. Case-insensitivity applies to every
 * type. The dot, multiline and ECMAScript tags take effect only for Regex and Grep. Wildcard gets
 * Singleline unless its single-line tag is present.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>
/// パターン種別と検索オプションタグから <see cref="RegexOptions"/> を組み立てる。
/// </summary>
public static class RegexOptionsBuilder
{
    public static RegexOptions Build(PatternType type, string? searchOpt)
    {
        // 英語表記のタグも和文 (正規形) にそろえてから判定する。
        var opt = OptionTagMapping.Normalize(searchOpt, toEnglish: false);
        var options = RegexOptions.None;

        // Tags are found by ordinal substring search in the normalized option string, so their
        // order and any surrounding text do not matter.
        if (opt.Contains("[英字大小区別無]", StringComparison.Ordinal))
            options |= RegexOptions.IgnoreCase;

        // Types other than Regex, Grep and Wildcard get at most IgnoreCase.
        switch (type)
        {
            case PatternType.Regex:
            case PatternType.Grep:
                // . が \n を含む / ^ と $ を行単位 / ECMAScript 準拠
                if (opt.Contains("[ﾋﾟﾘｵﾄﾞ変更]", StringComparison.Ordinal))
                    options |= RegexOptions.Singleline;
                if (opt.Contains("[複数行ﾓｰﾄﾞ]", StringComparison.Ordinal))
                    options |= RegexOptions.Multiline;
                if (opt.Contains("[ECMAScript]", StringComparison.Ordinal))
                    options |= RegexOptions.ECMAScript;
                break;
            case PatternType.Wildcard:
                // ワイルドカードの * (.* / .*?) は [WC単一行] が無ければ改行をまたぐ。
                if (!opt.Contains("[WC単一行]", StringComparison.Ordinal))
                    options |= RegexOptions.Singleline;
                break;
        }
        return options;
    }
}
