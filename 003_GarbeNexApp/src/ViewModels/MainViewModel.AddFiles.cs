/*
 * Adds files to the main file list from a folder picker, a file picker or dropped paths, building
 * one list item per file while skipping excluded, backup and already listed paths. Both picker
 * commands check the extension setting and remember the picked location in settings. They then run
 * the work on a pool thread behind a cancellable, pausable wait dialog, and append the returned
 * items to Files only after that dialog ends. Without a running Application they instead call
 * synchronous methods that add to Files directly. The async builders snapshot Files into a
 * case-insensitive path set and take its count first, then number new items from that count so
 * their Nos continue after the existing entries.
 */
using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Validation;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Folder command: validate the extension, pick a folder, build items off the UI thread behind
    /// the wait dialog, then append them and report a status whose level reflects errors, warnings
    /// and cancellation.
    /// </summary>
    [RelayCommand]
    private async Task AddFolder()
    {
        // An invalid extension stops the command before any picker opens, so no settings are
        // touched.
        var extCheck = ValidateAndNormalizeExtension();
        if (!extCheck.Success)
        {
            // The owner is the desktop main window when one exists and null otherwise.
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            await ShowExtensionErrorAsync(owner, extCheck, Loc.Instance["MainWindow.ExtError.Context.AddFolder.Text"]);
            return;
        }
        // With no picker handler attached, the command only reports that the picker is
        // unavailable.
        if (FolderPickerRequested is null)
        {
            SetStatusLoc("Status.Main.FolderPickerNA.Text");
            return;
        }
        // Settings may come back null; the code then starts the picker from an empty path and
        // skips remembering the folder.
        var settings = await LoadSettingsSafelyAsync();
        var initialPath = settings?.Files.LastFolderPickerPath ?? string.Empty;
        var picked = await FolderPickerRequested(initialPath);
        // A cancelled picker returns null or empty and ends the command silently, before the
        // remembered path is changed.
        if (string.IsNullOrEmpty(picked)) return;
        // The shortcut skip counter is cleared per run so the suffix shown at the end counts only
        // this folder's skips.
        _pendingShortcutSkipCount = 0;
        if (settings is not null)
        {
            settings.Files.LastFolderPickerPath = picked;
            await SaveSettingsSafelyAsync(settings);
        }

        SetStatusLoc("Status.Main.AddingFolder.Format", picked);

        // Wait画面の表示とキャンセルストリーム制御
        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled ?? false;
        
        // テスト/ヘッドレス環境などでApplication非稼働時はWaitWindow機構をスキップ
        if (Application.Current is null)
        {
            // The synchronous path adds items to Files itself and returns how many were added.
            var headlessCount = AddFolderInternal(picked, useMultiThread);
            SetStatusLoc("Status.Main.FolderAdded.Format", headlessCount, BuildProblemSuffix());
            return;
        }

        var processorCount = Environment.ProcessorCount;
        // The degree passed to the wait view model is only for display; the builders cap their own
        // parallelism separately.
        var appliedDegree = ParallelismPolicy.ResolveDegree(useMultiThread);
        var waitVm = new WaitViewModel
        {
            IsCancelVisible = true,
            Title = Loc.Instance["MainWindow.AddFolder.WaitTitle.Text"]
        };
        waitVm.EnableMultiThread(appliedDegree, processorCount);
        var waitWindow = new WaitWindow { DataContext = waitVm };
        
        using var cts = new CancellationTokenSource();
        // The dialog's cancel event cancels this token, which the builder checks during
        // enumeration and item building.
        waitVm.CancelRequested += () => cts.Cancel();

        var progress = waitVm.CreateProgress();

        waitVm.Start();
        // Starts empty, so on failure or on a cancellation raised as an exception it stays empty
        // and nothing is appended at the end.
        var builtItems = new List<FileItemViewModel>();
        Exception? error = null;

        // Only the list is produced here; exceptions are captured into error rather than escaping
        // the task.
        var workTask = Task.Run(async () =>
        {
            try
            {
                // ViewModelのコレクション操作はここでは行わない（Task.RunスレッドでのUI操作を防止）
                builtItems = await AddFolderInternalAsync(picked, useMultiThread, progress, cts.Token, waitVm.PauseToken);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex; }
            finally
            {
                // Runs whether the work succeeded, was cancelled or failed, so the wait view model
                // is told the work has ended in every case.
                waitVm.RequestComplete();
            }
        });

        var ownerWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // builtItems and error are read only after this await, which is given workTask.
        await waitWindow.ShowDialogUntilAsync(ownerWindow, workTask);

        // Items are appended here, after the worker finished, so Files changes only on this
        // thread; a cancelled run still appends whatever was built.
        foreach (var item in builtItems) Files.Add(item);
        if (builtItems.Count > 0)
            UpdateLargeListWarning();
        var warnCount = builtItems.Count(it => it.State == FileItemState.Warn);
        var errorCount = builtItems.Count(it => it.State == FileItemState.Error);

        // An error always wins over cancellation; example: an exception in the builder leaves
        // builtItems empty, so the status shows the error message and a dialog appears if there is
        // an owner window.
        if (error is not null)
        {
            ErrorReporter.Report(error, "AddFolder", picked);
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.AddFolder.Status.Error.Format", error.Message);
            if (ownerWindow is not null)
            {
                await MessageDialog.ShowAsync(ownerWindow, string.Format(Loc.Instance["MainWindow.AddFolder.MsgBox.Error.Format"], error.Message), Loc.Instance["MainWindow.AddFolder.Title.Text"], MessageDialogIcon.Error);
            }
        }
        else
        {
            var added = builtItems.Count;
            // The cancel flag, not the item count, picks the cancelled message; a run cancelled
            // after 40 of 100 files reports 40 added.
            if (waitVm.IsCancelRequested)
            {
                // Cancelled runs are at least a warning and become an error when any built item is
                // in the Error state.
                var cancelLevel = errorCount > 0 ? StatusLevel.Error : StatusLevel.Warning;
                SetStatusLocLevel(cancelLevel, "MainWindow.AddFolder.Status.Cancelled.Format", added, BuildProblemSuffix() + BuildShortcutSkipSuffix());
            }
            else
            {
                // Example: 3 Warn items and 0 Error items give Warning; 1 Error item gives Error
                // regardless of warnings; none of either gives Success.
                var doneLevel = errorCount > 0 ? StatusLevel.Error : warnCount > 0 ? StatusLevel.Warning : StatusLevel.Success;
                SetStatusLocLevel(doneLevel, "MainWindow.AddFolder.Status.Done.Format", added, BuildProblemSuffix() + BuildShortcutSkipSuffix());
            }
        }
    }

    /// <summary>
    /// File command: same flow as AddFolder, but the picked files go through ProcessDropPathsAsync,
    /// so shortcuts and folders among them are resolved and expanded.
    /// </summary>
    [RelayCommand]
    private async Task AddFiles()
    {
        var extCheck = ValidateAndNormalizeExtension();
        if (!extCheck.Success)
        {
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            await ShowExtensionErrorAsync(owner, extCheck, Loc.Instance["MainWindow.ExtError.Context.AddFiles.Text"]);
            return;
        }
        if (FilePickerRequested is null)
        {
            SetStatusLoc("Status.Main.FilePickerNA.Text");
            return;
        }
        var settings = await LoadSettingsSafelyAsync();
        var initialPath = settings?.Files.LastFilePickerPath ?? string.Empty;
        var picked = await FilePickerRequested(initialPath);
        // Null or an empty array both mean the picker was cancelled.
        if (picked is null || picked.Length == 0) return;
        if (settings is not null)
        {
            // ディレクトリ部分のみLastFilePickerPathへ保存する
            try
            {
                // Only the first picked file's directory is remembered; any exception while
                // parsing the path or saving is swallowed, so remembering the location is best
                // effort and never blocks adding.
                var dir = Path.GetDirectoryName(picked[0]);
                if (!string.IsNullOrEmpty(dir))
                {
                    settings.Files.LastFilePickerPath = dir;
                    await SaveSettingsSafelyAsync(settings);
                }
            }
            catch { }
        }

        var useMultiThread = settings?.Advanced?.FileListMultiThreadEnabled ?? false;

        // テスト/ヘッドレス環境などでApplication非稼働時はWaitWindow機構をスキップ
        if (Application.Current is null)
        {
            // AddFilesInternal runs synchronously and adds to Files directly, returning the added
            // count.
            var headlessCount = AddFilesInternal(picked, useMultiThread);
            SetStatusLoc("Status.Main.FilesAdded.Format", headlessCount, BuildProblemSuffix());
            return;
        }

        var processorCount = Environment.ProcessorCount;
        var appliedDegree = ParallelismPolicy.ResolveDegree(useMultiThread);
        var waitVm = new WaitViewModel
        {
            IsCancelVisible = true,
            Title = Loc.Instance["MainWindow.AddFiles.WaitTitle.Text"]
        };
        waitVm.EnableMultiThread(appliedDegree, processorCount);
        var waitWindow = new WaitWindow { DataContext = waitVm };
        
        using var cts = new CancellationTokenSource();
        waitVm.CancelRequested += () => cts.Cancel();

        var progress = waitVm.CreateProgress();

        waitVm.Start();
        var builtItems = new List<FileItemViewModel>();
        Exception? error = null;

        var workTask = Task.Run(async () =>
        {
            try
            {
                // ViewModelのコレクション操作はここでは行わない（Task.RunスレッドでのUI操作を防止）
                builtItems = await ProcessDropPathsAsync(picked, useMultiThread, progress, cts.Token, waitVm.PauseToken);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex; }
            finally
            {
                waitVm.RequestComplete();
            }
        });

        var ownerWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        await waitWindow.ShowDialogUntilAsync(ownerWindow, workTask);

        foreach (var item in builtItems) Files.Add(item);
        if (builtItems.Count > 0)
            UpdateLargeListWarning();
        var warnCount = builtItems.Count(it => it.State == FileItemState.Warn);
        var errorCount = builtItems.Count(it => it.State == FileItemState.Error);

        if (error is not null)
        {
            // The report carries the first picked path as context, or an empty string when nothing
            // was picked.
            ErrorReporter.Report(error, "AddFiles", picked.Length > 0 ? picked[0] : string.Empty);
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.AddFiles.Status.Error.Format", error.Message);
            if (ownerWindow is not null)
            {
                await MessageDialog.ShowAsync(ownerWindow, string.Format(Loc.Instance["MainWindow.AddFiles.MsgBox.Error.Format"], error.Message), Loc.Instance["MainWindow.AddFiles.Title.Text"], MessageDialogIcon.Error);
            }
        }
        else
        {
            var added = builtItems.Count;
            if (waitVm.IsCancelRequested)
            {
                var cancelLevel = errorCount > 0 ? StatusLevel.Error : StatusLevel.Warning;
                SetStatusLocLevel(cancelLevel, "MainWindow.AddFiles.Status.Cancelled.Format", added, BuildProblemSuffix() + BuildShortcutSkipSuffix());
            }
            else
            {
                var doneLevel = errorCount > 0 ? StatusLevel.Error : warnCount > 0 ? StatusLevel.Warning : StatusLevel.Success;
                SetStatusLocLevel(doneLevel, "MainWindow.AddFiles.Status.Done.Format", added, BuildProblemSuffix() + BuildShortcutSkipSuffix());
            }
        }
    }

    /// <summary>フォルダ展開時および個別ファイル直接投入時に除外対象とする拡張子フィルタです。</summary>
    private static bool IsBakFile(string path)
    {
        // Case-insensitive suffix test: "a.BAK" and "x.bak" match, "a.bak.txt" and an empty path
        // do not.
        return !string.IsNullOrEmpty(path) &&
               path.EndsWith(".bak", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Synchronous folder add that appends straight to Files; it is used when no Application is
    /// running, and includeSubFolders overrides the IncludeSubFolders property only when not null.
    /// </summary>
    public int AddFolderInternal(string folderPath, bool useMultiThread = false, bool? includeSubFolders = null)
    {
        // A missing or empty folder path adds nothing and returns 0, without refreshing the
        // large-list warning.
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            return 0;

        // The FilePattern text is parsed once per call and handed to the enumerator.
        var patterns = FilePatternParser.Parse(FilePattern);
        // Case-insensitive set of paths already listed; new paths are added to it too, so one
        // target reached twice in this run is kept once.
        var existing = new HashSet<string>(
            Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).Select(f => f.FilePath!),
            StringComparer.OrdinalIgnoreCase);

        // 除外フォルダ・除外ファイルパターンはメソッド冒頭で事前取得する。
        var excludedFolders = SkipExcludedFolders ? LoadExclusionFoldersBestEffort() : [];
        var excludedFiles = SkipExcludedFolders ? LoadExclusionFilePatternsBestEffort() : [];

        // Folder exclusion is not done by the enumerator; each path is checked against the loaded
        // exclusion lists below instead.
        var folderOptions = new FileEnumerator.EnumOptions
        {
            IncludeSubFolders = includeSubFolders ?? IncludeSubFolders,
            ExcludedFolderNames = Array.Empty<string>()
        };
        var added = 0;
        // New items are numbered after the current count; with 5 existing entries, three new files
        // get Nos 6, 7 and 8.
        var baseNo = Files.Count;
        
        // Parallel building needs the option enabled and more than one processor; otherwise the
        // sequential branch runs.
        var useParallel = useMultiThread && Environment.ProcessorCount > 1;

        if (useParallel)
        {
            // Enumeration and filtering stay sequential so the shared set is touched by one thread
            // only; only item building runs in parallel.
            var unique = new List<string>();
            foreach (var path in FileEnumerator.Enumerate(folderPath, patterns, folderOptions))
            {
                // The path as found is filtered first, then the shortcut target is filtered again,
                // since a shortcut can point outside the folder or at an excluded or backup file.
                if (IsExcluded(path, excludedFolders)) continue;
                if (IsExcludedFullPath(path, excludedFiles)) continue;
                if (IsBakFile(path)) continue;       // *.bak 除外
                
                // ショートカット(.lnk)のリンク先解決と除外・重複ダブ確認
                var targetPath = ResolveShortcutForRegistration(path);
                // A null from the resolver or a target that no longer exists skips the entry.
                if (targetPath == null || !File.Exists(targetPath)) continue;
                if (IsBakFile(targetPath)) continue;   // *.bak 除外
                if (IsExcluded(targetPath, excludedFolders)) continue;
                if (IsExcludedFullPath(targetPath, excludedFiles)) continue;
                if (existing.Contains(targetPath)) continue;
                
                existing.Add(targetPath);
                unique.Add(targetPath);
            }

            // 事前に結果スロットを確保し、列挙順を維持する
            var items = new FileItemViewModel[unique.Count];
            
            // Each iteration writes only its own slot, so the list keeps enumeration order no
            // matter which thread finishes first; this loop has no cancellation token.
            Parallel.For(0, unique.Count, new ParallelOptions { MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree }, i =>
            {
                items[i] = BuildFileItem(unique[i]);
            });

            // Items are numbered and appended in slot order on the calling thread after all
            // building is done.
            for (var i = 0; i < items.Length; i++)
            {
                items[i].No = baseNo + i + 1;
                Files.Add(items[i]);
                added++;
            }
        }
        else
        {
            foreach (var path in FileEnumerator.Enumerate(folderPath, patterns, folderOptions))
            {
                if (IsExcluded(path, excludedFolders)) continue;
                if (IsExcludedFullPath(path, excludedFiles)) continue;
                if (IsBakFile(path)) continue;        // *.bak 除外

                // ショートカット（.lnk）のリンク先解決と除外・重複ダブ確認
                var targetPath = ResolveShortcutForRegistration(path);
                if (targetPath == null || !File.Exists(targetPath)) continue;
                if (IsBakFile(targetPath)) continue;    // *.bak 除外
                if (IsExcluded(targetPath, excludedFolders)) continue;
                if (IsExcludedFullPath(targetPath, excludedFiles)) continue;
                if (existing.Contains(targetPath)) continue;

                existing.Add(targetPath);
                var item = BuildFileItem(targetPath);
                // Numbering uses the running added count, giving the same consecutive Nos as the
                // parallel branch.
                item.No = baseNo + added + 1;
                Files.Add(item);
                added++;
            }
        }

        // Runs even when nothing was added.
        UpdateLargeListWarning();
        return added;
    }

    /// <summary>
    /// Builds items for one folder without touching Files and returns them in enumeration order;
    /// cancellation yields an empty or partial list rather than an exception, except when the token
    /// is already cancelled before the inner task starts.
    /// </summary>
    internal async Task<List<FileItemViewModel>> AddFolderInternalAsync(
        string folderPath, bool useMultiThread,
        IProgress<ReplaceProgress>? progress = null, CancellationToken token = default, PauseToken? pauseToken = null)
    {
        // Every early exit returns a new empty list instead of null, so callers can enumerate the
        // result directly.
        if (string.IsNullOrEmpty(folderPath))
            return new List<FileItemViewModel>();

        // ショートカットフォルダ（.lnk形式のフォルダショートカット）の場合は先にリンク先のディレクトリを解決
        var resolvedFolderPath = ResolveShortcutForRegistration(folderPath);
        if (resolvedFolderPath == null)
            return new List<FileItemViewModel>();
        folderPath = resolvedFolderPath;

        // Checked after resolution, so a shortcut whose target folder is gone adds nothing.
        if (!Directory.Exists(folderPath))
            return new List<FileItemViewModel>();

        if (token.IsCancellationRequested)
            return new List<FileItemViewModel>();

        // スナップショットは呼び出し元(UI)スレッドで取得して保持する。
        // Task.Run された後段の HashSet.Contains/Add や ParallelOptions.CancellationToken 監視を
        // UIスレッド(OnDrop の Files.Add)と並行して走らせるために、Task.Run 前に確定させる。
        var existing = new HashSet<string>(
            Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).Select(f => f.FilePath!),
            StringComparer.OrdinalIgnoreCase);
        // Numbering base from the caller's Files count; callers such as ProcessDropPathsAsync
        // renumber the returned items anyway.
        var baseNo = Files.Count;

        var patterns = FilePatternParser.Parse(FilePattern);

        // Cancel対応品質: バックグラウンド列挙中の条件参照をTask.Run前に取得したスナップショットで一貫させる
        var excludeFolders = SkipExcludedFolders ? LoadExclusionFoldersBestEffort() : Array.Empty<string>();
        // Both exclusion lists are empty when SkipExcludedFolders is off, which turns the
        // exclusion checks into no-ops.
        var excludeFilePatterns = SkipExcludedFolders ? LoadExclusionFilePatternsBestEffort() : Array.Empty<string>();

        var enumOpt = new FileEnumerator.EnumOptions
        {
            IncludeSubFolders = IncludeSubFolders,
            ExcludedFolderNames = Array.Empty<string>()
        };

        // Passing the token to Task.Run means a token cancelled before the task starts makes the
        // await throw OperationCanceledException, which the commands catch.
        return await Task.Run(() =>
        {
            // A first report with a total of 0 shows the enumerating label while the file count is
            // still unknown.
            progress?.Report(new ReplaceProgress { CompletedFiles = 0, TotalFiles = 0, CurrentFile = Loc.Instance["MainWindow.Progress.EnumeratingFiles.Text"] });
            var unique = new List<string>();
            foreach (var path in FileEnumerator.Enumerate(folderPath, patterns, enumOpt))
            {
                // Cancelling during enumeration stops collecting; the check after the loop then
                // returns an empty list.
                if (token.IsCancellationRequested) break;

                // 除外フォルダ
                if (IsExcluded(path, excludeFolders)) continue;
                // 除外(ファイルパターン)
                if (IsExcludedFullPath(path, excludeFilePatterns)) continue;
                if (IsBakFile(path)) continue;        // *.bak 除外

                // ショートカット(.lnk)のリンク先解決と除外・重複ダブ確認
                var targetPath = ResolveShortcutForRegistration(path);
                if (targetPath == null || !File.Exists(targetPath)) continue;
                if (IsBakFile(targetPath)) continue;    // *.bak 除外
                if (IsExcluded(targetPath, excludeFolders)) continue;
                if (IsExcludedFullPath(targetPath, excludeFilePatterns)) continue;
                // Duplicate check against the snapshot plus paths already accepted in this run,
                // compared case-insensitively.
                if (existing.Contains(targetPath)) continue;
                
                existing.Add(targetPath);
                unique.Add(targetPath);
            }

            var total = unique.Count;
            // Nothing to build, or cancelled while enumerating, both produce an empty list with no
            // further progress reports.
            if (total == 0 || token.IsCancellationRequested) return new List<FileItemViewModel>();

            var addedItems = new List<FileItemViewModel>(total);

            if (useMultiThread && Environment.ProcessorCount > 1)
            {
                // Nullable slots: iterations that never ran after cancellation stay null and are
                // dropped when compacting.
                var items = new FileItemViewModel?[total];
                var processedMt = 0;
                // Parallelism is capped by the policy's UI-friendly degree, and the token lets
                // Parallel.For stop starting new iterations.
                var parallelOptions = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree };
                try
                {
                    Parallel.For(0, total, parallelOptions, i =>
                    {
                        // Blocks while paused; passing the token lets a cancel end the wait
                        // instead of hanging.
                        pauseToken?.Wait(token);
                        items[i] = BuildFileItem(unique[i]);
                        // Interlocked increment gives each report a distinct completed count even
                        // though iterations finish out of order.
                        var done = Interlocked.Increment(ref processedMt);
                        progress?.Report(new ReplaceProgress { CompletedFiles = done, TotalFiles = total, CurrentFile = unique[i] });
                    });
                }
                catch (OperationCanceledException) { }

                for (var i = 0; i < total; i++)
                {
                    if (items[i] is null) continue;
                    // Nos are assigned while compacting so they stay consecutive; with base 10 and
                    // slots A, null, C, A gets 11 and C gets 12.
                    items[i]!.No = baseNo + addedItems.Count + 1;
                    addedItems.Add(items[i]!);
                }
            }
            else
            {
                var processed = 0;
                foreach (var path in unique)
                {
                    // A cancel while paused throws from Wait and ends the loop, keeping the items
                    // built so far.
                    try { pauseToken?.Wait(token); } catch (OperationCanceledException) { break; }
                    // Cancellation is checked before each item, so at most the current item
                    // finishes after a cancel.
                    if (token.IsCancellationRequested) break;

                    var item = BuildFileItem(path);
                    item.No = baseNo + addedItems.Count + 1;
                    addedItems.Add(item);
                    processed++;
                    progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = path });
                }
            }

            return addedItems;
        }, token);
    }

    /// <summary>
    /// Builds items for a set of individual file paths; unlike the folder version, filtering runs
    /// on the caller's thread before Task.Run and no shortcut resolution happens here.
    /// </summary>
    internal async Task<List<FileItemViewModel>> AddFilesInternalAsync(
        IEnumerable<string> paths, bool useMultiThread,
        IProgress<ReplaceProgress>? progress = null, CancellationToken token = default, PauseToken? pauseToken = null)
    {
        // A null sequence and a cancelled token both return an empty list.
        if (paths is null)
            return new List<FileItemViewModel>();
            
        if (token.IsCancellationRequested)
            return new List<FileItemViewModel>();

        var existing = new HashSet<string>(
            Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).Select(f => f.FilePath!),
            StringComparer.OrdinalIgnoreCase);
        // Nos continue after the current Files count, as in the folder builders.
        var baseNo = Files.Count;

        // Cancel対応品質: 個別ファイル投入時も条件クエリ系をTask.Run前に一度キャッシュする
        var excludeFolders = SkipExcludedFolders ? LoadExclusionFoldersBestEffort() : Array.Empty<string>();
        var excludeFilePatterns = SkipExcludedFolders ? LoadExclusionFilePatternsBestEffort() : Array.Empty<string>();

        var unique = new List<string>();
        foreach (var path in paths)
        {
            // Only existing files pass; folders and missing paths are skipped silently.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;

            // 除外フォルダ
            if (IsExcluded(path, excludeFolders)) continue;
            // 除外(ファイルパターン)
            if (IsExcludedFullPath(path, excludeFilePatterns)) continue;
            if (IsBakFile(path)) continue;        // *.bak 除外

            // Compared case-insensitively against both listed paths and earlier paths in this
            // call, so "A.txt" and "a.txt" count as one.
            if (existing.Contains(path)) continue;
            existing.Add(path);
            unique.Add(path);
        }

        var total = unique.Count;
        // When everything was filtered out, no worker task is started and no progress is reported.
        if (total == 0) return new List<FileItemViewModel>();

        // Build phase identical to AddFolderInternalAsync: same parallel cap, pause handling,
        // progress counts and compacted numbering.
        return await Task.Run(() =>
        {
            var addedItems = new List<FileItemViewModel>(total);
            
            if (useMultiThread && Environment.ProcessorCount > 1)
            {
                var items = new FileItemViewModel?[total];
                var processedMt = 0;
                var parallelOptions = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = ParallelismPolicy.UiFriendlyDegree };
                try
                {
                    // Unbuilt slots after cancellation stay null and are skipped below, so the
                    // result is partial but consecutively numbered.
                    Parallel.For(0, total, parallelOptions, i =>
                    {
                        pauseToken?.Wait(token);
                        items[i] = BuildFileItem(unique[i]);
                        var done = Interlocked.Increment(ref processedMt);
                        progress?.Report(new ReplaceProgress { CompletedFiles = done, TotalFiles = total, CurrentFile = unique[i] });
                    });
                }
                catch (OperationCanceledException) { }

                for (var i = 0; i < total; i++)
                {
                    if (items[i] is null) continue;
                    items[i]!.No = baseNo + addedItems.Count + 1;
                    addedItems.Add(items[i]!);
                }
            }
            else
            {
                var processed = 0;
                foreach (var path in unique)
                {
                    // Pause and cancel handling mirror the folder builder's sequential loop.
                    try { pauseToken?.Wait(token); } catch (OperationCanceledException) { break; }
                    if (token.IsCancellationRequested) break;

                    var item = BuildFileItem(path);
                    item.No = baseNo + addedItems.Count + 1;
                    addedItems.Add(item);
                    processed++;
                    progress?.Report(new ReplaceProgress { CompletedFiles = processed, TotalFiles = total, CurrentFile = path });
                }
            }

            return addedItems;
        }, token);
    }

    /// <summary>D&D由来のパス群からファイル/フォルダを分解・展開してリストアイテムへ変換します。</summary>
    internal async Task<List<FileItemViewModel>> ProcessDropPathsAsync(
        IReadOnlyList<string> paths, bool useMultiThread,
        IProgress<ReplaceProgress>? progress = null, CancellationToken token = default, PauseToken? pauseToken = null)
    {
        // Expands mixed dropped or picked paths: folders are enumerated, files are taken as they
        // are, and the result holds each file once with consecutive Nos.
        if (paths is null || paths.Count == 0)
            return new List<FileItemViewModel>();
        // An empty input or a cancelled token returns an empty list before the skip counter is
        // reset.
        if (token.IsCancellationRequested)
            return new List<FileItemViewModel>();

        // Ensure we don't stack over multiple runs if hit multiple times (just in case state carried over)
        _pendingShortcutSkipCount = 0;

        // ① ショートカット（.lnk）の事前解決
        // BuildFileItem内の.lnk解決・存在確認判定を以降のステップで揺れないように、リンク先の実在スナップショットとしてここで確定させる。
        var resolvedDirs = new List<string>();
        // Resolution happens once up front, and the target's existence decides whether it is
        // treated as a folder or a file.
        var resolvedFiles = new List<string>();
        foreach (var path in paths)
        {
            // キャンセル要求時は中断
            if (token.IsCancellationRequested) break;
            if (string.IsNullOrEmpty(path)) continue;
            
            var resolved = ResolveShortcutForRegistration(path);
            // A null from the resolver drops that path; a target that is neither an existing
            // folder nor an existing file is dropped by falling through both checks below.
            if (resolved == null) continue;
            
            // リンク先が実在するディレクトリ/ファイルのみ処理
            if (Directory.Exists(resolved))
            {
                resolvedDirs.Add(resolved);
            }
            else if (File.Exists(resolved))
            {
                resolvedFiles.Add(resolved);
            }
        }

        // If nothing dropped still exists, the call ends before snapshotting Files.
        if (resolvedDirs.Count == 0 && resolvedFiles.Count == 0)
            return new List<FileItemViewModel>();

        // ② SeenPathsスナップショット（UIスレッド呼び出し元で確保）
        var seenPaths = new HashSet<string>(
            Files.Where(f => !string.IsNullOrEmpty(f.FilePath)).Select(f => f.FilePath!),
            StringComparer.OrdinalIgnoreCase);
            
        // 既存件数を基準に追加分へ連番Noを付与する
        var baseNo = Files.Count;
        // Items from all folders and files collect here; Files itself is never modified by this
        // method.
        var allItems = new List<FileItemViewModel>();

        // ③ ディレクトリ展開（各フォルダに対しAddFolderInternalAsyncを再利用）
        foreach (var dir in resolvedDirs)
        {
            // Cancellation between folders stops expanding the remaining ones, and the file phase
            // below is skipped too.
            if (token.IsCancellationRequested) break;
            // Each folder call snapshots Files itself, so it cannot see items found in earlier
            // dropped folders; the seenPaths check below removes those cross-folder duplicates,
            // such as when a folder and its subfolder are both dropped.
            var items = await AddFolderInternalAsync(dir, useMultiThread, progress, token, pauseToken);
            foreach (var item in items)
            {
                if (item.FilePath != null && !seenPaths.Contains(item.FilePath))
                {
                    seenPaths.Add(item.FilePath);
                    // The folder builder's own Nos are overwritten so numbering runs continuously
                    // across all folders and then the files.
                    item.No = baseNo + allItems.Count + 1;
                    allItems.Add(item);
                }
            }
        }

        // ④ 個別ファイル解析
        if (resolvedFiles.Count > 0 && !token.IsCancellationRequested)
        {
            // Individual files are handled after all folders, so a file also found inside a
            // dropped folder keeps the folder's item and its No.
            var items = await AddFilesInternalAsync(resolvedFiles, useMultiThread, progress, token, pauseToken);
            foreach (var item in items)
            {
                // Same cross-source duplicate check, so a file listed both directly and through a
                // folder appears once.
                if (item.FilePath != null && !seenPaths.Contains(item.FilePath))
                {
                    seenPaths.Add(item.FilePath);
                    item.No = baseNo + allItems.Count + 1;
                    allItems.Add(item);
                }
            }
        }

        // May be partial after cancellation; the calling command appends it to Files.
        return allItems;
    }
}
