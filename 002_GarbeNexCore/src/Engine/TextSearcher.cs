/*
 * Finds every non-empty match of a plain or regex query and returns each as a start and length. A
 * bad pattern or a timeout is reported through the out flag instead of an exception.
 */
using System.Text.RegularExpressions;

namespace GarbeNex.Core.Engine;

/// <summary>一致範囲 (開始位置, 長さ)。</summary>
public readonly record struct TextMatchRange(int Start, int Length);

// テキスト内の一致範囲を検索する。
public static class TextSearcher
{
    // 検索用 Regex のタイムアウト。
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    // text 内で query に一致する範囲をすべて返す。パターン不正またはタイムアウト時は patternError=true。
    public static IReadOnlyList<TextMatchRange> FindAll(
        string text,
        string query,
        bool matchCase,
        bool wholeWord,
        bool useRegex,
        out bool patternError)
    {
        patternError = false;

        // Empty text or an empty query returns no ranges and leaves `patternError` false.
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(query))
        {
            return Array.Empty<TextMatchRange>();
        }

        // Plain queries are escaped so that characters such as '.' or '*' match literally.
        var pattern = useRegex ? query : Regex.Escape(query);
        if (wholeWord)
        {
            // The group keeps both boundaries around the whole pattern, so "a|b" becomes
            // `\b(?:a|b)\b` rather than `\ba|b\b`.
            pattern = "\\b(?:" + pattern + ")\\b";
        }

        var options = RegexOptions.CultureInvariant;
        if (!matchCase)
        {
            options |= RegexOptions.IgnoreCase;
        }

        Regex regex;
        try
        {
            regex = new Regex(pattern, options, MatchTimeout);
        }
        catch (ArgumentException)
        {
            patternError = true;
            return Array.Empty<TextMatchRange>();
        }

        var ranges = new List<TextMatchRange>();
        try
        {
            // `Matches` is evaluated lazily, so a timeout can surface while the loop runs.
            foreach (Match m in regex.Matches(text))
            {
                // Zero-length matches, such as those from "x*", are dropped.
                if (m.Length > 0)
                {
                    ranges.Add(new TextMatchRange(m.Index, m.Length));
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            patternError = true;
            return Array.Empty<TextMatchRange>();
        }

        return ranges;
    }
}
