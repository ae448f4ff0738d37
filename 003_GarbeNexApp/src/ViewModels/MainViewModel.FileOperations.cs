/*
 * Runs four batch file operations over file list items: creating backups, restoring from backups
 * and re-detecting encoding and line endings, changing extensions while carrying `.bak` files
 * along, and erasing every listed backup. Each loop checks the caller's cancellation token and
 * then waits on the pause token before each file. Per-file exceptions are logged and recorded
 * rather than ending the batch, and progress is reported with a running completed count. Parallel
 * paths collect results in an array indexed like the targets and apply them to items in one
 * UI-thread dispatch at the end. Sequential paths apply each result on the UI thread before moving
 * to the next file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    #region File Operations - Backup

    /// <summary>
    /// 対象ファイルのバックアップを作成し、結果を各項目へ反映する。
    /// </summary>
    /// <param name="targets">バックアップ対象のファイル。</param>
    /// <param name="useMultiThread">並列処理する場合は true。</param>
    /// <param name="progress">進捗通知先。</param>
    /// <param name="token">キャンセルトークン。</param>
    /// <param name="pauseToken">一時停止トークン。</param>
    /// <param name="failures">失敗内容の収集先。</param>
    /// <returns>成功件数と失敗件数。</returns>
    private static async Task<(int Success, int Failed)> BackupFilesAsync(
        IList<FileItemViewModel> targets,
        bool useMultiThread,
        IProgress<ReplaceProgress>? progress,
        CancellationToken token,
        PauseToken? pauseToken,
        ICollection<ErrorReporter.AggregatedFailure>? failures = null)
    {
        // Captured once, so every file in the batch passes the same time value to
        // `BackupService.Backup`, whichever path or thread handles it.
        var now = DateTime.Now;
        var total = targets.Count;
        var success = 0;
        var failed = 0;
        var completed = 0;

        if (useMultiThread)
        {
            // Results are indexed by target position, so workers write without locking. Slots for
            // files skipped by cancellation keep their default value with a null `Item`.
            var results = new (FileItemViewModel? Item, string? BackupTime, bool IsFailed, string? Error)[total];

            await Parallel.ForEachAsync(Enumerable.Range(0, total), async (i, ct) =>
            {
                // Only the caller's token is checked here, not the per-iteration `ct`. After
                // cancellation, each remaining iteration returns without filling its slot.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // 一時中断要求
                try
                {
                    // Blocks this worker while paused. Cancelling during the wait raises
                    // `OperationCanceledException`, which ends only this iteration instead of
                    // faulting the whole `ForEachAsync`.
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                var f = targets[i];
                try
                {
                    var time = BackupService.Backup(f.FilePath!, now);
                    // With no culture argument, the `/` in the format is replaced by the current
                    // culture's date separator.
                    results[i] = (f, time.ToString("yyyy/MM/dd HH:mm:ss"), false, null);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed so one bad file does not stop the
                    // others. Its message is kept for the failure collection.
                    ErrorLogger.SaveDebugOnly(ex, "Backup", f.FilePath ?? string.Empty);
                    results[i] = (f, null, true, ex.Message);
                }

                // Workers finish concurrently, so the counter is incremented atomically. Each
                // report carries a distinct value from 1 to `total`, but reports can arrive out of
                // order.
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = done,
                    TotalFiles = total,
                    CurrentFile = f.FilePath ?? string.Empty
                });

                // The body never awaits anything real; this line only satisfies the async lambda,
                // so each iteration runs synchronously on its worker.
                await Task.CompletedTask;
            });

            // 結果の反映は UI スレッドでまとめて行う
            await UiDispatch.InvokeAsync(() =>
            {
                // `success` and `failed` are counted here, inside the awaited UI callback, so they
                // are final before the method returns. Null-item slots, meaning files skipped by
                // cancellation, count as neither.
                foreach (var (item, backupTime, isFailed, error) in results)
                {
                    if (item is null)
                    {
                        continue;
                    }

                    ApplyBackupItemResult(item, backupTime, isFailed, error);
                    if (isFailed)
                    {
                        failed++;
                        failures?.Add(new ErrorReporter.AggregatedFailure(item.FilePath ?? string.Empty, error ?? string.Empty));
                    }
                    else
                    {
                        success++;
                    }
                }
            });
        }
        else
        {
            // The sequential path stops at the first cancellation, and later files are not
            // touched.
            for (var i = 0; i < total; i++)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // 一時中断要求
                try
                {
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var f = targets[i];
                string? backupTime = null;
                var isFailed = false;
                string? error = null;
                try
                {
                    backupTime = BackupService.Backup(f.FilePath!, now).ToString("yyyy/MM/dd HH:mm:ss");
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Backup", f.FilePath ?? string.Empty);
                    isFailed = true;
                    error = ex.Message;
                }

                // Awaited so the item shows its result before the counters and progress move on.
                await UiDispatch.InvokeAsync(() => ApplyBackupItemResult(f, backupTime, isFailed, error));

                if (isFailed)
                {
                    failed++;
                    failures?.Add(new ErrorReporter.AggregatedFailure(f.FilePath ?? string.Empty, error ?? string.Empty));
                }
                else
                {
                    success++;
                }

                // Counted only after the UI update. For example, the third file processed reports
                // `CompletedFiles` = 3.
                completed++;
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = completed,
                    TotalFiles = total,
                    CurrentFile = f.FilePath ?? string.Empty
                });
            }
        }

        return (success, failed);
    }

    /// <summary>
    /// 対象ファイルをバックアップから復元し、文字コードと改行コードを再判定して各項目へ反映する。
    /// </summary>
    /// <param name="targets">復元対象のファイル。</param>
    /// <param name="useMultiThread">並列処理する場合は true。</param>
    /// <param name="progress">進捗通知先。</param>
    /// <param name="token">キャンセルトークン。</param>
    /// <param name="pauseToken">一時停止トークン。</param>
    /// <param name="failures">失敗内容の収集先。</param>
    /// <returns>成功件数、バックアップなし件数、失敗件数。</returns>
    private async Task<(int Success, int Missing, int Failed)> RestoreFilesAsync(
        IList<FileItemViewModel> targets,
        bool useMultiThread,
        IProgress<ReplaceProgress>? progress,
        CancellationToken token,
        PauseToken? pauseToken,
        ICollection<ErrorReporter.AggregatedFailure>? failures = null)
    {
        var total = targets.Count;
        var success = 0;
        var missing = 0;
        var failed = 0;

        if (useMultiThread)
        {
            // One slot per target, filled by index. Encoding fields stay empty or default unless
            // the restore succeeded and re-detection ran.
            var results = new (FileItemViewModel? Item, bool Ok, bool NoBackup, bool IsFailed, string? Error, string NewEncoding, string NewCrLf, bool NewEncWarn, EncodingLabelOrigin NewOrigin)[total];
            var completed = 0;

            await Parallel.ForEachAsync(Enumerable.Range(0, total), async (i, ct) =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // 一時中断要求
                try
                {
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                var f = targets[i];
                var ok = false;
                var noBackup = false;
                var isFailed = false;
                string? error = null;
                var newEncoding = string.Empty;
                var newCrLf = string.Empty;
                var newEncWarn = false;
                var newOrigin = default(EncodingLabelOrigin);
                try
                {
                    ok = BackupService.Restore(f.FilePath!);
                    // A false return from `Restore` is treated as "no backup". Re-detection runs
                    // only after a successful restore, so the item gets labels for the restored
                    // content.
                    if (ok)
                    {
                        (newEncoding, newCrLf, newEncWarn, newOrigin) = RedetectFileEncodingAndLineEnding(f.FilePath!);
                    }
                    else
                    {
                        noBackup = true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Restore", f.FilePath ?? string.Empty);
                    isFailed = true;
                    error = ex.Message;
                }

                // Written even when an exception occurred, so the apply loop sees the failure
                // together with its message.
                results[i] = (f, ok, noBackup, isFailed, error, newEncoding, newCrLf, newEncWarn, newOrigin);

                var done = Interlocked.Increment(ref completed);
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = done,
                    TotalFiles = total,
                    CurrentFile = f.FilePath ?? string.Empty
                });

                await Task.CompletedTask;
            });

            // 結果の反映は UI スレッドでまとめて行う
            await UiDispatch.InvokeAsync(() =>
            {
                // Applied in target order, which also gives the failures collection its order.
                foreach (var (item, ok, noBackup, isFailed, error, newEncoding, newCrLf, newEncWarn, newOrigin) in results)
                {
                    if (item is null)
                    {
                        continue;
                    }

                    ApplyRestoreItemResult(item, ok, noBackup, isFailed, error, newEncoding, newCrLf, newEncWarn, newOrigin);
                    // Failure takes precedence over the other outcomes. A file whose restore
                    // returned true but whose re-detection then threw has both `ok` and `isFailed`
                    // set, and it counts only as failed.
                    if (isFailed)
                    {
                        failed++;
                        failures?.Add(new ErrorReporter.AggregatedFailure(item.FilePath ?? string.Empty, error ?? string.Empty));
                    }
                    else if (noBackup)
                    {
                        missing++;
                    }
                    else if (ok)
                    {
                        success++;
                    }
                }
            });
        }
        else
        {
            for (var i = 0; i < total; i++)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // 一時中断要求
                try
                {
                    pauseToken?.Wait(token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var f = targets[i];
                var ok = false;
                var noBackup = false;
                var isFailed = false;
                string? error = null;
                var newEncoding = string.Empty;
                var newCrLf = string.Empty;
                var newEncWarn = false;
                var newOrigin = default(EncodingLabelOrigin);
                try
                {
                    // Same outcome rules as the parallel path. An exception from `Restore` leaves
                    // `ok` and `noBackup` false, so only `isFailed` decides the count.
                    ok = BackupService.Restore(f.FilePath!);
                    if (ok)
                    {
                        (newEncoding, newCrLf, newEncWarn, newOrigin) = RedetectFileEncodingAndLineEnding(f.FilePath!);
                    }
                    else
                    {
                        noBackup = true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Restore", f.FilePath ?? string.Empty);
                    isFailed = true;
                    error = ex.Message;
                }

                await UiDispatch.InvokeAsync(() =>
                    ApplyRestoreItemResult(f, ok, noBackup, isFailed, error, newEncoding, newCrLf, newEncWarn, newOrigin));

                if (isFailed)
                {
                    failed++;
                    failures?.Add(new ErrorReporter.AggregatedFailure(f.FilePath ?? string.Empty, error ?? string.Empty));
                }
                else if (noBackup)
                {
                    missing++;
                }
                else if (ok)
                {
                    success++;
                }

                // `i + 1` equals the number processed so far, because the loop breaks rather than
                // skipping on cancellation.
                progress?.Report(new ReplaceProgress
                {
                    CompletedFiles = i + 1,
                    TotalFiles = total,
                    CurrentFile = f.FilePath ?? string.Empty
                });
            }
        }

        return (success, missing, failed);
    }

    /// <summary>
    /// 対象ファイルの拡張子を置き換え、対応する .bak ファイルも同じ名前へ移動する。
    /// </summary>
    /// <param name="targets">拡張子が <paramref name="src"/> で終わる対象ファイル。</param>
    /// <param name="src">置換前の拡張子。</param>
    /// <param name="dst">置換後の拡張子。</param>
    /// <param name="progress">進捗通知先。</param>
    /// <param name="token">キャンセルトークン。</param>
    /// <param name="pauseToken">一時停止トークン。</param>
    /// <returns>ファイルごとの移動結果。中断により未処理の要素は既定値のまま。</returns>
    private static async Task<(FileItemViewModel? Item, string? NewPath, bool Moved, bool BakMoved, bool BakFailed, string? Error)[]> ReplaceExtensionAsync(
        IEnumerable<FileItemViewModel> targets,
        string src,
        string dst,
        IProgress<ReplaceProgress>? progress,
        CancellationToken token,
        PauseToken? pauseToken)
    {
        // The last `src.Length` characters of each path are replaced by `dst`, so every target
        // must end with `src`. For example, "a.txt" with src ".txt" and dst ".md" becomes "a.md".
        var candidates = targets
            .Select(f => (f, f.FilePath!, f.FilePath!.Substring(0, f.FilePath!.Length - src.Length) + dst))
            .ToList();
        var total = candidates.Count;

        var results = new (FileItemViewModel? Item, string? NewPath, bool Moved, bool BakMoved, bool BakFailed, string? Error)[total];
        var completed = 0;

        // No options are passed, so this method always runs with the default parallelism; there is
        // no sequential mode.
        await Parallel.ForEachAsync(Enumerable.Range(0, total), async (i, ct) =>
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // 一時中断要求
            try
            {
                pauseToken?.Wait(token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var (f, oldPath, newPath) = candidates[i];
            var moved = false;
            var bakMoved = false;
            var bakFailed = false;
            string? error = null;
            try
            {
                // If this move throws, `moved` stays false and the `.bak` file is left alone.
                MoveFileWithCaseHandling(oldPath, newPath);
                moved = true;

                // バックアップが存在する場合は同じ名前へ追従させる
                var oldBak = oldPath + ".bak";
                var newBak = newPath + ".bak";
                // The `.bak` file is moved only after the main file has moved, and only if one
                // exists. Its failure is flagged separately and does not undo or fail the main
                // rename.
                if (File.Exists(oldBak))
                {
                    try
                    {
                        MoveFileWithCaseHandling(oldBak, newBak);
                        bakMoved = true;
                    }
                    catch (Exception bakEx)
                    {
                        ErrorLogger.SaveDebugOnly(bakEx, "ExtensionReplace_BakRename", oldBak);
                        bakFailed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "ExtensionReplace", oldPath);
                // Unlike backup and restore, which record `ex.Message`, the stored error is
                // converted by `BackupService.ToFriendlyMessage`.
                error = BackupService.ToFriendlyMessage(ex);
            }

            results[i] = (f, newPath, moved, bakMoved, bakFailed, error);

            var done = Interlocked.Increment(ref completed);
            progress?.Report(new ReplaceProgress
            {
                CompletedFiles = done,
                TotalFiles = total,
                CurrentFile = oldPath
            });

            await Task.CompletedTask;
        });

        // Results are returned without touching any item. The caller must apply them, and
        // null-item slots mean files skipped by cancellation.
        return results;
    }

    /// <summary>
    /// 一覧内の全バックアップを削除し、各項目の状態を更新する。
    /// </summary>
    /// <param name="useMultiThread">並列処理する場合は true。</param>
    /// <param name="progress">進捗通知先。</param>
    /// <param name="token">キャンセルトークン。</param>
    /// <param name="pauseToken">一時停止トークン。</param>
    /// <returns>削除件数と失敗件数。</returns>
    internal async Task<(int Deleted, int Failed)> EraseAllBackupsAsync(
        bool useMultiThread,
        IProgress<ReplaceProgress>? progress,
        CancellationToken token,
        PauseToken? pauseToken)
    {
        // The snapshot is taken on the calling thread, before any work starts. Only items showing
        // a backup time are candidates.
        var candidates = Files.Where(f => !string.IsNullOrEmpty(f.BackupTime)).ToList();
        var total = candidates.Count;
        var failedItems = new ConcurrentBag<FileItemViewModel>();

        // Each slot holds the outcome for one candidate. Skipped slots stay (false, false) and
        // count as neither deleted nor failed.
        var results = new (bool Deleted, bool Failed)[total];
        var completed = 0;

        // Single-thread mode reuses the same loop with one worker, so both modes share the
        // cancellation, pause and progress handling.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = useMultiThread ? Environment.ProcessorCount : 1
        };

        await Parallel.ForEachAsync(Enumerable.Range(0, total), options, async (i, ct) =>
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // 一時中断要求
            try
            {
                pauseToken?.Wait(token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var path = candidates[i].FilePath!;
            try
            {
                // A false return is stored as not deleted and not failed, so that file appears in
                // neither count.
                var isDeleted = BackupService.DeleteBackup(path);
                results[i] = (isDeleted, false);
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "EraseAllBackups", path);
                results[i] = (false, true);
                // Failed items are also collected in a thread-safe bag so their state can be set
                // on the UI thread afterwards.
                failedItems.Add(candidates[i]);
            }

            var done = Interlocked.Increment(ref completed);
            progress?.Report(new ReplaceProgress
            {
                CompletedFiles = done,
                TotalFiles = total,
                CurrentFile = path
            });

            await Task.CompletedTask;
        });

        var deleted = results.Count(r => r.Deleted);
        var failed = results.Count(r => r.Failed);

        // 状態の更新は UI スレッドで行う
        await UiDispatch.InvokeAsync(() =>
        {
            // Items with a backup time are recorded before `ClearBackupTimeForMissingBackups`
            // runs, so the loop below can tell whose `BackupTime` that call emptied. This set
            // covers every such item, including ones skipped by cancellation.
            var hadBackup = new HashSet<FileItemViewModel>(Files.Where(f => !string.IsNullOrEmpty(f.BackupTime)));
            ClearBackupTimeForMissingBackups(Files);

            var failedSet = new HashSet<FileItemViewModel>(failedItems);
            foreach (var f in hadBackup)
            {
                // An item returns to `Before` only if its backup time was emptied and its deletion
                // did not throw. An item skipped by cancellation keeps its state unless its time
                // was emptied too.
                if (string.IsNullOrEmpty(f.BackupTime) && !failedSet.Contains(f))
                {
                    f.State = FileItemState.Before;
                    f.StateErrorDetail = string.Empty;
                }
            }

            // Applied after the reset loop, so a failed item always ends as `DeleteFailed`,
            // whatever its backup time shows.
            if (!failedItems.IsEmpty)
            {
                foreach (var f in failedItems)
                {
                    f.State = FileItemState.DeleteFailed;
                    f.StateErrorDetail = string.Empty;
                }
            }
        });

        return (deleted, failed);
    }

    #endregion
}
