/*
 * Creates backups for a set of file items and deletes .bak files found under folders, each either
 * one item at a time or through Parallel.ForEachAsync with a capped degree of parallelism. Between
 * items both methods honor a pause token and the cancellation token, count successes, and report
 * progress with a running completed count against the total. Item properties that the UI binds to
 * are only changed inside UiDispatch.InvokeAsync. A failure on one file is logged, recorded and
 * counted, and the loop moves on to the next file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Validation;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// バックアップ実行（成功数/失敗数を返す）。
    /// 個別ファイルの失敗は処理を中断せず継続し、失敗数として返す。
    /// </summary>
    private async Task<(int Success, int Fail)> RunBackupPerTargetAsync(CancellationToken token, PauseToken? pauseToken, bool useMultiThread, IProgress<ReplaceProgress>? progress, ICollection<ErrorReporter.AggregatedFailure>? failures, IList<FileItemViewModel> targets, DateTime now)
    {
        // Cancellation before any work throws; cancellation later only stops the remaining items,
        // so the caller gets partial counts.
        token.ThrowIfCancellationRequested();
        var total = targets.Count;
        var success = 0;
        var failed = 0;

        // The parallel branch needs both the flag and more than one processor; otherwise control
        // falls through to the sequential block below.
        if (useMultiThread && Environment.ProcessorCount > 1)
        {
            // Each worker writes only the slot at its own index, so no lock is needed; slots of
            // items skipped by cancellation keep a null Target.
            var results = new (FileItemViewModel Target, string? BackupTime, bool IsFailed, string? Error)[total];
            var completed = 0;
            // The options carry no cancellation token, so cancellation is checked inside the body
            // for each item instead of aborting the loop.
            await Parallel.ForEachAsync(
                Enumerable.Range(0, total),
                new ParallelOptions { MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree },
                async (index, _) =>
                {
                    var target = targets[index];
                    try
                    {
                        // An OperationCanceledException during the pause wait skips this item
                        // instead of failing the whole run.
                        pauseToken?.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    // Covers cancellation when there is no pause token or it did not throw.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    string? backupTime = null;
                    bool isFailed = false;
                    string? error = null;

                    try
                    {
                        // Every target in the run gets the same `now`.
                        var createdAt = BackupService.Backup(target.FilePath, now);
                        backupTime = createdAt.ToString("yyyy/MM/dd HH:mm:ss");
                        // Several workers update the shared counters at once, so they use
                        // Interlocked; a plain ++ could lose increments.
                        Interlocked.Increment(ref success);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.SaveDebugOnly(ex, "Backup", target.FilePath ?? string.Empty);
                        isFailed = true;
                        error = ex.Message;
                        Interlocked.Increment(ref failed);
                        // In this branch, Add on the failures collection is called from several
                        // workers at the same time.
                        failures?.Add(new ErrorReporter.AggregatedFailure(target.FilePath ?? string.Empty, ex.Message));
                    }

                    results[index] = (target, backupTime, isFailed, error);
                    // Each report gets a distinct count from Interlocked, but reports can arrive
                    // out of order; with 10 targets the values 1 to 10 each appear once, in any
                    // sequence.
                    var value = Interlocked.Increment(ref completed);
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = value,
                        TotalFiles = total,
                        CurrentFile = target.FilePath ?? string.Empty
                    });
                    // The body has no other await, so each item runs synchronously on its worker.
                    await Task.CompletedTask;
                });

            // All item state is applied in one UI pass after every worker has finished.
            await UiDispatch.InvokeAsync(() =>
            {
                foreach (var result in results)
                {
                    // A null Target marks an item that was skipped because of cancellation or a
                    // pause-wait exception.
                    if (result.Target is null)
                    {
                        continue;
                    }

                    result.Target.BackupTime = result.BackupTime;
                    result.Target.IsFailed = result.IsFailed;
                }
            });
            // Returning here keeps the sequential block from running again.
            return (success, failed);
        }

        {
            var completed = 0;
            foreach (var target in targets)
            {
                try
                {
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    // Breaking leaves the remaining targets untouched; items already processed
                    // keep their updated state.
                    break;
                }

                if (token.IsCancellationRequested)
                {
                    break;
                }

                string? backupTime = null;
                var isFailed = false;
                string? error = null;

                try
                {
                    var createdAt = BackupService.Backup(target.FilePath, now);
                    backupTime = createdAt.ToString("yyyy/MM/dd HH:mm:ss");
                    success++;
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Backup", target.FilePath ?? string.Empty);
                    isFailed = true;
                    error = ex.Message;
                    failed++;
                    failures?.Add(new ErrorReporter.AggregatedFailure(target.FilePath ?? string.Empty, error));
                }

                // Awaiting the UI update before reporting progress means the item shows its result
                // before the count moves.
                await UiDispatch.InvokeAsync(() =>
                {
                    target.BackupTime = backupTime;
                    target.IsFailed = isFailed;
                });

                completed++;
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = completed,
                    TotalFiles = total,
                    CurrentFile = target.FilePath ?? string.Empty
                });
            }
        }

        return (success, failed);
    }

    /// <summary>
    /// Collects matching .bak files first, then removes each one and returns how many were removed;
    /// resultSink receives one entry per attempted file.
    /// </summary>
    private async Task<int> RunBackupDeleteFolderAsync(
        CancellationToken token,
        PauseToken? pauseToken,
        bool sendTrash,
        ConcurrentBag<(string Path, bool Ok, string? ErrorMessage)>? resultSink,
        IProgress<ReplaceProgress>? progress,
        bool useMultiThread,
        bool includeSub,
        IReadOnlyList<string> exclusionFolders,
        IReadOnlyList<string> exclusionFilePatterns,
        IReadOnlyList<string> folders)
    {
        token.ThrowIfCancellationRequested();
        var deleted = 0;
        var completed = 0;
        // includeSub decides whether subfolders are scanned too.
        var searchOption = includeSub ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // Exclusion switch is always enforced.
        var normalizedExclusions = NormalizeExclusionFolders(exclusionFolders);
        var excludeFilePatterns = ExclusionFilePatternMatcher.Normalize(exclusionFilePatterns);

        // The full scan finishes before any deletion, so the progress total is known from the
        // first report.
        var scanTargets = new List<string>();
        foreach (var folderPath in folders)
        {
            // Cancellation between folders throws out of the method, unlike in the deletion phase.
            token.ThrowIfCancellationRequested();
            // A folder that does not exist is skipped silently.
            if (!Directory.Exists(folderPath))
            {
                continue;
            }

            try
            {
                // Enumeration is lazy, so an error partway through stops only this folder's scan,
                // and files already added stay in the list.
                foreach (var backupPath in Directory.EnumerateFiles(folderPath, "*.bak", searchOption))
                {
                    // The catch below also catches this exception, which ends this folder's scan;
                    // the check for the next folder then throws, but after the last folder
                    // deletion starts with the token already canceled.
                    token.ThrowIfCancellationRequested();
                    if (IsExcluded(backupPath, normalizedExclusions))
                    {
                        continue;
                    }

                    // Also skipped when the pattern matcher reports the .bak as protected by the
                    // exclude-file patterns.
                    if (ExclusionFilePatternMatcher.IsBakProtectedByExcludeFiles(backupPath, excludeFilePatterns))
                    {
                        continue;
                    }

                    scanTargets.Add(backupPath);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "BackupDelete_Scan", folderPath);
            }
        }

        var total = scanTargets.Count;

        if (useMultiThread && Environment.ProcessorCount > 1)
        {
            await Parallel.ForEachAsync(
                scanTargets,
                new ParallelOptions { MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree },
                async (backupPath, _) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        pauseToken?.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    try
                    {
                        // Sending to the trash needs both sendTrash and a platform service;
                        // without the service the file is deleted permanently.
                        if (sendTrash && AppServices.Platform is not null)
                        {
                            await AppServices.Platform.MoveToTrashAsync(backupPath);
                        }
                        else
                        {
                            // A read-only .bak throws here, so it is recorded as a failure instead
                            // of being deleted.
                            BackupService.ThrowIfBakDeleteTargetReadOnly(backupPath);
                            File.Delete(backupPath);
                        }
                        Interlocked.Increment(ref deleted);
                        resultSink?.Add((backupPath, true, null));
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.SaveDebugOnly(ex, "BackupDelete_File", backupPath);
                        // The sink gets the friendly form of the message, and the debug log gets
                        // the full exception.
                        resultSink?.Add((backupPath, false, BackupService.ToFriendlyMessage(ex)));
                    }

                    // The count rises for failures as well as successes, so the last report
                    // reaches the total unless cancellation skipped items.
                    var value = Interlocked.Increment(ref completed);
                    progress?.Report(new ReplaceProgress
                    {
                        CompletedFiles = value,
                        TotalFiles = total,
                        CurrentFile = backupPath
                    });
                });
        }
        else
        {
            foreach (var backupPath in scanTargets)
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

                try
                {
                    if (sendTrash && AppServices.Platform is not null)
                    {
                        await AppServices.Platform.MoveToTrashAsync(backupPath);
                    }
                    else
                    {
                        BackupService.ThrowIfBakDeleteTargetReadOnly(backupPath);
                        File.Delete(backupPath);
                    }
                    deleted++;
                    resultSink?.Add((backupPath, true, null));
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "BackupDelete_File", backupPath);
                    resultSink?.Add((backupPath, false, BackupService.ToFriendlyMessage(ex)));
                }
                // Counted whether the removal succeeded or failed.
                completed++;
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = completed,
                    TotalFiles = total,
                    CurrentFile = backupPath
                });
            }
        }

        // Runs even after cancellation, so items whose backups are now gone have their backup time
        // cleared.
        await UiDispatch.InvokeAsync(() => ClearBackupTimeForMissingBackups(Files));
        // Only successful removals are counted; with 5 files found and 1 read-only, this returns 4
        // while resultSink holds 5 entries.
        return deleted;
    }
}
