/*
 * Implements the file list's context menu commands: restoring a file from its backup, removing a
 * row, checking, unchecking or inverting every row, and exporting or importing the list as CSV.
 * Each command uses the explicit target or falls back to SelectedFile, asks for confirmation
 * through ConfirmRequestedAsync when that handler is set, does the work, and then reports through
 * status bar keys and, when a desktop main window exists, a message dialog. Both CSV commands run
 * their work on a background task while a modal WaitWindow shows progress. A cancellation source
 * is wired to the wait model's cancel event, and outcomes are read only after the work task has
 * been awaited.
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
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.App.Views;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The CommunityToolkit generator exposes this as a command that the context menu can bind to.
    /// A false result from BackupService.Restore is treated as the backup being missing, not as an
    /// error. An exception is captured instead of rethrown, so the row update and the user feedback
    /// still run.
    /// </summary>
    [RelayCommand]
    private async Task ContextRestoreSelected(FileItemViewModel? target)
    {
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Loc.Instance["MainWindow.Validate.FileLabel.Text"])) return;

        var settings = await LoadSettingsSafelyAsync();
        // The confirmation prompt is shown only when the settings loaded and ConfirmRestoration is
        // on. If the settings come back null, the restore goes ahead without asking.
        if (settings != null && settings.General.ConfirmRestoration && ConfirmRequestedAsync != null)
        {
            var confirmed = await ConfirmRequestedAsync(Loc.Instance["MainWindow.SingleRestore.Confirm.Text"]);
            if (!confirmed)
            {
                return;
            }
        }

        var restored = false;
        var skipped = false;
        var failed = false;
        string? failMessage = null;
        // These start as empty strings, so ApplyRestoreItemResult receives empty labels when no
        // restore took place.
        string? newEncodingName = string.Empty;
        string? newLineEnding = string.Empty;
        var newIsBinary = false;
        var newEncodingOrigin = default(EncodingLabelOrigin);

        try
        {
            // The null-forgiving operator is backed by ValidateFileTarget, which returned false
            // for a null target.
            restored = BackupService.Restore(target!.FilePath);
            if (restored)
            {
                // The restored content can differ from what was on disk, so encoding, line ending
                // and binary state are detected again from the file.
                var (encodingName, lineEndingLabel, isBinary, encodingOrigin) = RedetectFileEncodingAndLineEnding(target.FilePath);
                newEncodingName = encodingName;
                newLineEnding = lineEndingLabel;
                newIsBinary = isBinary;
                newEncodingOrigin = encodingOrigin;
            }
            else
            {
                skipped = true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "ContextRestoreSelected", target?.FilePath ?? string.Empty);
            failed = true;
            failMessage = ex.Message;
        }

        // This runs for success, skip and failure alike, so the row always reflects the latest
        // attempt.
        ApplyRestoreItemResult(target!, restored, skipped, failed, failMessage, newEncodingName, newLineEnding, newIsBinary, newEncodingOrigin);

        if (failed)
        {
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.SingleRestore.Status.Failed.Format", failMessage!);
            await ShowWarningDialogAsync(string.Format(Loc.Instance["MainWindow.SingleRestore.Status.Failed.Format"], failMessage!), Loc.Instance["MainWindow.SingleRestore.Title.Text"]);
        }
        else if (skipped)
        {
            await ShowWarningDialogAsync(string.Format(Loc.Instance["MsgBox.Main.BackupNotFoundForRestore.Format"], Path.GetFileName(target!.FilePath)), Loc.Instance["MainWindow.SingleRestore.Title.Text"]);
            // When the backup is missing, the warning dialog comes before the status message,
            // which is the reverse of the failure branch above.
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.SingleRestore.Status.NoBackup.Format", Path.GetFileName(target!.FilePath));
        }
        else
        {
            SetStatusLoc("MainWindow.SingleRestore.Status.Done.Text");
            // The preview is refreshed only after a real restore, because only then did the file
            // contents change.
            UpdatePreview();
            RequestDynamicColumns([], true);
        }
    }

    /// <summary>
    /// Only the in-memory Files collection is changed. This method does nothing to the file on
    /// disk.
    /// </summary>
    [RelayCommand]
    private async Task ContextRemoveSelected(FileItemViewModel? target)
    {
        target ??= SelectedFile;
        if (target == null)
        {
            SetStatusLoc("Status.Main.NoFileForRemoval.Text");
            return;
        }

        if (AppServices.ConfirmDeleteEnabled && ConfirmRequestedAsync != null)
        {
            var fileName = System.IO.Path.GetFileName(target.FilePath ?? string.Empty);
            var message = string.Format(Loc.Instance["MainWindow.RemoveFromList.Confirm.Format"], fileName);
            var confirmed = await ConfirmRequestedAsync(message);
            if (!confirmed)
            {
                SetStatusLoc("Status.Common.RemoveCancelled.Text");
                return;
            }
        }

        Files.Remove(target);
        // Rows are renumbered from 1 so No stays contiguous. For example, removing row 2 of 4
        // leaves the rows numbered 1, 2 and 3.
        for (var i = 0; i < Files.Count; i++)
        {
            Files[i].No = i + 1;
        }
        SetStatusLoc("Status.Main.RemovedFromList.Format", System.IO.Path.GetFileName(target.FilePath ?? string.Empty));
    }

    [RelayCommand]
    private async Task ContextExportFileListCsv()
    {
        // An empty list is reported with a dialog when a desktop main window exists, and otherwise
        // only through the status bar.
        if (Files.Count == 0)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life &&
                life.MainWindow != null)
            {
                await MessageDialog.ShowAsync(
                    life.MainWindow,
                    Loc.Instance["MsgBox.CsvExport.EmptyFileList.Text"],
                    Loc.Instance["MsgBox.Main.CsvExport.Title.Text"],
                    MessageDialogIcon.Warning);
            }
            else
            {
                SetStatusLocLevel(StatusLevel.Warning, "MainWindow.CsvExport.Status.NoFiles.Text");
            }
            return;
        }

        // RequestSaveCsvFile is the view's file picker hook. Without it there is no way to choose
        // a destination.
        if (RequestSaveCsvFile == null)
        {
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.Csv.Status.PickerNotWired.Text");
            return;
        }

        var path = await RequestSaveCsvFile(Loc.Instance["MainWindow.CsvExport.DefaultFileName.Text"]);
        // A null path means the picker was dismissed, so the method returns without a status
        // message.
        if (path == null) return;

        // ファイルリストのスナップショット（プログレス中に変更されても影響を受けない）
        var snapshot = Files.ToList();
        var total = snapshot.Count;
        var written = 0;

        var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window != null)
        {
            var waitVm = new WaitViewModel
            {
                IsCancelVisible = true,
                Title = Loc.Instance["MainWindow.CsvExport.Title.Text"]
            };
            var waitWin = new WaitWindow { DataContext = waitVm };
            using var cts = new System.Threading.CancellationTokenSource();
            // Cancelling from the wait window trips the token that is passed into the writer.
            waitVm.CancelRequested += () => cts.Cancel();
            var progress = waitVm.CreateProgress();

            waitVm.Start();
            waitVm.Message = Loc.Instance["MainWindow.CsvExport.WaitMessage.Text"];

            Exception? error = null;
            // The write runs on the thread pool, so ShowDialog below can keep the UI responsive.
            // RequestComplete sits in the finally block so the wait model is signalled whether the
            // write finishes, is cancelled or throws.
            var workTask = Task.Run(async () =>
            {
                try
                {
                    // written is assigned only when the write returns normally. After a
                    // cancellation or exception it keeps its initial 0.
                    written = await WriteFileListCsvAsync(path, snapshot, progress, cts.Token, waitVm.PauseToken);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    error = ex;
                    ErrorReporter.Report(ex, "ContextExportFileListCsv", path);
                }
                finally
                {
                    waitVm.RequestComplete();
                }
            });

            // ShowDialog returns when the wait window closes. The work task is then awaited with a
            // blanket catch, because its failures are already held in error.
            await waitWin.ShowDialog(window);
            try { await workTask; } catch { }

            // Outcomes are checked in order: a captured exception first, then a cancel request,
            // then success with the written row count.
            if (error != null)
            {
                SetStatusLocLevel(StatusLevel.Error, "MainWindow.CsvExport.Status.Error.Format", error.Message);
                await MessageDialog.ShowAsync(window,
                    string.Format(Loc.Instance["MainWindow.CsvExport.MsgBox.Error.Format"],
                        error.Message, written, total),
                    Loc.Instance["MainWindow.CsvExport.Title.Text"],
                    MessageDialogIcon.Error);
            }
            else if (waitVm.IsCancelRequested)
            {
                SetStatusLoc("MainWindow.CsvExport.Status.Cancelled.Format", written, total);
            }
            else
            {
                SetStatusLoc("MainWindow.CsvExport.Status.Done.Format", written);
            }
        }
        else
        {
            // ウィンドウがない場合（テスト環境等）はプログレスなしで実行
            try
            {
                // Without a window there is no progress, pause or cancel, and any exception goes
                // straight to the catch below.
                written = await WriteFileListCsvAsync(path, snapshot);
                SetStatusLoc("MainWindow.CsvExport.Status.Done.Format", written);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, "ContextExportFileListCsv", path);
                SetStatusLocLevel(StatusLevel.Error, "MainWindow.CsvExport.Status.Error.Format", ex.Message);
            }
        }
    }

    // The file list CSV is written by WriteFileListCsvCoreAsync: the columns of the list, then one per pattern.
    internal Task<int> WriteFileListCsvAsync(
        string path,
        IList<FileItemViewModel> snapshot,
        IProgress<ReplaceProgress>? progress = null,
        CancellationToken token = default,
        PauseToken? pauseToken = null)
        => WriteFileListCsvCoreAsync(snapshot, path, pauseToken, token, progress);

    /// <summary>
    /// Parsing runs in the background. Parsed items are added to Files only after the work task is
    /// awaited, so the list is not touched from the worker thread.
    /// </summary>
    [RelayCommand]
    private async Task ContextImportFileListCsv()
    {
        if (RequestOpenCsvFile == null)
        {
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.Csv.Status.PickerNotWired.Text");
            return;
        }
        var path = await RequestOpenCsvFile();
        if (path == null) return;

        // Interactive mode depends on a running Avalonia application, not on a main window. With
        // no main window the dialog is skipped, but the background task is still used and awaited.
        var isInteractive = Application.Current != null;
        var builtItems = new List<FileItemViewModel>();
        var rowsTotal = 0;
        Exception? error = null;
        bool wasCancelled = false;

        if (isInteractive)
        {
            var waitVm = new WaitViewModel
            {
                IsCancelVisible = true,
                Title = Loc.Instance["MainWindow.CsvImport.Title.Text"]
            };
            var waitWin = new WaitWindow { DataContext = waitVm };
            using var cts = new CancellationTokenSource();
            waitVm.CancelRequested += () => cts.Cancel();
            var progress = waitVm.CreateProgress();

            waitVm.Start();
            var workTask = Task.Run(async () =>
            {
                try
                {
                    var (items, total) = await ImportFileListCsvAsync(path, progress, cts.Token, waitVm.PauseToken);
                    // These captured locals are written on the worker thread and read only after
                    // await workTask below.
                    builtItems = items;
                    rowsTotal = total;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    waitVm.RequestComplete();
                }
            });
            var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (window != null)
            {
                await waitWin.ShowDialog(window);
            }
            try { await workTask; } catch { }
            // The cancel flag is read from the wait model, not from the token, because a caught
            // OperationCanceledException leaves no other trace.
            wasCancelled = waitVm.IsCancelRequested;
        }
        else
        {
            try
            {
                (builtItems, rowsTotal) = await ImportFileListCsvAsync(path);
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }

        // Items are added even when an error is reported below, since builtItems keeps whatever
        // was assigned before the failure.
        foreach (var item in builtItems) Files.Add(item);
        // The large-list warning is re-evaluated only when the list actually grew.
        if (builtItems.Count > 0) UpdateLargeListWarning();
        var mw = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        if (error != null)
        {
            ErrorReporter.Report(error, "ContextImportFileListCsv", path);
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.CsvImport.Status.Error.Format", error.Message);
            if (mw != null)
                await MessageDialog.ShowAsync(mw,
                    string.Format(Loc.Instance["MainWindow.CsvImport.MsgBox.Error.Format"], error.Message),
                    Loc.Instance["MainWindow.CsvImport.Title.Text"],
                    MessageDialogIcon.Error);
        }
        else if (wasCancelled)
        {
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.CsvImport.Status.Cancelled.Format", builtItems.Count);
        }
        else if (rowsTotal == 0)
        {
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.CsvImport.Status.NoPaths.Format", path);
            if (mw != null)
                await MessageDialog.ShowAsync(mw,
                    string.Format(Loc.Instance["MainWindow.CsvImport.MsgBox.NoPaths.Format"], path),
                    Loc.Instance["MainWindow.CsvImport.Title.Text"],
                    MessageDialogIcon.Warning);
        }
        else
        {
            SetStatusLoc("MainWindow.CsvImport.Status.Done.Format", builtItems.Count);
            var warnCount = builtItems.Count(it => it.State == FileItemState.Warn);
            var errCount = builtItems.Count(it => it.State == FileItemState.Error);
        }
    }

    // The rows are read by ReadCsvFilesCore, which skips excluded, backup and already listed files.
    internal async Task<(List<FileItemViewModel> Items, int RowsTotal)> ImportFileListCsvAsync(
        string path,
        IProgress<ReplaceProgress>? progress = null,
        CancellationToken token = default,
        PauseToken? pauseToken = null)
    {
        // The arguments are passed to ReadCsvFilesCore in its own order: token, pause token, then
        // progress.
        var (items, total) = await ReadCsvFilesCore(path, token, pauseToken, progress);
        return (items, total);
    }
    /// <summary>
    /// CSV ファイルリストの行を (path, checked) のペアにパースする。
    /// 先頭行はヘッダーとして読み飛ばし、空行や列の足りない行はスキップする。
    /// </summary>
    /// <param name="text">CSV 全体。改行は \n・\r\n・\r のいずれに対しても動く。</param>
    internal static IReadOnlyList<(string PathText, bool Checked)> ParseFileListCsvRows(string text)
    {
        var rows = new List<(string PathText, bool Checked)>();
        if (string.IsNullOrEmpty(text)) return rows;
        // "\r\n" is replaced before "\r". Reversing the order would turn each CRLF into two line
        // breaks and add a blank line after every row.
        var lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Index 0 is the header row, and blank or whitespace-only lines carry no data.
            if (i == 0 || string.IsNullOrWhiteSpace(line)) continue;

            var cells = ParseCsvLine(line);
            // Column 0 holds the check state and column 2 the path, so rows with fewer than three
            // cells are dropped.
            if (cells.Count < 3) continue;

            var filePath = cells[2];

            // Only the text OFF, after trimming and ignoring case, unchecks a row. For example,
            // "OFF","1","C:\a.txt" gives (C:\a.txt, false), while an empty or any other first cell
            // gives true.
            rows.Add((filePath, !string.Equals((cells[0] ?? string.Empty).Trim(), "OFF", StringComparison.OrdinalIgnoreCase)));
        }

        return rows;
    }

    /// <summary>
    /// A two-state scanner splits one line on commas outside quotes. Inside quotes, a doubled quote
    /// yields one literal quote and a single quote ends quoting. For example, "a,b","c""d",e gives
    /// the cells a,b then c"d then e.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var cells = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuote = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuote = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else
            {
                if (c == ',')
                {
                    cells.Add(sb.ToString());
                    sb.Clear();
                }
                else if (c == '"')
                {
                    // A quote outside quoted mode is dropped and starts quoting. Text after a
                    // closing quote is therefore appended to the same cell, as in "ab"cd becoming
                    // abcd.
                    inQuote = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
        }
        // The last cell is always added. An empty line yields one empty cell, and a trailing comma
        // yields a trailing empty cell.
        cells.Add(sb.ToString());
        return cells;
    }

    /// <summary>
    /// Every cell is wrapped in quotes with inner quotes doubled, and null is written as an empty
    /// cell. For example, say "hi" becomes "say ""hi""". Rows end with CRLF, and ParseCsvLine reads
    /// the output back unchanged.
    /// </summary>
    private static void AppendCsvLine(System.Text.StringBuilder sb, params string[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"');
            sb.Append((cells[i] ?? string.Empty).Replace("\"", "\"\""));
            sb.Append('"');
        }
        sb.Append("\r\n");
    }

    [RelayCommand]
    private void ContextCheckAll()
    {
        foreach (var file in Files)
            file.IsSelected = true;
        // The status shows the total row count, whether or not a row was already checked.
        SetStatusLoc("Status.Main.AllChecked.Format", Files.Count);
    }

    [RelayCommand]
    private void ContextUncheckAll()
    {
        foreach (var file in Files)
            file.IsSelected = false;
        SetStatusLoc("Status.Main.AllUnchecked.Format", Files.Count);
    }

    [RelayCommand]
    private void ContextInvertCheck()
    {
        // Each row's flag is flipped on its own, so checked rows become unchecked and unchecked
        // rows become checked.
        foreach (var file in Files)
            file.IsSelected = !file.IsSelected;
        SetStatusLoc("Status.Main.AllChecksInverted.Text");
    }

    /// <summary>
    /// 右クリックメニューに渡されたターゲットファイルを検証する。
    /// </summary>
    private bool ValidateFileTarget(FileItemViewModel? target, string label)
    {
        // A null target and an empty path both give the not-selected message. Failure here only
        // sets the status bar and shows no dialog.
        if (target == null || string.IsNullOrEmpty(target.FilePath))
        {
            SetStatusLoc("Status.Main.LabelNotSelected.Format", label);
            return false;
        }
        // The path must exist on disk now, because the row may refer to a file that was moved or
        // deleted after it was listed.
        if (!File.Exists(target.FilePath))
        {
            SetStatusLoc("Status.Main.LabelNotFound.Format", label, target.FilePath);
            return false;
        }
        return true;
    }

    /// <summary>
    /// 右クリックのターゲットのバックアップを検証し、有効ならバックアップパスを返す。
    /// 無効な場合は理由をダイアログ表示＆ステータスバー表示して false を返す。
    /// </summary>
    private async Task<(bool IsValid, string BakPath)> ValidateBackupTargetAsync(FileItemViewModel? target, string? operationLabel = null)
    {
        operationLabel ??= Loc.Instance["MainWindow.Validate.BackupOpLabel.Text"];
        if (target == null || string.IsNullOrEmpty(target.FilePath))
        {
            var msg = Loc.Instance["MainWindow.Validate.NoFileSelected.Text"];
            await ShowWarningDialogAsync(msg, operationLabel);
            SetStatus(msg, StatusLevel.Warning);
            return (false, string.Empty);
        }

        // The backup sits next to the file with .bak appended, so C:\a.txt is checked as
        // C:\a.txt.bak.
        var bakPath = target.FilePath + ".bak";
        if (!File.Exists(bakPath))
        {
            await ShowWarningDialogAsync(
                string.Format(Loc.Instance["MsgBox.Main.BackupNotFoundForOp.Format"], Path.GetFileName(target.FilePath)),
                operationLabel);
            // The dialog names the original file, while the status message names the .bak file.
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.Validate.BackupNotFound.Format", Path.GetFileName(bakPath));
            return (false, string.Empty);
        }

        return (true, bakPath);
    }

    /// <summary>
    /// 警告ダイアログを表示する（ShowMessage の Warning アイコン版）。
    /// </summary>
    private static async Task ShowWarningDialogAsync(string message, string title)
    {
        // Without a desktop main window the warning is silently dropped, so callers also set a
        // status message.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window != null)
            await MessageDialog.ShowAsync(window, message, title, MessageDialogIcon.Warning);
    }

    /// <summary>
    /// The backup is copied into the temp folder with the original file's extension instead of
    /// .bak. For example, report.txt.bak becomes report_backup_&lt;timestamp&gt;_&lt;guid&gt;.txt.
    /// The GUID keeps names distinct within the same second, and File.Copy without overwrite would
    /// throw on a clash.
    /// </summary>
    private string? CreateBackupDummyCopy(string bakPath, string originalPath)
    {
        try
        {
            var ext = Path.GetExtension(originalPath);
            var baseName = Path.GetFileNameWithoutExtension(originalPath);
            var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
            string newName = $"{baseName}_backup_{ts}_{Guid.NewGuid():N}{ext}";
            string tmpPath = Path.Combine(Path.GetTempPath(), newName);
            File.Copy(bakPath, tmpPath);
            // The temp copy is registered with TempFileRegistry, the app's tracker for temporary
            // files.
            AppServices.TempFileRegistry.Register(tmpPath);
            return tmpPath;
        }
        catch (Exception ex)
        {
            // On any failure the error is reported, the status bar shows the message, and null
            // tells the caller no copy exists.
            ErrorReporter.Report(ex, "CreateBackupDummyCopy", bakPath + " -> " + originalPath);
            SetStatusLoc("Status.Main.BackupDummyCopyFailed.Format", ex.Message);
            return null;
        }
    }
}
