/*
 * Replaces text in a .pptx by editing a temporary copy, which is committed over the original only
 * when something changed and output saving is on. Replace runs each text pattern in order through
 * ProcessAllRegions. That method hands every drawing paragraph in the enabled regions to a
 * paragraph function, and each legacy comment's plain text to a string function. The paragraph
 * functions flatten runs and breaks into one string and get matches from ReplaceEngine. They then
 * rebuild runs with cloned formatting and merge identical neighbours. Binary patterns are never
 * applied; they only receive zero entries so the per-pattern lists stay aligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace GarbeNex.Core.Engine.Office;

/// <summary>
/// .pptx (OOXML) 置換実装（スライド・ノート・スライドマスター・レイアウト・コメント）。段落（a:p）単位で
/// Run（a:r）のテキストと改行（a:br）を連結して置換箇所を検出し、Run を分割・再構成します。書式（a:rPr）は
/// 各断片に複製して維持します。フィールド（a:fld: スライド番号・日付など）は PowerPoint が再生成するため対象外。
/// 一時ファイルへ保存→原子的移管で原本を保護します。
/// </summary>
public sealed class PptxReplacer : IDocumentReplacer
{
    /// <summary>
    /// Supplies all matching and replacement logic; this class only maps the engine's results onto
    /// paragraph XML.
    /// </summary>
    private readonly ReplaceEngine _engine;

    public PptxReplacer(ReplaceEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <summary>
    /// The result lists hold one entry per text pattern, then one per binary pattern, in input
    /// order. Patterns apply cumulatively to the same open document, so each pattern sees the text
    /// left by the earlier ones.
    /// </summary>
    public FileReplaceResult Replace(string path, IReadOnlyList<PatternEntry> textPatterns,
        IReadOnlyList<PatternEntry> binaryPatterns, ReplaceOptions options)
    {
        // Callers that pass no Office settings get a fresh default settings object, and the region
        // switches come from it.
        var settings = options.DocxXlsx ?? new DocxXlsxReplaceSettings();
        var perPatternCounts = new List<int>(textPatterns.Count + binaryPatterns.Count);
        var perPatternChanged = new List<bool>(textPatterns.Count + binaryPatterns.Count);
        string? tempPath = null;
        try
        {
            // Both checks run before the temporary copy exists, so if either throws, tempPath is
            // still null and the finally block has nothing to discard.
            ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(path);
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            // A dry run still edits and counts everything in the temporary copy and only skips the
            // commit, so its counts match a real run.
            bool dryRun = !options.SaveOutputFiles;
            tempPath = OfficeAtomicWriter.CreateTempCopy(path);
            int total = 0;
            bool changed = false;
            // 一時ファイルのみを編集するため編集可能モードで開く（原本には触れない）。
            using (var doc = PresentationDocument.Open(tempPath, true, new OpenSettings
            {
                MaxCharactersInPart = 67108864L
            }))
            {
                // Turns a package without a readable presentation part into one user-facing
                // message before any pattern touches the document.
                ThrowIfNotReadablePresentation(doc);
                foreach (var pattern in textPatterns)
                {
                    // Enhance and the plain pattern types share region traversal and
                    // legacy-comment handling and differ only in the paragraph function. Grep goes
                    // through its own method so the regex is compiled once per pattern, not once
                    // per paragraph.
                    var (count, fileChanged) = pattern.Type switch
                    {
                        PatternType.Enhance => ProcessAllRegions(doc, settings,
                            para => ApplyEnhanceToParagraph(para, pattern, options),
                            text => ReplaceCommentText(text, pattern, options)),
                        PatternType.Grep => ApplyGrepToPresentation(doc, pattern, settings, options),
                        _ => ProcessAllRegions(doc, settings,
                            para => ApplyPatternToParagraph(para, pattern, options),
                            text => ReplaceCommentText(text, pattern, options))
                    };
                    perPatternCounts.Add(count);
                    perPatternChanged.Add(fileChanged);
                    total += count;
                    if (fileChanged) changed = true;
                }
            }
            // Binary patterns do not apply to this format; each gets a zero count and an unchanged
            // flag so indices line up with the caller's pattern list.
            for (int i = 0; i < binaryPatterns.Count; i++)
            {
                perPatternCounts.Add(0);
                perPatternChanged.Add(false);
            }
            // Commits only when some pattern reported a real text change. A pass whose matches
            // produced identical text leaves the original untouched.
            if (changed && !dryRun)
            {
                OfficeAtomicWriter.Commit(tempPath, path, options);
                tempPath = null; // ownership transferred to the original file path
            }
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = total,
                Changed = changed && !dryRun,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count
            };
        }
        catch (Exception ex)
        {
            // Any failure, including the unreadable-file exception, becomes an error result rather
            // than propagating. The partially filled lists are padded to full length first.
            ErrorLogger.SaveDebugOnly(ex, "PptxReplace", path);
            FillRemainingMarkers(perPatternCounts, perPatternChanged, textPatterns.Count + binaryPatterns.Count);
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = ex.Message,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count
            };
        }
        finally
        {
            // Runs whenever the temporary copy was not handed to the original path: dry runs,
            // unchanged files and failures alike.
            if (tempPath != null) OfficeAtomicWriter.Discard(tempPath);
        }
    }

    /// <summary>
    /// Pads the lists up to the total pattern count. For example, with three text patterns and one
    /// binary pattern, failing on the second text pattern leaves one entry, and the lists are
    /// padded to four as [n, 0, 0, 0].
    /// </summary>
    private static void FillRemainingMarkers(List<int> counts, List<bool> changed, int target)
    {
        while (counts.Count < target) counts.Add(0);
        while (changed.Count < target) changed.Add(false);
    }

    private static string UnreadableMessage() => UiLocaleHelper.Pick(
        "PowerPoint ファイルとして読み取れないためスキップしました (ファイルが壊れている可能性があります)。",
        "Skipped: this file could not be read as a PowerPoint presentation (it may be corrupted).");

    /// <summary>
    /// PowerPoint 文書として読み取れない（プレゼンテーションパートの欠落・読み込み失敗）場合に、
    /// 利用者向けの 1 行メッセージを持つ <see cref="InvalidDataException"/> に置き換える。
    /// OperationCanceledException はそのまま伝播させる。
    /// </summary>
    private static void ThrowIfNotReadablePresentation(PresentationDocument doc)
    {
        // Reading Presentation forces the root part to load, so a corrupt part fails here rather
        // than midway through a pattern.
        if (doc.PresentationPart is null)
            throw new InvalidDataException(UnreadableMessage());

        try { _ = doc.PresentationPart.Presentation; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidDataException(UnreadableMessage(), ex);
        }
    }

    /// <summary>
    /// An empty search returns zero without touching the document. The context is built from empty
    /// text only to carry the regex options, line ending and substitution string.
    /// </summary>
    private (int count, bool changed) ApplyGrepToPresentation(PresentationDocument doc,
        PatternEntry pattern, DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        if (string.IsNullOrEmpty(pattern.Search)) return (0, false);
        // The Lf line ending matches the '\n' that EnumerateLogicalAtoms uses for a:br, so a line
        // in grep terms is a segment between breaks.
        var ctx = ReplaceContextFactory.Build(string.Empty, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        var regex = _engine.CompileGrepRegex(ctx);
        var mode = pattern.GrepOutputMode;
        return ProcessAllRegions(doc, settings,
            para => ApplyGrepToParagraph(para, regex, mode, ctx.LineEnding, ctx.SubstString),
            text =>
            {
                // Matches are counted even when the output equals the input. The comment text is
                // rewritten only when the ordinal comparison finds a difference.
                var (output, _, matches) = _engine.GrepUnit(regex, text, mode, ctx.LineEnding, ctx.SubstString);
                return (output, matches, !string.Equals(output, text, StringComparison.Ordinal));
            });
    }

    /// <summary>
    /// 設定に応じてスライド・ノート・コメント・スライドマスター・レイアウトの段落を処理する。
    /// 旧形式コメント（p:cm）の本文は段落を持たない平文のため <paramref name="processText"/> で処理する。
    /// </summary>
    private static (int count, bool changed) ProcessAllRegions(PresentationDocument doc,
        DocxXlsxReplaceSettings settings, Func<A.Paragraph, (int count, bool changed)> processPara,
        Func<string, (string Output, int Count, bool Changed)> processText)
    {
        // Both values are accumulated by the local ProcessRoot and by the legacy-comment loop
        // below across every region.
        int count = 0;
        bool changed = false;
        // Takes a snapshot with ToList because the paragraph functions insert and remove elements
        // while the walk is running.
        void ProcessRoot(OpenXmlElement? root)
        {
            if (root is null) return;
            foreach (var p in root.Descendants<A.Paragraph>().ToList())
            {
                // Skips any paragraph that was detached from the tree after the snapshot was
                // taken.
                if (p.Parent is null) continue;
                var (c, ch) = processPara(p);
                count += c;
                if (ch) changed = true;
            }
        }

        PresentationPart presentationPart = doc.PresentationPart
            ?? throw new InvalidDataException(UnreadableMessage());

        // Slides are visited first, each with its notes and comments, then masters and layouts.
        // Layouts are reached only through the masters that list them.
        foreach (var slidePart in presentationPart.SlideParts)
        {
            if (settings.ReplacePowerPointSlides) ProcessRoot(slidePart.Slide);

            if (settings.ReplacePowerPointNotes) ProcessRoot(slidePart.NotesSlidePart?.NotesSlide);

            if (settings.ReplacePowerPointComments)
            {
                // 新形式コメント（スレッド形式）は本文・返信とも a:p を持つ。
                foreach (var cp in slidePart.commentParts) ProcessRoot(cp.CommentList);

                // 旧形式コメントは p:text の平文。
                var legacy = slidePart.SlideCommentsPart?.CommentList;
                // Legacy comment text is written back only when the function reports a change. Its
                // count is added either way, so grep matches on unchanged text still count.
                if (legacy is not null)
                {
                    foreach (var cm in legacy.Elements<P.Comment>())
                    {
                        if (cm.Text is null || string.IsNullOrEmpty(cm.Text.Text)) continue;
                        var (newText, c, ch) = processText(cm.Text.Text);
                        count += c;
                        if (ch)
                        {
                            cm.Text.Text = newText;
                            changed = true;
                        }
                    }
                }
            }
        }

        // Masters and layouts are independent switches; layouts are processed even when masters
        // are off.
        foreach (var masterPart in presentationPart.SlideMasterParts)
        {
            if (settings.ReplacePowerPointMasters) ProcessRoot(masterPart.SlideMaster);

            if (settings.ReplacePowerPointLayouts)
                foreach (var layoutPart in masterPart.SlideLayoutParts) ProcessRoot(layoutPart.SlideLayout);
        }

        return (count, changed);
    }

    /// <summary>旧形式コメントの平文に 1 パターンを適用する（Enhance は変化した文字列ごとに 1 件）。</summary>
    private (string Output, int Count, bool Changed) ReplaceCommentText(string text, PatternEntry pattern, ReplaceOptions options)
    {
        // Enhance counts one per changed comment string. Every other type reports the engine's
        // replacement count.
        var ctx = ReplaceContextFactory.Build(text, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        var result = _engine.ReplaceText(ctx, pattern.Type);
        int count = pattern.Type == PatternType.Enhance ? (result.Changed ? 1 : 0) : result.ReplaceCount;
        return (result.Output, count, result.Changed);
    }

    /// <summary>
    /// Example: runs "ab" and "cd" with a replacement of "bc" by "X". The text "abcd" yields (1, 2,
    /// "X"), and the runs are split into a, b, c and d. "X" is inserted before b with b's
    /// formatting, then b and c are removed. CoalesceRuns then merges neighbours whose formatting
    /// matches.
    /// </summary>
    private (int count, bool changed) ApplyPatternToParagraph(A.Paragraph p, PatternEntry pattern, ReplaceOptions options)
    {
        // 段落内のテキストを 1 文字ずつ連結
        var atoms = EnumerateLogicalAtoms(p).ToList();
        // A paragraph with no run text or breaks, such as one holding only fields, is skipped.
        if (atoms.Count == 0) return (0, false);
        string text = new string(atoms.Select(a => a.Char).ToArray());

        var ctx = ReplaceContextFactory.Build(text, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        // Each replacement is an index and length into text plus the substituted string; runs are
        // split only when this list is non-empty.
        var replacements = _engine.EnumerateReplacements(ctx, pattern.Type).ToList();
        if (replacements.Count == 0) return (0, false);

        // 置換検出後のみ Run を 1 文字単位に分割（不要に細断して書式を崩さないよう）
        ExpandRunsToSingleChar(p);

        // 逆順で適用して、先頭側の置換で後続の位置（index/length）が狂わないようにする。
        var owners = EnumerateLogicalAtoms(p).Select(a => a.Owner).ToList();
        // After expansion, every character index must map to exactly one element, a
        // single-character run or a break; otherwise the index-based edits below would hit the
        // wrong nodes.
        OfficeStructureGuard.EnsureAtomCountMatches(owners.Count, text.Length, true);

        bool anyChanged = false;
        // Working from the highest index down keeps earlier indices valid, because owners holds
        // the original nodes and those nodes are not shifted by insertions.
        foreach (var (index, length, sub) in replacements.OrderByDescending(e => e.Index))
        {
            // A replacement whose substituted text equals the matched text is counted but does not
            // mark the paragraph changed.
            if (!string.Equals(text.Substring(index, length), sub, StringComparison.Ordinal))
                anyChanged = true;

            if (sub.Length > 0)
            {
                // 末尾の空マッチは最後の要素の直後へ挿入する。
                bool atEnd = index >= owners.Count;
                // An empty match at the very end has index equal to owners.Count. For example,
                // with text length 4 and index 4, the anchor is owners[3], and the content is
                // inserted after it in reverse so it ends up in order.
                var anchor = owners[atEnd ? owners.Count - 1 : index];
                var content = MakeContent(RunPropertiesOf(anchor), sub);
                if (atEnd)
                    foreach (var el in Enumerable.Reverse(content)) anchor.InsertAfterSelf(el);
                else
                    foreach (var el in content) anchor.InsertBeforeSelf(el);
            }
            // Removes the matched characters' elements. For an empty match the length is 0 and
            // nothing is removed.
            for (int i = index; i < index + length; i++) owners[i].Remove();
        }
        CoalesceRuns(p);
        // Reports every match found, including those that changed nothing.
        return (replacements.Count, anyChanged);
    }

    /// <summary>
    /// Enhance treats the whole paragraph as one unit and counts 1 per paragraph whose text
    /// changed.
    /// </summary>
    private (int count, bool changed) ApplyEnhanceToParagraph(A.Paragraph p, PatternEntry pattern, ReplaceOptions options)
    {
        var atoms = EnumerateLogicalAtoms(p).ToList();
        if (atoms.Count == 0) return (0, false);

        string originalText = new string(atoms.Select(a => a.Char).ToArray());

        var enhanceCtx = ReplaceContextFactory.Build(originalText, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        string newText = _engine.ReplaceText(enhanceCtx, PatternType.Enhance).Output;

        if (string.Equals(originalText, newText, StringComparison.Ordinal))
            return (0, false);

        // 文字数が変わらず、変化が Run のテキスト内に限られる場合は文字ごとに書き換えて装飾を保持する
        if (newText.Length == originalText.Length)
        {
            bool allSimple = true;
            for (int i = 0; i < originalText.Length; i++)
            {
                // A changed character owned by a break, or one that becomes '\n', needs a
                // structural change, so the rebuild path is taken instead.
                if (newText[i] != originalText[i] && (atoms[i].Owner is not A.Run || newText[i] == '\n'))
                {
                    allSimple = false;
                    break;
                }
            }
            if (allSimple)
            {
                ExpandRunsToSingleChar(p);
                var expanded = EnumerateLogicalAtoms(p).ToList();
                // Expansion must not change the character count, so index i still refers to the
                // same character in originalText and newText.
                OfficeStructureGuard.EnsureAtomCountMatches(expanded.Count, newText.Length, true);
                for (int i = 0; i < newText.Length; i++)
                {
                    if (newText[i] != originalText[i] && expanded[i].Owner is A.Run run)
                        run.Text!.Text = newText[i].ToString();
                }
                CoalesceRuns(p);
                return (1, true);
            }
        }

        // 文字数が変化した場合などは段落のテキストを丸ごと再構築する
        ReplaceParagraphContent(newText, atoms.Select(a => a.Owner).Distinct().ToList());
        // Reached after ReplaceParagraphContent has rebuilt the paragraph, so the whole new text
        // carries the formatting of the paragraph's first run or break.
        return (1, true);
    }

    /// <summary>
    /// Grep output replaces the whole paragraph text. Matches are reported even when the output is
    /// unchanged.
    /// </summary>
    private (int count, bool changed) ApplyGrepToParagraph(A.Paragraph p, Regex regex, GrepOutputMode mode,
        string lineEnding, string? subst)
    {
        var atoms = EnumerateLogicalAtoms(p).ToList();
        if (atoms.Count == 0) return (0, false);

        string originalText = new string(atoms.Select(a => a.Char).ToArray());

        // Grep output replaces the whole paragraph text. Matches are reported even when the output
        // is unchanged.
        var (newText, _, matches) = _engine.GrepUnit(regex, originalText, mode, lineEnding, subst ?? string.Empty);
        if (string.Equals(originalText, newText, StringComparison.Ordinal))
            return (matches, false);

        ReplaceParagraphContent(newText, atoms.Select(a => a.Owner).Distinct().ToList());
        return (matches, true);
    }

    /// <summary>
    /// 段落のテキストを新しい文字列に置換する。先頭要素の書式を引き継いだ Run（改行は a:br）を
    /// その位置に挿入し、元の Run・改行を削除します。
    /// </summary>
    private static void ReplaceParagraphContent(string newText, IReadOnlyList<OpenXmlElement> owners)
    {
        // Owners come from Distinct over atoms in document order, so owners[0] is the first run or
        // break that holds text.
        if (owners.Count == 0) return;
        var first = owners[0];
        // The new content takes the first owner's position and formatting. Children other than
        // runs and breaks, such as fields, stay where they were.
        foreach (var el in MakeContent(RunPropertiesOf(first), newText)) first.InsertBeforeSelf(el);
        foreach (var o in owners) o.Remove();
    }

    /// <summary>
    /// 段落直下のテキストを構成する最小単位（char と、それを持つ a:r / a:br）を順に返す。
    /// a:r のテキストは 1 文字ずつ、a:br は LF として扱う（<see cref="OfficeTextExtractor.ExtractPptx"/> と同じ読み順）。
    /// </summary>
    private static IEnumerable<(OpenXmlElement Owner, char Char)> EnumerateLogicalAtoms(A.Paragraph p)
    {
        // Only direct run and break children contribute, so a:fld and other elements never take
        // part in a match, and matches run across them as if they were absent.
        foreach (var child in p.ChildElements)
        {
            if (child is A.Run run)
            {
                var txt = run.Text?.Text ?? string.Empty;
                for (int i = 0; i < txt.Length; i++)
                    yield return (run, txt[i]);
            }
            else if (child is A.Break)
            {
                yield return (child, '\n');
            }
        }
    }

    /// <summary>
    /// Breaks carry their own run properties, so an edit anchored on a break keeps that formatting.
    /// </summary>
    private static A.RunProperties? RunPropertiesOf(OpenXmlElement owner) => owner switch
    {
        A.Run r => r.RunProperties,
        A.Break b => b.RunProperties,
        _ => null
    };

    /// <summary>書式 <paramref name="rpr"/> を複製した Run 群を作る（LF は a:br に置き換える）。</summary>
    private static List<OpenXmlElement> MakeContent(A.RunProperties? rpr, string text)
    {
        // Example: "ab\ncd" gives run "ab", a break, then run "cd". Empty segments add no run, so
        // "a\n\nb" gives a run, two breaks and a run, and "\n" alone gives only one break.
        var list = new List<OpenXmlElement>();
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                var br = new A.Break();
                if (rpr is not null) br.RunProperties = (A.RunProperties)rpr.CloneNode(true);
                list.Add(br);
            }
            if (lines[i].Length > 0) list.Add(MakeRun(rpr, lines[i]));
        }
        return list;
    }

    private static A.Run MakeRun(A.RunProperties? rpr, string text)
    {
        var r = new A.Run();
        if (rpr is not null) r.RunProperties = (A.RunProperties)rpr.CloneNode(true);
        r.Text = new A.Text(text);
        return r;
    }

    /// <summary>
    /// 段落内の Run を、その書式を引き継いだ 1 文字単位の Run に展開する。既に 1 文字以下の Run はそのまま残す。
    /// </summary>
    private static void ExpandRunsToSingleChar(A.Paragraph p)
    {
        // Iterates over a snapshot because each multi-character run is replaced in place by
        // several new runs.
        foreach (var run in p.Elements<A.Run>().ToList())
        {
            var txt = run.Text?.Text ?? string.Empty;
            if (txt.Length <= 1) continue;
            foreach (var ch in txt) run.InsertBeforeSelf(MakeRun(run.RunProperties, ch.ToString()));
            run.Remove();
        }
    }

    /// <summary>
    /// 段落 <paramref name="p"/> 内で、書式（a:rPr）が完全に一致する隣接 Run を 1 つに結合する
    /// （1 文字単位に分割したままでは容量が嵩むため）。表示上の変更は起こりません。
    /// </summary>
    private static void CoalesceRuns(A.Paragraph p)
    {
        // Each run is compared with its current previous sibling. With three identical-format runs
        // X, Y and Z, Y merges into X and is removed, then Z's previous sibling is X, so Z merges
        // too. A break between runs prevents merging.
        foreach (var run in p.Elements<A.Run>().ToList())
        {
            if (run.Parent is null) continue;
            if (run.PreviousSibling() is not A.Run prev) continue;
            // Runs without a text element are left alone, so their neighbours are never merged
            // into them.
            if (prev.Text is null || run.Text is null) continue;
            // The comparison uses serialized XML, so two runs without properties (both null)
            // match, but attribute order differences keep runs apart.
            if (!string.Equals(prev.RunProperties?.OuterXml, run.RunProperties?.OuterXml, StringComparison.Ordinal)) continue;
            prev.Text.Text += run.Text.Text;
            run.Remove();
        }
    }
}
