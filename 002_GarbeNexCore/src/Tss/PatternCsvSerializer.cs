namespace GarbeNex.Core.Tss;

using System;
using System.Collections.Generic;
using System.Text;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

/// <summary>
/// Serializes / parses patterns as tab-separated CSV (for the clipboard, spreadsheets, …).
/// 7 columns, RFC 4180-style quoting (a field containing a tab, line break or double quote is
/// bracketed with <c>"</c> and each embedded quote is doubled). The header row is localized
/// per ja/en and, on read, recognized for both Japanese and English.
/// </summary>
public static class PatternCsvSerializer
{
    /// <summary>
    /// Serializes to CSV. <paramref name="lineEnding"/> is the row terminator; defaults to CRLF.
    /// </summary>
    public static string Serialize(IEnumerable<PatternEntry> patterns, string? lineEnding = null, bool includeHeader = true)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        var eol = lineEnding ?? "\r\n";
        var sb = new StringBuilder();

        // The flag is true when the UI locale is not Japanese, and true selects the English
        // header, method labels and option tags. Parse accepts both, so a serialized clipboard
        // round-trips whichever locale wrote it.
        var toEnglish = !UiLocaleHelper.IsJapaneseUiLocale(null);
        if (includeHeader)
        {
            // Header - Japanese or English per UI locale.
            sb.Append(EscapeField(toEnglish ? "Checkbox" : "チェックボックス"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Method" : "置換方法"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Comment" : "コメント"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Search String" : "検索文字列"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Replace String" : "置換文字列"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Search Options" : "検索ｵﾌﾟｼｮﾝ"));
            sb.Append('\t');
            sb.Append(EscapeField(toEnglish ? "Replace Options" : "置換ｵﾌﾟｼｮﾝ"));
        }

        // Without a header, the first pattern must not start with a line break. With a header,
        // every pattern row, including the first, is preceded by eol so it follows the header
        // line.
        var first = !includeHeader;
        foreach (var p in patterns)
        {
            // Rows are joined, not terminated, so the output has no trailing eol. For example, two
            // patterns and a header with CRLF give three lines separated by two CRLFs.
            if (!first) sb.Append(eol);
            // チェックボックス: "ON" / "OFF"
            sb.Append(EscapeField(p.Run ? "ON" : "OFF"));
            sb.Append('\t');
            // 置換方法 - Japanese or English per UI locale; both are accepted on read.
            sb.Append(EscapeField(toEnglish ? TypeToEnLabel(p.Type) : TypeToVbLabel(p.Type)));
            sb.Append('\t');
            sb.Append(EscapeField(p.Comment));
            sb.Append('\t');
            sb.Append(EscapeField(p.Search));
            sb.Append('\t');
            sb.Append(EscapeField(p.Subst));
            sb.Append('\t');
            // Option tags are written in the same language as the header, so the whole output uses
            // one notation.
            sb.Append(EscapeField(OptionTagMapping.Normalize(p.SearchOpt, toEnglish)));
            sb.Append('\t');
            sb.Append(EscapeField(OptionTagMapping.Normalize(p.SubstOpt, toEnglish)));
            first = false;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Parses CSV. <paramref name="defaultCodePage"/> is passed on to the legacy option tag
    /// conversion. A Japanese or English header on the first row is skipped.
    /// </summary>
    public static IReadOnlyList<PatternEntry> Parse(string csv, int defaultCodePage = 0)
    {
        // Null or empty input yields an empty list rather than an exception.
        if (string.IsNullOrEmpty(csv)) return Array.Empty<PatternEntry>();

        // Strip a leading BOM.
        if (csv.Length > 0 && csv[0] == '\uFEFF') csv = csv[1..];

        var list = new List<PatternEntry>();
        var no = 1;
        var first = true;
        // Columns of the replace string and the search options; a "Run" header row swaps them.
        var substIndex = 4;
        var optIndex = 5;

        foreach (var row in ParseRows(csv))
        {
            // Short rows are padded with empty strings, so a row with fewer than seven cells still
            // produces a pattern.
            string F(int i) => i < row.Count ? row[i] : string.Empty;
            // Blank lines are skipped. They also do not consume the first-row header check.
            if (row.Count == 0 || (row.Count == 1 && row[0].Length == 0)) continue;

            if (first)
            {
                first = false;
                // Treat the first row as a header if it looks like one (first cell is "チェックボックス" or "Checkbox").
                var firstCell = F(0).Trim();
                // The first cell alone only makes the row a header candidate. The row is skipped
                // only if all seven cells match one language exactly; otherwise it is parsed as
                // data.
                if (string.Equals(firstCell, "チェックボックス", StringComparison.Ordinal) || string.Equals(firstCell, "Checkbox", StringComparison.Ordinal))
                {
                    var jaHeader = new[] { "チェックボックス", "置換方法", "コメント", "検索文字列", "置換文字列", "検索ｵﾌﾟｼｮﾝ", "置換ｵﾌﾟｼｮﾝ" };
                    var enHeader = new[] { "Checkbox", "Method", "Comment", "Search String", "Replace String", "Search Options", "Replace Options" };
                    var isJaHeader = true;
                    var isEnHeader = true;
                    for (var hi = 0; hi < jaHeader.Length; hi++)
                    {
                        var s = F(hi).Trim();
                        if (!string.Equals(s, jaHeader[hi], StringComparison.Ordinal)) isJaHeader = false;
                        if (!string.Equals(s, enHeader[hi], StringComparison.Ordinal)) isEnHeader = false;
                    }
                    // The Japanese and English lists are compared independently, so a header that
                    // mixes languages is not skipped.
                    if (isJaHeader || isEnHeader) continue;
                }

                // A first row starting with "Run" (in any case) is taken as a header and also
                // switches to the swapped column order for every following row.
                if (string.Equals(firstCell, "Run", StringComparison.OrdinalIgnoreCase))
                {
                    optIndex = 4;
                    substIndex = 5;
                    continue;
                }
            }

            // A missing or unrecognized checkbox value means the pattern is enabled.
            var run = ParseRun(F(0), defaultValue: true);
            var type = ParseType(F(1));
            list.Add(new PatternEntry
            {
                No = no++,
                Run = run,
                Type = type,
                Comment = F(2),
                Search = F(3),
                Subst = F(substIndex),
                SearchOpt = TssReader.ConvertLegacyTags(F(optIndex), defaultCodePage),
                SubstOpt = TssReader.ConvertLegacyTags(F(6), defaultCodePage)
            });
        }

        return list;
    }

    private static bool ParseRun(string s, bool defaultValue)
    {
        // Anything outside the listed ON/OFF, true/false, 1/0 and Yes/No spellings falls back to
        // defaultValue.
        if (string.IsNullOrWhiteSpace(s)) return defaultValue;
        s = s.Trim();
        // チェックボックス: "ON" / "OFF" (true / false, 1 / 0 and Yes / No are also recognized).
        if (s.Equals("ON", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase)) return false;
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" || s.Equals("Yes", StringComparison.OrdinalIgnoreCase)) return true;
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0" || s.Equals("No", StringComparison.OrdinalIgnoreCase)) return false;
        return defaultValue;
    }

    private static PatternType ParseType(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return PatternType.Normal;
        // Legacy spellings are normalized first so they map to the half-width Japanese labels
        // below.
        var normalized = TssReader.NormalizeLegacyTypeTag(s.Trim());
        if (normalized == "通常置換") return PatternType.Normal;
        if (normalized == "ﾜｲﾙﾄﾞｶｰﾄﾞ") return PatternType.Wildcard;
        if (normalized == "正規表現") return PatternType.Regex;
        if (normalized == "特殊変換") return PatternType.Enhance;
        if (normalized == "ﾊﾞｲﾅﾘｰ") return PatternType.Binary;
        if (normalized == "Grep") return PatternType.Grep;
        // The English label (the enum name) is also accepted.
        if (Enum.TryParse<PatternType>(normalized, ignoreCase: true, out var t)) return t;
        // An unknown label becomes Normal, never an error.
        return PatternType.Normal;
    }

    // Japanese 置換方法 labels (legacy notation).
    private static string TypeToVbLabel(PatternType type) => type switch
    {
        PatternType.Normal => "通常置換",
        PatternType.Wildcard => "ﾜｲﾙﾄﾞｶｰﾄﾞ",
        PatternType.Regex => "正規表現",
        PatternType.Enhance => "特殊変換",
        PatternType.Binary => "ﾊﾞｲﾅﾘｰ",
        PatternType.Grep => "Grep",
        _ => "通常置換"
    };

    // English 置換方法 labels.
    private static string TypeToEnLabel(PatternType type) => type switch
    {
        PatternType.Normal => "Normal",
        PatternType.Wildcard => "Wildcard",
        PatternType.Regex => "Regex",
        PatternType.Enhance => "Enhance",
        PatternType.Binary => "Binary",
        PatternType.Grep => "Grep",
        _ => "Normal"
    };

    private static string EscapeField(string? value)
    {
        // Null and empty both serialize as an empty field, so a null Comment reads back as an
        // empty string.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Bracket the field with double quotes if it contains a special character; otherwise emit it as-is.
        if (value.IndexOfAny(['\t', '\r', '\n', '"']) < 0) return value;
        var doubled = value.Replace("\"", "\"\"");
        return "\"" + doubled + "\"";
    }

    /// <summary>RFC 4180-style CSV parser (a quoted field may contain tabs, newlines, or double quotes).</summary>
    private static IEnumerable<IReadOnlyList<string>> ParseRows(string csv)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var inQuote = false;
        var fieldStarted = false;
        var i = 0;
        var n = csv.Length;
        while (i < n)
        {
            var c = csv[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < n && csv[i + 1] == '"')
                    {
                        sb.Append('"');
                        i += 2;
                    }
                    else
                    {
                        // A closing quote does not end the field. Any text after it up to the next
                        // tab or line break is appended to the same field.
                        inQuote = false;
                        i++;
                    }
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
                continue;
            }

            if (c == '"')
            {
                // A quote opens a quoted section only at the very start of a field. Later quotes
                // are kept as literal characters.
                if (!fieldStarted)
                {
                    inQuote = true;
                    fieldStarted = true;
                    i++;
                }
                else if (i + 1 < n && csv[i + 1] == '"')
                {
                    // Malformed: two quotes in the middle of a field (unquoted append).
                    sb.Append('"');
                    i += 2;
                }
                else
                {
                    sb.Append('"');
                    i++;
                }
            }
            else if (c == '\t')
            {
                fields.Add(sb.ToString());
                sb.Clear();
                fieldStarted = false;
                i++;
            }
            else if (c == '\r' || c == '\n')
            {
                fields.Add(sb.ToString());
                sb.Clear();
                fieldStarted = false;
                // A copy of the row is returned because the same list is cleared and reused for
                // the next row.
                yield return fields.ToArray();
                fields.Clear();
                // CRLF counts as one line break. A lone CR or LF also ends a row, so "\n\r"
                // produces an empty row, which Parse skips.
                if (c == '\r' && i + 1 < n && csv[i + 1] == '\n') i += 2; else i++;
            }
            else
            {
                sb.Append(c);
                fieldStarted = true;
                i++;
            }
        }

        // Emit the last incomplete line if present.
        if (sb.Length > 0 || fields.Count > 0)
        {
            fields.Add(sb.ToString());
            yield return fields.ToArray();
        }
    }
}
