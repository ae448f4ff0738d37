/*
 * Registers file paths into the Files list and runs the Clear, Backup and Restore commands on that
 * list. Each path is filtered for existence, .bak, excluded folders and patterns, and duplicates.
 * Each row is then built by probing Office, then media, then binary or text encoding, with an
 * optional backup taken at registration. The three commands load settings, may ask for
 * confirmation, and then take one of two paths. With a main window they run the I/O inside
 * Task.Run behind a cancellable wait dialog, which the worker closes via RequestComplete in a
 * finally block. Without a window they run directly, with no progress and no cancellation.
 * Afterwards the rows, dynamic columns and status text are updated on the calling thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---- ファイル追加 ----

    // ファイルパスを一括登録する。
    // ・ファイルパスの nullチェック → ファイル存在確認 → .bak・除外対象の除外
    // ・リストに未登録の場合のみ追加 (重複登録防止 / 登録件数カウント)
    // ・ファイルリストの No は 1 始まりの自動採番
    // 戻り値: 新規登録した件数
    public int AddFilesInternal(IEnumerable<string> paths, bool useMultiThread = false)
    {
        // A null sequence returns before Files is read, so UpdateLargeListWarning is not called
        // either.
        if (paths is null) return 0;
        // Seeding with the existing paths makes duplicates be skipped both against the list and
        // within this batch. The comparison ignores case, so "C:\A.txt" and "c:\a.txt" count as
        // one path. Paths are compared as given and are not normalized.
        var seen = new HashSet<string>(Files.Where(f => !string.IsNullOrEmpty(f.FilePath))
                                            .Select(f => f.FilePath), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        // New rows are numbered after the current count: with 5 rows already listed, the first new
        // row gets No 6.
        int startIndex = Files.Count;
        IReadOnlyList<string> exclusionRoots, exclusionPatterns;
        // The exclusion lists are loaded once per call and shared by every path, not reloaded for
        // each path.
        if (SkipExcludedFolders)
        {
            exclusionRoots = LoadExclusionFoldersBestEffort();
            exclusionPatterns = LoadExclusionFilePatternsBestEffort();
        }
        else
        {
            exclusionRoots = Array.Empty<string>();
            exclusionPatterns = Array.Empty<string>();
        }

        // 追加処理のマルチスレッド化対応。
        // useMultiThread が真で Parallel.For を用いる確認をとってから追加するかは呼び出し側。
        if (useMultiThread && Environment.ProcessorCount > 1)
        {
            // Filtering and the seen set stay on this thread, so the HashSet is never touched
            // concurrently. Only BuildFileItem runs in parallel.
            var unique = new List<string>();
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                if (IsBakFile(path)) continue;
                if (IsExcluded(path, exclusionRoots)) continue;
                if (IsExcludedFullPath(path, exclusionPatterns)) continue;
                if (!seen.Add(path)) continue;
                unique.Add(path);
            }
            // Each result is stored at its input index, so the rows keep the input order however
            // the parallel calls finish.
            var items = new FileItemViewModel[unique.Count];
            // BuildFileItem is static and uses only its path, so the calls share no list state. If
            // any call throws, Parallel.For raises an AggregateException before the add loop, and
            // none of this batch is added.
            Parallel.For(
                0,
                unique.Count,
                new ParallelOptions { MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree },
                i => { items[i] = BuildFileItem(unique[i]); });
            // Rows are added and numbered one by one on the calling thread, because Files is only
            // mutated after the parallel step has finished.
            for (int n = 0; n < items.Length; n++)
            {
                items[n].No = startIndex + n + 1;
                Files.Add(items[n]);
                added++;
            }
        }
        else
        {
            // Same filter order as the parallel branch: empty or missing paths first, then .bak,
            // folder roots, full-path patterns, and finally the duplicate check.
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                if (IsBakFile(path)) continue;
                if (IsExcluded(path, exclusionRoots)) continue;
                if (IsExcludedFullPath(path, exclusionPatterns)) continue;
                if (!seen.Add(path)) continue;
                var item = BuildFileItem(path);
                // The number comes from the rows already added in this call: with 3 existing rows,
                // the third new row gets 3 + 2 + 1 = 6.
                item.No = startIndex + added + 1;
                Files.Add(item);
                added++;
            }
        }
        // 追加後に 1 万件以上を検知して StatusBar に追記 (上書きせず維持)。
        UpdateLargeListWarning();
        // Counts only rows actually appended; filtered and duplicate paths are not included.
        return added;
    }

    /// <summary>警告: 1 万件以上の大規模リストかどうか (UI バー制御用)。</summary>
    public bool IsLargeFileList => Files.Count >= 10000;

    /// <summary>
    /// 1 万件以上の警告を StatusBar へ追記する。
    /// 追加・削除・1 万件割れの各タイミングで呼ぶ。
    /// </summary>
    internal void UpdateLargeListWarning()
    {
        // Raised on every call, so bindings to the threshold flag refresh both after rows are
        // added and after they are removed.
        OnPropertyChanged(nameof(IsLargeFileList));
        // Both counts scan the whole list, so each call costs two passes over Files.
        var warnCount = Files.Count(f => f.State == FileItemState.Warn);
        var errorCount = Files.Count(f => f.State == FileItemState.Error);
        // The file count is always the first part; the warning, error and threshold parts follow
        // only when they apply.
        var parts = new List<string>
        {
            string.Format(Loc.Instance["MainWindow.LargeList.FileCount.Format"], Files.Count),
        };
        if (warnCount > 0)
            parts.Add(string.Format(Loc.Instance["MainWindow.LargeList.WarnCount.Format"], warnCount));
        if (errorCount > 0)
            parts.Add(string.Format(Loc.Instance["MainWindow.LargeList.ErrorCount.Format"], errorCount));
        if (IsLargeFileList)
            parts.Add(string.Format(Loc.Instance["MainWindow.LargeList.ThresholdWarning.Format"],
                10000));
        // The status is overwritten only when something needs reporting. With 20 clean rows the
        // previous message stays. With 12000 rows and 3 warnings it becomes count / warn /
        // threshold joined by " / ".
        if (warnCount > 0 || errorCount > 0 || IsLargeFileList)
            StatusMessage = string.Join(" / ", parts);
    }

    // | ファイルリストへ登録情報を生成する (EncodingDetector で文字コード判定) |
    internal static FileItemViewModel BuildFileItem(string path)
    {
        // Path.GetExtension returns an empty string for a file with no extension.
        var ext = Path.GetExtension(path);
        // The probes run in a fixed order: Office, then media, then binary or text. The first one
        // that recognises the file decides the label and the edit target.
        var officeKind = TryDetectOfficeKind(path, out var officeOrigin);
        long sizeBytes = 0;
        var isEmptyFile = false;
        // If the size cannot be read, it stays 0 and isEmptyFile stays false, so an unreadable
        // file is not flagged as empty.
        try
        {
            var fi = new FileInfo(path);
            sizeBytes = fi.Length;
            isEmptyFile = sizeBytes == 0;
        }
        catch
        {
            // 属性取得失敗は致命でない。サイズ表示を 0 で継続する。
        }

        // These defaults describe an unrecognised file: an empty label, no line ending, no edit
        // target and no warning.
        var encoding = string.Empty;
        var encodingOrigin = default(EncodingLabelOrigin);
        string crLf = string.Empty;
        var isBinary = false;
        var isMedia = false;
        var isUnviewableMedia = false;
        var editTarget = EditTargetKind.None;
        var encodingWarning = false;

        if (officeKind.HasValue)
        {
            // For Office files, the detector's tuple gives the label, newline text and warning
            // directly, so no line-ending scan is done.
            encoding = officeKind.Value.displayText;
            crLf = officeKind.Value.newline;
            encodingWarning = officeKind.Value.warning;
            encodingOrigin = officeOrigin;
        }
        else
        {
            var media = TryDetectMediaKind(path, out var isImage, out var mediaOrigin);
            if (media is not null)
            {
                encoding = media;
                encodingOrigin = mediaOrigin;
                isMedia = true;
                // Images open in the image editor. Other media get no edit target, are marked
                // unviewable, and carry the warning flag.
                editTarget = isImage ? EditTargetKind.Image : EditTargetKind.None;
                isUnviewableMedia = !isImage;
                encodingWarning = !isImage;
            }
            else
            {
                // A non-null label means binary. A null label with a detection result means
                // readable text. When both are null, the row keeps an empty label and no edit
                // target.
                var binary = TryDetectBinaryKind(path, out var detection, out var binaryOrigin);
                // 本文が読めるテキストはテキストビューアで開く。
                if (binary is null && detection is not null)
                    editTarget = EditTargetKind.Text;
                if (binary is not null)
                {
                    encoding = binary;
                    encodingOrigin = binaryOrigin;
                    isBinary = true;
                    editTarget = EditTargetKind.Binary;
                    // PDF は編集ウィンドウの対象外にする。
                    if (DocumentKindDetector.Detect(path, verifyZipSignature: false) == DocumentKind.Pdf)
                        editTarget = EditTargetKind.None;
                }
                else if (AppServices.ShowFileCodePageEnabled && detection is not null)
                {
                    // If a step throws, the values set before it stay (for example, a label
                    // without a line ending), and the file is still registered.
                    try
                    {
                        // The label is built from the detection result and the current encoding
                        // settings. When that yields an empty string, the code page's display name
                        // is used instead.
                        encoding = EncodingDetector.BuildVbCompatibleCodePageLabel(
                            detection,
                            AppServices.EncodingSettingsSnapshot);
                        if (string.IsNullOrEmpty(encoding))
                            encoding = ResolveEncodingDisplayName(detection.CodePage);
                        // The origin is derived from the raw label, before LocalizeEncodingLabel
                        // changes it for display.
                        encodingOrigin = EncodingLabelOrigin.FromCodePageRaw(encoding);
                        _ = detection.IsUndetected;
                        encodingWarning = ComputeEncodingWarning(detection);

                        // The line-ending scan runs only when that column is enabled and a
                        // positive code page was detected. It reads the file a second time.
                        if (AppServices.ShowFileLineEndingEnabled && detection.CodePage > 0)
                            crLf = DetectLineEndingFromHead(path, detection.CodePage);
                    }
                    catch
                    {
                        // 検出失敗時もファイルを登録する
                    }
                }
            }
        }


        // 「バックアップファイル登録／追加時の設定」= ファイル登録時の初回バックアップ
        // (ファイル置換でなく、登録時に一度だけ作る既定の .bak)。
        // 設定が無効なら状態は「変更前」、有効なら「バックアップ済」。
        var state = FileItemState.Before;
        // Only text encoding labels are localized; Office, binary and media labels are shown as
        // their detectors produced them.
        var encodingDisplay = officeKind.HasValue || isBinary || isMedia ? encoding
            : LocalizeEncodingLabel(encoding);
        var bkDate = string.Empty;
        var bkError = string.Empty;
        // With the setting off, the row stays Before and both backup time and error stay empty.
        if (AppServices.AddBackupOnFileRegisterEnabled)
        {
            try
            {
                // Success also requires BackupExists to find the backup afterwards. If it does
                // not, the state stays Before and no time is recorded.
                FileWriter.CreateBackup(path);
                if (BackupService.BackupExists(path))
                {
                    // The recorded time is the local clock at registration, not a timestamp read
                    // from the backup file.
                    bkDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    if (state == FileItemState.Before)
                        state = FileItemState.BackupSuccess;
                }
            }
            catch (Exception ex)
            {
                // The exception goes only to the debug log; its message is kept on the row as the
                // failure reason.
                ErrorLogger.SaveDebugOnly(ex, "Backup", path);
                if (state == FileItemState.Before)
                {
                    state = FileItemState.BackupFailed;
                    bkError = ex.Message; // 失敗理由をリスト行で参照できるよう保持する。
                }
            }
        }

        // Every newly built row starts checked, so the Backup and Restore commands include it
        // until the user unchecks it.
        return new FileItemViewModel
        {
            FilePath = path,
            Extension = ext,
            SizeText = sizeBytes.ToString("N0") + " B",
            Encoding = encodingDisplay,
            EncodingOrigin = encodingOrigin,
            EncodingWarning = encodingWarning,
            BackupTime = bkDate,
            CrLf = crLf,
            State = state,
            StateErrorDetail = bkError,
            IsSelected = true,
            IsBinary = isBinary,
            EditTarget = editTarget,
            IsUnviewableMedia = isUnviewableMedia,
            IsHiddenOrSystem = ReplaceCoordinator.IsHiddenOrSystemFile(path),
            IsEmptyFile = isEmptyFile,
        };
    }

    /// <summary>
    /// 「Warning」を表示するのは、検出結果に警告があり、かつ検出モードが手動指定でないときのみ。
    /// </summary>
    private static bool ComputeEncodingWarning(EncodingDetectionResult detection)
    {
        // The snapshot is read at each call, so a change to the detection mode applies to rows
        // built after it.
        var settings = AppServices.EncodingSettingsSnapshot;
        // With no settings snapshot, no warning is shown. In Manual mode, detector warnings
        // are suppressed.
        return detection.Warning && settings is not null
            && settings.DetectionMode != DetectionMode.Manual;
    }

    /// <summary>
    /// 改行種別の検出。
    /// 指定コードページ (取得できなければ 932) でファイルをデコードし、CrLf/Cr/Lf の出現を数える。
    /// </summary>
    private static string DetectLineEndingFromHead(string path, int codePage)
    {
        // The whole scan is wrapped, so any read or decode failure yields an empty string and
        // registration continues.
        try
        {
            if (codePage <= 0) return "";
            System.Text.Encoding enc;
            try
            {
                // Encoding.GetEncoding throws for a code page that is not available. Code page 932
                // is then tried. If that also throws, the outer catch returns an empty string.
                enc = System.Text.Encoding.GetEncoding(codePage);
            }
            catch
            {
                enc = System.Text.Encoding.GetEncoding(932);
            }
            string head;
            // ReadAllText decodes the entire file, so this scan grows with file size rather than
            // stopping at the start.
            head = File.ReadAllText(path, enc);
            int crlf = 0, cr = 0, lf = 0;
            for (int i = 0; i < head.Length; i++)
            {
                if (head[i] == '\r')
                {
                    // A CR directly followed by LF counts once as CrLf and skips the LF. For
                    // "a\r\nb\rc\n" the counts are crlf 1, cr 1, lf 1, giving "CrLf/Cr/Lf".
                    if (i + 1 < head.Length && head[i + 1] == '\n') { crlf++; i++; }
                    else cr++;
                }
                else if (head[i] == '\n') lf++;
            }
            // A file with no line breaks returns the same empty string as a failed scan.
            if (crlf == 0 && cr == 0 && lf == 0) return "";
            var parts = new List<string>(3);
            // Parts are always listed in the order CrLf, Cr, Lf, whichever appears first in the
            // file.
            if (crlf > 0) parts.Add("CrLf");
            if (cr > 0) parts.Add("Cr");
            if (lf > 0) parts.Add("Lf");
            return string.Join("/", parts);
        }
        catch
        {
            return "";
        }
    }

    private async Task SaveExtensionHistoryAsync()
    {
        // Settings are reloaded so that only the history list changes on top of what is stored; a
        // failed load skips the save.
        var settings = await LoadSettingsSafelyAsync();
        if (settings is null) return;
        // A copy is stored, so later edits to ExtensionHistory do not change the settings object
        // being saved.
        settings.Files.ExtensionHistory = new List<string>(ExtensionHistory);
        await SaveSettingsSafelyAsync(settings);
    }

    private static async Task SaveSettingsSafelyAsync(AppSettings settings)
    {
        try
        {
            // With no repository registered, the save silently does nothing.
            var repository = AppServices.SettingsRepository;
            if (repository is not null)
                await repository.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            // 履歴保存の失敗で置換本処理を止めない。
            // 失敗は握り潰さず ErrorReporter へ報告する。
            ErrorReporter.Report(ex, "SaveSettings");
        }
    }

    // 一括クリア (Clear ボタン)
    // ・確認ダイアログ → OK でリストを全件クリア
    // ・プロパティ「バックプファイルを完了後削除にする」が真なら各 .bak を削除
    [RelayCommand]
    private async Task ClearFiles()
    {
        // If settings cannot be loaded, confirmation is skipped and backups are not erased,
        // because EndBackupDelete then defaults to false.
        var settings = await LoadSettingsSafelyAsync();
        if (settings is not null && settings.General.ConfirmDelete && ConfirmRequestedAsync is not null)
        {
            // Declining returns before the list, the columns or any backup is touched.
            if (!await ConfirmRequestedAsync(Loc.Instance["MainWindow.Confirm.ClearFileList.Text"])) return;
        }

        var endBackupDelete = settings?.General.EndBackupDelete ?? false;
        // Comparing with true treats a missing Advanced section the same as the option being off.
        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled == true;
        // The presence of a desktop main window decides between the dialog path and the direct
        // path below.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var deleted = 0;
        var failed = 0;

        if (window is not null)
        {
            int cpu = Environment.ProcessorCount;
            int effective = ParallelismPolicy.ResolveDegree(useMultiThread);
            // The cancel button is shown only when backups will be erased, since that is the only
            // work the token can stop.
            var waitVm = new WaitViewModel
            {
                IsCancelVisible = endBackupDelete,
                Title = Loc.Instance["MainWindow.ClearFiles.WaitTitle.Text"],
            };
            waitVm.EnableMultiThread(effective, cpu);
            var waitDialog = new WaitWindow { DataContext = waitVm };
            var cts = new CancellationTokenSource();
            try
            {
                // The cancel button only signals the token passed to EraseAllBackupsAsync; the
                // list itself is cleared regardless.
                waitVm.CancelRequested += () => cts.Cancel();
                var progress = waitVm.CreateProgress();
                waitVm.Start();
                waitVm.Message = Loc.Instance["MainWindow.ClearFiles.WaitMsg.ClearingResults.Text"];

                // 一括クリアでは置換結果の動的列を外す。
                ClearReplaceResultColumns();

                // When backups are not being erased, the worker does nothing except call
                // RequestComplete, so the dialog closes at once.
                var workTask = Task.Run(async () =>
                {
                    try
                    {
                        if (endBackupDelete)
                        {
                            (deleted, failed) = await EraseAllBackupsAsync(
                                useMultiThread, progress, cts.Token, waitVm.PauseToken);
                        }
                    }
                    finally
                    {
                        // The wait dialog closes however the erase ends.
                        waitVm.RequestComplete();
                    }
                });
                // The dialog is given the work task to wait on, while the worker's finally block
                // also requests completion.
                await waitDialog.ShowDialogUntilAsync(window, workTask);
                // Awaiting the finished task surfaces its exceptions. Cancellation is ignored and
                // anything else goes to the debug log; either way the list is still cleared.
                try { await workTask; }
                catch (OperationCanceledException) { /* ユーザー中断 */ }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "ClearFiles_Worker");
                }
                // The list belongs to the UI thread, so it is cleared here after the wait.
                Files.Clear();
                SelectedFile = null;

                // deleted and failed are assigned by the worker; if the erase throws before
                // returning, both stay 0 in the message.
                if (waitVm.IsCancelRequested && endBackupDelete)
                {
                    SetStatusLoc("Status.Main.ClearCancelled.Format", deleted, failed);
                }
                else if (endBackupDelete)
                {
                    SetStatusLoc("Status.Main.FileListClearedDetail.Format", deleted, failed);
                }
                else
                {
                    SetStatusLoc("Status.Main.FileListCleared.Text");
                }
            }
            finally { cts.Dispose(); }
        }
        else
        {
            // 一括クリアでは置換結果の動的列を外す。
            ClearReplaceResultColumns();

            // The direct path erases backups without progress, pause or cancellation.
            if (endBackupDelete)
            {
                (deleted, failed) = await EraseAllBackupsAsync(useMultiThread, null, CancellationToken.None, null);
                // A status is set only when at least one backup was deleted; otherwise the
                // previous status stays.
                if (deleted > 0) SetStatusLoc("Status.Main.BakDeletedBeforeClear.Format", deleted);
            }
            Files.Clear();
            SelectedFile = null;
        }
    }

    /// <summary>
    /// Clear 操作で置換結果の動的列を空にする。
    /// </summary>
    private void ClearReplaceResultColumns()
    {
        // Passing an empty pattern set leaves the dynamic result columns with nothing to show.
        RequestDynamicColumns(Array.Empty<PatternEntry>(), true);
    }

    // バックアップ (Backup ボタン)
    // ・確認ダイアログ (ConfirmBackup) → 選択行で新規バックアップ実行 → リストの副次情報を更新
    [RelayCommand]
    private async Task Backup()
    {
        // The targets are captured before any dialog opens, so checkbox changes made during
        // confirmation do not change this run.
        var targets = Files.Where(f => f.IsSelected && !string.IsNullOrEmpty(f.FilePath)).ToList();
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // With nothing checked, the user is warned and the command returns before confirmation or
        // any row state changes.
        if (targets.Count == 0)
        {
            if (window is not null)
                await MessageDialog.ShowAsync(window, Loc.Instance["MsgBox.Backup.NoCheckedFiles.Text"], Loc.Instance["MsgBox.Main.Backup.Title.Text"], MessageDialogIcon.Warning);
            else
                SetStatusLoc("Status.Main.NoCheckedForBackup.Text");
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        if (settings is not null && settings.General.ConfirmBackup && ConfirmRequestedAsync is not null)
        {
            if (!await ConfirmRequestedAsync(Loc.Instance["MainWindow.Confirm.BackupAll.Text"])) return;
        }

        // 未チェックの行はバックアップ対象外 (BackupSkipped) として表示を分ける。
        foreach (var f in Files)
        {
            // Unchecked rows are marked skipped only after confirmation, and their old error text
            // is cleared so they stop showing a previous failure.
            if (!f.IsSelected && !string.IsNullOrEmpty(f.FilePath))
            {
                f.State = FileItemState.BackupSkipped;
                f.StateErrorDetail = string.Empty;
            }
        }

        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled == true;
        var success = 0;
        var failed = 0;
        var now = DateTime.Now;
        // BackupFilesAsync fills this list, and it is reported in one aggregated entry after the
        // work ends.
        var failures = new List<ErrorReporter.AggregatedFailure>();

        if (window is not null)
        {
            int cpu = Environment.ProcessorCount;
            int effective = ParallelismPolicy.ResolveDegree(useMultiThread);
            var waitVm = new WaitViewModel { IsCancelVisible = true, Title = Loc.Instance["MainWindow.Backup.Title.Text"] };
            waitVm.EnableMultiThread(effective, cpu);
            var waitDialog = new WaitWindow { DataContext = waitVm };
            var cts = new CancellationTokenSource();
            try
            {
                // Cancelling signals the token given to BackupFilesAsync; rows already backed up
                // keep their new state.
                waitVm.CancelRequested += () => cts.Cancel();
                var progress = waitVm.CreateProgress();
                waitVm.Start();
                waitVm.Message = Loc.Instance["MainWindow.Backup.WaitMessage.Text"];
                // Backup I/O runs off the UI thread; the finally block requests completion so the
                // dialog is released even when the worker throws.
                var workTask = Task.Run(async () =>
                {
                    try
                    {
                        (success, failed) = await BackupFilesAsync(
                            targets, useMultiThread, progress, cts.Token, waitVm.PauseToken, failures);
                    }
                    finally
                    {
                        waitVm.RequestComplete();
                    }
                });
                // The dialog is awaited on its own, and the worker's RequestComplete is what ends
                // it.
                await waitDialog.ShowDialog(window);
                try { await workTask; }
                catch (OperationCanceledException) { /* ユーザー中断 */ }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Backup_Worker");
                }
                // The aggregated report runs after cancellation too, using the partial counts
                // reached before the stop.
                ErrorReporter.ReportAggregated(success, failed, Loc.Instance["MainWindow.Operation.Backup.Label"], failures: failures);
                // The level is Error whenever any file failed, including when the run was
                // cancelled.
                var level = failed > 0 ? StatusLevel.Error : StatusLevel.Info;
                if (waitVm.IsCancelRequested)
                    SetStatusLocLevel(level, "MainWindow.Backup.Status.Cancelled.Format", success, failed);
                else if (failed == 0)
                    SetStatusLocLevel(level, "MainWindow.Backup.Status.AllSuccess.Format", success);
                else
                    SetStatusLocLevel(level, "MainWindow.Backup.Status.PartialFail.Format", success, failed);
                // The error dialog appears only for an uncancelled run with failures. For example,
                // 8 successes and 2 failures give the PartialFail status and then this dialog.
                if (failed > 0 && !waitVm.IsCancelRequested)
                {
                    var message = string.Format(Loc.Instance["MsgBox.Main.BackupCompleted.Format"], success, failed);
                    await MessageDialog.ShowAsync(window, message, Loc.Instance["MsgBox.Main.Backup.Title.Text"], MessageDialogIcon.Error);
                }
            }
            finally { cts.Dispose(); }
        }
        else
        {
            (success, failed) = await BackupFilesAsync(targets, false, null, CancellationToken.None, null, failures);
            // The direct path backs up sequentially, with no cancellation, and sets the status
            // without a level.
            ErrorReporter.ReportAggregated(success, failed, Loc.Instance["MainWindow.Operation.Backup.Label"], failures: failures);
            if (failed == 0)
                SetStatusLoc("MainWindow.Backup.Status.AllSuccess.Format", success);
            else
                SetStatusLoc("MainWindow.Backup.Status.PartialFail.Format", success, failed);
        }
    }

    // バックアップ成功または失敗のどちらかで行を更新する。
    private static void ApplyBackupItemResult(FileItemViewModel f, string? backupTime, bool isFailed, string? error)
    {
        // The warning detail is cleared for both outcomes, so only the new result's detail remains
        // on the row.
        f.StateWarningDetail = string.Empty;
        if (isFailed)
        {
            f.State = FileItemState.BackupFailed;
            // A null error text is stored as empty, so the row never holds null.
            f.StateErrorDetail = error ?? string.Empty;
        }
        else
        {
            // BackupSuccessRun marks a manual backup, kept apart from BackupSuccess, which is set
            // by the backup taken at registration.
            f.State = FileItemState.BackupSuccessRun;
            f.StateErrorDetail = string.Empty;
            // A null backup time keeps the time already shown for that row.
            if (backupTime != null)
                f.BackupTime = backupTime;
        }
    }

    // リストア (Restore ボタン)
    // ・確認ダイアログ (ConfirmRestoration) → .bak から選択行を復元
    [RelayCommand]
    private async Task Restore()
    {
        // 直前のバイナリプレビューを消す。
        RequestBinaryPreview?.Invoke(null);

        // As in Backup, the checked rows are captured first and the list is not read again for
        // targets.
        var targets = Files.Where(f => f.IsSelected && !string.IsNullOrEmpty(f.FilePath)).ToList();
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // With nothing checked, the command warns and stops before confirmation; the binary
        // preview has already been cleared by then.
        if (targets.Count == 0)
        {
            if (window is not null)
                await MessageDialog.ShowAsync(window, Loc.Instance["MsgBox.Restore.NoCheckedFiles.Text"], Loc.Instance["MsgBox.Main.Restore.Title.Text"], MessageDialogIcon.Warning);
            else
                SetStatusLoc("Status.Main.NoCheckedForRestore.Text");
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        if (settings is not null && settings.General.ConfirmRestoration && ConfirmRequestedAsync is not null)
        {
            if (!await ConfirmRequestedAsync(Loc.Instance["MainWindow.Confirm.RestoreAll.Text"])) return;
        }

        // Unchecked rows are marked RestoreSkipped after confirmation, and their previous error
        // text is removed.
        foreach (var f in Files)
        {
            if (!f.IsSelected && !string.IsNullOrEmpty(f.FilePath))
            {
                f.State = FileItemState.RestoreSkipped;
                f.StateErrorDetail = string.Empty;
            }
        }

        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled == true;
        var success = 0;
        // RestoreFilesAsync reports missing results apart from failures, and each count leads to a
        // different level and message suffix below.
        var missing = 0;
        var failed = 0;
        var failures = new List<ErrorReporter.AggregatedFailure>();

        // Window is null only in headless CLI/test paths — those keep the direct flow without a dialog.
        if (window is not null)
        {
            int cpu = Environment.ProcessorCount;
            int effective = ParallelismPolicy.ResolveDegree(useMultiThread);
            var waitVm = new WaitViewModel { IsCancelVisible = true, Title = Loc.Instance["MainWindow.Restore.Title.Text"] };
            waitVm.EnableMultiThread(effective, cpu);
            var waitDialog = new WaitWindow { DataContext = waitVm };
            var cts = new CancellationTokenSource();
            try
            {
                // Cancelling signals the token passed to RestoreFilesAsync; files restored before
                // the stop stay restored.
                waitVm.CancelRequested += () => cts.Cancel();

                var progress = waitVm.CreateProgress();
                waitVm.Start();
                waitVm.Message = Loc.Instance["MainWindow.Restore.WaitMessage.Text"];

                // .bak 書き戻し I/O を Task.Run に逃がす (UI スレッド・描画の凍結防止)。
                var workTask = Task.Run(async () =>
                {
                    try
                    {
                        (success, missing, failed) = await RestoreFilesAsync(
                            targets, useMultiThread, progress, cts.Token, waitVm.PauseToken, failures);
                    }
                    finally
                    {
                        waitVm.RequestComplete();
                    }
                });
                await waitDialog.ShowDialog(window);
                try { await workTask; }
                catch (OperationCanceledException) { /* ユーザー中断 */ }
                catch (Exception ex)
                {
                    ErrorLogger.SaveDebugOnly(ex, "Restore_Worker");
                }
                // The preview is refreshed because restored files may no longer match what was
                // displayed.
                UpdatePreview();

                // Restore 後は置換結果の動的列を消す。
                RequestDynamicColumns(Array.Empty<PatternEntry>(), true);

                ErrorReporter.ReportAggregated(success, failed, Loc.Instance["MainWindow.Operation.Restore.Label"], failures: failures);
                // Failures take priority over missing results: 5 restored, 1 missing and 0 failed
                // gives Warning, while any failure gives Error.
                var level = failed > 0 ? StatusLevel.Error : (missing > 0 ? StatusLevel.Warning : StatusLevel.Info);
                if (waitVm.IsCancelRequested)
                    SetStatusLocLevel(level, "MainWindow.Restore.Status.Cancelled.Format", success, missing, failed);
                else
                    SetStatusLocLevel(level, "MainWindow.Restore.Status.Completed.Format", success, missing, failed);
                // When both counts are non-zero, the dialog uses the error icon and the failed
                // suffix, and the missing suffix is not added.
                if (failed > 0 || missing > 0)
                {
                    if (!waitVm.IsCancelRequested)
                    {
                        var dialogIcon = failed > 0 ? MessageDialogIcon.Error : MessageDialogIcon.Warning;
                        var message = string.Format(Loc.Instance["MsgBox.Main.RestoreCompleted.Format"], success, missing, failed);
                        if (failed > 0)
                            message += Loc.Instance["MainWindow.Operation.Detail.FailedSuffix.Text"];
                        else
                            message += Loc.Instance["MainWindow.Restore.Detail.MissingSuffix.Text"];
                        await MessageDialog.ShowAsync(window, message, Loc.Instance["MsgBox.Main.Restore.Title.Text"], dialogIcon);
                    }
                }
            }
            finally { cts.Dispose(); }
        }
        else
        {
            (success, missing, failed) = await RestoreFilesAsync(targets, false, null, CancellationToken.None, null, failures);
            // The direct path refreshes the preview and clears the result columns in the same
            // order as the dialog path.
            UpdatePreview();

            // Restore 後は置換結果の動的列を消す。
            RequestDynamicColumns(Array.Empty<PatternEntry>(), true);

            ErrorReporter.ReportAggregated(success, failed, Loc.Instance["MainWindow.Operation.Restore.Label"], failures: failures);
            // The direct path sets one status with all three counts and no level, whatever the
            // outcome.
            SetStatusLoc("Status.Main.RestoreComplete.Format", success, missing, failed);
        }
    }
}
