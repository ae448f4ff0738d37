/*
 * Opens the special-operations window and connects its view model's requests to the work behind
 * them: extension replacement over the file list, deletion of -bak files, and adding folders to
 * scan. Settings come from AppServices.SettingsRepository. The saved extension inputs are restored
 * before the window opens and written back when it closes, and each operation reloads settings so
 * it sees current values. Each long operation follows the same order. A WaitViewModel is built and
 * its CancelRequested is tied to a CancellationTokenSource. A Task.Run worker signals
 * RequestComplete in finally, and the handler awaits the wait window's ShowDialog, then the
 * worker, then reports the results. Smaller helpers apply restore results, load settings without
 * throwing, rename when only letter case differs, and pick extension-rename targets.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;
using GarbeNex.Core.Validation;
namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// CommunityToolkit generates an OpenSpecialOperationCommand from this method; each run builds
    /// a fresh window and view model, so no state carries over between openings except what the
    /// settings repository stores.
    /// </summary>
    [RelayCommand]
    private void OpenSpecialOperation()
    {
        // Sends null to any RequestBinaryPreview subscriber before the window opens; with no
        // subscriber the null-conditional call does nothing.
        RequestBinaryPreview?.Invoke(null);
        var spVm = new SpecialOperationViewModel();
        // The provider is a delegate, so SkipExcludedFolders and both exclusion lists are read
        // each time the window calls it, not once here; with the flag off it yields two empty
        // arrays.
        spVm.ExclusionProvider = () =>
            SkipExcludedFolders
                ? (LoadExclusionFoldersBestEffort(), LoadExclusionFilePatternsBestEffort())
                : (Array.Empty<string>(), Array.Empty<string>());
        // Owner is null when there is no current application or the lifetime is not a classic
        // desktop one; the end of the method then shows the window without an owner.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var window = new Views.SpecialOperationWindow { DataContext = spVm };

        // 前回の拡張子入力を復元
        var saved = Task.Run(async () =>
        {
            // Task.Run moves the load to the thread pool, and GetResult blocks the calling thread
            // until it finishes. ConfigureAwait(false) keeps the continuation off the blocked
            // thread. Any exception from LoadAsync is rethrown here and ends the method before the
            // window appears.
            var repo = AppServices.SettingsRepository;
            return repo != null
                ? await repo.LoadAsync().ConfigureAwait(false)
                : null;
        }).GetAwaiter().GetResult();
        // Saved is null when no repository is registered. Blank or whitespace-only saved values
        // also leave the view model's own defaults in place.
        if (saved != null)
        {
            if (!string.IsNullOrWhiteSpace(saved.SpecialOperation.ExtensionSrc))
                spVm.SearchExtension = saved.SpecialOperation.ExtensionSrc;
            if (!string.IsNullOrWhiteSpace(saved.SpecialOperation.ExtensionSub))
                spVm.ReplaceExtension = saved.SpecialOperation.ExtensionSub;
        }

        // ウィンドウを閉じるとき、入力済みの拡張子を保存。
        window.Closing += (_, __) =>
        {
            // Both inputs are read on the closing thread before the background save starts, so the
            // save stores the values at the moment of closing.
            string saveSrc = spVm.SearchExtension;
            string saveDst = spVm.ReplaceExtension;
            // Fire-and-forget: closing is not delayed by the save. Load-modify-save keeps every
            // other setting as stored, and any failure is swallowed.
            Task.Run(async () =>
            {
                try
                {
                    var repo = AppServices.SettingsRepository;
                    if (repo == null) return;
                    var s = await repo.LoadAsync().ConfigureAwait(false);
                    s.SpecialOperation.ExtensionSrc = saveSrc;
                    s.SpecialOperation.ExtensionSub = saveDst;
                    await repo.SaveAsync(s).ConfigureAwait(false);
                }
                catch { }
            });
        };

        // Checks run in a fixed order, and each failure shows its dialog and stops: blank input,
        // input changed by normalization, forbidden characters, identical extensions, empty file
        // list, then the src and dst test files. Only after all of them does anything touch the
        // files.
        spVm.ExtensionReplaceRequested += async (src, dst) =>
        {
            if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(dst))
            {
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MsgBox.ExtReplace.MissingExtensions.Text"],
                    Localization.Loc.Instance["MsgBox.Main.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }

            // 拡張子入力を正規化して空白・ドット始まり・混入記号を事前に検出
            var (normSrc, srcCleaned) = ExtensionValidator.NormalizeExtensionInput(src);
            var (normDst, dstCleaned) = ExtensionValidator.NormalizeExtensionInput(dst);
            // If normalization changed either value, the cleaned values are written back to the
            // window and the request ends; the user sees the corrected text and must request
            // again, so a changed input is never applied unseen.
            if (srcCleaned || dstCleaned)
            {
                spVm.SearchExtension = normSrc;
                spVm.ReplaceExtension = normDst;
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MainWindow.ExtReplace.MsgBox.SpaceRemoved.Text"],
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"],
                    MessageDialogIcon.Information,
                    showCancel: false);
                return;
            }
            // From here on only the normalized forms are used, both for validation and for the
            // worker.
            src = normSrc;
            dst = normDst;

            // 事前検証: 適用前に src・dst が Windows 禁止記号を含まないか確認。
            if (ExtensionValidator.ContainsInvalidChars(src) || ExtensionValidator.ContainsInvalidChars(dst))
            {
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MainWindow.ExtReplace.MsgBox.InvalidChars.Text"],
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }
            // Ordinal comparison, so two extensions that differ only in letter case count as
            // different and continue.
            if (src == dst)
            {
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MsgBox.ExtReplace.SameExtensions.Text"],
                    Localization.Loc.Instance["MsgBox.Main.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }

            // Checks the whole list, not the selected matching rows; a non-empty list with no
            // targets still passes.
            if (Files.Count == 0)
            {
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MsgBox.ExtReplace.NoFiles.Text"],
                    Localization.Loc.Instance["MsgBox.Main.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }

            // 事前検証: 入力された拡張子でテスト一時ファイルを作成し置換可能か確認。失敗時は警告ダイアログを出して置換は行わない。
            var (srcTestOk, srcTestReason) = ExtensionValidator.TryWriteTestFile(src);
            // The src test runs first and dst is tested only if src passes. The returned reason
            // text is put into the formatted warning together with the extension.
            if (!srcTestOk)
            {
                await MessageDialog.ShowAsync(window,
                    string.Format(Localization.Loc.Instance["MainWindow.ExtReplace.MsgBox.TestFileError.Format"], src, srcTestReason),
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }
            var (dstTestOk, dstTestReason) = ExtensionValidator.TryWriteTestFile(dst);
            if (!dstTestOk)
            {
                await MessageDialog.ShowAsync(window,
                    string.Format(Localization.Loc.Instance["MainWindow.ExtReplace.MsgBox.TestFileError.Format"], dst, dstTestReason),
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }

            // 実行前の確認ダイアログ（設定 ON のときのみ表示します）
            var settings = await Task.Run(async () =>
            {
                // Settings are reloaded here instead of reusing the copy read at opening, so
                // changes made while the window was open take effect.
                var repo = AppServices.SettingsRepository;
                return repo != null ? await repo.LoadAsync().ConfigureAwait(false) : null;
            });
            // The `== true` test means that when settings are null (no repository), the
            // confirmation is skipped.
            if (settings?.General.ConfirmReplaceStart == true)
            {
                // The target count in the message comes from EnumerateExtensionRenameTargets at
                // this moment.
                var confirmMsg = BuildExtensionRenameConfirmMessage(src, dst);
                if (!await MessageDialog.ConfirmAsync(window, confirmMsg,
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"])) return;
            }

            // 実行中ウィンドウ（キャンセル可能）
            var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled ?? false;
            // The multi-thread flag defaults to false when settings or Advanced is null. The
            // resolved degree and the processor count are handed to the wait window for display;
            // the worker receives only the flag.
            int processorCount = Environment.ProcessorCount;
            int effectiveDegree = GarbeNex.Core.Engine.ParallelismPolicy.ResolveDegree(useMultiThread);
            var waitVm = new WaitViewModel
            {
                IsCancelVisible = true,
                Title = Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"]
            };
            waitVm.EnableMultiThread(effectiveDegree, processorCount);
            var waitWindow = new WaitWindow { DataContext = waitVm };

            // Disposed when the handler returns, which is after the worker has been awaited below,
            // so the token is never disposed under a running worker.
            using var cts = new CancellationTokenSource();
            // The wait window's cancel action cancels the token passed to the worker.
            waitVm.CancelRequested += () => cts.Cancel();
            var progress = waitVm.CreateProgress();
            waitVm.Start();

            // 統計結果のデフォルト値（キャンセル時にもそのまま表示する）
            var stats = (ok: 0, fail: 0, renamed: 0, bak: 0);

            // The worker assigns stats through the closure. If it is cancelled or throws before
            // returning, the all-zero defaults remain. RequestComplete sits in finally so
            // completion is signalled on every path.
            var workTask = Task.Run(async () =>
            {
                try
                {
                    stats = await ExtensionReplaceFilesOffUiThreadAsync(src, dst, cts.Token, waitVm.PauseToken, progress, useMultiThread);
                }
                finally
                {
                    waitVm.RequestComplete();
                }
            });

            // The handler waits here until the wait window closes. It then awaits the worker so
            // its outcome is observed: cancellation is ignored, other exceptions are logged with
            // the src->dst pair.
            await waitWindow.ShowDialog(window);
            try { await workTask; } catch (OperationCanceledException) { } catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "ExtensionReplace_Worker", $"{src}->{dst}"); }

            // Any failure gives Error, even when cancelled. With no failures, Success needs zero
            // .bak errors and no cancel; anything else is Info. For example, ok=5, fail=0, bak=2
            // gives Info, and ok=3, fail=1 gives Error.
            var status = (stats.fail > 0)
                ? StatusLevel.Error
                : (stats.bak <= 0 && !waitVm.IsCancelRequested)
                    ? StatusLevel.Success
                    : StatusLevel.Info;
            if (waitVm.IsCancelRequested)
            {
                SetStatusLocLevel(status, "MainWindow.ExtReplace.Status.Cancelled.Format", stats.ok, stats.fail, stats.renamed);
                await MessageDialog.ShowAsync(window,
                    string.Format(Localization.Loc.Instance["MainWindow.ExtReplace.MsgBox.Cancelled.Format"], stats.ok, stats.fail, stats.renamed),
                    Localization.Loc.Instance["MainWindow.ExtReplace.Title.Text"],
                    MessageDialogIcon.Information,
                    showCancel: false);
            }
            else
            {
                SetStatusLocLevel(status, "MainWindow.ExtReplace.Status.Completed.Format", stats.ok, stats.fail, stats.renamed);
                // 結果ダイアログ: 失敗が1件でもあれば Error アイコン、失敗なしで .bak 退避エラーあれば Warning、いずれもなければ Info
                MessageDialogIcon dialogIcon = stats.fail > 0 ? MessageDialogIcon.Error
                                            : stats.bak > 0 ? MessageDialogIcon.Warning
                                            : MessageDialogIcon.Information;
                // Suffixes are appended in order, failures first: fail=2, bak=1 appends the failed
                // text and then the .bak warning formatted with 1.
                var resultMsg = string.Format(Localization.Loc.Instance["MsgBox.Main.ExtReplaceCompleted.Format"], stats.ok, stats.fail, stats.renamed);
                if (stats.fail > 0)
                    resultMsg += Localization.Loc.Instance["MainWindow.Operation.Detail.FailedSuffix.Text"];
                if (stats.bak > 0)
                    resultMsg += string.Format(Localization.Loc.Instance["MainWindow.ExtReplace.BakWarningSuffix.Format"], stats.bak);
                await MessageDialog.ShowAsync(window,
                    resultMsg,
                    Localization.Loc.Instance["MsgBox.Main.ExtReplace.Title.Text"], dialogIcon, showCancel: false);
            }
        };

        // -bak ファイル物理削除要求
        spVm.BackupDeleteRequested += async (folders, includeSub, sendTrash) =>
        {
            // An empty folder list stops before settings are even loaded.
            if (folders.Count == 0)
            {
                await MessageDialog.ShowAsync(window,
                    Localization.Loc.Instance["MsgBox.BackupDelete.NoFolders.Text"],
                    Localization.Loc.Instance["MsgBox.Main.BackupDelete.Title.Text"],
                    MessageDialogIcon.Warning,
                    showCancel: false);
                return;
            }

            var bakSettings = await Task.Run(async () =>
            {
                var repository = AppServices.SettingsRepository;
                return repository != null
                    ? await repository.LoadAsync().ConfigureAwait(false)
                    : null;
            });

            // Unlike extension replacement, `?? true` asks for confirmation when settings are
            // unavailable, so a missing repository never skips the delete prompt.
            if (bakSettings?.General.ConfirmDelete ?? true)
            {
                string confirmMsg = sendTrash
                    ? Localization.Loc.Instance["MainWindow.BackupDelete.Confirm.ToTrash.Text"]
                    : Localization.Loc.Instance["MainWindow.BackupDelete.Confirm.Physical.Text"];
                if (!await MessageDialog.ConfirmAsync(window,
                    confirmMsg,
                    Localization.Loc.Instance["MsgBox.Main.BackupDelete.Title.Text"]))
                {
                    return;
                }
            }

            // Both exclusion lists are read once on the handler's thread, before the worker
            // starts. With SkipExcludedFolders off, both are empty.
            IReadOnlyList<string> excludes = SkipExcludedFolders
                ? LoadExclusionFoldersBestEffort()
                : Array.Empty<string>();
            IReadOnlyList<string> fileExcludes = SkipExcludedFolders
                ? LoadExclusionFilePatternsBestEffort()
                : Array.Empty<string>();

            // 実行中ウィンドウ（キャンセル可能）
            bool useMtBak = bakSettings?.Advanced?.FileListMultiThreadEnabled ?? false;
            int processorCountBak = Environment.ProcessorCount;
            int effectiveDegreeBak = GarbeNex.Core.Engine.ParallelismPolicy.ResolveDegree(useMtBak);
            var bakWaitVm = new WaitViewModel
            {
                IsCancelVisible = true,
                Title = sendTrash
                    ? Localization.Loc.Instance["MainWindow.BackupDelete.WaitTitle.ToTrash.Text"]
                    : Localization.Loc.Instance["MainWindow.BackupDelete.WaitTitle.Physical.Text"]
            };
            bakWaitVm.EnableMultiThread(effectiveDegreeBak, processorCountBak);
            var bakWaitWindow = new WaitWindow { DataContext = bakWaitVm };

            using var bakCts = new CancellationTokenSource();
            bakWaitVm.CancelRequested += () => bakCts.Cancel();
            var bakProgress = bakWaitVm.CreateProgress();
            bakWaitVm.Start();
            bakWaitVm.Message = sendTrash
                ? Localization.Loc.Instance["MainWindow.BackupDelete.WaitMessage.ToTrash.Text"]
                : Localization.Loc.Instance["MainWindow.BackupDelete.WaitMessage.Physical.Text"];

            // Deleted stays 0 if the worker is cancelled or fails. The ConcurrentBag accepts adds
            // from any thread; each entry holds a full path, a success flag and error text, used
            // below for the failure count and row marking.
            int deleted = 0;
            var bakResults = new ConcurrentBag<(string FullPath, bool Ok, string? Error)>();
            var bakWorkTask = Task.Run(async () =>
            {
                // This worker catches cancellation and other errors itself, so the later await
                // normally completes without throwing.
                try
                {
                    deleted = await RunBackupDeleteFolderAsync(bakCts.Token, bakWaitVm.PauseToken, sendTrash, bakResults, bakProgress, useMtBak, includeSub, excludes, fileExcludes, folders).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, "BackupDelete_Worker", string.Empty); }
                finally { bakWaitVm.RequestComplete(); }
            });

            await bakWaitWindow.ShowDialog(window);
            try { await bakWorkTask!; } catch { }

            // Info when cancelled or when nothing was deleted, otherwise Success; failures are
            // reported by the separate Error status set after this one.
            var bakStatus = bakWaitVm.IsCancelRequested ? StatusLevel.Info
                                     : deleted == 0 ? StatusLevel.Info
                                     : StatusLevel.Success;
            if (bakWaitVm.IsCancelRequested)
            {
                SetStatusLocLevel(bakStatus,
                    sendTrash
                        ? "MainWindow.BackupDelete.Status.Cancelled.ToTrash.Format"
                        : "MainWindow.BackupDelete.Status.Cancelled.Physical.Format",
                    deleted);
            }
            else
            {
                SetStatusLocLevel(bakStatus,
                    sendTrash
                        ? "MainWindow.BackupDelete.Status.Done.ToTrash.Format"
                        : "MainWindow.BackupDelete.Status.Done.Physical.Format",
                    deleted);
            }

            // 失敗カウントをバインドプロパティで表示
            int bakFailedCount = bakResults.Count(r => !r.Ok);
            // The count covers only entries whose Ok is false, and it is reported alongside the
            // deleted count.
            if (bakFailedCount > 0)
            {
                SetStatusLocLevel(StatusLevel.Error, "Status.Main.BackupDeleteFailed.Format",
                    deleted, bakFailedCount);
            }

            // .-bakファイル一覧を自動更新
            await spVm.RescanBakFilesAsync();
            // 失敗はパスを含んでいるので各 BakFileItem を失敗マーキング
            var failedList = bakResults.Where(r => !r.Ok).ToList();
            // Marking runs after the rescan so it applies to the items the rescan leaves in
            // BakFiles.
            if (failedList.Count > 0)
            {
                // Each row's full path is rebuilt with Path.Combine(FolderPath, FileName) and
                // compared case-insensitively against every failed path, a linear search per row.
                foreach (var item in spVm.BakFiles)
                {
                    var fullPath = System.IO.Path.Combine(item.FolderPath, item.FileName);
                    var fail = failedList.FirstOrDefault(f => string.Equals(f.FullPath, fullPath, System.StringComparison.OrdinalIgnoreCase));
                    // FirstOrDefault on a value tuple yields a default tuple with a null FullPath
                    // when nothing matches, so a null path means the row did not fail.
                    if (fail.FullPath != null)
                    {
                        item.State = string.Format(Localization.Loc.Instance["SpecialOperationWindow.State.DeleteFailed.Format"], fail.Error ?? string.Empty);
                        item.IsFailed = true;
                    }
                }
            }
            // ファイルリストの各行で「-bak の存在確認」を再走査し、
            // 削除された行の BackupTime 列を空白に戻す。
            ClearBackupTimeForMissingBackups(Files);
            // The helper returns the message text, a localization key for the title that is
            // resolved here, and the dialog icon.
            var (builtMsg, titleKey, iconType) = BuildBackupDeleteResultMessage(sendTrash, bakWaitVm.IsCancelRequested, deleted, bakFailedCount);
            // ViewModel から View への結果表示責務: メッセージ構築は ViewModel、表示は View
            await MessageDialog.ShowAsync(window, builtMsg,
                Localization.Loc.Instance[titleKey], iconType,
                showCancel: false);
        };

        // F.2: フォルダ追加ウィンドウの [...] ボタンリクエスト
        // 重い処理はすべて Task.Run で包み、完了後に WaitWindow を閉じる。
        spVm.FolderSelectionRequested += async () =>
        {
            // Single selection; an empty result, such as a dismissed picker, returns without any
            // message.
            var folderPickerOptions = new FolderPickerOpenOptions
            {
                Title = Localization.Loc.Instance["MainWindow.BackupDelete.PickerTitle.Text"],
                AllowMultiple = false
            };
            var folders = await window.StorageProvider.OpenFolderPickerAsync(folderPickerOptions);
            if (folders.Count == 0) return;

            string path = folders[0].Path.LocalPath;
            // Duplicate check ignores letter case; a folder already listed only triggers a
            // warning.
            if (spVm.SelectedFolders.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            {
                await MessageDialog.ShowAsync(window,
                    string.Format(Localization.Loc.Instance["Status.Common.AlreadyRegistered.Format"], path),
                    Localization.Loc.Instance["SpecialOperationWindow.Title.Text"],
                    MessageDialogIcon.Warning, showCancel: false);
                return;
            }

            // 設定から並列化フラグを読む（このメソッドはウィンドウを開く前に判断する）
            var fsSettings = await LoadSettingsSafelyAsync();
            // LoadSettingsSafelyAsync returns null on any failure, so the flag falls back to
            // false.
            bool fsUseMt = fsSettings?.Advanced?.FileListMultiThreadEnabled ?? false;

            // WaitWindow を起動して重い処理をすべて Task.Run で包む
            int fsProcessorCount = Environment.ProcessorCount;
            int fsEffectiveDegree = GarbeNex.Core.Engine.ParallelismPolicy.ResolveDegree(fsUseMt);
            var folderWaitVm = new WaitViewModel
            {
                IsCancelVisible = true,
                Title = Localization.Loc.Instance["MainWindow.BackupDelete.AddFolderWaitTitle.Text"]
            };
            folderWaitVm.EnableMultiThread(fsEffectiveDegree, fsProcessorCount);
            var folderWaitWindow = new WaitWindow { DataContext = folderWaitVm };

            using var folderCts = new CancellationTokenSource();
            folderWaitVm.CancelRequested += () => folderCts.Cancel();
            var folderProgress = folderWaitVm.CreateProgress();
            folderWaitVm.Start();

            // The path is added on the UI thread before the rescan so the scan includes it. On
            // cancellation it is removed again, so a partly scanned folder does not stay listed.
            // Other errors are logged and leave the folder added.
            var folderWorkTask = Task.Run(async () =>
            {
                try
                {
                    await UiDispatch.InvokeAsync(() =>
                    {
                        folderWaitVm.Message = Localization.Loc.Instance["MainWindow.BackupDelete.AddFolderMsg.Adding.Text"];
                        spVm.SelectedFolders.Add(path);
                    });

                    folderWaitVm.Message = Localization.Loc.Instance["MainWindow.BackupDelete.AddFolderMsg.Fetching.Text"];

                    folderWaitVm.Message = Localization.Loc.Instance["MainWindow.BackupDelete.AddFolderMsg.Registering.Text"];
                    // Progress and token go to the rescan, so the wait window's cancel button can
                    // stop the scan.
                    await spVm.RescanBakFilesAsync(folderProgress, folderCts.Token);

                    folderWaitVm.Message = Localization.Loc.Instance["MainWindow.ClearFiles.WaitMsg.UpdatingUI.Text"];
                }
                catch (OperationCanceledException)
                {
                    await UiDispatch.InvokeAsync(() => spVm.SelectedFolders.Remove(path));
                }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "FolderSelection_Worker", path);
                }
                finally
                {
                    folderWaitVm.RequestComplete();
                }
            });

            await folderWaitWindow.ShowDialog(window);
            try { await folderWorkTask; } catch { }
        };

        // ShowDialog is not awaited: the method returns at once, and the handlers attached above
        // stay live for as long as the window and view model exist.
        if (owner != null) window.ShowDialog(owner);
        else window.Show();
    }



    // リストア完了後に各行の State・Encoding・CrLf を更新する。
    //   - 失敗 → RestoreFailed
    //   - -bak 不在 → BackupMissing
    //   - 成功 → RestoreSuccess + Encoding/CrLf 更新
    private void ApplyRestoreItemResult(FileItemViewModel f,
        bool ok, bool noBackup, bool isFailed,
        string? error,
        string? newEncoding, string? newCrLf,
        bool newEncodingWarning = false,
        EncodingLabelOrigin newEncodingOrigin = default)
    {
        // 既存警告情報をクリア
        f.StateWarningDetail = string.Empty;
        // Precedence is failed, then missing backup, then success. If none of the three flags is
        // set, only the warning detail is cleared and State is left as it was.
        if (isFailed)
        {
            f.State = FileItemState.RestoreFailed;
            f.StateErrorDetail = error ?? string.Empty;
        }
        else if (noBackup)
        {
            // 同名 -bak ファイルが存在しない場合は BackupMissing
            f.State = FileItemState.BackupMissing;
            f.StateErrorDetail = string.Empty;
        }
        else if (ok)
        {
            f.State = FileItemState.RestoreSuccess;
            f.StateErrorDetail = string.Empty;
            // Encoding and its origin change together, and only when a non-empty encoding is
            // returned. CrLf is updated on its own, so one may change without the other.
            if (!string.IsNullOrEmpty(newEncoding))
            {
                f.Encoding = newEncoding;
                f.EncodingOrigin = newEncodingOrigin;
            }
            if (!string.IsNullOrEmpty(newCrLf)) f.CrLf = newCrLf;

            // エンコーディングが返された場合は UI 用警告も更新する。
            if (!string.IsNullOrEmpty(newEncoding))
            {
                // Tied to the encoding test, so when no encoding is returned the previous warning
                // flag is kept.
                f.EncodingWarning = newEncodingWarning;
            }
            // F.3: 置換結果パネルを初期化
            f.PerPatternResults.Clear();
            // Judgement and preview are refreshed only on the success path, after the row's values
            // and pattern results have been reset.
            RefreshFileJudgement(f);
            RefreshPreviewIfSelected(f);
        }
    }

    /// <summary>
    /// Returns null both when no repository is registered and when loading throws, so callers can
    /// use null-conditional chains without a try block.
    /// </summary>
    private static async Task<AppSettings?> LoadSettingsSafelyAsync()
    {
        try
        {
            var repository = AppServices.SettingsRepository;
            if (repository == null)
                return null;
            return await repository.LoadAsync().ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }


    // 大小文字差異対応ファイル移動。
    // - case-insensitive FS では大文字小文字だけが異なる名前への直接移動が失敗するため、
    //   その場合は一時ファイル経由の2段階移動を行う
    private static void MoveFileWithCaseHandling(string oldPath, string newPath)
    {
        // Only a case-only difference goes through a temporary name. For example, a.TXT to a.txt
        // is equal ignoring case but different ordinally, so it takes two moves; a different name
        // goes straight to the else branch.
        if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(oldPath, newPath, StringComparison.Ordinal))
        {
            // 大文字小文字違いのみ（同一 FS 上では同じファイルと判定される）
            string tempPath = oldPath + ".tssrename." + Guid.NewGuid().ToString("N")[..8];
            // The temporary name is oldPath plus ".tssrename." plus the first 8 hex characters of
            // a new GUID. If this first move throws, nothing has changed and the exception
            // propagates.
            File.Move(oldPath, tempPath);
            try
            {
                File.Move(tempPath, newPath);
            }
            catch
            {
                // 2段目失敗時はソースを元に戻して例外を伝播
                try { File.Move(tempPath, oldPath); } catch { }
                // When the second move fails, the file is moved back to oldPath. A failure of that
                // move back is swallowed, and `throw;` rethrows the original exception with its
                // stack trace.
                throw;
            }
        }
        else
        {
            // With overwrite false, an existing file at newPath makes the move throw instead of
            // replacing it.
            File.Move(oldPath, newPath, overwrite: false);
        }
    }

    // F.4: 拡張子変更の対象ファイルを列挙する
    internal IEnumerable<FileItemViewModel> EnumerateExtensionRenameTargets(string src)
    {
        // Deferred query: it is re-evaluated on each enumeration against the current selection. It
        // is a plain case-insensitive suffix test on the whole path, with no special handling of
        // the dot.
        return Files.Where(f =>
            f.IsSelected
            && !string.IsNullOrEmpty(f.FilePath)
            && f.FilePath!.EndsWith(src, StringComparison.OrdinalIgnoreCase));
    }

    internal string BuildExtensionRenameConfirmMessage(string src, string dst)
    {
        // Count runs the query once, so the number shown reflects the selection at the moment of
        // confirmation.
        int targetCount = EnumerateExtensionRenameTargets(src).Count();
        return string.Format(Localization.Loc.Instance["MainWindow.ExtReplace.Confirm.Format"], targetCount, src, dst);
    }
}
