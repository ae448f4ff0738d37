/*
 * Checks pattern rows before a run and reports the first problem found as a
 * PatternValidationResult, never throwing for bad user input. ValidatePatternsForRun sends each
 * row to ValidateSingle, which applies rules by pattern type. Regex-like rows are test-compiled by
 * a dummy replace. Binary rows go through hex tokenizing (TokenizeHexInput, ValidateHexInput) or
 * through BinaryWildcardConverter, whose exceptions MapWildcardError turns into localization keys.
 * Only after every row passes does ValidateBinaryPosition check the whole list, which requires
 * binary rows to come after all other rows.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Validation;

/// <summary>
/// Result of a pattern check: a row-level failure carries the row number and optional format
/// arguments, a whole-list failure carries row 0 and IsWholeListError set. Success is the shared Ok
/// value.
/// </summary>
public readonly record struct PatternValidationResult(bool Success, int RowNumber, string ErrorDetail,
                                                       bool IsWholeListError,
                                                       string[]? ErrorArgs = null)
{
    // ErrorDetail is an L10n key, or a raw exception message for a failed Regex/Grep trial run.
    public static readonly PatternValidationResult Ok = new(true, 0, string.Empty, false);

    /// <summary>
    /// Factory for keyed pattern errors.
    /// <paramref name="detail"/> is an L10n resource key (no language decision here);
    /// <paramref name="args"/> are positional substitutions for that key's format string.
    /// </summary>
    public static PatternValidationResult Error(int rowNumber, string detail, string[]? args = null)
        => new(false, rowNumber, detail, false, args);

    /// <summary>
    /// Factory for whole-list errors, which carry no row number.
    /// <paramref name="detail"/> is an L10n resource key, same as <see cref="Error"/>.
    /// </summary>
    public static PatternValidationResult WholeListError(string detail)
        => new(false, 0, detail, true);
}

/// <summary>
/// Stateless validation rules for pattern rows; apart from the test-compile, which the catch
/// handles, every method only reads its inputs and returns a result.
/// </summary>
public static class PatternValidator
{
    // Enhancement tags accepted in a Subst replacement string.
    private static readonly string[] EnhanceTags =
    [
        "[abc⇒ABC]", "[ABC⇒abc]", "[Abc⇒Ａｂｃ]", "[ａｂｃ⇒ＡＢＣ]",
        "[ＡＢＣ⇒ａｂｃ]", "[Ａｂｃ⇒Abc]",
        "[123⇒１２３]", "[１２３⇒123]",
        "[ｱｲｳ ⇒アイウ]", "[ｱｲｳ ⇒あいう]", "[アイウ⇒ｱｲｳ]", "[アイウ⇒あいう]", "[あいう⇒ｱｲｳ]", "[あいう⇒アイウ]",
        "[#$%⇒＃＄％]", "[＃＄％⇒#$%]",
        "[ﾞﾟ･⇒゛゜・]", "[゛゜・⇒ﾞﾟ･]",
        "[ﾛﾛﾛ⇒□□□]", "[□□□⇒ﾛﾛﾛ]",
        "[康煕⇒一般]", "[一般⇒康煕]",
        "[言詞⇒言词]", "[言词⇒言詞]",
        // 改行コード独立置換
        "[CrLf]", "[Cr]", "[Lf]",
    ];

    /// <summary>
    /// Rows are checked in list order and the first failing row wins, so later errors are not
    /// reported until it is corrected. rowNumbers is indexed in parallel with patterns and must
    /// hold at least patterns.Count entries.
    /// </summary>
    public static PatternValidationResult ValidatePatternsForRun(
        IReadOnlyList<PatternEntry> patterns,
        IReadOnlyList<int> rowNumbers)
    {
        for (int i = 0; i < patterns.Count; i++)
        {
            var result = ValidateSingle(patterns[i], rowNumbers[i]);
            if (!result.Success) return result;
        }
        // The position rule runs only when every single row is valid, so a row error is always
        // reported before a whole-list error.
        return ValidateBinaryPosition(patterns);
    }

    public static PatternValidationResult ValidateSingle(PatternEntry p, int rowNumber)
    {
        // Pattern types with no case here pass with no checks.
        switch (p.Type)
        {
            case PatternType.Normal:
                if (p.Search.Length == 0)
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.SearchEmpty.Text");
                break;

            case PatternType.Wildcard:
            case PatternType.Regex:
            case PatternType.Grep:
                if (p.Search.Length == 0)
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.SearchEmpty.Text");
                // With the single-line wildcard option the search may span at most one line break:
                // "a\r\nb" counts 1 and passes, "a\r\nb\nc" counts 2 and fails.
                if (p.Type == PatternType.Wildcard &&
                    p.SearchOpt.Contains("[WC単一行]", StringComparison.Ordinal) &&
                    CountLineBreaks(p.Search) > 1)
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.WcMultiLine.Text");
                // An enhancement tag in the substitution options is rejected unless the
                // substitution text contains a '$'.
                if (!p.Subst.Contains('$') && ContainsAnyEnhanceTag(p.SubstOpt))
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.EnhanceNeedsDollar.Text");
                // Pre-validate Regex/Wildcard pattern
                try
                {
                    // The pattern is built with the same options and wildcard conversion a real
                    // run would use, then a Replace on fixed sample text forces it to be parsed,
                    // so invalid syntax throws here rather than during the run.
                    var opts = RegexOptionsBuilder.Build(p.Type, p.SearchOpt);
                    var pattern = p.Type == PatternType.Wildcard
                        ? WildcardConverter.Convert(p.Search, p.SearchOpt.Contains("[WC最長ﾏｯﾁ]", StringComparison.Ordinal))
                        : p.Search;
                    // Dummy run to trigger compile errors (RegexParseException etc.)
                    Regex.Replace("TextSSは1998年にZenrorex-Yが開発したフリーソフトウェアです。\r\nかなり古くなってしまったので、今回新しくリニューアルすることになりました。", pattern, p.Subst, opts);
                }
                catch (Exception ex)
                {
                    // Wildcard failures get a fixed key, since the exception text would describe
                    // the converted regex rather than what the user typed. Regex and Grep rows
                    // pass the raw exception message, so ErrorDetail is not a key in that case.
                    string detail = p.Type == PatternType.Wildcard
                        ? "PatternValidator.Error.WildcardInvalid.Text"
                        : ex.Message;

                    return PatternValidationResult.Error(rowNumber, detail);
                }
                // The Kangxi and Chinese tag pairs may not both appear in one row's substitution
                // options; this is checked only once the pattern compiles.
                if (ContainsKangxiTag(p.SubstOpt) && ContainsChineseTag(p.SubstOpt))
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.JapaneseChineseConflict.Text");
                break;

            // Enhance rows carry their tags in Search itself, so the conflict check reads Search
            // instead of SubstOpt.
            case PatternType.Enhance:
                if (ContainsKangxiTag(p.Search) && ContainsChineseTag(p.Search))
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.JapaneseChineseConflict.Text");
                break;

            case PatternType.Binary:
            {
                if (p.Search.Length == 0)
                    return PatternValidationResult.Error(rowNumber, "PatternValidator.Error.BinaryEmpty.Text");

                // Binary row: the [16進数入力] option enables hex input per side; wildcards and templates are checked separately.
                string searchOptJa = OptionTagMapping.Normalize(p.SearchOpt, toEnglish: false);
                // Both option strings are normalized to their Japanese tag form so the Ordinal
                // Contains checks below match either stored language.
                string substOptJa = OptionTagMapping.Normalize(p.SubstOpt, toEnglish: false);
                bool searchIsHex = searchOptJa.Contains("[16進数入力]", StringComparison.Ordinal);
                bool substIsHex = substOptJa.Contains("[16進数入力]", StringComparison.Ordinal);
                // Wildcards are looked for only in hex search input, and a template is recognized
                // only when both sides are hex; otherwise the row takes the plain path below.
                bool searchIsWc = searchIsHex && BinaryWildcardConverter.ContainsWildcard(p.Search);
                bool substIsTemplate = searchIsHex && substIsHex
                    && BinaryWildcardConverter.ContainsTemplate(p.Subst);

                if (searchIsWc || substIsTemplate)
                {
                    // Checks the wildcard search and, when present, the template substitution
                    // together, because template references must match what the search defines.
                    var wcResult = ValidateBinaryWildcard(p.Search, p.Subst, searchOptJa, substIsTemplate, rowNumber);
                    if (!wcResult.Success) return wcResult;
                    // v6.8.3-fix3: インテ時 substIsHex は検証を撤廃、ﾊﾞｲﾅﾘ時は従来通り独立検証する。
                    if (!substIsTemplate && substIsHex)
                    {
                        // Search uses wildcards but the substitution is plain hex: that side is
                        // still checked token by token, and a blank one is accepted.
                        var substHexResult = ValidateHexInput(p.Subst, rowNumber, isSearch: false, blankOk: true);
                        if (!substHexResult.Success) return substHexResult;
                    }
                }
                else
                {
                    // Each hex side is checked on its own. Search must yield at least one token,
                    // while substitution may be blank. Non-hex sides are not checked beyond the
                    // earlier empty-search test.
                    if (searchIsHex)
                    {
                        var searchResult = ValidateHexInput(p.Search, rowNumber, isSearch: true, blankOk: false);
                        if (!searchResult.Success) return searchResult;
                    }
                    if (substIsHex)
                    {
                        var substResult = ValidateHexInput(p.Subst, rowNumber, isSearch: false, blankOk: true);
                        if (!substResult.Success) return substResult;
                    }
                }
                break;
            }
        }
        return PatternValidationResult.Ok;
    }

    /// <summary>
    /// Parses a hex-input string and validates that each token is exactly 2 hex digits.
    /// Tokens are separated by LF, CR, half-width space and comma; ';' starts a comment
    /// that runs to the end of the line.
    /// An input without tokens is accepted only when <paramref name="blankOk"/>=true;
    /// otherwise it becomes a "must not be blank" error.
    /// </summary>
    public static PatternValidationResult ValidateHexInput(string input, int rowNumber, bool isSearch, bool blankOk)
    {
        // Comments and separators are removed first, so an input made only of comments counts as
        // blank.
        var tokens = TokenizeHexInput(input);
        if (tokens.Count == 0)
        {
            return blankOk
                ? PatternValidationResult.Ok
                : PatternValidationResult.Error(rowNumber, "PatternValidator.Error.BinaryHexSearchEmpty.Text");
        }
        for (int t = 0; t < tokens.Count; t++)
        {
            string tok = tokens[t];
            // Token positions are reported 1-based: "0A 1 FF" fails on token "1" with argument
            // "2".
            if (tok.Length != 2)
            {
                string fmt = isSearch
                    ? "PatternValidator.Error.BinaryHexSearchNotTwoDigits.Format"
                    : "PatternValidator.Error.BinaryHexSubstNotTwoDigits.Format";
                return PatternValidationResult.Error(rowNumber, fmt, new[] { (t + 1).ToString() });
            }
            // Only ASCII hex digits pass, so full-width digits or letters are rejected even if
            // they look valid.
            if (!IsHexDigit(tok[0]) || !IsHexDigit(tok[1]))
            {
                string fmt = isSearch
                    ? "PatternValidator.Error.BinaryHexSearchNotHex.Format"
                    : "PatternValidator.Error.BinaryHexSubstNotHex.Format";
                return PatternValidationResult.Error(rowNumber, fmt, new[] { (t + 1).ToString() });
            }
        }
        return PatternValidationResult.Ok;
    }

    private static PatternValidationResult ValidateBinaryWildcard(
        string search, string subst, string searchOptJa, bool substIsTemplate, int rowNumber)
    {
        try
        {
            // This flag comes from the longest-match search option.
            bool longest = searchOptJa.Contains("[WC最長ﾏｯﾁ]", StringComparison.Ordinal);
            // The replace template is converted first because its nibble slots must be handed to
            // ConvertSearch. When there is no template, default is kept and no slots are passed.
            BinaryWildcardConverter.ReplaceConversion replaceConv =
                substIsTemplate
                    ? BinaryWildcardConverter.ConvertReplace(subst)
                    : default;
            BinaryWildcardConverter.SearchConversion searchConv =
                BinaryWildcardConverter.ConvertSearch(
                    search,
                    longest,
                    substIsTemplate ? replaceConv.NibbleSlots : null);
            // Every backreference must point to an existing search group: "$3" against a search
            // with two groups fails with argument "3".
            if (substIsTemplate && replaceConv.UsesBackref
                && replaceConv.MaxBackref > searchConv.GroupCount)
            {
                return PatternValidationResult.Error(
                    rowNumber, "PatternValidator.Error.BinaryWc.BackrefToMissingGroup.Format",
                    new[] { replaceConv.MaxBackref.ToString() });
            }
            return PatternValidationResult.Ok;
        }
        catch (BinaryWildcardException wex)
        {
            // Converter failures surface as BinaryWildcardException; its reason is mapped to a
            // key.
            string fmt = MapWildcardError(wex.Reason);
            // The token index becomes the format argument only when it is positive; otherwise the
            // key is used with no arguments.
            string[]? args = wex.TokenIndex > 0 ? new[] { wex.TokenIndex.ToString() } : null;
            return PatternValidationResult.Error(rowNumber, fmt, args);
        }
    }

    /// <summary>
    /// Maps each converter error reason to its localization key; any reason not listed falls back
    /// to the invalid-character key.
    /// </summary>
    private static string MapWildcardError(BinaryWildcardError reason) => reason switch
    {
        BinaryWildcardError.UnclosedGroup => "PatternValidator.Error.BinaryWc.UnclosedGroup.Text",
        BinaryWildcardError.UnexpectedCloseParen => "PatternValidator.Error.BinaryWc.UnexpectedCloseParen.Text",
        BinaryWildcardError.UnclosedClass => "PatternValidator.Error.BinaryWc.UnclosedClass.Text",
        BinaryWildcardError.EmptyClass => "PatternValidator.Error.BinaryWc.EmptyClass.Text",
        BinaryWildcardError.EmptyNegation => "PatternValidator.Error.BinaryWc.EmptyNegation.Text",
        BinaryWildcardError.MultiByteNegation => "PatternValidator.Error.BinaryWc.MultiByteNegation.Text",
        BinaryWildcardError.InvalidRange => "PatternValidator.Error.BinaryWc.InvalidRange.Text",
        BinaryWildcardError.IsolatedNibble => "PatternValidator.Error.BinaryWc.IsolatedNibble.Format",
        BinaryWildcardError.InvalidChar => "PatternValidator.Error.BinaryWc.InvalidChar.Format",
        BinaryWildcardError.InvalidDollar => "PatternValidator.Error.BinaryWc.InvalidDollar.Text",
        BinaryWildcardError.MixBackrefAndNibble => "PatternValidator.Error.BinaryWc.MixBackrefAndNibble.Text",
        BinaryWildcardError.BackrefToMissingGroup => "PatternValidator.Error.BinaryWc.BackrefToMissingGroup.Format",
        BinaryWildcardError.NibbleRefToMissingSlot => "PatternValidator.Error.BinaryWc.NibbleRefToMissingSlot.Format",
        BinaryWildcardError.NibbleRefToComplexSlot => "PatternValidator.Error.BinaryWc.NibbleRefToComplexSlot.Format",
        BinaryWildcardError.EmptySearchPattern => "PatternValidator.Error.BinaryWc.EmptySearchPattern.Text",
        _ => "PatternValidator.Error.BinaryWc.InvalidChar.Format",
    };

    /// <summary>
    /// Splits hex input into raw tokens without judging them. "0A,0b ; note\r\nFF" yields "0A",
    /// "0b", "FF". Tabs are not separators, so "0A\t0B" stays one five-character token, which the
    /// length check then rejects.
    /// </summary>
    internal static List<string> TokenizeHexInput(string input)
    {
        // ';' (comment) kills the rest of the line. Separators: LF, CR, half-width space, comma.
        // Anything else accumulates into a token; a token of length != 2 is rejected by the caller.
        static void FlushToken(List<string> tokens, System.Text.StringBuilder sb)
        {
            if (sb.Length > 0) { tokens.Add(sb.ToString()); sb.Clear(); }
        }

        var tokens = new List<string>();
        var sb = new System.Text.StringBuilder(2);
        bool inComment = false;
        foreach (char ch in input)
        {
            // A line break ends any comment and also ends the current token, so a comment never
            // reaches past its own line.
            if (ch is '\r' or '\n') { inComment = false; FlushToken(tokens, sb); continue; }
            if (inComment) continue;
            if (ch == ';') { inComment = true; FlushToken(tokens, sb); continue; }
            if (ch is ' ' or ',') { FlushToken(tokens, sb); continue; }
            sb.Append(ch);
        }
        // Flushes the last token, since input need not end with a separator.
        FlushToken(tokens, sb);
        return tokens;
    }

    private static bool IsHexDigit(char c)
        => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

    /// <summary>
    /// Binary rows must form a trailing block. For types [Normal, Binary, Regex], firstBinary is 1
    /// and lastNonBinary is 2, so the list fails. [Normal, Binary, Binary] and a list with no
    /// binary rows both pass.
    /// </summary>
    public static PatternValidationResult ValidateBinaryPosition(IReadOnlyList<PatternEntry> patterns)
    {
        int firstBinary = -1, lastNonBinary = -1;
        for (int i = 0; i < patterns.Count; i++)
        {
            if (patterns[i].Type == PatternType.Binary)
            { if (firstBinary < 0) firstBinary = i; }
            else
                lastNonBinary = i;
        }
        if (firstBinary >= 0 && lastNonBinary > firstBinary)
            return PatternValidationResult.WholeListError("PatternValidator.Error.BinaryPosition.Text");
        return PatternValidationResult.Ok;
    }

    /// <summary>
    /// LF and a lone CR each count as one break, and CR is skipped when LF follows, so CRLF counts
    /// once: "a\r\nb\rc\nd" gives 3.
    /// </summary>
    internal static int CountLineBreaks(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\n') count++;
            else if (s[i] == '\r' && (i + 1 >= s.Length || s[i + 1] != '\n')) count++;
        }
        return count;
    }

    /// <summary>
    /// Plain ordinal substring search over the EnhanceTags list; null or empty options contain no
    /// tag.
    /// </summary>
    internal static bool ContainsAnyEnhanceTag(string substOpt)
    {
        if (string.IsNullOrEmpty(substOpt)) return false;
        foreach (var tag in EnhanceTags)
            if (substOpt.Contains(tag, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Used on substitution options for Regex-like rows and on Search for Enhance rows; either
    /// direction of the Kangxi tag counts.
    /// </summary>
    public static bool ContainsKangxiTag(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        return text.Contains("[康煕⇒一般]", StringComparison.Ordinal)
            || text.Contains("[一般⇒康煕]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Either direction of the Chinese tag counts; paired with ContainsKangxiTag to detect the
    /// conflicting combination.
    /// </summary>
    public static bool ContainsChineseTag(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        return text.Contains("[言詞⇒言词]", StringComparison.Ordinal)
            || text.Contains("[言词⇒言詞]", StringComparison.Ordinal);
    }
}
