/*
 * Implements the main window's commands for comparing a file with its ".bak" sibling, opening a
 * file or its backup in built-in windows or external programs, and making a single backup. Most
 * commands follow one path: a null target falls back to SelectedFile, the target is validated, and
 * then the code either calls AppServices.Platform to launch something or builds a view model and
 * window. Shared state is SelectedFile, Files and ReplaceHiddenFiles, while settings are loaded
 * fresh on each call. Failures are reported and shown in the status bar, with a dialog as well
 * only when a classic desktop main window exists. CanExecute predicates reuse
 * CanCompareWithBackupCore and CanContextOpenFileInGarbeNex.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Launches the external diff tool named in settings on the file and its backup. Checks run in
    /// a fixed order: file, backup, settings, tool path set, tool path present, platform service.
    /// The first check that fails shows a dialog (only if a main window exists), sets the status
    /// and returns.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompareWithBackupExternal))]
    private async Task CompareWithBackup(FileItemViewModel? target)
    {
        var label = Localization.Loc.Instance["MainWindow.Compare.Label.Text"];
        // The main window comes from the classic desktop lifetime and is null under any other
        // lifetime; dialogs are then skipped, but the status line is still set.
        var window = (Avalonia.Application.Current?.ApplicationLifetime
                        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        // A null parameter means the command was invoked without one, so the selected row is used.
        target ??= SelectedFile;
        // The checks are repeated here because CanExecute was evaluated earlier, and the file may
        // have been deleted since then.
        if (target == null || string.IsNullOrEmpty(target.FilePath) || !File.Exists(target.FilePath))
        {
            var msg = Localization.Loc.Instance["MainWindow.Compare.MsgBox.NoFileSelected.Text"];
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Warning, false);
            }
            SetStatus(msg, StatusLevel.Warning);
            return;
        }

        // Backups follow the fixed naming rule "<path>.bak", for example C:\a\b.txt gives
        // C:\a\b.txt.bak. CanCompareWithBackupCore uses the same rule.
        var bakPath = target.FilePath + ".bak";
        if (!File.Exists(bakPath))
        {
            var msg = Localization.Loc.Instance["MainWindow.Compare.MsgBox.NoBackup.Text"];
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Warning, false);
            }
            SetStatus(msg, StatusLevel.Warning);
            return;
        }

        // A null result from the settings loader is treated as a load failure and shown as an
        // error, not a warning.
        var settings = await LoadSettingsSafelyAsync();
        if (settings == null)
        {
            var msg = Localization.Loc.Instance["MainWindow.Compare.MsgBox.SettingsLoadFailed.Text"];
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Error, false);
            }
            SetStatus(msg, StatusLevel.Error);
            return;
        }

        // An empty path means no tool is configured. A configured path that does not exist is
        // handled separately by the next check, with its own message.
        var toolPath = settings.ExternalApps.FileCompareToolPath;
        if (string.IsNullOrEmpty(toolPath))
        {
            var msg = Localization.Loc.Instance["MainWindow.Compare.MsgBox.DiffToolPathNotSet.Text"];
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Warning, false);
            }
            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.Compare.Status.PathNotSet.Text");
            return;
        }

        // 指定パスが存在しないときログを残して警告。代替実行はしない
        if (ExternalAppPathPolicy.IsMissingSpecifiedPath(toolPath))
        {
            var msg = string.Format(Localization.Loc.Instance["MsgBox.Main.DiffToolNotFound.Format"],
                toolPath);
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Error, false);
            }
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.Compare.Status.NotFound.Format", toolPath);
            return;
        }

        // The platform service is checked last, so configuration problems are reported before a
        // missing service.
        if (AppServices.Platform == null)
        {
            var msg = Localization.Loc.Instance["Common.MsgBox.PlatformServiceUnavailable.Text"];
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Error, false);
            }
            SetStatus(msg, StatusLevel.Error);
            return;
        }

        try
        {
            // The argument order is fixed: the current file first, then the backup.
            AppServices.Platform.LaunchExternalProcess(toolPath,
                new[] { target.FilePath, bakPath });
            // The status is set only after the launch call returns; if the launch throws, the
            // catch block replaces this with an error status.
            SetStatusLoc("MainWindow.Compare.Status.Comparing.Format",
                Path.GetFileName(target.FilePath));
        }
        catch (Exception ex)
        {
            // The tool and file paths go into the report for diagnosis; the user sees only the
            // exception message inside the localized text.
            ErrorReporter.Report(ex, nameof(CompareWithBackup), $"tool={toolPath} file={target.FilePath}");
            var msg = string.Format(Localization.Loc.Instance["MsgBox.Main.DiffToolLaunchFailed.Format"],
                ex.Message);
            if (window != null)
            {
                await MessageDialog.ShowAsync(window, msg, label,
                    MessageDialogIcon.Error, false);
            }
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.Compare.Status.LaunchFailed.Format",
                ex.Message);
        }
    }

    /// <summary>Can Compare WithBackup Core</summary>
    internal bool CanCompareWithBackupCore(FileItemViewModel? target)
    {
        // Returns true only when the target has a non-empty path, that file exists and
        // "<path>.bak" exists. Each call touches the disk, so every CanExecute evaluation checks
        // the file system.
        if (target == null || string.IsNullOrEmpty(target.FilePath) || !File.Exists(target.FilePath))
        {
            return false;
        }
        return File.Exists(target.FilePath + ".bak");
    }

    /// <summary>
    /// Falls back to SelectedFile in the same way as the command body, so an invocation without a
    /// parameter is enabled according to the current selection.
    /// </summary>
    private bool CanCompareWithBackupExternal(FileItemViewModel? target)
        => CanCompareWithBackupCore(target ?? SelectedFile);

    /// <summary>TextSSで差分表示</summary>
    [RelayCommand(CanExecute = nameof(CanCompareWithBackupInGarbeNex))]
    private async Task CompareWithBackupInGarbeNex(FileItemViewModel? target)
    {
        // Unlike the external variant, this command returns silently when there is nothing to
        // compare and shows no dialog.
        target ??= SelectedFile;
        if (!CanCompareWithBackupCore(target))
        {
            return;
        }

        var owner = (Avalonia.Application.Current?.ApplicationLifetime
                      as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // When ReplaceHiddenFiles is off and the file is hidden or a system file, the compare
        // window gets a read-only flag and a warning is shown first. target is non-null here
        // because CanCompareWithBackupCore rejects null.
        var hiddenReadOnly = !ReplaceHiddenFiles && target!.IsHiddenOrSystem;
        if (hiddenReadOnly && owner != null)
        {
            await MessageDialog.ShowAsync(owner,
                Localization.Loc.Instance["MsgBox.Main.OpenHiddenReadOnly.Text"],
                Localization.Loc.Instance["FileCompareWindow.DlgTitle.Text"],
                MessageDialogIcon.Warning);
        }

        // Settings are loaded by blocking on Task.Run. Running LoadAsync on the thread pool keeps
        // its continuations off the UI context, which GetResult would otherwise block. A missing
        // repository yields null settings, and null fonts are passed on.
        var settings = Task.Run(async () =>
        {
            var repo = AppServices.SettingsRepository;
            return repo == null ? null : await repo.LoadAsync();
        }).GetAwaiter().GetResult();

        var vm = new FileCompareViewModel();
        vm.ApplyFontsSettings(settings?.Fonts);
        // The load request is stored on the view model rather than carried out here: path,
        // edit-target kind, binary flag and the read-only flag.
        vm.PendingLoad = (target!.FilePath!, target.EditTarget, target.IsBinary, hiddenReadOnly);
        // The compare window can step to the previous or next comparable entry of the main list.
        // Each step moves the main selection and re-evaluates the selected-file compare command.
        vm.FindAdjacentComparable = FindAdjacentComparable;
        vm.FileNavigated = item =>
        {
            SelectedFile = item;
            NotifyCompareCanExecuteChanged();
        };
        // If the file about to be saved is the one selected in the main list, the in-process
        // preview is released first, through the same call the binary editor branch uses before
        // opening a file.
        vm.BeforeSave += () =>
        {
            if (SelectedFile?.FilePath == vm.FilePath)
            {
                RequestBinaryPreview?.Invoke(null);
            }
        };
        // After a save, the list entry is found by case-insensitive path, and its encoding, line
        // ending, kind and size are re-detected. The preview URL is refreshed even when no entry
        // matched.
        vm.Saved += () =>
        {
            var item = Files.FirstOrDefault(f =>
                string.Equals(f.FilePath, vm.FilePath, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                RefreshAfterExternalEdit(item);
            }
            RefreshPreviewUrl();
        };

        // The window is modeless, so several compare windows can be open at once. Placement and
        // activation are handed to helpers that receive the owner, which may be null.
        var window = new FileCompareWindow { DataContext = vm };
        Services.WindowPlacementHelper.CopyPlacementFrom(window, owner);
        Services.WindowActivationHelper.ActivateAppWindowWhenClosed(window, owner);
        window.Show();
    }

    private bool CanCompareWithBackupInGarbeNex(FileItemViewModel? target)
        => CanCompareWithBackupCore(target ?? SelectedFile);

    /// <summary>Compare Selected FileWithBackup</summary>
    [RelayCommand(CanExecute = nameof(CanCompareSelectedFileWithBackup))]
    private async Task CompareSelectedFileWithBackup() => await CompareWithBackupInGarbeNex(SelectedFile);

    /// <summary>Can Compare Selected FileWithBackup</summary>
    private bool CanCompareSelectedFileWithBackup()
        => Files.Count > 0 && SelectedFile != null && CanCompareWithBackupCore(SelectedFile);

    /// <summary>Notify Compare Can Execute Changed</summary>
    internal void NotifyCompareCanExecuteChanged() =>
        CompareSelectedFileWithBackupCommand.NotifyCanExecuteChanged();

    /// <summary>一覧で前後方向にある比較可能な項目を探す。見つからなければ null</summary>
    internal FileItemViewModel? FindAdjacentComparable(string currentPath, int direction)
    {
        // First finds the index of currentPath by case-insensitive match, then walks in steps of
        // direction and returns the first entry that has both the file and its backup. With Files
        // [a,b,c,d], current b and direction +1, it checks c, then d; with direction -1 it checks
        // only a.
        var idx = -1;
        for (int i = 0; i < Files.Count; i++)
        {
            if (string.Equals(Files[i].FilePath, currentPath, StringComparison.OrdinalIgnoreCase))
            {
                idx = i;
                break;
            }
        }
        // If the current path is no longer in the list, there is no position to step from, so the
        // result is null.
        if (idx < 0)
        {
            return null;
        }
        for (int i = idx + direction; i >= 0 && i < Files.Count; i += direction)
        {
            var c = Files[i];
            if (CanCompareWithBackupCore(c))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>TextSSで開く</summary>
    /// <param name="target">対象ファイルの ViewModel（null なら選択中の項目）</param>
    [RelayCommand(CanExecute = nameof(CanContextOpenFileInGarbeNex))]
    private async Task ContextOpenFileInGarbeNex(FileItemViewModel? target)
    {
        // The route decides between the editor and the text viewer. The read-only flag given to
        // the viewer is computed from ReplaceHiddenFiles and the hidden or system attribute, not
        // from the route.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }

        var route = DecideOpenFileRoute(target!);
        if (route == OpenFileRoute.EditWindow)
        {
            await OpenEditWindowCoreAsync(target!);
            return;
        }
        // The warning appears for the hidden fallback route, and also for hidden text-target files
        // that are not binary. For example, a hidden Text-target file flagged binary gets no
        // warning, yet it still opens read-only.
        if (route == OpenFileRoute.TextViewerHiddenFallback
            || (!ReplaceHiddenFiles && target!.IsHiddenOrSystem && !target.IsBinary))
        {
            var owner = (Avalonia.Application.Current?.ApplicationLifetime
                          as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (owner != null)
            {
                await MessageDialog.ShowAsync(owner,
                    Localization.Loc.Instance["MsgBox.Main.OpenHiddenReadOnly.Text"],
                    Localization.Loc.Instance["TextWindow.DlgTitle.Text"],
                    MessageDialogIcon.Warning);
            }
        }
        OpenTextViewerCore(target!, !ReplaceHiddenFiles && target!.IsHiddenOrSystem);
    }

    /// <summary>
    /// Disabled only when the target, or the selection, is flagged as unviewable media. A null
    /// target gives true (null != true), which leaves the command enabled; ValidateFileTarget then
    /// deals with the missing file.
    /// </summary>
    private bool CanContextOpenFileInGarbeNex(FileItemViewModel? target)
    {
        var t = target ?? SelectedFile;
        return t?.IsUnviewableMedia != true;
    }

    /// <summary>
    /// Outcome of DecideOpenFileRoute, used by ContextOpenFileInGarbeNex.
    /// </summary>
    internal enum OpenFileRoute
    {
        EditWindow,
        TextViewer,
        TextViewerHiddenFallback,
    }

    /// <summary>
    /// The order matters: a Text edit target always goes to the viewer, whether hidden or not.
    /// Other kinds of hidden or system files go to the viewer while ReplaceHiddenFiles is off.
    /// Everything else goes to the editor. For example, a hidden Binary file with
    /// ReplaceHiddenFiles off gives TextViewerHiddenFallback.
    /// </summary>
    internal OpenFileRoute DecideOpenFileRoute(FileItemViewModel target)
    {
        if (target.EditTarget == EditTargetKind.Text)
        {
            return OpenFileRoute.TextViewer;
        }
        if (!ReplaceHiddenFiles && target.IsHiddenOrSystem)
        {
            return OpenFileRoute.TextViewerHiddenFallback;
        }
        return OpenFileRoute.EditWindow;
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectedFile))]
    private async Task OpenSelectedFile() => await ContextOpenFileInGarbeNex(SelectedFile);

    /// <summary>
    /// Adds the same non-empty-list and selection conditions as the selected-file compare command.
    /// </summary>
    private bool CanOpenSelectedFile()
        => Files.Count > 0 && SelectedFile != null && CanContextOpenFileInGarbeNex(SelectedFile);

    /// <summary>
    /// Opens a modal editor for Media or Binary targets and does nothing for any other kind. Here
    /// settings are awaited instead of blocked on, and they are used only for fonts.
    /// </summary>
    private async Task OpenEditWindowCoreAsync(FileItemViewModel target)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
                        as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var settings = await Task.Run(async () =>
        {
            var repo = AppServices.SettingsRepository;
            return repo == null ? null : await repo.LoadAsync();
        });

        switch (target.EditTarget)
        {
            case EditTargetKind.Media:
                {
                    MediaEditViewModel vm;
                    // If the file cannot be loaded, the error is reported, a user-facing message
                    // converted by MediaReplacer is shown, and no window is opened.
                    try { vm = MediaEditViewModel.Load(target.FilePath!); }
                    catch (Exception exMedia)
                    {
                        ErrorReporter.Report(exMedia, "MediaEditLoad", target.FilePath ?? string.Empty);
                        if (owner != null)
                        {
                            await MessageDialog.ShowAsync(owner,
                                GarbeNex.Core.Engine.Media.MediaReplacer.ToUserMessage(exMedia),
                                Localization.Loc.Instance["MediaEditWindow.DlgTitle.Text"],
                                MessageDialogIcon.Error);
                        }
                        return;
                    }
                    var win = new GarbeNex.App.Views.MediaEditWindow { DataContext = vm };
                    win.ApplyFonts(settings?.Fonts);
                    GarbeNex.App.Services.WindowPlacementHelper.CopyPlacementFrom(win, owner);
                    if (owner != null)
                    {
                        // With an owner the dialog is awaited, so SavedSuccessfully is read after
                        // the window has closed.
                        await win.ShowDialog(owner);
                    }
                    else
                    {
                        win.Show();
                    }
                    if (win.SavedSuccessfully)
                    {
                        RefreshAfterExternalEdit(target);
                    }
                    break;
                }
            case EditTargetKind.Binary:
                {
                    // 編集ウインドウがファイルを開く前に、自プロセスのプレビュー展開を解放する
                    RequestBinaryPreview?.Invoke(null);
                    BinaryEditViewModel vm;
                    // A construction failure shows the raw exception message. The preview released
                    // above is then rebuilt through ForcePreviewRefresh.
                    try { vm = new BinaryEditViewModel(target.FilePath!); }
                    catch (Exception ex)
                    {
                        ErrorReporter.Report(ex, "BinaryEditLoad", target.FilePath ?? string.Empty);
                        if (owner != null)
                        {
                            await MessageDialog.ShowAsync(owner, ex.Message,
                                Localization.Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                                MessageDialogIcon.Error);
                        }
                        ForcePreviewRefresh();
                        return;
                    }
                    var win = new BinaryEditWindow { DataContext = vm };
                    win.ApplyFonts(settings?.Fonts);
                    GarbeNex.App.Services.WindowPlacementHelper.CopyPlacementFrom(win, owner);
                    if (owner != null)
                    {
                        await win.ShowDialog(owner);
                    }
                    else
                    {
                        win.Show();
                    }
                    // After a save, the entry is re-detected, and its preview is refreshed only if
                    // it is still selected. Otherwise the preview released before opening is
                    // restored.
                    if (win.SavedSuccessfully)
                    {
                        RefreshAfterExternalEdit(target);
                    }
                    else
                    {
                        ForcePreviewRefresh();
                    }
                    break;
                }
        }
    }

    /// <summary>選択中の項目にバイナリファイルが含まれるか</summary>
    internal bool ComputeHasBinaryUpstreamFile()
        => Files.Any(f => f.IsSelected && f.IsBinary);

    /// <summary>別プロセスで書き換えたファイルを再判定し、一覧の表示を最新の状態に更新する</summary>
    internal void RefreshAfterExternalEdit(FileItemViewModel item)
    {
        // An entry with no path has nothing to re-detect, so nothing changes.
        if (string.IsNullOrEmpty(item.FilePath))
        {
            return;
        }
        // An empty encoding result leaves encoding, origin and warning unchanged; likewise, an
        // empty line-ending result keeps CrLf. The mixed flag becomes EncodingWarning.
        var (enc, lf, mixed, origin) = RedetectFileEncodingAndLineEnding(item.FilePath);
        if (!string.IsNullOrEmpty(enc))
        {
            item.Encoding = enc;
            item.EncodingOrigin = origin;
            item.EncodingWarning = mixed;
        }
        if (!string.IsNullOrEmpty(lf))
        {
            item.CrLf = lf;
        }
        // The edit-target kind is re-detected, since the rewritten content may no longer match the
        // earlier classification.
        RedetectEditTarget(item);
        try
        {
            var fi = new FileInfo(item.FilePath);
            if (fi.Exists)
            {
                // "N0" uses the current culture, so 1234567 bytes shows as "1,234,567 B" under
                // en-US.
                item.SizeText = fi.Length.ToString("N0") + " B";
            }
        }
        catch
        {
            // ファイルが消えている場合はサイズを更新しない
        }
        // Only the selected entry has a visible preview, so only that case forces a refresh.
        if (SelectedFile == item)
        {
            ForcePreviewRefresh();
        }
    }

    /// <summary>Context Open FileWithAssociated</summary>
    [RelayCommand]
    private void ContextOpenFileWithAssociated(FileItemViewModel? target)
    {
        // Returns silently when the platform service is null. Launch failures reach only the
        // status bar, with no dialog.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        if (AppServices.Platform == null)
        {
            return;
        }
        try
        {
            AppServices.Platform.OpenWithDefaultApp(target!.FilePath!);
            SetStatusLoc("Status.Main.OpenedWithAssociated.Format", Path.GetFileName(target.FilePath));
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(ContextOpenFileWithAssociated), target?.FilePath ?? string.Empty);
            SetStatusLoc("Status.Main.LaunchFailed.Format", ex.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>Context Open FileWithNotepad</summary>
    [RelayCommand]
    private void ContextOpenFileWithNotepad(FileItemViewModel? target)
    {
        // Same pattern as the associated-app command: silent return without a platform service,
        // and failures shown in the status bar only.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        if (AppServices.Platform == null)
        {
            return;
        }
        try
        {
            AppServices.Platform.OpenWithNotepad(target!.FilePath!);
            SetStatusLoc("Status.Main.OpenedWithNotepad.Format", Path.GetFileName(target.FilePath));
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(ContextOpenFileWithNotepad), target?.FilePath ?? string.Empty);
            SetStatusLoc("Status.Main.NotepadLaunchFailed.Format", ex.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>Context Open FileWithCustomApp1</summary>
    [RelayCommand]
    private async Task ContextOpenFileWithCustomApp1(FileItemViewModel? target)
    {
        // If settings fail to load, an empty path is passed on, and LaunchCustomAppAsync decides
        // how to treat it.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        var settings = await LoadSettingsSafelyAsync();
        await LaunchCustomAppAsync(settings?.ExternalApps.CustomApp1Path ?? string.Empty, target!.FilePath!,
            Localization.Loc.Instance["MainWindow.CustomApp.Label1.Text"]);
    }

    /// <summary>Context Open FileWithCustomApp2</summary>
    [RelayCommand]
    private async Task ContextOpenFileWithCustomApp2(FileItemViewModel? target)
    {
        // Same as the first custom app command, but uses the second configured path and its label.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        var settings = await LoadSettingsSafelyAsync();
        await LaunchCustomAppAsync(settings?.ExternalApps.CustomApp2Path ?? string.Empty, target!.FilePath!,
            Localization.Loc.Instance["MainWindow.CustomApp.Label2.Text"]);
    }

    /// <summary>フォルダを開く</summary>
    [RelayCommand]
    private void ContextOpenContainingFolder(FileItemViewModel? target)
    {
        // The status shows the folder, taken as the directory name of the file, rather than the
        // file name.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        if (AppServices.Platform == null)
        {
            return;
        }
        try
        {
            AppServices.Platform.RevealInFileManager(target!.FilePath!);
            SetStatusLoc("Status.Main.OpenedFolder.Format", Path.GetDirectoryName(target.FilePath));
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(ContextOpenContainingFolder), target?.FilePath ?? string.Empty);
            SetStatusLoc("Status.Main.FolderShowFailed.Format", ex.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>バックアップをTextSSで開く</summary>
    [RelayCommand]
    private async Task ContextOpenBackupInGarbeNex(FileItemViewModel? target)
    {
        // ValidateBackupTargetAsync returns a success flag and the backup path. A new entry
        // carrying only that path, not a member of Files, is passed to the text viewer command
        // without awaiting it.
        target ??= SelectedFile;
        var (ok, bakPath) = await ValidateBackupTargetAsync(target, Localization.Loc.Instance["MainWindow.BackupOpen.WithGarbeNex.Label"]);
        if (!ok)
        {
            return;
        }

        var bakPlaceholder = new FileItemViewModel { FilePath = bakPath! };
        OpenTextViewerCommand.Execute(bakPlaceholder);
    }

    /// <summary>バックアップをメモ帳で開く</summary>
    [RelayCommand]
    private async Task ContextOpenBackupWithNotepad(FileItemViewModel? target)
    {
        target ??= SelectedFile;
        var (ok, bakPath) = await ValidateBackupTargetAsync(target, Localization.Loc.Instance["MainWindow.BackupOpen.WithNotepad.Label"]);
        // Validation comes before the platform check; a null service then ends the command
        // silently.
        if (!ok || AppServices.Platform == null)
        {
            return;
        }

        try
        {
            AppServices.Platform.OpenWithNotepad(bakPath!);
            SetStatusLoc("MainWindow.BackupOpen.Status.Notepad.Format", Path.GetFileName(bakPath));
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // Unlike the plain notepad command, a failure here shows a warning dialog as well as
            // the error status.
            ErrorReporter.Report(ex, nameof(ContextOpenBackupWithNotepad), bakPath!);
            await ShowWarningDialogAsync(string.Format(Localization.Loc.Instance["MainWindow.BackupOpen.MsgBox.NotepadFailed.Format"], ex.Message), Localization.Loc.Instance["MainWindow.BackupOpen.WithNotepad.Label"]);
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.BackupOpen.MsgBox.NotepadFailed.Format", ex.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>バックアップを関連付けされたアプリで開く</summary>
    [RelayCommand]
    private async Task ContextOpenBackupWithAssociated(FileItemViewModel? target)
    {
        target ??= SelectedFile;
        // The associated app is given a copy made from the backup and the original path, not the
        // .bak file itself.
        var (ok, bakPath) = await ValidateBackupTargetAsync(target, Localization.Loc.Instance["MainWindow.BackupOpen.WithAssociated.Label"]);
        if (!ok || AppServices.Platform == null)
        {
            return;
        }

        // リネーム＆複製によるダミーファイル作成
        var dummyPath = CreateBackupDummyCopy(bakPath!, target!.FilePath!);
        // A null path means no copy could be made, and the command ends without launching
        // anything.
        if (dummyPath == null)
        {
            return;
        }

        try
        {
            AppServices.Platform.OpenWithDefaultApp(dummyPath);
            SetStatusLoc("MainWindow.BackupOpen.Status.Associated.Format", Path.GetFileName(dummyPath));
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(ContextOpenBackupWithAssociated), dummyPath);
            await ShowWarningDialogAsync(string.Format(Localization.Loc.Instance["MainWindow.BackupOpen.MsgBox.LaunchFailed.Format"], ex.Message), Localization.Loc.Instance["MainWindow.BackupOpen.WithAssociated.Label"]);
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.BackupOpen.MsgBox.LaunchFailed.Format", ex.Message);
        }
#pragma warning restore CA1031
    }

    /// <summary>バックアップをカスタムアプリ1で開く</summary>
    [RelayCommand]
    private async Task ContextOpenBackupWithCustomApp1(FileItemViewModel? target)
    {
        // No platform check is made here; launching is left entirely to LaunchCustomAppAsync,
        // which receives the copy's path.
        target ??= SelectedFile;
        var (ok, bakPath) = await ValidateBackupTargetAsync(target, Localization.Loc.Instance["MainWindow.BackupOpen.WithCustom1.Label"]);
        if (!ok)
        {
            return;
        }

        var dummyPath = CreateBackupDummyCopy(bakPath!, target!.FilePath!);
        if (dummyPath == null)
        {
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        await LaunchCustomAppAsync(settings?.ExternalApps.CustomApp1Path ?? string.Empty, dummyPath,
            Localization.Loc.Instance["MainWindow.CustomApp.Label1Backup.Text"]);
    }

    /// <summary>バックアップをカスタムアプリ2で開く</summary>
    [RelayCommand]
    private async Task ContextOpenBackupWithCustomApp2(FileItemViewModel? target)
    {
        // Same as the first custom app backup command, but uses the second configured path and its
        // label.
        target ??= SelectedFile;
        var (ok, bakPath) = await ValidateBackupTargetAsync(target, Localization.Loc.Instance["MainWindow.BackupOpen.WithCustom2.Label"]);
        if (!ok)
        {
            return;
        }

        var dummyPath = CreateBackupDummyCopy(bakPath!, target!.FilePath!);
        if (dummyPath == null)
        {
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        await LaunchCustomAppAsync(settings?.ExternalApps.CustomApp2Path ?? string.Empty, dummyPath,
            Localization.Loc.Instance["MainWindow.CustomApp.Label2Backup.Text"]);
    }

    /// <summary>バックアップ作成</summary>
    [RelayCommand]
    private async Task ContextBackupSelected(FileItemViewModel? target)
    {
        // Asks for confirmation only when settings loaded, ConfirmBackup is on and a confirm
        // handler is attached. Null settings skip the question and the backup goes ahead.
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Localization.Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        if (settings != null
            && settings.General.ConfirmBackup
            && ConfirmRequestedAsync is { } confirm
            && !await confirm(Localization.Loc.Instance["MainWindow.SingleBackup.Confirm.Text"]))
        {
            return;
        }

        // バックアップ共通化: 成否表示と作成時間反映を ApplyBackupItemResult に集約
        string? backupText = null;
        var backupFailed = false;
        string? backupError = null;
        try
        {
            // The returned time is formatted for the list. In a custom format, "/" is the
            // culture's date separator.
            backupText = GarbeNex.Core.IO.BackupService
                .Backup(target!.FilePath!, DateTime.Now)
                .ToString("yyyy/MM/dd HH:mm:ss");
        }
#pragma warning disable CA1031
        catch (Exception ex)
        {
            // Failures are logged through the debug-only logger rather than ErrorReporter; the
            // user learns of them from the list entry and the status line.
            ErrorLogger.SaveDebugOnly(ex, nameof(ContextBackupSelected), target?.FilePath ?? string.Empty);
            backupFailed = true;
            backupError = ex.Message;
        }
#pragma warning restore CA1031

        // The list entry is updated with either the time text or the failure flag and message
        // before the status is set.
        ApplyBackupItemResult(target!, backupText, backupFailed, backupError);
        if (backupFailed)
        {
            SetStatusLocLevel(StatusLevel.Error, "MainWindow.SingleBackup.Status.Failed.Format", backupError);
        }
        else
        {
            SetStatusLoc("MainWindow.SingleBackup.Status.Done.Text");
        }
    }
}
