/*
 * Runs search-and-replace over a byte buffer by first rendering it as uppercase hyphen-separated
 * hex with a trailing hyphen, so that each byte becomes a three-character unit like "4F-". The
 * prepared regex from a BinaryReplaceContext then runs over that text. Replace substitutes all
 * matches at once under the context's match timeout, while ReplaceInteractive asks an
 * IInquiryHandler about each match, shows it the surrounding bytes, and carries cancel and
 * replace-all state across evaluator calls. Both methods reject any result that is not a whole run
 * of "XX-" units and turn the rest back into bytes. On failure they return the original bytes with
 * a zero count and an error message.
 */
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

/// <summary>
/// バイナリファイルに対するパターン置換エンジン
/// ファイルを HEX 文字列 (ハイフン区切り) に展開してから Regex で置換し、
/// 置換結果をバイト列に復元します。
/// </summary>
public sealed class BinaryReplace
{
    #region エラーメッセージ

    private static string MsgByteBoundary
        => UiLocaleHelper.Pick(
            "バイナリ置換エラー: 置換結果がバイト境界を満たしません。",
            "Binary replace error: the result does not satisfy byte boundaries.");

    private static string MsgTimeoutComplex
        => UiLocaleHelper.Pick(
            "バイナリ置換がタイムアウトしました (パターンが複雑すぎる可能性があります)。",
            "Binary replace timed out (the pattern may be too complex).");

    private static string MsgTimeout
        => UiLocaleHelper.Pick("バイナリ置換がタイムアウトしました。", "Binary replace timed out.");

    private static string MsgPatternInvalidPrefix
        => UiLocaleHelper.Pick("バイナリパターン不正: ", "Invalid binary pattern: ");

    private static string MsgRestoreErrorPrefix
        => UiLocaleHelper.Pick("バイナリ復元エラー: ", "Binary restore error: ");

    #endregion

    #region Non-Interactive置換


    /// <summary>
    /// バイナリ置換を非対話的に実行します。
    /// </summary>
    public BinaryReplaceResult Replace(BinaryReplaceContext context)
    {
        // An empty search pattern short-circuits, and the input array itself is returned as Output
        // without running any regex.
        if (string.IsNullOrEmpty(context.SearchHexHyphenated))
        {
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                Changed = false
            };
        }

        try
        {
            // BitConverter.ToString gives "01-AB" for { 0x01, 0xAB }; the appended hyphen makes it
            // "01-AB-", so the last byte is also a full unit, while an empty buffer stays "" and
            // reaches the empty-output branch below.
            var hex = BitConverter.ToString(context.LoadBytes);
            if (hex.Length > 0) hex += "-";

            var count = 0;
            // Regex.Replace inserts the evaluator's return value literally, so a fixed replacement
            // is returned as is, and only a template goes through match.Result to expand group
            // references against this match.
            var result = Regex.Replace(
                hex,
                context.SearchHexHyphenated,
                match =>
                {
                    count++;
                    return context.SubstIsTemplate
                        ? match.Result(context.SubstHexHyphenated)
                        : context.SubstHexHyphenated;
                },
                context.RegOpt,
                context.MatchTimeout);

            // A pattern can cut across unit boundaries: with "01-AB-02-", replacing "AB-" by "FF"
            // gives "01-FF02-", which is eight characters long, so the whole result is rejected
            // and the original bytes kept.
            if (!IsWholeUnitHex(result))
            {
                ErrorLogger.SaveDebugOnly(
                    "バイナリ置換: 置換結果がバイト境界 (XX-) を満たしません。置換を中断しました。",
                    "BinaryReplace",
                    $"search={context.SearchHexHyphenated} subst={context.SubstHexHyphenated}");
                return new BinaryReplaceResult
                {
                    Output = context.LoadBytes,
                    ReplaceCount = 0,
                    ErrorMessage = MsgByteBoundary,
                    Changed = false
                };
            }

            var outbytes = result.Length == 0
                ? Array.Empty<byte>()
                : BinaryConverter.HyphenatedToBytes(result);

            // Changed compares bytes rather than relying on the count, so replacements that write
            // back identical bytes give a ReplaceCount above zero with Changed false.
            return new BinaryReplaceResult
            {
                Output = outbytes,
                ReplaceCount = count,
                Changed = !outbytes.AsSpan().SequenceEqual(context.LoadBytes)
            };
        }
        catch (RegexMatchTimeoutException ex)
        {
            // Each failure path logs for debugging and returns the input untouched with a zero
            // count, and HasError is then true because ErrorMessage is set.
            ErrorLogger.SaveDebugOnly(ex, "BinaryReplace", $"search={context.SearchHexHyphenated}");
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                ErrorMessage = MsgTimeoutComplex,
                Changed = false
            };
        }
        catch (RegexParseException ex)
        {
            // RegexParseException derives from ArgumentException, so this catch must come before
            // the ArgumentException one for invalid patterns to get the pattern-error prefix.
            ErrorLogger.SaveDebugOnly(ex, "BinaryReplace", $"search={context.SearchHexHyphenated}");
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                ErrorMessage = MsgPatternInvalidPrefix + ex.Message,
                Changed = false
            };
        }
        catch (ArgumentException ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "BinaryReplace", $"search={context.SearchHexHyphenated}");
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                ErrorMessage = MsgRestoreErrorPrefix + ex.Message,
                Changed = false
            };
        }
    }

    #endregion

    #region Interactive置換

    /// <summary>
    /// バイナリ置換を対話的に実行します。
    /// </summary>
    public BinaryReplaceResult ReplaceInteractive(
        BinaryReplaceContext context,
        IInquiryHandler handler,
        string filePath,
        PatternEntry pattern,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(context.SearchHexHyphenated))
        {
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                Changed = false
            };
        }

        // These locals are shared by the evaluator closure across matches: once fileCancel,
        // allCancel or evalError is set, later matches are returned unchanged without prompting,
        // and allReplaceLocal makes later matches replace without asking.
        var replaceCount = 0;
        var matchIndex = 0;
        var fileCancel = false;
        var allCancel = false;
        var allReplaceLocal = false;
        string? evalError = null;

        // The hex is built outside the try because the evaluator also slices it for context bytes,
        // which relies on exactly three characters per byte.
        var hex = BitConverter.ToString(context.LoadBytes);
        if (hex.Length > 0) hex += "-";

        try
        {
            // Unlike Replace, this call applies no match timeout and ignores context.MatchTimeout.
            var result = Regex.Replace(
                hex,
                context.SearchHexHyphenated,
                match =>
                {
                    if (fileCancel || allCancel || evalError != null)
                        return match.Value;
                    var subst = context.SubstIsTemplate
                        ? match.Result(context.SubstHexHyphenated)
                        : context.SubstHexHyphenated;

                    // Each proposal is checked before the user sees it; a bad one records
                    // evalError, which later voids the whole run even if earlier matches were
                    // already accepted.
                    if (!IsWholeUnitHex(subst))
                    {
                        evalError = MsgByteBoundary;
                        ErrorLogger.SaveDebugOnly(
                            evalError,
                            "BinaryReplaceInteractive",
                            $"search={context.SearchHexHyphenated}");
                        return match.Value;
                    }

                    InquiryAnswer answer;
                    if (allReplaceLocal)
                    {
                        answer = new InquiryAnswer(InquiryAction.Yes, "");
                    }
                    else
                    {
                        // Forward context reaches back at most 1024 bytes, then its start is
                        // rounded down to a 16-byte row in absolute file offsets and clamped to
                        // the buffer start. Example: BaseOffset 100 and a match at byte 2000 give
                        // start 976, absolute 1076, row 1072 and buffer index 972, so 1028 bytes
                        // are shown; a match at byte 5 gives row 96, clamped to index 0, so 5
                        // bytes are shown.
                        var byteMatchStart = match.Index / 3;
                        var unclampedFwd = Math.Min(1024, byteMatchStart);
                        var unclampedFwdStart = byteMatchStart - unclampedFwd;
                        var absFwd = context.BaseOffset + unclampedFwdStart;
                        var rowStartAbs = absFwd - (absFwd % 16);
                        var rowBytesStart = (int)Math.Max(0, rowStartAbs - context.BaseOffset);
                        var fwdLen = byteMatchStart - rowBytesStart;

                        var fwdHex = hex.Substring(rowBytesStart * 3, fwdLen * 3);

                        // Trailing context is at most 3072 characters, that is 1024 bytes, after
                        // the match, and is cut short at the end of the buffer.
                        var backHexStart = match.Index + match.Length;
                        var backLen = Math.Min(3072, hex.Length - backHexStart);
                        var backHex = hex.Substring(backHexStart, backLen);

                        // MatchByteOffset and ForwardBaseOffset are absolute file positions,
                        // computed as buffer positions plus BaseOffset.
                        var inqCtx = new BinaryInquiryContext
                        {
                            FilePath = filePath,
                            ForwardBytes = BinaryConverter.HyphenatedToBytes(fwdHex),
                            SearchBytes = BinaryConverter.HyphenatedToBytes(match.Value),
                            BackBytes = BinaryConverter.HyphenatedToBytes(backHex),
                            SubstProposalBytes = BinaryConverter.HyphenatedToBytes(subst),
                            MatchByteOffset = context.BaseOffset + (match.Index / 3),
                            ForwardBaseOffset = context.BaseOffset + rowBytesStart,
                            Pattern = pattern,
                            MatchIndex = matchIndex
                        };
                        try
                        {
                            // The evaluator is synchronous, so the handler's task is waited on
                            // here, and a cancellation through ct is treated the same as
                            // AllCancel.
                            answer = handler.AskBinaryAsync(inqCtx, ct).GetAwaiter().GetResult();
                        }
                        catch (OperationCanceledException)
                        {
                            allCancel = true;
                            return match.Value;
                        }
                    }

                    // matchIndex advances for each answered match, auto-approved ones included,
                    // but not when the prompt was cancelled.
                    matchIndex++;

                    // Yes and AllReplace count and insert the proposal, and AllReplace also
                    // approves every later match. FileCancel and AllCancel keep this match and all
                    // later ones, differing only in the flag reported back, and an unknown action
                    // keeps the match.
                    switch (answer.Action)
                    {
                        case InquiryAction.Yes:
                            replaceCount++;
                            return subst;
                        case InquiryAction.AllReplace:
                            allReplaceLocal = true;
                            replaceCount++;
                            return subst;
                        case InquiryAction.No:
                            return match.Value;
                        case InquiryAction.FileCancel:
                            fileCancel = true;
                            return match.Value;
                        case InquiryAction.AllCancel:
                            allCancel = true;
                            return match.Value;
                        default:
                            return match.Value;
                    }
                },
                context.RegOpt,
                Regex.InfiniteMatchTimeout);

            // The per-match error and the whole-result unit check share one exit that returns the
            // original bytes with a zero count. Only the whole-result case is logged here, because
            // the per-match case was logged when it occurred.
            if (evalError != null || !IsWholeUnitHex(result))
            {
                if (evalError == null)
                {
                    ErrorLogger.SaveDebugOnly(
                        "バイナリ置換: 置換結果がバイト境界を満たしません。",
                        "BinaryReplaceInteractive",
                        $"search={context.SearchHexHyphenated}");
                }
                return new BinaryReplaceResult
                {
                    Output = context.LoadBytes,
                    ReplaceCount = 0,
                    Changed = false,
                    ErrorMessage = evalError ?? MsgByteBoundary
                };
            }

            var outbytes = result.Length == 0
                ? Array.Empty<byte>()
                : BinaryConverter.HyphenatedToBytes(result);

            // Matches accepted before a cancel stay in Output, and the cancel flags tell the
            // caller whether to skip to the next file or stop.
            return new BinaryReplaceResult
            {
                Output = outbytes,
                ReplaceCount = replaceCount,
                Changed = !outbytes.AsSpan().SequenceEqual(context.LoadBytes),
                FileCancel = fileCancel,
                AllCancel = allCancel
            };
        }
        catch (RegexMatchTimeoutException ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "BinaryReplaceInteractive", $"search={context.SearchHexHyphenated}");
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = MsgTimeout
            };
        }
        catch (ArgumentException ex)
        {
            // A malformed search pattern also ends up here, because RegexParseException derives
            // from ArgumentException, and it is reported with the restore-error prefix.
            ErrorLogger.SaveDebugOnly(ex, "BinaryReplaceInteractive", $"search={context.SearchHexHyphenated}");
            return new BinaryReplaceResult
            {
                Output = context.LoadBytes,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = MsgRestoreErrorPrefix + ex.Message
            };
        }
    }

    #endregion

    #region プライベートヘルパー

    /// <summary>
    /// 「大文字 HEX 2 桁 + ハイフン」の繰り返しであるかを確認します。
    /// 3 文字単位の境界を満たさない文字列は不正な置換結果とみなします。
    /// </summary>
    private static bool IsWholeUnitHex(string s)
    {
        // Example: "0A-FF-" passes, "0a-FF-" fails on the lowercase digit, and "0A-FF" fails the
        // length check; the empty string passes, which lets an empty result become an empty array.
        if (s.Length % 3 != 0) return false;
        for (var i = 0; i < s.Length; i += 3)
        {
            if (!IsUpperHex(s[i])
                || !IsUpperHex(s[i + 1])
                || s[i + 2] != '-')
                return false;
        }
        return true;
    }

private static bool IsUpperHex(char c)
        => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');

    #endregion
}
