/*
 * Replaces text in Word documents paragraph by paragraph across the body, headers, footers,
 * footnotes, endnotes and comments, working only on a temporary copy that is committed over the
 * original when something changed. Replace runs each text pattern over every allowed paragraph
 * through ProcessAllRegions, which skips paragraphs with tracked insertions or deletions. Each
 * paragraph's characters are flattened into one string of atoms (text characters, tabs and breaks)
 * to find matches. Matched runs are then split to one character each, rewritten, and coalesced
 * back into runs with equal formatting. Enhance and Grep patterns may instead rebuild the whole
 * paragraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Engine.Office;

/// <summary>
/// .docx (OOXML) 置換実装（本文・ヘッダー・フッター・脚注・文末脚注・コメント）。段落単位で文字を連結して
/// 置換箇所を検出し、Run を分割・再構成します。書式（Run.RunProperties）は各断片に複製して維持します。
/// 変更履歴（inserted/deleted Run）を含む段落はスキップ。一時ファイルへ保存→原子的移管で原本を保護します。
/// </summary>
public sealed class DocxReplacer : IDocumentReplacer
{
    /// <summary>
    /// Does the actual matching and replacement on plain strings; this class only maps its results
    /// back onto Open XML runs.
    /// </summary>
    private readonly ReplaceEngine _engine;

    public DocxReplacer(ReplaceEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <summary>
    /// Result lists hold one entry per pattern, text patterns first and binary patterns after, so
    /// callers can index them by pattern position. A failure anywhere still returns a result with
    /// both lists padded to full length.
    /// </summary>
    public FileReplaceResult Replace(string path, IReadOnlyList<PatternEntry> textPatterns,
        IReadOnlyList<PatternEntry> binaryPatterns, ReplaceOptions options)
    {
        // A missing DOCX/XLSX section falls back to default settings, which decide which document
        // regions and element kinds are touched.
        var settings = options.DocxXlsx ?? new DocxXlsxReplaceSettings();
        var perPatternCounts = new List<int>(textPatterns.Count + binaryPatterns.Count);
        var perPatternChanged = new List<bool>(textPatterns.Count + binaryPatterns.Count);
        string? tempPath = null;
        try
        {
            // Both guards run before the temp copy is made, so a read-only file or a suspicious
            // archive fails without creating any temporary file.
            ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(path);
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            // A dry run still edits the temp copy and counts matches; it only skips the commit at
            // the end.
            bool dryRun = !options.SaveOutputFiles;
            // All edits go to this copy; the original stays untouched unless Commit moves the copy
            // over it.
            tempPath = OfficeAtomicWriter.CreateTempCopy(path);
            int total = 0;
            bool changed = false;
            bool skippedAny = false;
            // 一時ファイルのみを編集するため編集可能モードで開く（原本には触れない）。
            using (var doc = WordprocessingDocument.Open(tempPath, true, new DocumentFormat.OpenXml.Packaging.OpenSettings
            {
                MaxCharactersInPart = 67108864L
            }))
            {
                // Rejects a package without a readable main document part before any pattern runs,
                // which sends the error path into the catch below.
                ThrowIfNotReadableWordDocument(doc);
                foreach (var pattern in textPatterns)
                {
                    // Patterns are applied in list order to the same open document, so a later
                    // pattern sees the text produced by earlier ones.
                    var (count, fileChanged, skipped) = pattern.Type switch
                    {
                        PatternType.Enhance => ApplyEnhanceToDocument(doc, pattern, settings, options),
                        PatternType.Grep => ApplyGrepToDocument(doc, pattern, settings, options),
                        _ => ApplyPatternToDocument(doc, pattern, settings, options)
                    };
                    perPatternCounts.Add(count);
                    perPatternChanged.Add(fileChanged);
                    total += count;
                    if (fileChanged) changed = true;
                    if (skipped) skippedAny = true;
                }
            }
            // Binary patterns do not apply to .docx, but each still gets a zero entry so the lists
            // stay aligned with pattern positions.
            for (int i = 0; i < binaryPatterns.Count; i++)
            {
                perPatternCounts.Add(0);
                perPatternChanged.Add(false);
            }
            // The document is disposed (saved) before this point, so Commit moves a complete file;
            // on a dry run or no change, the finally block discards the copy.
            if (changed && !dryRun)
            {
                OfficeAtomicWriter.Commit(tempPath, path, options);
                tempPath = null; // ownership transferred to the original file path
            }
            // In a dry run ReplaceCount can be non-zero while Changed is false.
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = total,
                Changed = changed && !dryRun,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
                Warning = skippedAny ? UiLocaleHelper.Pick("変更履歴（校閲）を含む段落をスキップ", "Tracked-change paragraphs skipped") : null
            };
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into a result instead of being rethrown, so one bad
            // file does not stop a batch.
            ErrorLogger.SaveDebugOnly(ex, "DocxReplace", path);
            // Pads whatever entries were added before the failure up to the total pattern count.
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
            // Runs after both success and failure; tempPath is null only when Commit took
            // ownership of the file.
            if (tempPath != null) OfficeAtomicWriter.Discard(tempPath);
        }
    }

    /// <summary>
    /// Appends zero and false entries until both lists reach target. Example: with 2 text and 1
    /// binary pattern and a failure after the first pattern, counts [4] becomes [4, 0, 0].
    /// </summary>
    private static void FillRemainingMarkers(List<int> counts, List<bool> changed, int target)
    {
        while (counts.Count < target) counts.Add(0);
        while (changed.Count < target) changed.Add(false);
    }

    /// <summary>
    /// Default path for plain and regex patterns: exact match positions are mapped back to runs, so
    /// untouched text keeps its formatting.
    /// </summary>
    private (int count, bool changed, bool skipped) ApplyPatternToDocument(WordprocessingDocument doc,
        PatternEntry pattern, DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        return ProcessAllRegions(doc, settings, para => ApplyPatternToParagraph(para, pattern, settings, options));
    }

    private (int count, bool changed, bool skipped) ApplyEnhanceToDocument(WordprocessingDocument doc,
        PatternEntry pattern, DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        return ProcessAllRegions(doc, settings, para => ApplyEnhanceToParagraph(para, pattern, settings, options));
    }

    private (int count, bool changed, bool skipped) ApplyGrepToDocument(WordprocessingDocument doc,
        PatternEntry pattern, DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        // An empty search yields no work and no counts for this pattern.
        if (string.IsNullOrEmpty(pattern.Search)) return (0, false, false);
        // The context is built with empty text because only the compiled regex and substitution
        // settings are needed here; each paragraph's text is passed separately to GrepUnit.
        var ctx = ReplaceContextFactory.Build(string.Empty, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        var regex = _engine.CompileGrepRegex(ctx);
        var mode = pattern.GrepOutputMode;
        return ProcessAllRegions(doc, settings, para =>
            ApplyGrepToParagraph(para, regex, mode, ctx.LineEnding, ctx.SubstString, settings));
    }

    /// <summary>
    /// Word 文書として読み取れない（メイン文書パートの欠落・読み込み失敗）場合に、
    /// 利用者向けの 1 行メッセージを持つ <see cref="InvalidDataException"/> に置き換える。
    /// OperationCanceledException はそのまま伝播させる。
    /// </summary>
    private static void ThrowIfNotReadableWordDocument(WordprocessingDocument doc)
    {
        // The same localized message is used both for a missing main part and for a main document
        // that fails to load.
        string skipped = UiLocaleHelper.Pick(
            "Word ファイルとして読み取れないためスキップしました (ファイルが壊れている可能性があります)。",
            "Skipped: this file could not be read as a Word document (it may be corrupted).");
        if (doc.MainDocumentPart is null)
            throw new InvalidDataException(skipped);

        // メイン文書の本体が読めないファイルもここで拾いスキップ（原本保護）へ。
        try { _ = doc.MainDocumentPart.Document; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The original exception is kept as the inner exception; cancellation is excluded from
            // the filter so it still stops the operation.
            throw new InvalidDataException(skipped, ex);
        }
    }

    /// <summary>設定に応じて本文・ヘッダー・フッター・脚注・文末脚注・コメントの段落を処理する。</summary>
    private (int count, bool changed, bool skipped) ProcessAllRegions(WordprocessingDocument doc,
        DocxXlsxReplaceSettings settings, Func<Paragraph, (int count, bool changed)> processPara)
    {
        // These totals are captured by the local ProcessRoot function and accumulate across every
        // region that gets processed.
        int count = 0;
        bool changed = false;
        bool skippedTracked = false;
        void ProcessRoot(OpenXmlElement? root)
        {
            if (root is null) return;
            // Paragraphs are snapshotted with ToList because processPara inserts and removes
            // elements while the loop runs; paragraphs already detached from the tree are skipped.
            foreach (var p in root.Descendants<Paragraph>().ToList())
            {
                if (p.Parent is null) continue;
                if (!ParagraphAllowed(p, settings)) continue;
                // A paragraph with tracked revisions is left untouched, and the flag makes Replace
                // attach a warning to the result.
                if (HasTrackedRevisions(p)) { skippedTracked = true; continue; }
                var (c, ch) = processPara(p);
                count += c;
                if (ch) changed = true;
            }
        }

        // Checked again because ProcessAllRegions does not rely on the earlier validation having
        // run.
        MainDocumentPart mainPart = doc.MainDocumentPart
            ?? throw new InvalidDataException(UiLocaleHelper.Pick(
                "Word ファイルとして読み取れないためスキップしました (ファイルが壊れている可能性があります)。",
                "Skipped: this file could not be read as a Word document (it may be corrupted)."));

        // Regions are processed in a fixed order: body, headers, footers, footnotes, endnotes,
        // comments. Each is gated by its own setting, and parts that are missing are skipped.
        if (settings.ReplaceWordBody) ProcessRoot(mainPart.Document?.Body);

        if (settings.ReplaceWordHeaders)
            foreach (var hp in mainPart.HeaderParts) ProcessRoot(hp.Header);

        if (settings.ReplaceWordFooters)
            foreach (var fp in mainPart.FooterParts) ProcessRoot(fp.Footer);

        if (settings.ReplaceWordFootnotes && mainPart.FootnotesPart is not null) ProcessRoot(mainPart.FootnotesPart.Footnotes);

        if (settings.ReplaceWordEndnotes && mainPart.EndnotesPart is not null) ProcessRoot(mainPart.EndnotesPart.Endnotes);

        if (settings.ReplaceWordComments && mainPart.WordprocessingCommentsPart is not null) ProcessRoot(mainPart.WordprocessingCommentsPart.Comments);

        return (count, changed, skippedTracked);
    }

    /// <summary>
    /// 段落がテキストボックス・コンテンツコントロール（SDT）の対象設定を満たしているか。
    /// それぞれのオプションが無効なときだけ祖先を走査して判定します。
    /// </summary>
    private static bool ParagraphAllowed(Paragraph p, DocxXlsxReplaceSettings settings)
    {
        // Text boxes and content controls are checked through the paragraph's ancestors, so a
        // paragraph anywhere inside one is excluded when its option is off.
        if (!settings.ReplaceWordTextBoxes && p.Ancestors<TextBoxContent>().Any())
            return false;

        if (!settings.ReplaceWordContentControls && p.Ancestors().Any(a => a is SdtBlock or SdtRun))
            return false;

        return true;
    }

    /// <summary>
    /// 段落内に挿入（inserted）・削除（deleted）の Run が含まれているかを検知する。
    /// 入れ子の段落に属するものは対象外です。
    /// </summary>
    private static bool HasTrackedRevisions(Paragraph p)
    {
        // Only revisions whose nearest paragraph ancestor is p count, so a tracked change inside a
        // nested text-box paragraph does not block the outer paragraph.
        return p.Descendants<InsertedRun>().Any(e => e.Ancestors<Paragraph>().FirstOrDefault() == p) ||
               p.Descendants<DeletedRun>().Any(e => e.Ancestors<Paragraph>().FirstOrDefault() == p);
    }

    private (int count, bool changed) ApplyPatternToParagraph(Paragraph p, PatternEntry pattern,
        DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        // 段落内の対象テキストを 1 文字ずつ連結
        var atoms = EnumerateLogicalAtoms(p, settings).ToList();
        // A paragraph with no text, tab or break atoms cannot match anything.
        if (atoms.Count == 0) return (0, false);
        // Character i of text corresponds to atoms[i]; replacement indexes refer to this string.
        string text = new string(atoms.Select(a => a.Char).ToArray());

        var ctx = ReplaceContextFactory.Build(text, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        // Each replacement is an index, a length and the substitution string within the flattened
        // paragraph text.
        var replacements = _engine.EnumerateReplacements(ctx, pattern.Type).ToList();
        if (replacements.Count == 0) return (0, false);

        // 置換検出後のみ Run を 1 文字単位に分割（不要に細断して書式を崩さないよう）
        ExpandContentRunsToSingleChar(p, settings);

        // 逆順で適用して、先頭側の置換で後続の位置（index/length）が狂わないようにする。
        var runs = EnumerateLogicalAtoms(p, settings).Select(a => a.Run).ToList();
        // After expansion every atom sits in its own run, so runs[i] is the run holding character
        // i; the guard is given both counts to confirm they line up.
        OfficeStructureGuard.EnsureAtomCountMatches(runs.Count, text.Length, false);

        bool anyChanged = false;
        // Later matches are applied first so the earlier indexes into runs stay valid while runs
        // are removed and inserted.
        foreach (var (index, length, sub) in replacements.OrderByDescending(e => e.Index))
        {
            // The count includes matches whose substitution equals the matched text, but only a
            // real difference marks the paragraph as changed.
            if (!string.Equals(text.Substring(index, length), sub, StringComparison.Ordinal))
                anyChanged = true;

            if (sub.Length > 0)
            {
                // An empty match at the end of the paragraph is inserted after the last run.
                bool atEnd = index >= runs.Count;
                // New runs copy the formatting of the first matched character, or of the last
                // character for an insertion at the end.
                var anchor = runs[atEnd ? runs.Count - 1 : index];
                var content = MakeTextRuns(anchor.RunProperties, sub).ToList();
                // Inserting after the same anchor reverses order, so the content is walked in
                // reverse to keep it reading forward.
                if (atEnd)
                    foreach (var r in Enumerable.Reverse(content)) anchor.InsertAfterSelf(r);
                else
                    foreach (var r in content) anchor.InsertBeforeSelf(r);
            }
            // Removes the runs of the matched characters; for an empty match, length is zero and
            // nothing is removed.
            for (int i = index; i < index + length; i++) runs[i].Remove();
        }
        // Merges the single-character runs back into larger runs wherever the formatting is
        // identical.
        CoalesceRuns(p);
        return (replacements.Count, anyChanged);
    }

    private (int count, bool changed) ApplyEnhanceToParagraph(Paragraph p, PatternEntry pattern,
        DocxXlsxReplaceSettings settings, ReplaceOptions options)
    {
        // 対象となる Run が 1 つも無い段落はスキップ
        if (!EnumerateContentRuns(p, settings).Any()) return (0, false);

        // The run check above and this atom check differ: runs holding only images or field
        // characters produce no atoms.
        var textRuns = EnumerateLogicalAtoms(p, settings).ToList();
        if (textRuns.Count == 0) return (0, false);

        string originalText = new string(textRuns.Select(a => a.Char).ToArray());

        var enhanceCtx = ReplaceContextFactory.Build(originalText, pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
            with { MatchTimeout = options.ResolveTextMatchTimeout() };
        // Enhance rewrites the whole paragraph string at once, so only the before and after text
        // is known, not the match positions.
        string newText = _engine.ReplaceText(enhanceCtx, PatternType.Enhance).Output;

        if (string.Equals(originalText, newText, StringComparison.Ordinal))
            return (0, false);

        // 文字数が変わらない場合は文字ごとに書き換えて装飾を保持する
        if (newText.Length == originalText.Length)
        {
            // Per-character editing keeps formatting only when the length is unchanged and every
            // changed position is inside a Text element; a changed tab or break forces a rebuild.
            bool allSimple = true;
            for (int i = 0; i < originalText.Length; i++)
            {
                if (newText[i] != originalText[i] && textRuns[i].Atom is not DocumentFormat.OpenXml.Wordprocessing.Text)
                {
                    allSimple = false;
                    break;
                }
            }
            // 変化がテキスト要素内に限られる場合は等長置換で処理（アトム数一致時のみ）
            if (allSimple)
            {
                // Splits the runs so each character has its own Text element that can be rewritten
                // in place.
                ExpandContentRunsToSingleChar(p, settings);
                var newTextBoundaries = EnumerateLogicalAtoms(p, settings).ToList();
                // Positions are mapped one to one only when the atom count still equals the text
                // length.
                if (newTextBoundaries.Count == newText.Length)
                {
                    for (int i = 0; i < newText.Length; i++)
                    {
                        if (newText[i] != originalText[i])
                        {
                            var txt = newTextBoundaries[i].Atom as DocumentFormat.OpenXml.Wordprocessing.Text;
                            if (txt is not null)
                            {
                                // A single space in a Text element needs xml:space="preserve" or
                                // Word would drop it.
                                txt.Text = newText[i].ToString();
                                if (char.IsWhiteSpace(newText[i]))
                                    txt.Space = SpaceProcessingModeValues.Preserve;
                            }
                        }
                    }
                    CoalesceRuns(p);
                    // Enhance reports one replacement per changed paragraph, not one per match.
                    return (1, true);
                }
                // When counts do not line up, the split runs are merged again and the guard is
                // given the mismatch; any return from it falls through to the full rebuild below.
                CoalesceRuns(p);
                OfficeStructureGuard.EnsureAtomCountMatches(newTextBoundaries.Count, newText.Length, false);
            }
        }

        // 文字数が変化した場合などは段落内容を丸ごと再構築する
        ReplaceParagraphContent(p, newText, textRuns.Select(a => a.Run).Distinct().ToList());
        // The full rebuild gives the whole paragraph the formatting of its first content run, so
        // mixed formatting within the paragraph is lost.
        return (1, true);
    }

    private (int count, bool changed) ApplyGrepToParagraph(Paragraph p, Regex regex, GrepOutputMode mode,
        string lineEnding, string? subst, DocxXlsxReplaceSettings settings)
    {
        // 対象となる Run が 1 つも無い段落はスキップ
        if (!EnumerateContentRuns(p, settings).Any()) return (0, false);

        var textRuns = EnumerateLogicalAtoms(p, settings).ToList();
        if (textRuns.Count == 0) return (0, false);

        string originalText = new string(textRuns.Select(a => a.Char).ToArray());

        // GrepUnit returns the transformed paragraph text and the number of matches; the match
        // count is reported even when the text is unchanged.
        var (newText, _, matches) = _engine.GrepUnit(regex, originalText, mode, lineEnding, subst);
        if (string.Equals(originalText, newText, StringComparison.Ordinal))
            return (matches, false);

        // Grep output can change length and structure, so the paragraph is always rebuilt from the
        // first run's formatting.
        ReplaceParagraphContent(p, newText, textRuns.Select(a => a.Run).Distinct().ToList());
        return (matches, true);
    }

    /// <summary>
    /// 段落の本文を新しい文字列に置換する。
    /// <para>
    /// 先頭の <paramref name="textRuns"/> の書式（RunProperties）を引き継いだ Run をその位置に挿入し
    /// （改行は Break として挿入）、元の <paramref name="textRuns"/> を削除します。
    /// 空になったラッパー（<see cref="Hyperlink"/>）も削除する。
    /// </para>
    /// </summary>
    private static void ReplaceParagraphContent(Paragraph p, string newText, IReadOnlyList<Run> textRuns)
    {
        // Without content runs there is no formatting source or insertion point, so the paragraph
        // is left as is.
        if (textRuns.Count == 0) return;
        Run first = textRuns[0];
        RunProperties? rpr = first.RunProperties;
        // New runs are inserted before the top-level child that contains the first run, which
        // places them directly under the paragraph, outside any hyperlink that wrapped it.
        OpenXmlElement firstTop = TopLevelChildUnder(first, p);

        // Line feeds in newText become Break runs through MakeTextRuns.
        foreach (var run in MakeTextRuns(rpr, newText)) firstTop.InsertBeforeSelf(run);

        var parentHyperlinks = new List<Hyperlink>();
        foreach (var run in textRuns)
        {
            // Hyperlink parents are recorded before the runs are removed, because a removed run no
            // longer has a parent.
            var parentHyperlink = run.Parent as Hyperlink;
            if (parentHyperlink is not null) parentHyperlinks.Add(parentHyperlink);
            run.Remove();
        }

        // 空になったハイパーリンクタグを除去
        foreach (var h in parentHyperlinks.Distinct())
        {
            // A hyperlink is removed only if it is still attached and no run of any kind remains
            // inside it.
            if (h.Parent is not null && !h.Descendants<Run>().Any())
                h.Remove();
        }
    }

    /// <summary>要素の <paramref name="p"/> 直下までの祖先を辿った上で、最上位の子要素を返す（挿入位置の特定用）。</summary>
    private static OpenXmlElement TopLevelChildUnder(OpenXmlElement el, Paragraph p)
    {
        // Walks upward until the parent is p. For a run inside a hyperlink under p, the result is
        // the hyperlink; for a run directly under p, it is the run itself.
        OpenXmlElement n = el;
        while (n.Parent is not null && n.Parent != p)
            n = n.Parent;
        return n;
    }

    /// <summary>
    /// 段落 <paramref name="p"/> 直下の段落テキストを構成する最小単位（UTF-16 コードユニット単位の char と、
    /// それを格納する OpenXmlElement）を順に返す。
    /// — <c>&lt;w:t&gt;</c> はテキストを 1 文字ずつ、
    /// — <c>&lt;w:tab&gt;</c> / <c>&lt;w:br&gt;</c> / <c>&lt;w:cr&gt;</c> は段落テキストへの内在コードポイント
    /// （TAB / LF / LF 相当）として扱う。
    /// 書式トークン（<c>&lt;w:rPr&gt;</c>）と画像・OLE 等は除外する。
    /// </summary>
    private static IEnumerable<(Run Run, OpenXmlElement Atom, char Char)> EnumerateLogicalAtoms(Paragraph p, DocxXlsxReplaceSettings settings)
    {
        // Each character of a Text element yields the same Text atom, so one element can appear
        // many times in a row; callers that need one atom per element expand the runs first.
        foreach (var run in EnumerateContentRuns(p, settings))
        {
            foreach (var child in run.ChildElements)
            {
                if (child is DocumentFormat.OpenXml.Wordprocessing.Text wt)
                {
                    var txt = wt.Text;
                    for (int i = 0; i < txt.Length; i++)
                        yield return (run, wt, txt[i]);
                }
                else if (child is TabChar)
                {
                    // A tab element counts as one tab character so patterns can match across it.
                    yield return (run, child, '\t');
                }
                else if (child is Break or CarriageReturn)
                {
                    // Both break and carriage-return elements become line feeds, which
                    // MakeTextRuns turns back into Break elements.
                    yield return (run, child, '\n');
                }
            }
        }
    }

    /// <summary>設定に従って対象となる Run をすべて列挙する（入れ子の段落の Run・フィールド文字の Run は除外）。</summary>
    private static IEnumerable<Run> EnumerateContentRuns(Paragraph p, DocxXlsxReplaceSettings settings)
    {
        // Tracks nesting of complex fields: begin raises the depth and end lowers it, so runs
        // between them count as field content.
        int fieldDepth = 0;
        foreach (var run in p.Descendants<Run>())
        {
            // 入れ子の段落（テキストボックス等）に属する Run はスキップ
            if (run.Ancestors<Paragraph>().FirstOrDefault() != p) continue;

            // Runs carrying a field character are never yielded, so field boundaries are never
            // split or rewritten.
            var fieldChar = run.GetFirstChild<FieldChar>();
            if (fieldChar is not null)
            {
                var fieldCharType = fieldChar.FieldCharType;
                if (fieldCharType is not null && fieldCharType.Value == FieldCharValues.Begin)
                {
                    fieldDepth++;
                }
                else if (fieldCharType is not null && fieldCharType.Value == FieldCharValues.End)
                {
                    // Clamped at zero so an unmatched end character cannot make the depth
                    // negative.
                    if (fieldDepth > 0) fieldDepth--;
                }
            }
            else
            {
                // フィールド内のテキストはオプション連動でスキップ
                if (fieldDepth > 0 && !settings.ReplaceWordFields) continue;
                // ハイパーリンクの表示テキストもオプション連動でスキップ
                if (!settings.ReplaceWordHyperlinkText && run.Ancestors<Hyperlink>().Any()) continue;
                // Runs in nested paragraphs are already skipped above, so a text box's text is
                // handled only when its own paragraph is processed.
                yield return run;
            }
        }
    }

    /// <summary>
    /// 段落内の対象 Run を、その書式（RunProperties）を引き継いだ 1 文字（1 要素）単位の Run に展開する。
    /// 既に 1 文字・1 要素だけの Run はそのまま残す。
    /// 置換を行わない場合は呼ばないため、Run が不必要に細断されるのを防げる。
    /// </summary>
    private static void ExpandContentRunsToSingleChar(Paragraph p, DocxXlsxReplaceSettings settings)
    {
        // Snapshotted because each run is replaced by new runs while the loop runs.
        foreach (var run in EnumerateContentRuns(p, settings).ToList())
        {
            var rpr = run.RunProperties;
            var children = run.ChildElements.Where(c => c is not RunProperties).ToList();
            // A run with a single element of at most one character is already atomic and is left
            // as is.
            if (children.Count == 1 && children[0] is DocumentFormat.OpenXml.Wordprocessing.Text wt1 && wt1.Text.Length <= 1) continue;
            if (children.Count == 1 && (children[0] is TabChar || children[0] is Break || children[0] is CarriageReturn)) continue;

            var newRuns = new List<Run>();
            foreach (var c in children)
            {
                if (c is DocumentFormat.OpenXml.Wordprocessing.Text wt)
                {
                    var txt = wt.Text;
                    for (int i = 0; i < txt.Length; i++)
                    {
                        // Each character gets xml:space="preserve" so a lone space survives in its
                        // own element.
                        var nt = new DocumentFormat.OpenXml.Wordprocessing.Text(txt[i].ToString());
                        nt.Space = SpaceProcessingModeValues.Preserve;
                        newRuns.Add(MakeRun(rpr, nt));
                    }
                }
                else if (c is TabChar)
                {
                    newRuns.Add(MakeRun(rpr, new TabChar()));
                }
                else if (c is CarriageReturn)
                {
                    newRuns.Add(MakeRun(rpr, new CarriageReturn()));
                }
                else if (c is Break)
                {
                    // Breaks are cloned deeply so attributes such as the break type are kept.
                    newRuns.Add(MakeRun(rpr, c.CloneNode(true)));
                }
                else
                {
                    // Other children, such as drawings, are moved out of the old run into their
                    // own run rather than copied.
                    c.Remove();
                    newRuns.Add(MakeRun(rpr, c));
                }
            }

            // A run holding only run properties produces no new runs and is kept unchanged.
            if (newRuns.Count > 0)
            {
                foreach (var nr in newRuns) run.InsertBeforeSelf(nr);
                run.Remove();
            }
        }
    }

    /// <summary>
    /// Runs carrying <paramref name="rpr"/> for <paramref name="text"/>: each line feed becomes a
    /// Break, since Word shows a line feed inside a text element as no line break.
    /// </summary>
    private static IEnumerable<Run> MakeTextRuns(RunProperties? rpr, string text)
    {
        // Example: "ab\ncd" gives a run with "ab", a run with a Break, and a run with "cd"; "\n"
        // alone gives a single Break run, because empty segments are skipped.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0) yield return MakeRun(rpr, new Break());
            if (lines[i].Length == 0) continue;
            var tEl = new DocumentFormat.OpenXml.Wordprocessing.Text(lines[i]);
            if (HasEdgeWhitespace(lines[i]))
                tEl.Space = SpaceProcessingModeValues.Preserve;
            yield return MakeRun(rpr, tEl);
        }
    }

    /// <summary>
    /// Each run gets its own deep clone of the properties, so one properties element is never
    /// shared between runs.
    /// </summary>
    private static Run MakeRun(RunProperties? rpr, OpenXmlElement content)
    {
        var r = new Run();
        if (rpr is not null) r.AppendChild(rpr.CloneNode(true));
        r.AppendChild(content);
        return r;
    }

    /// <summary>
    /// 段落 <paramref name="p"/> 内で、同一の書式で連続している複数の Run を 1 つに結合する。
    /// 各文字が個別の <c>&lt;w:r&gt;</c> に分割されたままでは容量が嵩むため、
    /// 同一書式の Run 同士を結合してコンパクト化します。
    /// 書式（RunProperties）が完全に一致する隣接 Run「のみ」を結合するため、
    /// 表示上の変更は起こりません。
    /// </summary>
    private static void CoalesceRuns(Paragraph p)
    {
        // After a run is merged and removed, the next run's previous sibling is the merged run
        // again, so a chain of matching runs collapses into one. Example: "a", "b", "c" with equal
        // formatting become "abc".
        foreach (var run in p.Descendants<Run>().ToList())
        {
            if (run.Parent is null) continue;
            var prev = run.PreviousSibling() as Run;
            if (prev is null) continue;
            // Only runs holding a single Text element are merged, so tabs, breaks, drawings and
            // field characters keep their own runs.
            if (!IsPlainTextRun(prev) || !IsPlainTextRun(run)) continue;
            if (!RprEqual(prev.RunProperties, run.RunProperties)) continue;
            var prevT = prev.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Text>()!;
            var thisT = run.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.Text>()!;
            // Merging can place whitespace at an edge, such as "a" plus " ", so preserve is set on
            // the combined text.
            prevT.Text += thisT.Text;
            if (HasEdgeWhitespace(prevT.Text))
                prevT.Space = SpaceProcessingModeValues.Preserve;
            // 後続 Run のテキストを前の Run に取り込んだので、現在の Run を削除する
            run.Remove();
        }
    }

    /// <summary>
    /// True only for a run with exactly one Text element and nothing else besides run properties.
    /// </summary>
    private static bool IsPlainTextRun(Run run)
    {
        DocumentFormat.OpenXml.Wordprocessing.Text? txt = null;
        foreach (var c in run.ChildElements)
        {
            if (c is RunProperties) continue;
            if (c is DocumentFormat.OpenXml.Wordprocessing.Text t && txt is null) txt = t;
            else return false;
        }
        return txt is not null;
    }

    /// <summary>
    /// Properties are compared by their serialized XML, so equal formatting written with a
    /// different element or attribute order counts as different and those runs are not merged.
    /// </summary>
    private static bool RprEqual(RunProperties? a, RunProperties? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        return string.Equals(a.OuterXml, b.OuterXml, StringComparison.Ordinal);
    }

    /// <summary>
    /// Leading or trailing whitespace is what needs xml:space="preserve" to survive in a Text
    /// element.
    /// </summary>
    private static bool HasEdgeWhitespace(string s) =>
        s.Length > 0 && (char.IsWhiteSpace(s[0]) || char.IsWhiteSpace(s[s.Length - 1]));
}
