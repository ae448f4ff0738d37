/*
 * Runs text patterns over an xlsx workbook on a temporary copy. The copy is processed first
 * through ClosedXML (cell text, legacy comments, sheet names, headers and footers, defined names)
 * and then through the Open XML SDK for threaded comments. The ClosedXML workbook is disposed
 * before the SDK reopens the same temp file, so the two passes never hold it at once. The original
 * file is replaced only when something changed and output saving is on; otherwise the copy is
 * discarded. The per-pattern count and changed lists hold one entry per text pattern followed by
 * one per binary pattern, even when an error occurs.
 */
using DocumentFormat.OpenXml.Office2019.Excel.ThreadedComments;
using DocumentFormat.OpenXml.Packaging;
using System.IO.Compression;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using ClosedXML.Excel;

namespace GarbeNex.Core.Engine.Office;

public sealed class XlsxReplacer(ReplaceEngine engine) : IDocumentReplacer
{
    /// <summary>
    /// A null engine fails at construction rather than on the first replace.
    /// </summary>
    private readonly ReplaceEngine _engine = engine ?? throw new ArgumentNullException(nameof(engine));

    /// <summary>
    /// Catches every exception and reports it in ErrorMessage, so callers get a result object
    /// rather than a throw.
    /// </summary>
    public FileReplaceResult Replace(
        string path,
        IReadOnlyList<PatternEntry> textPatterns,
        IReadOnlyList<PatternEntry> binaryPatterns,
        ReplaceOptions options)
    {
        // Missing settings fall back to a default settings object.
        var settings = options.DocxXlsx ?? new DocxXlsxReplaceSettings();
        var perPattern = new List<int>(textPatterns.Count + binaryPatterns.Count);
        var perPatternChanged = new List<bool>(textPatterns.Count + binaryPatterns.Count);
        string? tempPath = null;
        try
        {
            // Both checks run on the original path before any temp copy exists; a throw here is
            // caught below and reported as an error.
            ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(path);
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            // When output is not saved, every pattern is still run and counted, but the workbook
            // is not saved, the copy is not committed, and Changed is reported false.
            var discardFlushedAfterCommit = !options.SaveOutputFiles;
            // All edits go to this copy. The original path is only touched by Commit.
            tempPath = OfficeAtomicWriter.CreateTempCopy(path);

            // Transforms are built once before the workbook opens. A null entry marks a pattern
            // that does nothing and keeps indexes aligned with textPatterns.
            var transforms = new List<Func<string, (string Output, int Count, bool Changed)>?>(textPatterns.Count);
            foreach (var pattern in textPatterns)
            {
                transforms.Add(BuildTransform(pattern, options));
            }

            // Read from the zip directly so that the workbook pass knows whether placeholder
            // comments should be left out of its counts.
            var hasThreadedComments = HasThreadedCommentPart(tempPath);

            var totalCount = 0;
            var anyChanged = false;
            using (var wb = new XLWorkbook(tempPath))
            {
                for (var i = 0; i < textPatterns.Count; i++)
                {
                    var transform = transforms[i];
                    int patternCount;
                    bool patternChanged;
                    if (transform != null)
                    {
                        // Grep patterns never rename sheets or defined names; only other pattern
                        // types may.
                        var includeIdentifierNames = textPatterns[i].Type != PatternType.Grep;
                        (patternCount, patternChanged) = ApplyTransformToWorkbook(wb, settings, transform, includeIdentifierNames, hasThreadedComments);
                    }
                    else
                    {
                        patternCount = 0;
                        patternChanged = false;
                    }

                    perPattern.Add(patternCount);
                    perPatternChanged.Add(patternChanged);
                    totalCount += patternCount;
                    if (patternChanged)
                    {
                        anyChanged = true;
                    }
                }

                // The save happens inside the using block so that the changes reach the temp file
                // before it is reopened by the SDK pass below.
                if (anyChanged && !discardFlushedAfterCommit)
                {
                    wb.Save();
                }
            }

            // Gated only on the comments setting, so Grep patterns also rewrite threaded comment
            // bodies.
            if (hasThreadedComments && (settings.ReplaceExcelComments))
            {
                // Opened for editing with each part capped at 64 MiB of characters. Edits made
                // here land in the temp file, which is committed only under the same conditions as
                // the workbook pass.
                using (var doc = SpreadsheetDocument.Open(tempPath!, true, new OpenSettings { MaxCharactersInPart = 64 * 1024 * 1024 }))
                {
                    for (var i = 0; i < textPatterns.Count; i++)
                    {
                        var transform = transforms[i];
                        if (transform == null)
                        {
                            continue;
                        }
                        var (cnt, ch) = ApplyTransformToThreadedComments(doc, transform);
                        perPattern[i] += cnt;
                        totalCount += cnt;
                        if (ch)
                        {
                            perPatternChanged[i] = true;
                            anyChanged = true;
                        }
                    }
                }
            }

            // Binary patterns are never applied to xlsx; zeros keep the lists one entry per
            // pattern.
            for (var i = 0; i < binaryPatterns.Count; i++)
            {
                perPattern.Add(0);
                perPatternChanged.Add(false);
            }

            // Commit happens only after both passes, so the original is replaced at most once.
            if (anyChanged && !discardFlushedAfterCommit)
            {
                OfficeAtomicWriter.Commit(tempPath, path, options);
                // Clearing the path stops the finally block from discarding the committed file.
                tempPath = null;
            }

            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = totalCount,
                Changed = anyChanged && !discardFlushedAfterCommit,
                PerPatternCounts = perPattern,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
        catch (Exception ex)
        {
            // Counts gathered before the failure stay in the per-pattern list, but ReplaceCount is
            // reported as 0 and Changed as false.
            ErrorLogger.SaveDebugOnly(ex, "XlsxReplace", path);
            // Pads the lists to full length. For example, with 3 text and 2 binary patterns and a
            // failure during the second text pattern, lists of length 1 grow to 5.
            FillRemainingMarkers(perPattern, perPatternChanged, textPatterns.Count + binaryPatterns.Count);
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = ex.Message,
                PerPatternCounts = perPattern,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
        finally
        {
            // Runs for dry runs, for runs with no change and after failures; only a committed copy
            // has a null path here.
            if (tempPath is not null)
            {
                OfficeAtomicWriter.Discard(tempPath);
            }
        }
    }

    /// <summary>
    /// Appends zeros and falses until each list reaches target; lists already at or past target are
    /// left as they are.
    /// </summary>
    private static void FillRemainingMarkers(List<int> counts, List<bool> changed, int target)
    {
        while (counts.Count < target)
        {
            counts.Add(0);
        }
        while (changed.Count < target)
        {
            changed.Add(false);
        }
    }

    /// <summary>
    /// Returns null only for a Grep pattern with an empty search. Each delegate maps one string to
    /// its new text, its count and whether it differs.
    /// </summary>
    private Func<string, (string Output, int Count, bool Changed)>? BuildTransform(PatternEntry pattern, ReplaceOptions options)
    {
        if (pattern.Type == PatternType.Grep)
        {
            if (string.IsNullOrEmpty(pattern.Search))
            {
                return null;
            }
            // An empty input is used only to prepare the context and compile the regex once. The
            // compiled regex, mode, line ending and substitution are then captured for every
            // string.
            var ctx = ReplaceContextFactory.Build(string.Empty, pattern, Core.IO.LineEndingHelper.LineEndingKind.Lf, compiled: options.RegexCompiled) with
            {
                MatchTimeout = options.ResolveTextMatchTimeout(),
            };
            var regex = _engine.CompileGrepRegex(ctx);
            var mode = pattern.GrepOutputMode;
            var lineEnding = ctx.LineEnding;
            var subst = ctx.SubstString;
            // The changed flag is an ordinal comparison of output and input, so a replacement that
            // yields identical text counts matches but does not mark a change.
            return input =>
            {
                var (output, _, count) = _engine.GrepUnit(regex, input, mode, lineEnding, subst);
                return (output, count, !string.Equals(output, input, StringComparison.Ordinal));
            };
        }

        if (pattern.Type == PatternType.Enhance)
        {
            return input => EnhanceUnit(input, pattern, options);
        }

        // Plain and other non-Grep patterns rebuild their context for each string they receive.
        return input => ReplaceUnit(input, pattern, options);
    }

    /// <summary>
    /// Line endings are fixed to LF for every cell, comment and name passed in.
    /// </summary>
    private (string Output, int Count, bool Changed) ReplaceUnit(string input, PatternEntry pattern, ReplaceOptions options)
    {
        var ctx = ReplaceContextFactory.Build(input, pattern, Core.IO.LineEndingHelper.LineEndingKind.Lf, compiled: options.RegexCompiled) with
        {
            MatchTimeout = options.ResolveTextMatchTimeout(),
        };
        var result = _engine.ReplaceText(ctx, pattern.Type, ct: CancellationToken.None);
        return (result.Output, result.ReplaceCount, result.Changed);
    }

    private (string Output, int Count, bool Changed) EnhanceUnit(string input, PatternEntry pattern, ReplaceOptions options)
    {
        var ctx = ReplaceContextFactory.Build(input, pattern, Core.IO.LineEndingHelper.LineEndingKind.Lf, compiled: options.RegexCompiled) with
        {
            MatchTimeout = options.ResolveTextMatchTimeout(),
        };
        var result = _engine.ReplaceText(ctx, PatternType.Enhance, ct: CancellationToken.None);
        // Enhance reports 1 per changed string, however many edits the engine made in it.
        return (result.Output, result.Changed ? 1 : 0, result.Changed);
    }

    /// <summary>
    /// Applies one transform to every worksheet in turn and then to the workbook's defined names,
    /// returning the summed count and whether anything was written. A rename failure throws
    /// OfficeReplaceAbortedException, which Replace turns into an error result.
    /// </summary>
    private static (int Count, bool Changed) ApplyTransformToWorkbook(
        XLWorkbook wb,
        DocxXlsxReplaceSettings settings,
        Func<string, (string Output, int Count, bool Changed)> transform,
        bool includeIdentifierNames,
        bool skipThreadedPlaceholderCount)
    {
        var count = 0;
        var changed = false;

        // Header and footer text is edited through the enclosing count and changed variables.
        void ProcessHeaderFooter(IXLHeaderFooter x)
        {
            // Three sections times three page occurrences give up to nine texts per header or
            // footer; empty ones are skipped.
            var occurrences = new[] { XLHFOccurrence.OddPages, XLHFOccurrence.EvenPages, XLHFOccurrence.FirstPage };
            var items = new[] { x.Left, x.Center, x.Right };
            foreach (var item in items)
            {
                foreach (var occ in occurrences)
                {
                    var t = item.GetText(occ);
                    if (string.IsNullOrEmpty(t))
                    {
                        continue;
                    }
                    var (newT, c, ch) = transform(t);
                    count += c;
                    if (ch)
                    {
                        // The text is cleared and rewritten; an empty result leaves that slot
                        // cleared.
                        item.Clear(occ);
                        if (newT.Length > 0)
                        {
                            item.AddText(newT, occ);
                        }
                        changed = true;
                    }
                }
            }
        }

        // A snapshot of the worksheet list, so renaming sheets inside the loop does not disturb
        // the enumeration.
        foreach (var ws in wb.Worksheets.ToList())
        {
            if (settings.ReplaceExcelCellText || settings.ReplaceExcelRichText)
            {
                foreach (var cell in ws.CellsUsed())
                {
                    // Cells with formulas and cells that do not hold text are never changed.
                    if (cell.HasFormula)
                    {
                        continue;
                    }
                    if (cell.DataType != XLDataType.Text)
                    {
                        continue;
                    }
                    // Rich-text and plain cells are each gated by their own setting.
                    var rich = cell.HasRichText;
                    if (rich && !settings.ReplaceExcelRichText)
                    {
                        continue;
                    }
                    if (!rich && !settings.ReplaceExcelCellText)
                    {
                        continue;
                    }
                    // The cell's string is passed through the transform and written back as a
                    // plain value only when it changed.
                    var (newT, c, ch) = transform(cell.GetString());
                    count += c;
                    if (ch)
                    {
                        cell.Value = newT;
                        changed = true;
                    }
                }
            }

            if (settings.ReplaceExcelComments)
            {
                foreach (var cell in ws.CellsUsed())
                {
                    if (!cell.HasComment)
                    {
                        continue;
                    }
                    var com = cell.GetComment();
                    var (newT, c, ch) = transform(com.Text);
                    // When the file has a threaded-comments part, placeholder comments are still
                    // rewritten, but their matches are left out of the count.
                    if (!skipThreadedPlaceholderCount || !IsThreadedCommentPlaceholder(com))
                    {
                        count += c;
                    }
                    if (ch)
                    {
                        com.ClearText();
                        if (newT.Length > 0)
                        {
                            com.AddText(newT);
                        }
                        changed = true;
                    }
                }
            }

            if (includeIdentifierNames && settings.ReplaceExcelSheetNames)
            {
                // The count is added only after the rename succeeds, so a failed rename adds
                // nothing before the abort.
                var (newN, c, ch) = transform(ws.Name);
                if (ch)
                {
                    try
                    {
                        ws.Name = newN;
                        count += c;
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        // The message is localized through the UI locale helper, and the original
                        // exception is kept as the inner exception.
                        throw new OfficeReplaceAbortedException(
                            Localization.UiLocaleHelper.Pick(
                                $"シート名「{ws.Name}」を「{newN}」に変更できませんでした（{ex.Message}）",
                                $"Could not rename sheet \"{ws.Name}\" to \"{newN}\" ({ex.Message})"),
                            ex);
                    }
                }
            }

            if (settings.ReplaceExcelHeaderFooter)
            {
                ProcessHeaderFooter(ws.PageSetup.Header);
                ProcessHeaderFooter(ws.PageSetup.Footer);
            }
        }

        if (includeIdentifierNames && settings.ReplaceExcelDefinedNames)
        {
            // A snapshot of the names, so renaming inside the loop does not disturb the
            // enumeration.
            foreach (var dn in wb.DefinedNames.ToList())
            {
                var (newN, c, ch) = transform(dn.Name);
                if (ch)
                {
                    try
                    {
                        dn.Name = newN;
                        count += c;
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        throw new OfficeReplaceAbortedException(
                            Localization.UiLocaleHelper.Pick(
                                $"定義名「{dn.Name}」を「{newN}」に変更できませんでした（{ex.Message}）",
                                $"Could not rename defined name \"{dn.Name}\" to \"{newN}\" ({ex.Message})"),
                            ex);
                    }
                }
            }
        }

        return (count, changed);
    }

    /// <summary>
    /// A comment is treated as a placeholder when its author text contains "tc=".
    /// </summary>
    private static bool IsThreadedCommentPlaceholder(IXLComment comment)
    {
        var author = comment.Author;
        return !string.IsNullOrEmpty(author)
            && author.Contains("tc=", StringComparison.Ordinal);
    }

    /// <summary>
    /// Opens the xlsx as a read-only zip; the archive is disposed before the workbook opens the
    /// same file.
    /// </summary>
    private static bool HasThreadedCommentPart(string xlsxPath)
    {
        using var archive = ZipFile.OpenRead(xlsxPath);
        foreach (var entry in archive.Entries)
        {
            // The folder prefix is compared case-insensitively.
            if (entry.FullName.StartsWith("xl/threadedComments/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// xl/threadedComments/threadedCommentN.xml のスレッド返信本文を置換する（SDKパートアクセス）。
    /// </summary>
    private static (int Count, bool Changed) ApplyTransformToThreadedComments(
        SpreadsheetDocument doc,
        Func<string, (string Output, int Count, bool Changed)> transform)
    {
        var count = 0;
        var changed = false;
        // A package without a workbook part yields a zero count and no change.
        var workbookPart = doc.WorkbookPart;
        if (workbookPart is null)
        {
            return (0, false);
        }

        foreach (var worksheetPart in workbookPart.WorksheetParts)
        {
            foreach (var tcPart in worksheetPart.WorksheetThreadedCommentsParts)
            {
                // Parts without a threaded-comments root are skipped.
                var root = tcPart.ThreadedComments;
                if (root is null)
                {
                    continue;
                }
                // A snapshot of the comment list, taken before any text is rewritten.
                foreach (var tc in root.Descendants<ThreadedComment>().ToList())
                {
                    var tcText = tc.ThreadedCommentText;
                    if (tcText is null)
                    {
                        continue;
                    }
                    var oldText = tcText.Text ?? string.Empty;
                    // Missing or empty bodies are skipped and never passed to the transform.
                    if (oldText.Length == 0)
                    {
                        continue;
                    }
                    var (newText, cnt, ch) = transform(oldText);
                    count += cnt;
                    if (ch)
                    {
                        tcText.Text = newText;
                        changed = true;
                        // The mention check runs only after the body actually changed, against the
                        // new text.
                        DropMentionsIfOutOfRange(tc, newText);
                    }
                }
            }
        }
        return (count, changed);
    }

    /// <summary>
    /// 置換後の本文の長さを超える範囲を指す mention が残っている場合、
    /// 返信内の mention 群を落としてタグ無しの平文に相当させる。
    /// </summary>
    private static void DropMentionsIfOutOfRange(ThreadedComment tc, string newText)
    {
        // A reply without a mentions element is left as it is.
        var tcm = tc.ThreadedCommentMentions;
        if (tcm is null)
        {
            return;
        }
        foreach (var mention in tcm.Descendants<Mention>())
        {
            // A missing start or length counts as 0. Widening to long keeps start plus length from
            // wrapping around as uint.
            var start = (long)(mention.StartIndex?.Value ?? 0u);
            var length = (long)(mention.Length?.Value ?? 0u);
            // For example, a mention at start 10 with length 5 against new text of length 12 gives
            // 15 > 12, which is out of range.
            if (start + length > newText.Length)
            {
                // One out-of-range mention removes the whole mentions element, and the early
                // return ends the loop so the removed element is not enumerated further.
                tcm.Remove();
                return;
            }
        }
    }
}
