/*
 * Replaces text according to a PatternType. Enhance goes to a whole-text transform and Binary to a
 * separate byte replacer. Normal, Regex, Wildcard and Grep are each turned into one .NET regex
 * pattern, which is then applied in one of three ways: all at once, one match at a time through an
 * inquiry handler, or as a lazy list of (index, length, replacement) tuples. For any type other
 * than Normal, the replacement is built in two stages: the matched text is first passed through
 * the enhanced transform with SubstOpt, then the regex is run again on that result with
 * SubstString. Grep modes either filter whole lines or extract, delete or replace the matched
 * parts, and GrepUnit applies the same modes to one unit at a time. Regex parse errors, and
 * timeouts in the all-at-once path, come back as ErrorMessage on the result instead of being
 * thrown.
 */
using System.Text;
using System.Text.RegularExpressions;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine
{
    /// <summary>
    /// GarbeNex の置換処理中核。
    /// 普通 / 正規表現 / Wildcard / 特殊 (Enhance) / バイナリの 5 方式を <see cref="PatternType"/> で振り分ける。
    /// </summary>
    public sealed class ReplaceEngine
    {
        /// <summary>
        /// Shared by two paths: Enhance whole-text replacement, and the per-match Apply in the
        /// two-stage expansion used by the non-Normal types.
        /// </summary>
        private readonly EnhancedTransform _enhanced;
        private readonly BinaryReplace _binary;

        /// <summary>初期化</summary>
        public ReplaceEngine()
        {
            _enhanced = new EnhancedTransform();
            _binary = new BinaryReplace();
        }

        /// <summary>
        /// ワイルドカードのパターンが不正です。
        /// </summary>
        private static string MsgWildcardInvalidPrefix
        {
            // The trailing space separates this prefix from the regex exception message that the
            // catch blocks append after it.
            get { return UiLocaleHelper.Pick("ワイルドカードのパターンが不正です。 ", "The wildcard pattern is invalid. "); }
        }

        /// <summary>
        /// 置換処理がタイムアウトしました (パターンが複雑すぎる可能性があります)。
        /// </summary>
        private static string MsgReplaceTimeout
        {
            get { return UiLocaleHelper.Pick("置換処理がタイムアウトしました (パターンが複雑すぎる可能性があります)。", "Replacement timed out (the pattern may be too complex)."); }
        }

        /// <summary>
        /// 置換処理を実行する。
        /// handler == null: 全置換 / handler != null: 候補確認 (pattern / filePath 必須)。
        /// 置換結果は <see cref="InteractiveReplaceResult.Output"/> に入る。
        /// 引数不正・パターン不正（旧 MessageBox.Show 箇所）は <see cref="InteractiveReplaceResult.ErrorMessage"/> に格納する（Core は表示しない）。
        /// </summary>
        /// <param name="context">置換対象と設定。</param>
        /// <param name="type">パターン種別。</param>
        /// <param name="handler">候補確認ハンドラ（nullで全件置換）。</param>
        /// <param name="pattern">候補確認時の Yes または All 時フラグ更新対象パターン。</param>
        /// <param name="filePath">候補確認表示用のファイルパス。</param>
        /// <param name="ct">候補確認の問い合わせに渡す中止トークン。</param>
        public InteractiveReplaceResult ReplaceText(ReplaceContext context, PatternType type, IInquiryHandler? handler = null,
                                                     PatternEntry? pattern = null, string? filePath = null,
                                                     CancellationToken ct = default)
        {
            // pattern and filePath are required only in inquiry mode, because they are copied into
            // every InquiryContext.
            ArgumentNullException.ThrowIfNull(context);
            if (handler != null)
            {
                ArgumentNullException.ThrowIfNull(pattern);
                ArgumentNullException.ThrowIfNull(filePath);
            }

            // This check comes before the empty-search check, so Binary throws even when
            // SearchString is empty.
            if (type == PatternType.Binary)
            {
                throw new NotSupportedException("バイナリ置換はテキスト用 ReplaceText では実行できません。ReplaceBinary を使用してください。");
            }
            // Enhance is dispatched before the empty-search check, so it runs even when
            // SearchString is empty.
            if (type == PatternType.Enhance)
            {
                if (handler != null)
                {
                    throw new NotSupportedException("Enhance 方式は候補確認モード非対応 (呼出側で除外してください)。");
                }
                return _enhanced.Replace(context);
            }
            // An empty pattern would match at every position, so an empty search returns LoadText
            // unchanged with a count of zero.
            if (string.IsNullOrEmpty(context.SearchString))
            {
                return new InteractiveReplaceResult { Output = context.LoadText, ReplaceCount = 0, Changed = false };
            }

            string regexPattern = BuildRegexPattern(context, type);

            if (handler != null)
            {
                // pattern and filePath were null-checked above whenever handler is non-null.
                return RunInteractive(context, type, regexPattern, pattern!, filePath!, handler, ct);
            }
            return RunNonInteractive(context, type, regexPattern);
        }

        /// <summary>
        /// バイナリ置換を一括で実行する（非対話）。
        /// 結果は <see cref="BinaryReplaceResult.Output"/> に入る。
        /// </summary>
        /// <param name="context">置換対象バイト列と置換語句。</param>
        public BinaryReplaceResult ReplaceBinary(BinaryReplaceContext context)
        {
            // Binary replacement is delegated as-is; no pattern building happens here.
            return _binary.Replace(context);
        }

        /// <summary>
        /// バイナリ置換を候補確認モードで実行する（検索パターンオプションの [バイナリ置換] 確認用）。
        /// </summary>
        /// <param name="context">置換対象バイト列と置換語句。</param>
        /// <param name="handler">候補確認ハンドラ。</param>
        /// <param name="filePath">ファイルパス。</param>
        /// <param name="pattern">検索パターン（Yes/All 時更新用）。</param>
        /// <param name="ct">キャンセル。</param>
        public BinaryReplaceResult ReplaceBinaryInteractive(BinaryReplaceContext context, IInquiryHandler handler, string filePath, PatternEntry pattern, CancellationToken ct)
        {
            return _binary.ReplaceInteractive(context, handler, filePath, pattern, ct);
        }

        /// <summary>
        /// マッチ範囲の置換候補を lazy に列挙する (run 割り戻し正本の列挙層)。
        /// 各要素は (マッチ Index, マッチ Length, 置換後 substitution)。
        /// search が空の場合は何も列挙しない。
        /// </summary>
        /// <param name="context">置換対象と設定。search が空なら何も返さない。</param>
        /// <param name="type">パターン種別。Grep / Binary / Enhance (全文一括変換) は列挙できないため例外。</param>
        public IEnumerable<(int Index, int Length, string Replacement)> EnumerateReplacements(ReplaceContext context, PatternType type)
        {
            ArgumentNullException.ThrowIfNull(context);
            // This method is not an iterator, so these type checks throw at call time rather than
            // on first enumeration.
            if (type == PatternType.Binary)
            {
                throw new NotSupportedException("バイナリ置換は EnumerateReplacements では扱えません (run 割り戻し非対応)。");
            }
            if (type == PatternType.Enhance)
            {
                throw new NotSupportedException("Enhance (特殊変換) は全文一括変換でマッチ範囲を持たないため run 割り戻し非対応です (docx/xlsx 初期非対応・§10-0 Q9)。");
            }
            if (type == PatternType.Grep)
            {
                throw new NotSupportedException("Grep (マッチ抽出) は全文をマッチ抽出結果で上書きする方式のため run 割り戻し非対応です (docx/xlsx 非対応・§4.0)。");
            }
            return EnumerateReplacementsCore(context, type);
        }

        /// <summary>EnumerateReplacements の実体 (type を Normal / Regex / Wildcard に検証済の上で呼ぶ)。</summary>
        private IEnumerable<(int Index, int Length, string Replacement)> EnumerateReplacementsCore(ReplaceContext context, PatternType type)
        {
            // This is an iterator, so the empty check, the pattern build and any
            // RegexParseException happen only when enumeration begins.
            if (string.IsNullOrEmpty(context.SearchString))
            {
                yield break;
            }
            string regexPattern = BuildRegexPattern(context, type);
            bool skipEmpty = ShouldSkipEmptyMatch(context, type);
            bool onceOnly = ShouldPreventDoubleReplace(context, type);
            // Replace() の MatchEvaluator と同じ置換式 (type-Normal: SubstString 固定 / それ以外: 二段) を各マッチに適用する。
            foreach (Match m in Regex.Matches(context.LoadText, regexPattern, context.RegOpt, context.MatchTimeout))
            {
                // Replace() と共通: [WC ゼロ長除外] で空マッチを除外したとき SubstString を適用しない → 呼出側は元テキストのまま
                if (skipEmpty && m.Length == 0)
                {
                    continue;
                }
                // Normal yields SubstString literally. Other types expand it through the two-stage
                // path. For example, Regex "(a)(b)" with subst "$2$1" on "ab" yields "ba",
                // provided the enhanced transform leaves "ab" unchanged.
                string repl = type == PatternType.Normal
                    ? context.SubstString
                    : ExpandSubstTwoStage(_enhanced.Apply(m.Value, context.SubstOpt), regexPattern, context, skipEmpty, onceOnly);
                // Index and Length refer to the original LoadText, not to text already modified by
                // earlier replacements.
                yield return (m.Index, m.Length, repl);
            }
        }

        /// <summary>
        /// PatternType から正規表現パターンを構築する (ReplaceText と EnumerateReplacements で共用)。
        /// </summary>
        private static string BuildRegexPattern(ReplaceContext context, PatternType type)
        {
            // Any other type, such as Enhance or Binary, throws here; the public entry points
            // reject those types before calling this.
            return type switch
            {
                PatternType.Normal => LineEndingPreserver.EscapePreservingLineEndings(context.SearchString),
                PatternType.Regex => context.SearchString,
                PatternType.Grep => context.SearchString, // .NET 正規表現（行単位処理）。ヘッドレス GREP 出力モードで使用
                PatternType.Wildcard => BuildWildcardPattern(context),
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, "未対応のパターン種別です。")
            };
        }

        /// <summary>
        /// [WC ゼロ長除外] が有効な Wildcard 時のみ true。
        /// </summary>
        private static bool ShouldSkipEmptyMatch(ReplaceContext context, PatternType type)
        {
            // The option is detected as an exact substring of SearchOpt.
            return type == PatternType.Wildcard && context.SearchOpt.Contains("[WCゼロ長除外]");
        }

        /// <summary>
        /// [二重置換防止] + Regex (= 並び替え・入替の常用) 時のみ true。
        /// </summary>
        private static bool ShouldPreventDoubleReplace(ReplaceContext context, PatternType type)
        {
            return type == PatternType.Regex && context.SearchOpt.Contains("[二重置換防止]");
        }

        /// <summary>
        /// replacement の [$]→[$$] 換算 + 特殊 (Enhance) 変換の二段処理 (旧版 ConvertedTextOfSpecificString 相当)。
        /// [WC ゼロ長除外] と Enhance の組合せ保証のため、空マッチで
        /// m.Result(SubstString) を呼ばない経路も提供する (呼出側が conditional pass-through を行う)。
        /// </summary>
        private static string ExpandSubstTwoStage(string transformed, string regexPattern, ReplaceContext context, bool skipEmpty, bool onceOnly)
        {
            // The regex is re-run on the transformed text but zero-length matches are left
            // untouched, so SubstString is never inserted at empty positions.
            if (skipEmpty)
            {
                // 空マッチは置換せず元のまま返す。
                return Regex.Replace(
                    transformed,
                    regexPattern,
                    (MatchEvaluator)(m => m.Length == 0 ? m.Value : m.Result(context.SubstString)),
                    context.RegOpt,
                    context.MatchTimeout);
            }
            // Only the first match in the transformed text is replaced and the rest is copied
            // verbatim. For example, with transformed "ab", pattern "a|b" and subst "x", the plain
            // path gives "xx" while this path gives "xb".
            if (onceOnly)
            {
                // [二重置換防止]: 最初のマッチだけ置換し、
                // 置換結果への再走査を防ぐ (置換後が後続パターンに再マッチして
                // 二重置換される不具合を抑止する)。
                Match first = Regex.Match(transformed, regexPattern, context.RegOpt, context.MatchTimeout);
                // If the transformed text no longer matches the pattern, it is returned without
                // substitution.
                if (!first.Success)
                {
                    return transformed;
                }
                // Result expands $ references against that first match; the text before and after
                // it is spliced in unchanged.
                return string.Concat(
                    transformed.AsSpan(0, first.Index),
                    first.Result(context.SubstString),
                    transformed.AsSpan(first.Index + first.Length));
            }
            // Default path: every match in the transformed text is replaced, with $ references
            // expanded.
            return Regex.Replace(transformed, regexPattern, context.SubstString, context.RegOpt, context.MatchTimeout);
        }

        /// <summary>
        /// Wildcard ([WC] パターン) の構文 (`[WC][最]▼[:][%]パターン`) を分解して Regex パターンに変換する。
        /// [WC最長ﾏｯﾁ] 指定時は最長一致のパターンを作る。
        /// </summary>
        private static string BuildWildcardPattern(ReplaceContext context)
        {
            // The option text is matched exactly as written, including its half-width characters.
            bool longest = context.SearchOpt.Contains("[WC最長ﾏｯﾁ]");
            string pattern = WildcardConverter.Convert(context.SearchString, longest);
            // [WCゼロ長除外] 時: 空文字に一致するパターンは
            // 最長一致版で作り直し、ゼロ幅マッチを構築時に防ぐ。
            if (longest || !context.SearchOpt.Contains("[WCゼロ長除外]"))
            {
                return pattern;
            }
            // If the converted pattern can match the empty string, it is rebuilt in longest form.
            // A parse failure is ignored here so that the original pattern is returned; the same
            // exception then surfaces in the run methods, where it becomes an ErrorMessage with
            // the wildcard prefix.
            try
            {
                if (Regex.IsMatch(string.Empty, pattern, context.RegOpt))
                {
                    return WildcardConverter.Convert(context.SearchString, longest: true);
                }
            }
            catch (RegexParseException)
            {
            }
            return pattern;
        }

        /// <summary>
        /// 全文一括置換。既定の <see cref="Regex.Replace(string, string, MatchEvaluator, RegexOptions, TimeSpan)"/> は
        /// MatchEvaluator 内で subst を呼んだ回数 = 置換件数 になる利点を利用する（置換双方自由指定）。
        /// </summary>
        private InteractiveReplaceResult RunNonInteractive(ReplaceContext context, PatternType type, string regexPattern)
        {
            // The count is incremented inside the evaluator, so skipped zero-length matches are
            // not counted.
            int count = 0;
            try
            {
                if (type == PatternType.Grep)
                {
                    Regex regex = new(regexPattern, context.RegOpt, context.MatchTimeout);
                    // The Grep count is every regex match, including zero-length ones, and does
                    // not depend on the output mode.
                    count = regex.Matches(context.LoadText).Count;
                    // Unknown modes fall back to keeping matched lines. ReplaceMatchedParts passes
                    // SubstString as a replacement pattern, so $ references are expanded there.
                    string output = context.GrepOutputMode switch
                    {
                        GrepOutputMode.MatchedLines => GrepFilterLines(context.LoadText, regex, keepMatched: true),
                        GrepOutputMode.NonMatchedLines => GrepFilterLines(context.LoadText, regex, keepMatched: false),
                        GrepOutputMode.MatchedParts => GrepExtractParts(context.LoadText, regex, context.LineEnding),
                        GrepOutputMode.NonMatchedParts => regex.Replace(context.LoadText, string.Empty),
                        GrepOutputMode.ReplaceMatchedParts => regex.Replace(context.LoadText, context.SubstString),
                        _ => GrepFilterLines(context.LoadText, regex, keepMatched: true)
                    };
                    return new InteractiveReplaceResult
                    {
                        Output = output,
                        ReplaceCount = count,
                        Changed = !output.Equals(context.LoadText, StringComparison.Ordinal)
                    };
                }
                bool skipEmpty = ShouldSkipEmptyMatch(context, type);
                bool onceOnly = ShouldPreventDoubleReplace(context, type);
                string result = Regex.Replace(context.LoadText, regexPattern, match =>
                {
                    // A zero-length match that is excluded returns its own (empty) value, leaving
                    // the text unchanged at that position.
                    if (skipEmpty && match.Length == 0)
                    {
                        return match.Value;
                    }
                    count++;
                    return type == PatternType.Normal
                    ? context.SubstString
                        : ExpandSubstTwoStage(_enhanced.Apply(match.Value, context.SubstOpt), regexPattern, context, skipEmpty, onceOnly);
                }, context.RegOpt, context.MatchTimeout);
                return new InteractiveReplaceResult
                {
                    Output = result,
                    ReplaceCount = count,
                    Changed = !result.Equals(context.LoadText, StringComparison.Ordinal)
                };
            }
            catch (RegexMatchTimeoutException ex)
            {
                // On timeout the original text is returned with no partial result, together with
                // the localized timeout message.
                ErrorLogger.SaveDebugOnly(ex, nameof(ReplaceText), "pattern=" + regexPattern);
                return new InteractiveReplaceResult
                {
                    Output = context.LoadText,
                    ReplaceCount = 0,
                    Changed = false,
                    ErrorMessage = MsgReplaceTimeout
                };
            }
            catch (RegexParseException ex)
            {
                // Wildcard errors get a prefix because the parser message refers to the converted
                // pattern rather than the text the user typed.
                string msg = type == PatternType.Wildcard ? MsgWildcardInvalidPrefix + ex.Message : ex.Message;
                return new InteractiveReplaceResult
                {
                    Output = context.LoadText,
                    ReplaceCount = 0,
                    Changed = false,
                    ErrorMessage = msg
                };
            }
        }

        /// <summary>
        /// 行フィルタ (GREP モードの一致行 / 非一致行の出力)。
        /// 行は \r\n / \r / \n の末尾も保持して返す (改行現状維持)。
        /// 最終行に末尾改行が無い場合はその末尾も現状維持する。
        /// 判定対象は「改行を除いた行本体」。
        /// ゼロ長一致は「一致なし」扱い (非一致行へ振り分け)。
        /// .NET の $ は改行の直前にマッチするため、行本体 + 改行の行全体を
        /// そのまま渡すと $ が末尾の改行の直前にマッチし行本体に行アンカー
        /// を当てられない。行本体のみを渡して 1 行を単一入力として扱う。
        /// </summary>
        private static string GrepFilterLines(string text, Regex regex, bool keepMatched)
        {
            // Empty text has no lines, so the result is empty whatever keepMatched is.
            if (text.Length == 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new(text.Length);
            int lineStart = 0;
            while (lineStart < text.Length)
            {
                int bodyEnd = lineStart;
                // The line body runs up to the first CR or LF, or to the end of the text.
                while (bodyEnd < text.Length && text[bodyEnd] != '\r' && text[bodyEnd] != '\n')
                {
                    bodyEnd++;
                }
                int lineEnd = bodyEnd;
                if (lineEnd < text.Length)
                {
                    // CRLF counts as one terminator, and a lone CR or LF as one character. For
                    // example, "a\r\nb" gives a first line with body [0,1) and end 3, and a second
                    // line "b" ending at 4.
                    if (text[lineEnd] == '\r' && lineEnd + 1 < text.Length && text[lineEnd + 1] == '\n')
                    {
                        lineEnd += 2;
                    }
                    else
                    {
                        lineEnd++;
                    }
                }
                // Only the body is tested, but the whole line, including its terminator, is copied
                // out. A last line without a terminator is copied as is.
                if (IsGrepLineMatch(regex, text.AsSpan(lineStart, bodyEnd - lineStart)) == keepMatched)
                {
                    sb.Append(text, lineStart, lineEnd - lineStart);
                }
                lineStart = lineEnd;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 行本体が非ゼロ長一致を 1 件以上持つか。
        /// 空行は IsMatch で判定する。
        /// </summary>
        private static bool IsGrepLineMatch(Regex regex, ReadOnlySpan<char> span)
        {
            // An empty body uses IsMatch, so a pattern like ^$ still selects blank lines.
            if (span.IsEmpty)
            {
                return regex.IsMatch(span);
            }
            // A non-empty body needs at least one non-zero-length match. For example, "x*" on
            // "abc" finds only empty matches and counts as no match.
            foreach (ValueMatch m in regex.EnumerateMatches(span))
            {
                if (m.Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 一致部分だけを抜き出し、区切り文字で連結して返す。
        /// ゼロ長一致は読み捨てる (空行の ^ 等で改行を二重挿入しないため)。
        /// 一致が無い場合は空文字列を返す。
        /// </summary>
        private static string GrepExtractParts(string text, Regex regex, string sep)
        {
            StringBuilder sb = new();
            bool first = true;
            // Parts are joined with sep only between them, with none at the end. For example,
            // "a1b22" with \d+ and "\n" gives "1\n22".
            foreach (Match m in regex.Matches(text))
            {
                if (m.Length == 0)
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(sep);
                }
                sb.Append(m.Value);
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// GREP 出力モード用の Regex を構築する (ReplaceContext.SearchString 使用)。
        /// GREP モードは PatternType.Grep の検索文字列を .NET 正規表現として解釈する。
        /// </summary>
        public Regex CompileGrepRegex(ReplaceContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            // Uses the same pattern, options and timeout as the Grep branch of RunNonInteractive,
            // so per-unit results match the whole-text Grep rules.
            return new Regex(BuildRegexPattern(context, PatternType.Grep), context.RegOpt, context.MatchTimeout);
        }

        /// <summary>
        /// GREP 出力モードを 1 単位に適用する単一評価点。
        /// 戻り値: (出力文字列, 一致有無, 指摘数)。
        /// 一致有無 = 非ゼロ長一致が 1 件以上あるか (空の単位は一致が 1 件以上あるか)。
        /// 指摘数 = 文字列内の一致総数。
        /// GrepOutputMode.MatchedLines には [行内文字][末尾文字] の方式判定を入れない
        /// ([文字コード・改行ルール] は行区切り(結合文字)のみに効く)。
        /// </summary>
        /// <param name="regex">CompileGrepRegex で構築した Regex</param>
        /// <param name="unit">対象行 / セグメント / ノード</param>
        /// <param name="mode">出力方式</param>
        /// <param name="lineEnding">一致部分の連結に使う区切り文字</param>
        /// <param name="subst">置換語句 (ReplaceMatchedParts で使用)</param>
        public (string Output, bool Matched, int Count) GrepUnit(Regex regex, string unit, GrepOutputMode mode,
                                                                 string lineEnding, string subst = "")
        {
            ArgumentNullException.ThrowIfNull(regex);
            // A null unit is handled as an empty string.
            unit ??= string.Empty;
            MatchCollection matches = regex.Matches(unit);
            // An empty unit counts as matched if it has any match at all. A non-empty unit needs
            // at least one non-zero-length match, the same rule IsGrepLineMatch applies.
            bool matched = unit.Length == 0 ? matches.Count > 0 : false;
            if (!matched)
            {
                foreach (Match m in matches)
                {
                    if (m.Length > 0)
                    {
                        matched = true;
                        break;
                    }
                }
            }
            // Count includes zero-length matches, so it can be positive while Matched is false.
            int count = matches.Count;
            string output = mode switch
            {
                GrepOutputMode.MatchedLines => matched ? unit : string.Empty,
                GrepOutputMode.NonMatchedLines => matched ? string.Empty : unit,
                GrepOutputMode.MatchedParts => JoinMatchedParts(matches, lineEnding),
                GrepOutputMode.NonMatchedParts => regex.Replace(unit, string.Empty),
                GrepOutputMode.ReplaceMatchedParts => regex.Replace(unit, subst ?? string.Empty),
                _ => matched ? unit : string.Empty
            };
            return (output, matched, count);
        }

        /// <summary>GrepExtractParts のマッチ集合版 (GrepUnit 専用ヘルパ)。</summary>
        private static string JoinMatchedParts(MatchCollection matches, string sep)
        {
            StringBuilder sb = new();
            bool first = true;
            // Same joining rule as GrepExtractParts, but it reuses matches already collected
            // instead of running the regex again.
            foreach (Match m in matches)
            {
                if (m.Length == 0)
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(sep);
                }
                sb.Append(m.Value);
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 文字列末尾の最大 maxChars 文字を返す (逆走査窓の上限付きコピー)。
        /// </summary>
        private static string TailString(StringBuilder sb, int maxChars)
        {
            // For example, with 5000 characters and maxChars 2048, it returns characters 2952
            // through 4999.
            if (sb.Length > maxChars)
            {
                return sb.ToString(sb.Length - maxChars, maxChars);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 文字列先頭から start 以降の最大 maxChars 文字を返す (後方確認テキストの上限付き抽出)。
        /// </summary>
        private static string HeadSubstring(string s, int start, int maxChars)
        {
            // A match that ends at the end of the text leaves no back text.
            if (start >= s.Length)
            {
                return string.Empty;
            }
            // For example, with a length of 100, start 90 and maxChars 2048, it returns the last
            // 10 characters.
            int remaining = s.Length - start;
            if (remaining > maxChars)
            {
                remaining = maxChars;
            }
            return s.Substring(start, remaining);
        }

        /// <summary>
        /// 候補確認置換 (フェーズ2)。Regex.Replace の評価コールバック内で候補転送結果を適用する。
        /// </summary>
        private InteractiveReplaceResult RunInteractive(ReplaceContext context, PatternType type, string regexPattern,
                                                       PatternEntry pattern, string filePath, IInquiryHandler handler, CancellationToken ct)
        {
            // All of these locals are captured by the evaluator closure and updated across its
            // calls. When matches arrive in ascending position, prevEnd and forwardBuilder rebuild
            // the output text that precedes the current match.
            int count = 0;
            int matchIndex = 0;
            bool fileCancel = false;
            bool allCancel = false;
            bool allReplaceLocal = false;

            StringBuilder forwardBuilder = new(context.LoadText.Length);
            int prevEnd = 0;
            bool skipEmptyInquiry = ShouldSkipEmptyMatch(context, type);
            bool onceOnlyInquiry = ShouldPreventDoubleReplace(context, type);

            try
            {
                string result = Regex.Replace(context.LoadText, regexPattern, m =>
                {
                    // After a cancel, Regex.Replace still visits the remaining matches, but each
                    // one is returned unchanged without asking and without updating
                    // forwardBuilder.
                    if (fileCancel || allCancel)
                    {
                        return m.Value;
                    }
                    // [WC ゼロ長除外] の空マッチは素通しし、候補確認に提示しない。
                    if (skipEmptyInquiry && m.Length == 0)
                    {
                        // Skipped empty matches leave prevEnd and matchIndex unchanged and are
                        // never shown to the handler.
                        return m.Value;
                    }
                    // Appends the unmatched original text between the previous match and this one.
                    forwardBuilder.Append(context.LoadText, prevEnd, m.Index - prevEnd);
                    prevEnd = m.Index + m.Length;
                    // The proposal is computed exactly as in the non-interactive path. The handler
                    // may return different SubstText, and that returned text is what gets
                    // inserted.
                    string substProposal = type == PatternType.Normal
                        ? context.SubstString
                        : ExpandSubstTwoStage(_enhanced.Apply(m.Value, context.SubstOpt), regexPattern, context, skipEmptyInquiry, onceOnlyInquiry);

                    InquiryAnswer ans;
                    // After an AllReplace answer, each later match takes the computed proposal
                    // without asking.
                    if (allReplaceLocal)
                    {
                        ans = new InquiryAnswer(InquiryAction.Yes, substProposal);
                    }
                    else
                    {
                        InquiryContext ctx = new()
                        {
                            FilePath = filePath,
                            ForwardText = TailString(forwardBuilder, 2048), // 上限付き逆走査窓
                            SearchText = m.Value,
                            BackText = HeadSubstring(context.LoadText, m.Index + m.Length, 2048),
                            SubstTextProposal = substProposal,
                            Pattern = pattern,
                            MatchIndex = matchIndex
                        };
                        try
                        {
                            // Core は UI スレッドを持たず同期的に待つ。
                            // ダイアログ側で EventCallback → UI スレッドディスパッチされる。
                            ans = handler.AskAsync(ctx, ct).GetAwaiter().GetResult();
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is reported as AllCancel, and this match keeps its
                            // original text.
                            allCancel = true;
                            return m.Value;
                        }
                    }

                    // Counts matches that were answered, whether asked or auto-replaced; it is not
                    // incremented on cancellation.
                    matchIndex++;
                    switch (ans.Action)
                    {
                        case InquiryAction.Yes:
                            // The accepted text goes into forwardBuilder, so later prompts show
                            // the replaced text in their forward context.
                            count++;
                            forwardBuilder.Append(ans.SubstText);
                            return ans.SubstText;
                        case InquiryAction.No:
                            forwardBuilder.Append(m.Value);
                            return m.Value;
                        case InquiryAction.AllReplace:
                            // Replaces this match and switches the rest of the file to
                            // auto-replace.
                            allReplaceLocal = true;
                            count++;
                            forwardBuilder.Append(ans.SubstText);
                            return ans.SubstText;
                        case InquiryAction.FileCancel:
                            // FileCancel and AllCancel both stop further questions in this file;
                            // the two flags are returned separately so the caller can tell them
                            // apart.
                            fileCancel = true;
                            return m.Value;
                        case InquiryAction.AllCancel:
                            allCancel = true;
                            return m.Value;
                        default:
                            return m.Value;
                    }
                }, context.RegOpt);

                // ReplaceCount counts Yes and AllReplace results, including auto-replaced matches.
                return new InteractiveReplaceResult
                {
                    Output = result,
                    ReplaceCount = count,
                    Changed = !result.Equals(context.LoadText, StringComparison.Ordinal),
                    FileCancel = fileCancel,
                    AllCancel = allCancel
                };
            }
            catch (RegexParseException ex)
            {
                // Same message construction as the non-interactive path; an invalid pattern throws
                // on the first Replace call, before any question is asked.
                string msg = type == PatternType.Wildcard ? MsgWildcardInvalidPrefix + ex.Message : ex.Message;
                return new InteractiveReplaceResult
                {
                    Output = context.LoadText,
                    ReplaceCount = 0,
                    Changed = false,
                    ErrorMessage = msg
                };
            }
        }
    }
}
