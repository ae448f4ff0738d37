/*
 * Restores files from their backups and deletes backups for the loaded file list, reporting
 * per-file progress and honouring pause and cancellation. RestoreFilesOffUiThreadAsync calls
 * BackupService.Restore for each item. On success it redetects encoding and line ending and copies
 * them onto the item through UiDispatch. Both methods either run in parallel into a per-index
 * result array that is tallied afterwards, or run sequentially and count each item as it finishes.
 * EraseAllBackupsFromBackupsDirAsync collects the items whose deletion threw and marks them Error
 * on the UI thread in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.App.Services;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns counts of restored items, items for which Restore returned false, and items whose
    /// restore threw; only thrown errors are added to failures.
    /// </summary>
    private async Task<(int success, int missing, int failed)> RestoreFilesOffUiThreadAsync(
    IList<FileItemViewModel> targets,
    CancellationToken token,
    PauseToken? pauseToken,
    IProgress<ReplaceProgress> progress,
    ICollection<ErrorReporter.AggregatedFailure>? failures,
    bool useMultiThread)
    {
        // Cancellation before the first item throws; later cancellation stops quietly with partial
        // counts.
        token.ThrowIfCancellationRequested();
        int total = targets.Count;
        int success = 0;
        int missing = 0;
        int failed = 0;

        if (useMultiThread && Environment.ProcessorCount > 1)
        {
            // 多线程快照仍然先完整落到数组，避免 UI 侧消费顺序依赖线程完成顺序。
            var results = new (FileItemViewModel file, bool ok, bool isMissing,
                bool isFailed, string? error, string newEncoding, string newCrLf, bool newEncWarn, EncodingLabelOrigin newOrigin)[total];

            var completed = 0;

            await Parallel.ForEachAsync(Enumerable.Range(0, total), new ParallelOptions
            {
                MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree
            }, async (index, innerToken) =>
            {
                var file = targets[index];
                try
                {
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled slot keeps its file but has ok, isMissing and isFailed all
                    // false, so it counts in no total and its cancelled message never reaches
                    // failures.
                    results[index] = (file, false, false, false, CommonErrors.OperationCancelled, string.Empty, string.Empty, false, default);
                    return;
                }

                if (token.IsCancellationRequested)
                {
                    results[index] = (file, false, false, false, CommonErrors.OperationCancelled, string.Empty, string.Empty, false, default);
                    return;
                }

                (bool ok, bool noBackup, bool isFailed, string? error, string newEncoding, string newCrLf, bool newEncWarn, EncodingLabelOrigin newOrigin) result;
                try
                {
                    // A false return is counted as missing, not as a failure.
                    var ok = BackupService.Restore(file.FilePath!);
                    if (ok)
                    {
                        // The restored file is reread on the worker so the item will show the
                        // encoding and line ending now on disk; only the assignment to the item
                        // waits for the UI thread.
                        var (encoding, lineEnding, encWarn, origin) = RedetectFileEncodingAndLineEnding(file.FilePath!);
                        result = (true, false, false, null, encoding, lineEnding, encWarn, origin);
                    }
                    else
                    {
                        result = (false, true, false, null, string.Empty, string.Empty, false, default);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Restore", file.FilePath ?? string.Empty);
                    result = (false, false, true, ex.Message, string.Empty, string.Empty, false, default);
                }

                // isMissing takes the noBackup value.
                results[index] = (file, result.ok, result.noBackup, result.isFailed, result.error, result.newEncoding, result.newCrLf, result.newEncWarn, result.newOrigin);
                // Progress counts completions in finish order through the shared atomic counter,
                // not in index order.
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = done,
                    TotalFiles = total,
                    CurrentFile = file.FilePath ?? string.Empty
                });
            });

            // In the parallel path every counter and item change happens inside this single UI
            // dispatch, in target order, so the returned counts are final only after it completes.
            await UiDispatch.InvokeAsync(() =>
            {
                foreach (var r in results)
                {
                    var file = r.file;
                    if (file is null)
                        continue;
                    if (r.ok)
                    {
                        success++;
                        file.Encoding = r.newEncoding;
                        file.CrLf = r.newCrLf;
                        file.EncodingWarning = r.newEncWarn;
                        file.EncodingOrigin = r.newOrigin;
                        RefreshFileJudgement(file);
                    }
                    else if (r.isMissing)
                    {
                        missing++;
                    }
                    else if (r.isFailed)
                    {
                        failed++;
                        failures?.Add(new ErrorReporter.AggregatedFailure(file.FilePath ?? string.Empty, r.error));
                    }
                }
            });

            return (success, missing, failed);
        }

        var completedSingle = 0;
        // In sequential mode, counters and failures are updated on the calling thread as each item
        // ends, and only the item's property changes go through one UI dispatch per item.
        foreach (var f in targets)
        {
            try
            {
                pauseToken?.Wait(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (token.IsCancellationRequested)
            {
                break;
            }

            var localSuccess = false;
            var localMissing = false;
            var localFailed = false;
            string? localError = null;
            var encoding = string.Empty;
            var lineEnding = string.Empty;
            var encWarn = false;
            EncodingLabelOrigin origin = default;

            try
            {
                localSuccess = BackupService.Restore(f.FilePath!);
                if (localSuccess)
                {
                    (encoding, lineEnding, encWarn, origin) = RedetectFileEncodingAndLineEnding(f.FilePath!);
                    success++;
                }
                else
                {
                    localMissing = true;
                    missing++;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "Restore", f.FilePath ?? string.Empty);
                localFailed = true;
                localError = ex.Message;
                failed++;
                failures?.Add(new ErrorReporter.AggregatedFailure(f.FilePath ?? string.Empty, localError));
            }

            // Awaited so the item is updated before its progress is reported and the next file is
            // processed.
            await UiDispatch.InvokeAsync(() =>
            {
                if (localSuccess)
                {
                    f.Encoding = encoding;
                    f.CrLf = lineEnding;
                    f.EncodingWarning = encWarn;
                    f.EncodingOrigin = origin;
                    RefreshFileJudgement(f);
                }
            });
            completedSingle++;
            progress?.Report(new ReplaceProgress
            {
                CompletedFiles = completedSingle,
                TotalFiles = total,
                CurrentFile = f.FilePath ?? string.Empty
            });
        }

        return (success, missing, failed);
    }

    private async Task<(int success, int failed)> EraseAllBackupsFromBackupsDirAsync(System.Threading.CancellationToken token, PauseToken? pauseToken, System.IProgress<ReplaceProgress> progress, bool useMultiThread)
    {
        // Items without a path are left out, so total counts only items that have one.
        var candidates = Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).ToList();
        int total = candidates.Count;
        int success = 0;
        int failed = 0;
        // A concurrent bag because parallel workers may add at the same time; only items whose
        // DeleteBackup threw are added.
        var failedItems = new System.Collections.Concurrent.ConcurrentBag<FileItemViewModel>();

        try
        {
            // Inside the try so that even an immediate cancellation still reaches the finally
            // block.
            token.ThrowIfCancellationRequested();
            if (useMultiThread && Environment.ProcessorCount > 1)
            {
                // Slots default to (false, false), so items skipped for cancellation count as
                // neither deleted nor failed.
                var results = new (bool deleted, bool isFailed)[total];
                int completed = 0;
                await Parallel.ForEachAsync(Enumerable.Range(0, total), new ParallelOptions
                {
                    MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree
                }, async (index, innerToken) =>
                {
                    var file = candidates[index];
                    var filePath = file.FilePath;
                    try
                    {
                        pauseToken?.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        // A false return from DeleteBackup counts in neither total, unlike a
                        // thrown exception.
                        results[index] = (BackupService.DeleteBackup(filePath!), false);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.SaveDebugOnly(ex, "EraseAllBackups", filePath ?? string.Empty);
                        results[index] = (false, true);
                        failedItems.Add(file);
                    }

                    var done = Interlocked.Increment(ref completed);
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = done,
                        TotalFiles = total,
                        CurrentFile = filePath ?? string.Empty
                    });
                });

                // Tallied only after all workers finish, so the counters are never touched
                // concurrently.
                foreach (var (deleted, isFailed) in results)
                {
                    if (deleted)
                    {
                        success++;
                    }
                    if (isFailed)
                    {
                        failed++;
                    }
                }
            }
            else
            {
                int processed = 0;
                foreach (var file in candidates)
                {
                    var filePath = file.FilePath;
                    try
                    {
                        pauseToken?.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    try
                    {
                        if (BackupService.DeleteBackup(filePath!))
                        {
                            success++;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.SaveDebugOnly(ex, "EraseAllBackups", filePath ?? string.Empty);
                        failed++;
                        failedItems.Add(file);
                    }
                    processed++;
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = processed,
                        TotalFiles = total,
                        CurrentFile = filePath ?? string.Empty
                    });
                }
            }
        }
        finally
        {
            // Runs whether the loops finish, stop for cancellation or throw, so every item whose
            // deletion threw is marked Error; an OperationCanceledException from the start check
            // still propagates afterwards.
            await UiDispatch.InvokeAsync(() =>
            {
                foreach (var file in failedItems)
                {
                    file.State = FileItemState.Error;
                }
            });
        }

        return (success, failed);
    }
}
