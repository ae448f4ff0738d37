using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.IO;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models; // ReplaceContext / PatternEntry
using CoreFileReader = GarbeNex.Core.IO.FileReader;

namespace GarbeNex.Core.Engine;

/// <summary>
/// Orchestrates parallel replacement for GarbeNex multi-pattern sequential replacement.
/// Two-layer multiplicity:
/// - Layer 1: I/O bounded by options.IoParallelism (HDD protection, SemaphoreSlim)
/// - Layer 2: per-file replacement in parallel up to options.CpuParallelism (ForEachAsync)
/// </summary>
public sealed partial class ReplaceCoordinator(ReplaceEngine engine, IDocumentReplacer? docxReplacer = null, IDocumentReplacer? xlsxReplacer = null, IDocumentReplacer? mediaReplacer = null, IDocumentReplacer? pptxReplacer = null) : IReplaceCoordinator
{
    private readonly ReplaceEngine _engine = engine;
    // Injected from above (core avoids references to docx/xlsx/media projects).
    // null is treated as "safe skip" with ErrorMessage.
    private readonly IDocumentReplacer? _docxReplacer = docxReplacer;
    private readonly IDocumentReplacer? _xlsxReplacer = xlsxReplacer;
    private readonly IDocumentReplacer? _mediaReplacer = mediaReplacer;
    private readonly IDocumentReplacer? _pptxReplacer = pptxReplacer;

    // ===== Enhance pattern: [CP_xxxx] / [BOM有]/[BOM無] extraction (TunedReplace v6.9.0) =====
    // Scan patterns for Enhance; extract the last valid CodePage and BOM settings.
    // Enhance without a [CP_xxxx] tag is skipped.
    // Return (CodePage, IncludeBom) — null if no valid Enhance.
    private static readonly System.Text.RegularExpressions.Regex EnhanceCodePageRegex
        = new(@"\[CP_(\d+)\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Without an explicit BOM tag, UTF-16/UTF-32 code pages default to a BOM; all others (UTF-8 included) default to none.
    /// </summary>
    private static (int? CodePage, bool? IncludeBom) ExtractEnhanceCodePageAndBom(IReadOnlyList<PatternEntry> patterns)
    {
        // The loop does not stop at the first hit: each valid Enhance pattern overwrites both cp
        // and bom, so the last valid one in list order wins.
        int? cp = null;
        bool? bom = null;
        foreach (var p in patterns)
        {
            if (p.Type != PatternType.Enhance) continue;
            // The option tags are normalized before matching, which is why the BOM check only
            // looks for the canonical [BOM有] / [BOM無] forms.
            var normalized = GarbeNex.Core.Constants.OptionTagMapping.Normalize(p.SearchOpt ?? "", false);
            var m = EnhanceCodePageRegex.Match(normalized);
            // An Enhance whose tag does not parse as an int, for example one that overflows, is
            // ignored exactly like one without a tag.
            if (!m.Success || !int.TryParse(m.Groups[1].Value, out var parsedCp)) continue;
            cp = parsedCp;
            if (normalized.Contains("[BOM有]", StringComparison.Ordinal))
                bom = true;
            else if (normalized.Contains("[BOM無]", StringComparison.Ordinal))
                bom = false;
            else
                bom = parsedCp is 1200 or 1201 or 12000 or 12001;
        }
        // If no Enhance qualifies, both values are null and the callers keep the detected
        // encoding.
        return (cp, bom);
    }

    /// <summary>
    /// Executes replacement for given files. Parallel via pipeline.
    /// </summary>
    public async Task<ReplaceResult> RunAsync(
        IReadOnlyList<string> files,
        IReadOnlyList<PatternEntry> patterns,
        ReplaceOptions options,
        IProgress<ReplaceProgress>? progress = null,
        CancellationToken ct = default,
        PauseToken? pauseToken = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(patterns);
        ArgumentNullException.ThrowIfNull(options);

        // Patterns with Run=false are dropped here, so per-pattern result slots only cover enabled
        // patterns.
        var enabledPatterns = patterns.Where(p => p.Run).ToList();
        // TunedReplace v10.0.0: Binary patterns are separated before the parallel loop.
        // ProcessFileAsync runs the text pipeline first and the binary pipeline afterwards on the same file.
        var textPatterns = enabledPatterns.Where(p => p.Type != PatternType.Binary).ToList();
        // The binary list keeps its original order, and its results are appended after all text
        // slots in PerPatternCounts.
        var binaryPatterns = enabledPatterns.Where(p => p.Type == PatternType.Binary).ToList();
        // IoParallelism bounds only the read and write calls, so at most that many files touch the
        // disk at once while up to CpuParallelism files run their replacement in parallel. Initial
        // and maximum counts are equal, so every wait must be paired with exactly one release.
        var ioLimiter = new SemaphoreSlim(options.IoParallelism, options.IoParallelism);
        try
        {
            var results = new ConcurrentBag<FileReplaceResult>();
            var completed = 0;

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = options.CpuParallelism,
                CancellationToken = ct,
            };

            try
            {
                await Parallel.ForEachAsync(files, parallelOptions, async (file, c) =>
                {
                    // Pausing blocks a worker thread synchronously. With MaxDegreeOfParallelism
                    // workers, a pause stops at most that many files before they start.
                    pauseToken?.Wait(c);
                    var fileResult = await ProcessFileAsync(file, textPatterns, binaryPatterns, options, ioLimiter, c);
                    results.Add(fileResult);
                    var done = Interlocked.Increment(ref completed);
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = done,
                        TotalFiles = files.Count,
                        CurrentFile = file,
                    });
                });
            }
            catch (OperationCanceledException)
            {
                // Stop on cancellation (results of finished files are kept)
            }

            return new ReplaceResult
            {
                FileResults = [.. results.OrderBy(r => r.FilePath, StringComparer.Ordinal)],
            };
        }
        finally
        {
            // Every wait on the semaphore has already been released by the time ForEachAsync
            // returns or throws, so it is disposed only after the loop.
            ioLimiter.Dispose();
        }
    }

    /// <summary>
    /// TunedReplace v9.3.0 new track: executes confirmation inquiry replacement for given files.
    /// Per-file serial; once all-files replacement is requested the remaining files may run in parallel.
    /// Enhance and Grep patterns are excluded. Docx / Xlsx / Pptx are skipped with a message on this track.
    /// Existing fast batch track (RunAsync) is not changed at all.
    /// </summary>
    public async Task<ReplaceResult> RunInteractiveAsync(
        IReadOnlyList<string> files,
        IReadOnlyList<PatternEntry> patterns,
        ReplaceOptions options,
        IInquiryHandler handler,
        IProgress<ReplaceProgress>? progress = null,
        CancellationToken ct = default,
        PauseToken? pauseToken = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(patterns);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(handler);

        // Enhance and Grep patterns never run on the confirmation track. Because of that, the
        // Enhance extraction in the text route only sees Enhance patterns that were passed in
        // directly.
        var enabledPatterns = patterns
            .Where(p => p.Run && p.Type != PatternType.Enhance && p.Type != PatternType.Grep)
            .ToList();

        var results = new List<FileReplaceResult>(files.Count);
        var aborted = false;

        for (var fileIdx = 0; fileIdx < files.Count; fileIdx++)
        {
            try
            {
                pauseToken?.Wait(ct);
                ct.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // Cancelling or pausing into a cancel ends the loop. Files not yet reached get no
                // result entry at all.
                break;
            }

            var file = files[fileIdx];

            // After a cancel-all, every remaining file still gets an unchanged result, so the
            // result count matches the number of files reached.
            if (aborted)
            {
                results.Add(new FileReplaceResult
                {
                    FilePath = file,
                    ReplaceCount = 0,
                    Changed = false,
                });
                continue;
            }

            handler.OnFileStarted(file);

            // Runs on a pool thread so that the synchronous handler prompts and file I/O do not
            // block the caller's context.
            var fileResult = await Task.Run(
                () => ProcessFileInteractive(file, enabledPatterns, options, handler, ct),
                ct);

            results.Add(fileResult);
            handler.OnFileCompleted(file, fileResult);

            progress?.Report(new ReplaceProgress
            {
                CompletedFiles = fileIdx + 1,
                TotalFiles = files.Count,
                CurrentFile = file,
            });

            if (fileResult.AllCancelTriggered)
                aborted = true;

            // Once the user chooses to replace in all files, the remaining files switch to
            // parallel processing. This only happens with a parallelism above 1 and at least one
            // file left.
            if (!aborted && handler.AllFilesReplaceRequested
                && options.InquiryAfterAllFilesParallelism > 1
                && fileIdx + 1 < files.Count)
            {
                await ProcessRemainingFilesInParallelAsync(
                    files, fileIdx + 1, enabledPatterns, options, handler, progress, ct, pauseToken, results);
                // The parallel helper has already appended results for every remaining file it
                // finished, so the serial loop must not continue.
                break;
            }
        }

        return new ReplaceResult
        {
            FileResults = [.. results.OrderBy(r => r.FilePath, StringComparer.Ordinal)],
        };
    }

    /// <summary>
    /// 並列度 >= 2 で残ファイルを ForEachAsync 並列処理。byIndex 配列でファイル順を保証。
    /// </summary>
    private async Task ProcessRemainingFilesInParallelAsync(
        IReadOnlyList<string> files,
        int startIndex,
        IReadOnlyList<PatternEntry> enabledPatterns,
        ReplaceOptions options,
        IInquiryHandler handler,
        IProgress<ReplaceProgress>? progress,
        CancellationToken ct,
        PauseToken? pauseToken,
        List<FileReplaceResult> results)
    {
        // Results are slotted by file index so they can be appended in input order. Files skipped
        // by cancellation stay null and are left out.
        var byIndex = new FileReplaceResult?[files.Count];
        // The counter starts at the number of files already finished, so reported progress
        // continues from where the serial loop stopped.
        var completed = startIndex;

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = options.InquiryAfterAllFilesParallelism,
            CancellationToken = ct,
        };

        try
        {
            await Parallel.ForEachAsync(
                Enumerable.Range(startIndex, files.Count - startIndex),
                parallelOptions,
                async (j, c) =>
                {
                    pauseToken?.Wait(c);
                    c.ThrowIfCancellationRequested();
                    var file = files[j];

                    handler.OnFileStarted(file);

                    // The handler is called from several threads at once here, so its
                    // OnFileStarted/OnFileCompleted and inquiry calls must tolerate concurrency.
                    var fileResult = ProcessFileInteractive(file, enabledPatterns, options, handler, c);
                    byIndex[j] = fileResult;
                    handler.OnFileCompleted(file, fileResult);

                    var done = Interlocked.Increment(ref completed);
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = done,
                        TotalFiles = files.Count,
                        CurrentFile = file,
                    });

                    // Only keeps the lambda async for ForEachAsync; all of the work above is
                    // synchronous.
                    await Task.CompletedTask;
                });
        }
        catch (OperationCanceledException)
        {
            // aborted
        }

        // 結果をファイル順で追加（ファイル名順を保つ）
        for (var j = startIndex; j < files.Count; j++)
        {
            var r = byIndex[j];
            if (r is not null) results.Add(r);
        }
    }

    /// <summary>
    /// TunedReplace v9.3.0 new track: executes confirmation-type replacement for single file.
    /// </summary>
    private FileReplaceResult ProcessFileInteractive(
        string file,
        IReadOnlyList<PatternEntry> patterns,
        ReplaceOptions options,
        IInquiryHandler handler,
        CancellationToken ct)
    {
        // v10.0.0: pattern split is done at the top of this method, so the pipeline helpers (ProcessFileInteractiveText
        // / ProcessFileInteractiveBinary) below only see homogeneous pattern lists.
        // Mixed pattern lists run text first and binary afterwards on the same file.
        var textPatterns = patterns.Where(p => p.Type != PatternType.Binary).ToList();
        var binaryPatterns = patterns.Where(p => p.Type == PatternType.Binary).ToList();

        // Invalid binary range is rejected before any text replacement runs,
        // so a file with both text and binary patterns cannot commit a text-only
        // write and then fail. Validation happens before the existence/hidden
        // checks so missing-file runs still surface the settings problem first.
        if (binaryPatterns.Count > 0 && IsBinaryRangeInvalid(options))
        {
            return BuildOfficeSkippedResult(file, textPatterns, binaryPatterns, BinaryRangeInvalidMessage);
        }
        if (binaryPatterns.Count == 0)
        {
            return ProcessFileInteractiveText(file, patterns, options, handler, ct);
        }
        if (textPatterns.Count == 0)
        {
            return ProcessFileInteractiveBinary(file, binaryPatterns, options, handler, ct);
        }

        // Mixed: text first, then binary. A cancel or error from text returns the
        // text result without running the binary patterns. Otherwise the binary
        // result is merged in whether or not it changed.
        var textResult = ProcessFileInteractiveText(file, textPatterns, options, handler, ct);
        // An error or a cancel in the text route ends the file. The binary result is only merged
        // when the text route finished normally.
        if (textResult.HasError || textResult.FileCancelTriggered || textResult.AllCancelTriggered)
            return textResult;

        var binResult = ProcessFileInteractiveBinary(file, binaryPatterns, options, handler, ct);
        return MergeInteractiveResults(file, textResult, binResult, textPatterns.Count, binaryPatterns.Count);
    }

    /// <summary>
    /// Merges a completed text pipeline result with a binary pipeline result into one
    /// file result: per-pattern counts (text first, then binary), each side padded to its pattern count.
    /// </summary>
    private static FileReplaceResult MergeInteractiveResults(
        string file,
        FileReplaceResult textResult,
        FileReplaceResult binResult,
        int textCount,
        int binCount)
    {
        static void PadAndAppend(List<int> counts, List<bool> changed, FileReplaceResult r, int expected)
        {
            // Either side may return fewer slots than patterns, for example on an early skip.
            // Padding with zeros and false keeps text slots at 0..textCount-1 and binary slots
            // right after them.
            var outerLimit = 0;
            foreach (var count in r.PerPatternCounts)
            {
                counts.Add(count);
                outerLimit++;
            }
            while (outerLimit++ < expected)
                counts.Add(0);
            var innerLimit = 0;
            foreach (var b in r.PerPatternChanged)
            {
                changed.Add(b);
                innerLimit++;
            }
            while (innerLimit++ < expected)
                changed.Add(false);
        }

        var perCounts = new List<int>(textCount + binCount);
        var perChanged = new List<bool>(textCount + binCount);
        PadAndAppend(perCounts, perChanged, textResult, textCount);
        PadAndAppend(perCounts, perChanged, binResult, binCount);

        return new FileReplaceResult
        {
            FilePath = file,
            ReplaceCount = textResult.ReplaceCount + binResult.ReplaceCount,
            Changed = textResult.Changed || binResult.Changed,
            ErrorMessage = binResult.ErrorMessage,
            FileCancelTriggered = textResult.FileCancelTriggered || binResult.FileCancelTriggered,
            AllCancelTriggered = textResult.AllCancelTriggered || binResult.AllCancelTriggered,
            PerPatternCounts = perCounts,
            PerPatternChanged = perChanged,
            OutputCodePage = textResult.OutputCodePage,
            OutputWithBom = textResult.OutputWithBom,
            IsBinaryReplacement = binResult.IsBinaryReplacement,
            BinaryPatternCount = binCount,
            TextSkippedCpUnknown = textResult.CodePageUnknown,
        };
    }

    /// <summary>
    /// TunedReplace v9.4 / v9.7.0 revert: binary confirmation (Binary pattern) file processing.
    /// </summary>
    private FileReplaceResult ProcessFileInteractiveBinary(
        string file,
        IReadOnlyList<PatternEntry> binaryPatterns,
        ReplaceOptions options,
        IInquiryHandler handler,
        CancellationToken ct)
    {
        var perPatternCounts = new List<int>(binaryPatterns.Count);
        var perPatternChanged = new List<bool>(binaryPatterns.Count);

        if (!options.ReplaceHiddenFiles && IsHiddenOrSystemFile(file))
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                HiddenFileSkipped = true,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };

        try
        {
            // TunedReplace v9.10.0: zip-based Office documents (supported, unsupported or
            // encrypted) are skipped before binary bytes are read.
            var docKindEarly = DocumentKindDetector.Detect(file, verifyZipSignature: true);
            if (docKindEarly is DocumentKind.Docx or DocumentKind.Xlsx or DocumentKind.Pptx or DocumentKind.UnsupportedOffice or DocumentKind.EncryptedOffice)
            {
                return BuildOfficeSkippedResult(file, [], binaryPatterns, OfficeInteractiveSkipMessage(docKindEarly));
            }

            // v11.1 (MediaReplace): media files must not be fed to the binary engine —
            // bit-level hits would corrupt the container. Skip them with an explicit
            // unsupported result instead; media replacement runs via RunAsync only.
            if (MediaRouteGate.IsMediaTarget(file, options.Media))
            {
                return BuildOfficeSkippedResult(file, [], binaryPatterns, MediaInteractiveUnsupportedMessage);
            }

            // The whole file is read into memory. Only the detection result is kept, to report
            // whether this counts as a pure binary replacement.
            var loadBytes = File.ReadAllBytes(file);
            // Forced-binary files are never decoded; otherwise the encoding is detected from the raw bytes.
            var binaryDetectFailed = (DocumentKindDetector.IsForcedBinary(docKindEarly) ? 0
                : DetectionEngineFactory.DetectFromBytesWithSettings(loadBytes, options.EncodingSettings).CodePage) == 0;

            // v9.7.0: when BinaryRange* is set, only the window is processed; outside is excluded from the write buffer.
            // Range semantics: BinaryRangeStart / End are both 1-start inclusive.
            //   start = 1           : scan from file start
            //   end   = null or EOF : scan to file end
            //   range exceeds file  : clamp to EOF
            byte[] rangePrefix = [];
            byte[] rangeSuffix = [];
            long rangeWindowStart = 0;
            var isRangeRestricted = HasBinaryRangeRestriction(options);
            if (isRangeRestricted)
            {
                // The window is cut out and processed on its own. The prefix and suffix are set
                // aside unchanged, and BaseOffset below lets offsets shown to the user stay
                // relative to the whole file.
                var (windowStart, windowEnd) = ComputeBinaryRangeWindow(options, loadBytes.Length);
                // The int casts limit range-restricted files to arrays that int indices can
                // address.
                rangePrefix = loadBytes[..(int)windowStart];
                rangeSuffix = loadBytes[(int)windowEnd..];
                loadBytes = loadBytes[(int)windowStart..(int)windowEnd];
                rangeWindowStart = windowStart;
            }

            var replaceCount = 0;
            var Changed = false;
            var file_cancel_b = false;
            var file_cancelAll_b = false;
            foreach (var binPattern in binaryPatterns)
            {
                ct.ThrowIfCancellationRequested();

                // After a file or all-files cancel, the remaining patterns still take a zero slot
                // so the list lengths match the pattern count.
                if (file_cancel_b || file_cancelAll_b)
                {
                    // Keep PerPatternCounts in sync with the pattern slots.
                    perPatternCounts.Add(0);
                    perPatternChanged.Add(false);
                    continue;
                }

                // Binary patterns are always built with code page 65001, whatever encoding was
                // detected for the file.
                var binaryCtx = BinaryReplaceContextFactory.Build(loadBytes, binPattern, 65001) with
                {
                    BaseOffset = rangeWindowStart,
                };

                var br = _engine.ReplaceBinaryInteractive(binaryCtx, handler, file, binPattern, ct);

                if (br.HasError)
                {
                    perPatternCounts.Add(0);
                    perPatternChanged.Add(false);
                    return new FileReplaceResult
                    {
                        FilePath = file,
                        ReplaceCount = replaceCount,
                        Changed = Changed,
                        ErrorMessage = br.ErrorMessage,
                        PerPatternCounts = perPatternCounts,
                        PerPatternChanged = perPatternChanged,
                        IsBinaryReplacement = binaryDetectFailed,
                        BinaryPatternCount = binaryPatterns.Count,
                    };
                }

                // Each pattern works on the output of the previous one, so the order of the
                // patterns decides the final bytes.
                loadBytes = br.Output;
                replaceCount += br.ReplaceCount;
                perPatternCounts.Add(br.ReplaceCount);
                perPatternChanged.Add(br.Changed);

                if (br.Changed) Changed = true;
                if (br.FileCancel) file_cancel_b = true;
                if (br.AllCancel) file_cancelAll_b = true;
            }

            // BinaryRange re-embed: prefix + processed window + suffix (only when changed).
            if (isRangeRestricted && Changed)
            {
                var merged = new byte[rangePrefix.Length + loadBytes.Length + rangeSuffix.Length];
                Buffer.BlockCopy(rangePrefix, 0, merged, 0, rangePrefix.Length);
                Buffer.BlockCopy(loadBytes, 0, merged, rangePrefix.Length, loadBytes.Length);
                Buffer.BlockCopy(rangeSuffix, 0, merged, rangePrefix.Length + loadBytes.Length, rangeSuffix.Length);
                loadBytes = merged;
            }

            // Write (skipped on cancel, no change, or SaveOutputFiles=false)
            if (Changed && !file_cancel_b && !file_cancelAll_b && options.SaveOutputFiles)
            {
                // Order matters: timestamps are read and Hidden/System are cleared before the
                // backup, trash move and write, and the attributes are restored in finally even
                // when the write throws.
                var (origCreate, origWrite, origAccess) = TryReadTimestamps(file, options.PreserveTimestamp);
                var suspendedAttrs = TrySuspendHiddenAttributes(file, options.ReplaceHiddenFiles);
                try
                {
                    // Blocks on the async trash move because this method runs synchronously on a
                    // pool thread.
                    BackupAndMoveOldFileToTrashAsync(file, options).GetAwaiter().GetResult();

                    File.WriteAllBytes(file, loadBytes);
                    TryWriteTimestamps(file, origCreate, origWrite, origAccess);
                }
                finally
                {
                    TryRestoreAttributes(file, suspendedAttrs);
                }
            }

            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = replaceCount,
                Changed = Changed && !file_cancel_b && !file_cancelAll_b,
                FileCancelTriggered = file_cancel_b,
                AllCancelTriggered = file_cancelAll_b,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                IsBinaryReplacement = binaryDetectFailed,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
        catch (OperationCanceledException)
        {
            // A cancellation token abort is reported as a cancel-all, so RunInteractiveAsync stops
            // on the remaining files.
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                AllCancelTriggered = true,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
        catch (Exception exBin)
        {
            ErrorLogger.SaveDebugOnly(exBin, "ReplaceFileInteractiveBinary", file);
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = exBin.Message,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
    }

    /// <summary>
    /// TunedReplace v10.0.0: text route for the interactive track extracted from the old ProcessFileInteractive.
    /// </summary>
    private FileReplaceResult ProcessFileInteractiveText(
        string file,
        IReadOnlyList<PatternEntry> patterns,
        ReplaceOptions options,
        IInquiryHandler handler,
        CancellationToken ct)
    {
        var perPatternCounts = new List<int>(patterns.Count);
        var perPatternChanged = new List<bool>(patterns.Count);

        if (!options.ReplaceHiddenFiles && IsHiddenOrSystemFile(file))
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                HiddenFileSkipped = true,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
            };

        try
        {
            // TunedReplace v9.10.0: office documents are skipped before text decode (see binary sibling).
            var docKindEarly = DocumentKindDetector.Detect(file, verifyZipSignature: true);
            if (docKindEarly is DocumentKind.Docx or DocumentKind.Xlsx or DocumentKind.Pptx or DocumentKind.UnsupportedOffice or DocumentKind.EncryptedOffice)
            {
                return BuildOfficeSkippedResult(file, patterns, [], OfficeInteractiveSkipMessage(docKindEarly));
            }

            // v11.1 (MediaReplace): media files must not be fed to the text engine —
            // decoding raw bytes as text would corrupt the container. Skip them with
            // an explicit unsupported result instead; media replacement runs via
            // RunAsync only (the coordinator RunAsync path routes media itself).
            if (MediaRouteGate.IsMediaTarget(file, options.Media))
            {
                return BuildOfficeSkippedResult(file, patterns, [], MediaInteractiveUnsupportedMessage);
            }

            // v9.2.3c: Forced-Binary extension (.exe/.pdf/.jpg...) is not decoded and reported as CodePage unknown.
            if (DocumentKindDetector.IsForcedBinary(docKindEarly))
            {
                return new FileReplaceResult
                {
                    FilePath = file,
                    ReplaceCount = 0,
                    Changed = false,
                    CodePageUnknown = true,
                    PerPatternCounts = perPatternCounts,
                    PerPatternChanged = perPatternChanged,
                };
            }

            var fileText = CoreFileReader.ReadWithSettings(file, options.EncodingSettings);
            if (fileText.CodePage == 0)
            {
                return new FileReplaceResult
                {
                    FilePath = file,
                    ReplaceCount = 0,
                    Changed = false,
                    CodePageUnknown = true,
                    PerPatternCounts = perPatternCounts,
                    PerPatternChanged = perPatternChanged,
                };
            }
            var loadText = fileText.Text;

            var replaceCount = 0;
            var Changed = false;
            var file_cancel = false;
            var file_cancelAll = false;

            // If any pattern uses automatic CRLF, the dominant line ending is measured from the
            // text; otherwise the line ending found by the reader is used.
            var dominantLineEnding = patterns.Any(ReplaceContextFactory.HasAutoCrlf)
                ? LineEndingHelper.DetectDominantForAutoCrlf(loadText)
                : fileText.LineEnding;

            foreach (var pattern in patterns)
            {
                ct.ThrowIfCancellationRequested();

                if (file_cancel || file_cancelAll)
                {
                    perPatternCounts.Add(0);
                    perPatternChanged.Add(false);
                    continue;
                }

                var ctx = ReplaceContextFactory.Build(loadText, pattern, dominantLineEnding, options.RegexCompiled);
                var result = _engine.ReplaceText(ctx, pattern.Type, handler, pattern, file, ct);

                if (result.HasError)
                {
                    perPatternCounts.Add(0);
                    perPatternChanged.Add(false);
                    return new FileReplaceResult
                    {
                        FilePath = file,
                        ReplaceCount = replaceCount,
                        Changed = Changed,
                        ErrorMessage = result.ErrorMessage,
                        PerPatternCounts = perPatternCounts,
                        PerPatternChanged = perPatternChanged,
                    };
                }

                loadText = result.Output;
                replaceCount += result.ReplaceCount;
                perPatternCounts.Add(result.ReplaceCount);
                perPatternChanged.Add(result.Changed);

                if (result.Changed) Changed = true;
                if (result.FileCancel) file_cancel = true;
                if (result.AllCancel) file_cancelAll = true;
            }

            // TunedReplace v6.9.0: Enhance CodePage extraction
            var (enhanceCp, enhanceBom) = ExtractEnhanceCodePageAndBom(patterns);
            var finalCp = enhanceCp ?? fileText.CodePage;
            // With manual detection the manual BOM toggle decides, so an input BOM can be dropped
            // or added even when no text changed.
            var manualToggleBom = options.EncodingSettings?.DetectionMode == Models.Settings.DetectionMode.Manual
                ? options.EncodingSettings.ManualCodePageWithBom
                : fileText.Bom != BomKind.None;
            var finalWithBom = enhanceBom ?? manualToggleBom;

            // TunedReplace v10.2.1: encoding-only changes (CodePage or BOM) also trigger a write.
            var encodingChanged = finalCp != fileText.CodePage
                || finalWithBom != (fileText.Bom != BomKind.None);

            // Write only with SaveOutputFiles=true; the file counts as changed once it has been written.
            if ((Changed || encodingChanged) && !file_cancel && !file_cancelAll && options.SaveOutputFiles)
            {
                var writeOpts = new FileWriteOptions
                {
                    CreateBackup = false,
                    WriteBom = finalWithBom,
                };
                var (origCreate, origWrite, origAccess) = TryReadTimestamps(file, options.PreserveTimestamp);
                var suspendedAttrs = TrySuspendHiddenAttributes(file, options.ReplaceHiddenFiles);
                try
                {
                    BackupAndMoveOldFileToTrashAsync(file, options).GetAwaiter().GetResult();
                    FileWriter.Write(file, loadText, finalCp, writeOpts);
                    TryWriteTimestamps(file, origCreate, origWrite, origAccess);
                }
                finally
                {
                    TryRestoreAttributes(file, suspendedAttrs);
                }
                // Set after writing so that a file rewritten only for its encoding is reported as
                // changed.
                Changed = true;
            }

            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = replaceCount,
                Changed = Changed && !file_cancel && !file_cancelAll,
                FileCancelTriggered = file_cancel,
                AllCancelTriggered = file_cancelAll,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                OutputCodePage = finalCp,
                OutputWithBom = finalWithBom,
            };
        }
        catch (OperationCanceledException)
        {
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                AllCancelTriggered = true,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
            };
        }
        catch (Exception exInt)
        {
            ErrorLogger.SaveDebugOnly(exInt, "ReplaceFileInteractive", file);
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = exInt.Message,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
            };
        }
    }

    private async Task<FileReplaceResult> ProcessFileAsync(
        string file,
        IReadOnlyList<PatternEntry> textPatterns,
        IReadOnlyList<PatternEntry> binaryPatterns,
        ReplaceOptions options,
        SemaphoreSlim ioSem,
        CancellationToken ct)
    {
        var perPatternCounts = new List<int>(textPatterns.Count + binaryPatterns.Count);
        var perPatternChanged = new List<bool>(textPatterns.Count + binaryPatterns.Count);
        var textSkipped = false;
        var detected = 0;
        var detectedKnown = false;
        var isBinaryReplacement = false;

        // TunedReplace v9.7.0 revert: Hidden/System files excluded before decode (early skip).
        if (!options.ReplaceHiddenFiles && IsHiddenOrSystemFile(file))
            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = 0,
                Changed = false,
                HiddenFileSkipped = true,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
            };

        try
        {
            // Invalid binary range is rejected before anything is read or written.
            if (binaryPatterns.Count > 0 && IsBinaryRangeInvalid(options))
            {
                return BuildOfficeSkippedResult(file, textPatterns, binaryPatterns, BinaryRangeInvalidMessage);
            }

            // v18.0.0 / v23.1.0: Docx/Xlsx wired in coordinator via DocxReplacer / XlsxReplacer.
            // v24.0.0: Pptx wired to PptxReplacer. DI null = falls through to the normal pipeline.
            var docKind = DocumentKindDetector.Detect(file, verifyZipSignature: true);
            // Each Office kind goes to its replacer only when that replacer was injected. With no
            // replacer a Docx, Xlsx or Pptx file falls through and is handled as ordinary text or
            // bytes.
            if (docKind == DocumentKind.Docx && _docxReplacer is not null)
            {
                return _docxReplacer.Replace(file, textPatterns, binaryPatterns, options);
            }
            if (docKind == DocumentKind.Xlsx && _xlsxReplacer is not null)
            {
                return _xlsxReplacer.Replace(file, textPatterns, binaryPatterns, options);
            }
            if (docKind == DocumentKind.Pptx && _pptxReplacer is not null)
            {
                return _pptxReplacer.Replace(file, textPatterns, binaryPatterns, options);
            }
            if (docKind == DocumentKind.UnsupportedOffice)
            {
                return BuildOfficeSkippedResult(file, textPatterns, binaryPatterns, UnsupportedOfficeMessage);
            }
            if (docKind == DocumentKind.EncryptedOffice)
            {
                return BuildOfficeSkippedResult(file, textPatterns, binaryPatterns, EncryptedOfficeMessage);
            }

            // v11.1 (MediaReplace): counter-typed media files (.jpg/.png/.mp3/.mp4...) route
            // to MediaReplacer when a media feature is selected and DI is wired; otherwise they
            // fall through to the normal text/binary pipeline unchanged.
            if (_mediaReplacer is not null && MediaRouteGate.IsMediaTarget(file, options.Media))
            {
                return _mediaReplacer.Replace(file, textPatterns, binaryPatterns, options);
            }

            var replaceCount = 0;
            var anyTextChanged = false;
            var anyBinaryChanged = false;
            var outputCodePage = 0;
            var outputWithBom = false;
            // Once the file has been written, the remaining steps for it are no longer cancelled.
            var ioToken = ct;

            if (textPatterns.Count > 0)
            {
                string loadText;
                LineEndingHelper.LineEndingKind lineEnding;
                BomKind inputBom;
                // v9.2.3c: Forced-Binary extension (.exe/.pdf/.jpg...) is not decoded.
                if (DocumentKindDetector.IsForcedBinary(docKind))
                {
                    loadText = string.Empty;
                    detected = 0;
                    lineEnding = LineEndingHelper.LineEndingKind.None;
                    inputBom = BomKind.None;
                }
                else
                {
                    var ioReadResult = await ReadTextWithIoLimitAsync(file, options, ioSem, ct);
                    loadText = ioReadResult.Text;
                    // For forced-binary kinds detected stays 0, so with text-only patterns the
                    // file is reported as code page unknown and never rewritten.
                    detected = ioReadResult.CodePage;
                    lineEnding = ioReadResult.LineEnding;
                    inputBom = ioReadResult.Bom;
                }
                // Marks that a text pass already chose a code page, so the binary pass does not
                // detect it again from the raw bytes.
                detectedKnown = true;
                var inputWithBom = inputBom != BomKind.None;

                if (detected == 0)
                {
                    if (binaryPatterns.Count == 0)
                    {
                        // Text-only files with undecodable CodePage return skip only (no rewrite; bytes/timestamps preserved).
                        return new FileReplaceResult
                        {
                            FilePath = file,
                            ReplaceCount = 0,
                            Changed = false,
                            CodePageUnknown = true,
                            PerPatternCounts = perPatternCounts,
                            PerPatternChanged = perPatternChanged,
                        };
                    }
                    // binary patterns remain: skip text processing and keep the per-pattern slots.
                    for (var i = 0; i < textPatterns.Count; i++)
                    {
                        perPatternCounts.Add(0);
                        perPatternChanged.Add(false);
                    }
                    textSkipped = true;
                }

                var textChanged = false;
                var anyAuto = textPatterns.Any(ReplaceContextFactory.HasAutoCrlf);
                var dominantLineEnding = anyAuto
                    ? LineEndingHelper.DetectDominantForAutoCrlf(loadText)
                    : lineEnding;

                // When the code page is unknown but binary patterns remain, the text slots were
                // already filled with zeros above, so the text loop is skipped to keep exactly one
                // slot per pattern.
                foreach (var pattern in (textSkipped ? Enumerable.Empty<PatternEntry>() : textPatterns))
                {
                    ct.ThrowIfCancellationRequested();

                    var ctx = BuildTextContext(loadText, pattern, dominantLineEnding, options.RegexCompiled) with
                    {
                        MatchTimeout = options.ResolveTextMatchTimeout(),
                    };
                    var result = _engine.ReplaceText(ctx, pattern.Type, null, null, null, default);
                    loadText = result.Output;
                    replaceCount += result.ReplaceCount;
                    perPatternCounts.Add(result.ReplaceCount);

                    if (result.Changed) textChanged = true;

                    // An Enhance pattern may change no text and still change the encoding. It
                    // counts as changed when its CodePage or BOM differs from what was detected,
                    // so the per-pattern flag reflects the conversion.
                    var enhanceProcessed = result.Changed;
                    if (!enhanceProcessed && pattern.Type == PatternType.Enhance)
                    {
                        var (ecp, ebomOut) = ExtractEnhanceCodePageAndBom([pattern]);
                        // GetValueOrDefault treats a missing BOM as false. Example: detected 65001
                        // without a BOM, pattern [CP_65001][BOM有] gives 65001 == 65001 but true !=
                        // false, so the pattern is flagged.
                        if (ecp.HasValue && (ecp.Value != detected || ebomOut.GetValueOrDefault() != inputWithBom))
                        {
                            enhanceProcessed = true;
                        }
                    }
                    perPatternChanged.Add(enhanceProcessed);

                    // Rebuild the dominant line ending after every Enhance conversion so auto-CRLF patterns stay consistent.
                    if (anyAuto && pattern.Type == PatternType.Enhance)
                    {
                        dominantLineEnding = LineEndingHelper.DetectDominantForAutoCrlf(loadText);
                    }
                }

                // TunedReplace v6.9.0 / v9.2.0: Enhance CodePage / BOM extraction (matches v10.2.1 interactive track)
                var (enhanceCp, enhanceBom) = ExtractEnhanceCodePageAndBom(textPatterns);
                // The last valid Enhance tag wins the code page. Otherwise the detected code page
                // is kept. With manual detection the manual BOM toggle replaces the BOM found in
                // the input.
                var finalCp = enhanceCp ?? detected;
                var preserve = options.EncodingSettings?.DetectionMode == Models.Settings.DetectionMode.Manual
                    ? options.EncodingSettings.ManualCodePageWithBom
                    : inputWithBom;
                var finalWithBom = enhanceBom ?? preserve;
                outputCodePage = finalCp;
                outputWithBom = finalWithBom;

                // v10.2.1: encoding-only changes also count as a change.
                var encodingChanged = finalCp != detected
                    || finalWithBom != inputWithBom;

                // TunedReplace v9.2.0: SaveOutputFiles=false counts only (file untouched).
                if (!textSkipped && (textChanged || encodingChanged))
                {
                    if (options.SaveOutputFiles)
                    {
                        await WriteTextWithIoLimitAsync(file, loadText, finalCp, finalWithBom, options, ioSem, ct);
                        // The file has already been overwritten at this point, so the binary step
                        // below runs without cancellation. Stopping now would leave a file that
                        // has the text changes but not the binary ones.
                        ioToken = CancellationToken.None;
                    }
                    anyTextChanged = true;
                }
            }

            if (binaryPatterns.Count > 0)
            {
                // ioToken is already None if the text pass wrote the file, so a mixed file is
                // either left untouched or fully processed by both passes.
                var loadBytes = await ReadBytesWithIoLimitAsync(file, ioSem, ioToken);
                // v9.6.0 BinaryReplace CodePage Fix: when no text pass ran, detect the encoding from the raw bytes.
                if (!detectedKnown)
                {
                    // Only reached when there were no text patterns. A code page of 0 here marks
                    // the result as a pure binary replacement.
                    detected = DocumentKindDetector.IsForcedBinary(docKind) ? 0 : DetectionEngineFactory.DetectFromBytesWithSettings(loadBytes, options.EncodingSettings).CodePage;
                    detectedKnown = true;
                }
                isBinaryReplacement = detected == 0;

                byte[] rangePrefixOnce = [];
                byte[] rangeSuffixOnce = [];
                var isRangeRestrictedNow = HasBinaryRangeRestriction(options);
                if (isRangeRestrictedNow)
                {
                    var (windowStart, windowEnd) = ComputeBinaryRangeWindow(options, loadBytes.Length);
                    rangePrefixOnce = loadBytes[..(int)windowStart];
                    rangeSuffixOnce = loadBytes[(int)windowEnd..];
                    loadBytes = loadBytes[(int)windowStart..(int)windowEnd];
                }

                foreach (var pattern in binaryPatterns)
                {
                    ioToken.ThrowIfCancellationRequested();

                    var binaryCtx = BuildBinaryContext(loadBytes, pattern);
                    // Binary patterns normally carry a match timeout from the context factory;
                    // turning the option off removes the limit entirely.
                    if (!options.ReplaceTimeoutEnabled)
                    {
                        binaryCtx = binaryCtx with
                        {
                            MatchTimeout = System.Text.RegularExpressions.Regex.InfiniteMatchTimeout,
                        };
                    }

                    var br = _engine.ReplaceBinary(binaryCtx);
                    loadBytes = br.Output;
                    replaceCount += br.ReplaceCount;
                    perPatternCounts.Add(br.ReplaceCount);
                    perPatternChanged.Add(br.Changed);
                    if (br.Changed) anyBinaryChanged = true;
                }

                if (anyBinaryChanged)
                {
                    // File-level: any pattern changed → re-embed the window when range restriction is active.
                    if (isRangeRestrictedNow)
                    {
                        var merged = new byte[rangePrefixOnce.Length + loadBytes.Length + rangeSuffixOnce.Length];
                        Buffer.BlockCopy(rangePrefixOnce, 0, merged, 0, rangePrefixOnce.Length);
                        Buffer.BlockCopy(loadBytes, 0, merged, rangePrefixOnce.Length, loadBytes.Length);
                        Buffer.BlockCopy(rangeSuffixOnce, 0, merged, rangePrefixOnce.Length + loadBytes.Length, rangeSuffixOnce.Length);
                        loadBytes = merged;
                    }

                    // v9.2.0: anyBinaryChanged + SaveOutputFiles
                    if (options.SaveOutputFiles)
                    {
                        await WriteBytesWithIoLimitAsync(file, loadBytes, options, ioSem, ioToken);
                        // After the binary write this is the last step for the file; the token is
                        // cleared to match the text branch.
                        ioToken = CancellationToken.None;
                    }
                }
            }

            return new FileReplaceResult
            {
                FilePath = file,
                ReplaceCount = replaceCount,
                Changed = anyTextChanged || anyBinaryChanged,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                OutputCodePage = outputCodePage,
                OutputWithBom = outputWithBom,
                IsBinaryReplacement = isBinaryReplacement,
                BinaryPatternCount = binaryPatterns.Count,
                TextSkippedCpUnknown = textSkipped,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancel is expected to propagate out of the Parallel.ForEachAsync
            // outer catch. We intentionally do not turn this into an error.
            throw;
        }
        catch (Exception exOuter)
        {
            ErrorLogger.SaveDebugOnly(exOuter, "ReplaceFile", file);
            {
                return new FileReplaceResult
                {
                    FilePath = file,
                    ReplaceCount = 0,
                    Changed = false,
                    ErrorMessage = exOuter.Message,
                    PerPatternCounts = perPatternCounts,
                    PerPatternChanged = perPatternChanged,
                    IsBinaryReplacement = isBinaryReplacement,
                    BinaryPatternCount = binaryPatterns.Count,
                    TextSkippedCpUnknown = textSkipped,
                };
            }
        }
    }

    private async Task<(string Text, int CodePage, LineEndingHelper.LineEndingKind LineEnding, BomKind Bom)> ReadTextWithIoLimitAsync(
        string file, ReplaceOptions options, SemaphoreSlim ioSem, CancellationToken ct)
    {
        // The read honours cancellation only while it waits for the slot; the release in finally
        // runs only after the wait has succeeded.
        await ioSem.WaitAsync(ct);
        try
        {
            var fileText = await Task.Run(
                () => CoreFileReader.ReadWithSettings(file, options.EncodingSettings),
                ct);
            return (fileText.Text, fileText.CodePage, fileText.LineEnding, fileText.Bom);
        }
        finally
        {
            ioSem.Release();
        }
    }

    private async Task WriteTextWithIoLimitAsync(
        string file, string text, int codePage, bool writeBom, ReplaceOptions options,
        SemaphoreSlim ioSem, CancellationToken ct)
    {
        // The write waits without the cancellation token, so once a write has been reached it
        // always runs to completion. The release in the finally then always pairs with this wait.
        await ioSem.WaitAsync(CancellationToken.None);
        try
        {
            // TunedReplace revised (v9.2.0): FileTime restoration + auto-backup (.bak).
            var (origCreate, origWrite, origAccess) = TryReadTimestamps(file, options.PreserveTimestamp);
            var suspendedAttrs = TrySuspendHiddenAttributes(file, options.ReplaceHiddenFiles);
            try
            {
                await BackupAndMoveOldFileToTrashAsync(file, options).ConfigureAwait(false);

                // CreateBackup is false here because the backup was already made above, so
                // FileWriter does not make a second one.
                var writeOpts = new FileWriteOptions { CreateBackup = false, WriteBom = writeBom };
                await Task.Run(() => GarbeNex.Core.IO.FileWriter.Write(file, text, codePage, writeOpts));

                TryWriteTimestamps(file, origCreate, origWrite, origAccess);
            }
            finally
            {
                TryRestoreAttributes(file, suspendedAttrs);
            }
        }
        finally
        {
            ioSem.Release();
        }
    }

    // File timestamps snapshot / restore. preserve=false keeps existing
    // behavior (timestamps follow whatever File.WriteAllBytes / File.WriteAllText
    // does, which is "now"). preserve=true reads the original timestamps before
    // the write and writes them back afterwards so backup / sync flows see the
    // file as unchanged at the metadata level.

    private static (DateTime? Create, DateTime? Write, DateTime? Access) TryReadTimestamps(string file, bool preserve)
    {
        // Any null makes TryWriteTimestamps do nothing, so a failed read leaves the new write
        // times in place instead of restoring only some of them.
        if (!preserve) return (null, null, null);
        try
        {
            if (!File.Exists(file)) return (null, null, null);
            // These are local-time values and are written back with the matching local-time
            // setters.
            return (File.GetCreationTime(file), File.GetLastWriteTime(file), File.GetLastAccessTime(file));
        }
        catch
        {
            return (null, null, null);
        }
    }

    private static void TryWriteTimestamps(string file, DateTime? create, DateTime? write, DateTime? access)
    {
        if (create is null || write is null || access is null) return;
        try
        {
            File.SetCreationTime(file, create.Value);
            File.SetLastWriteTime(file, write.Value);
            File.SetLastAccessTime(file, access.Value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Whether Hidden (0x2) or System (0x4) is set. Used to skip such files before reading.
    /// </summary>
    public static bool IsHiddenOrSystemFile(string file)
    {
        try
        {
            // A missing file or an error while reading its attributes counts as not hidden, so the
            // file goes on to the read, which reports its own error.
            return File.Exists(file) && (File.GetAttributes(file) & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }
        catch
        {
            return false;
        }
    }

    internal static FileAttributes? TrySuspendHiddenAttributes(string file, bool enabled)
    {
        // Returns the original attributes only when Hidden or System was actually cleared; null
        // means there is nothing to restore.
        if (!enabled) return null; // v11.3.7: OFF suppresses attribute toggle (Hidden/System preserved).
        try
        {
            if (!File.Exists(file)) return null;
            var attrs = File.GetAttributes(file);
            if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) == 0) return null;
            // Hidden/System are cleared before writing because overwriting a file with those flags
            // can fail with access denied; ReadOnly and the other flags are kept.
            File.SetAttributes(file, attrs & ~(FileAttributes.Hidden | FileAttributes.System));
            return attrs;
        }
        catch
        {
            return null;
        }
    }

    internal static FileAttributes? SuspendHiddenAttributesAlways(string file) => TrySuspendHiddenAttributes(file, true);

    internal static void TryRestoreAttributes(string file, FileAttributes? attrs)
    {
        // Restoring puts back the full attribute set captured before the write, Hidden and System
        // included.
        if (attrs is null) return;
        try
        {
            if (File.Exists(file))
                File.SetAttributes(file, attrs.Value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every write path makes the backup before the original goes to the trash, so the backup is
    /// taken from the file as it was.
    /// </summary>
    private static async Task BackupAndMoveOldFileToTrashAsync(string file, ReplaceOptions options)
    {
        if (options.CreateBackup)
        {
            FileWriter.CreateBackup(file);
        }

        if (options.MoveOldFileToTrashAsync is not null && File.Exists(file))
        {
            ThrowIfReadOnlyBeforeTrash(file);
            await options.MoveOldFileToTrashAsync(file).ConfigureAwait(false);
        }
    }

    // ReadOnly ファイルをゴミ箱移動に渡す前に検出し、ユーザー向けメッセージ付きの IOException を投げる。
    internal static void ThrowIfReadOnlyBeforeTrash(string file)
    {
        // GetAttributes is not wrapped, so a missing file throws here; callers only call this
        // after File.Exists.
        var attrs = File.GetAttributes(file);
        if ((attrs & FileAttributes.ReadOnly) == 0) return;
        throw new IOException(GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "読み取り専用ファイルは置換できません。",
            "Read-only files cannot be replaced."));
    }

    private async Task<byte[]> ReadBytesWithIoLimitAsync(
        string file, SemaphoreSlim ioSem, CancellationToken ct)
    {
        await ioSem.WaitAsync(ct);
        try
        {
            return await File.ReadAllBytesAsync(file, ct);
        }
        finally
        {
            ioSem.Release();
        }
    }

    private async Task WriteBytesWithIoLimitAsync(
        string file, byte[] bytes, ReplaceOptions options, SemaphoreSlim ioSem, CancellationToken ct)
    {
        await ioSem.WaitAsync(CancellationToken.None);
        try
        {
            // TunedReplace revised (v9.2.0): FileTime restoration + auto-backup (.bak).
            var (origCreate, origWrite, origAccess) = TryReadTimestamps(file, options.PreserveTimestamp);
            var suspendedAttrs = TrySuspendHiddenAttributes(file, options.ReplaceHiddenFiles);
            try
            {
                await BackupAndMoveOldFileToTrashAsync(file, options).ConfigureAwait(false);

                // CancellationToken.None keeps a cancelled run from truncating a file in the
                // middle of writing it.
                await File.WriteAllBytesAsync(file, bytes, CancellationToken.None);

                TryWriteTimestamps(file, origCreate, origWrite, origAccess);
            }
            finally
            {
                TryRestoreAttributes(file, suspendedAttrs);
            }
        }
        finally
        {
            ioSem.Release();
        }
    }

    /// <summary>
    /// Builds the text ReplaceContext for the batch path.
    /// </summary>
    private static GarbeNex.Core.Models.ReplaceContext BuildTextContext(string loadText, PatternEntry pattern, LineEndingHelper.LineEndingKind lineEnding, bool regexCompiled = false)
        => ReplaceContextFactory.Build(loadText, pattern, lineEnding, regexCompiled);

    /// <summary>
    /// Builds the BinaryReplaceContext for the batch path (UTF-8 code page 65001).
    /// </summary>
    private static BinaryReplaceContext BuildBinaryContext(byte[] loadBytes, PatternEntry pattern)
        => BinaryReplaceContextFactory.Build(loadBytes, pattern, 65001);

    /// <summary>
    /// Message: BinaryRange input error.
    /// </summary>
    private static string BinaryRangeInvalidMessage
        => GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "バイナリ置換エラー: 置換範囲の指定が不正です (設定2 の開始位置と終了位置を確認してください)。",
            "Binary replace error: the replace range is invalid (check the start/end positions in Settings 2).");

    /// <summary>
    /// The &amp;&amp; operators bind tighter than ||, so this is three separate checks: Start below
    /// 1, End below 1, or Start after End. A missing value on either side never counts as invalid
    /// by itself.
    /// </summary>
    private static bool IsBinaryRangeInvalid(ReplaceOptions options)
        => options.BinaryRangeStart.HasValue
           && options.BinaryRangeStart.GetValueOrDefault() < 1
        || options.BinaryRangeEnd.HasValue
           && options.BinaryRangeEnd.GetValueOrDefault() < 1
        || options.BinaryRangeStart.HasValue
            && options.BinaryRangeEnd.HasValue
            && options.BinaryRangeStart.GetValueOrDefault() > options.BinaryRangeEnd.GetValueOrDefault();

    /// <summary>
    /// Clamps BinaryRangeStart/End to fileLength and returns (windowStart, windowEnd).
    /// </summary>
    private static (long WindowStart, long WindowEnd) ComputeBinaryRangeWindow(ReplaceOptions options, long fileLength)
    {
        // Positions are 1-based inclusive and the window is a half-open 0-based byte range.
        // Example: Start=3, End=10 on a 6-byte file gives windowEnd = min(10, 6) = 6 and
        // windowStart = 3 - 1 = 2, so bytes 2..5 are processed. A missing End means the whole
        // file, and a missing Start means 1.
        var windowEnd = Math.Min(options.BinaryRangeEnd.GetValueOrDefault(fileLength), fileLength);
        var windowStart = Math.Max(0, options.BinaryRangeStart.GetValueOrDefault(1) - 1);
        // A Start beyond the file end would produce a reversed window; collapsing it to an empty
        // window at EOF keeps the slices valid, so nothing is replaced.
        if (windowStart > windowEnd) windowStart = windowEnd;
        return (windowStart, windowEnd);
    }

    /// <summary>
    /// Message: unsupported Office (docm/xlsm/pptm and such).
    /// </summary>
    private static string UnsupportedOfficeMessage
        => GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "マクロ付き Office 文書 (.docm/.xlsm/.pptm) は置換対象外です。",
            "Macro-enabled Office documents (.docm/.xlsm/.pptm) are not supported for replacement.");

    /// <summary>Confirmation track message: zip-based Office (not a candidate-interactive target).</summary>
    private static string OfficeInteractiveUnsupportedMessage
        => GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "Word/Excel/PowerPoint 文書 (.docx/.xlsx/.pptx) は候補確認モードでは置換できません (高速一括モードで実行してください)。",
            "Word/Excel/PowerPoint documents (.docx/.xlsx/.pptx) cannot be replaced in candidate-confirmation mode (run in fast batch mode).");

    /// <summary>Confirmation track message: media file reached the interactive track.</summary>
    private static string MediaInteractiveUnsupportedMessage
        => GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "メディアファイル (画像・音声・動画) は候補確認モードでは置換できません (高速一括モードで実行してください)。",
            "Media files (images/audio/video) cannot be replaced in candidate-confirmation mode (run in fast batch mode).");

    private static string EncryptedOfficeMessage
        => GarbeNex.Core.Localization.UiLocaleHelper.Pick(
            "パスワードで保護された Word/Excel/PowerPoint 文書 (.docx/.xlsx/.pptx) は置換できません。",
            "Password-protected Word/Excel/PowerPoint documents (.docx/.xlsx/.pptx) cannot be replaced.");

    private static string OfficeInteractiveSkipMessage(DocumentKind kind)
        => kind switch
        {
            DocumentKind.UnsupportedOffice => UnsupportedOfficeMessage,
            DocumentKind.EncryptedOffice => EncryptedOfficeMessage,
            _ => OfficeInteractiveUnsupportedMessage,
        };

    /// <summary>
    /// Skip result (v9.10.X) shared by the Office, media and binary-range exits:
    /// every pattern gets a 0 count and a false flag, and the message goes to ErrorMessage.
    /// </summary>
    private static FileReplaceResult BuildOfficeSkippedResult(string file, IReadOnlyList<PatternEntry> textPatterns, IReadOnlyList<PatternEntry> binaryPatterns, string message)
    {
        var totalPatterns = textPatterns.Count + binaryPatterns.Count;
        var perCounts = new List<int>(totalPatterns);
        var perFlags = new List<bool>(totalPatterns);
        // One zero slot per text and binary pattern, in the same layout as a normal run, so
        // callers can index the results the same way.
        for (var i = 0; i < totalPatterns; i++)
        {
            perCounts.Add(0);
            perFlags.Add(false);
        }
        return new FileReplaceResult
        {
            FilePath = file,
            ReplaceCount = 0,
            Changed = false,
            ErrorMessage = message,
            PerPatternCounts = perCounts,
            PerPatternChanged = perFlags,
            BinaryPatternCount = binaryPatterns.Count,
        };
    }
}
