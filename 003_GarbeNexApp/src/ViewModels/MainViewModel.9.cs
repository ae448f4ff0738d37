/*
 * Holds the preview, status and encoding state of the main window, the delegates the host view
 * supplies for settings dialogs and option building, and the relay commands for the extension
 * history, adding files and folders, backup and restore, settings, backup comparison, history
 * navigation and help. Most commands follow one path: they check that the needed AppServices entry
 * and top-level are present, report problems through SetStatus, run pickers or long work inside
 * BeginBusyAsync, and then refresh the list with RunSearchAsync or ReplaceFiles. ExtensionHistory,
 * SelectedExtension and the static AppServices members are shared state that several commands read
 * and change. Property-change hooks re-run the preview or pass the new value on to the view
 * through events and delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.Analysis;
using GarbeNex.Core.Backup;
using GarbeNex.Core.Diagnostics;
using GarbeNex.Core.Extensions;
using GarbeNex.Core.FileScan;
using GarbeNex.Core.Models;
using GarbeNex.Core.Save;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The default returns null, which OpenSettings treats as a cancelled dialog, so settings
    /// cannot change until the host assigns a real dialog here.
    /// </summary>
    public Func<AppSettings?> OpenSettingsRequested { get; set; } = static () => null;
    /// <summary>
    /// OpenSettings awaits this with the previous and the accepted settings after saving them; when
    /// it is null, that step completes at once.
    /// </summary>
    public Func<AppSettings?, AppSettings, Task>? OpenSettingsSaveRequested { get; set; }
    /// <summary>
    /// The default ignores its second argument, the previous settings, and builds the options from
    /// the new settings alone.
    /// </summary>
    public Func<AppSettings, AppSettings?, SearchOptions> BuildSearchOptions { get; set; } = static (settings, _) => SearchOptions.FromSettings(settings);
    public Func<AppSettings, AppSettings?, BackupOptions> BuildBackupOptions { get; set; } = static (settings, _) => BackupOptions.FromSettings(settings);
    /// <summary>
    /// The default discards the options; OpenSettings hands it the search options built from the
    /// accepted settings.
    /// </summary>
    public Action<SearchOptions> PersistSearchOptions { get; set; } = static _ => { };
    public Func<SaveRequest, bool>? SafetyConfirmationRequested { get; set; }
    public Action<FileItemViewModel?>? PreviewRequested { get; set; }
    public Action<bool>? PreviewVisibilityChanged { get; set; }
    /// <summary>
    /// Raised from OnAutoColumnWidthChanged with the new value whenever AutoColumnWidth changes.
    /// </summary>
    public event Action<bool>? AutoColumnWidthChanged;

    /// <summary>
    /// Setting this re-evaluates CanExecute for the open and compare commands, and
    /// OnSelectedFileChanged then asks for a preview update.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenSelectedFileCommand)), NotifyCanExecuteChangedFor(nameof(CompareSelectedFileWithBackupCommand))]
    public partial FileItemViewModel? SelectedFile { get; set; }

    [ObservableProperty]
    public partial string? PreviewUrl { get; set; }

    [ObservableProperty]
    public partial string PreviewText { get; set; }

    [ObservableProperty]
    public partial PreviewNoticeLevel PreviewNoticeLevel { get; set; } = PreviewNoticeLevel.Info;

    [ObservableProperty]
    public partial int PreviewNoticeLineCount { get; set; }

    [ObservableProperty]
    public partial bool ShowMediaThumbnailPane { get; set; }

    /// <summary>
    /// HasMediaThumbnailImage is derived from this field, so its change notification is raised here
    /// too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMediaThumbnailImage))]
    public partial Bitmap? MediaThumbnailImage { get; set; }

    [ObservableProperty]
    public partial string MediaThumbnailCaption { get; set; }

    [ObservableProperty]
    public partial string MediaThumbnailPlaceholder { get; set; }

    public bool HasMediaThumbnailImage => MediaThumbnailImage is not null;

    [ObservableProperty]
    public partial bool IsBinaryPreview { private get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible))]
    public partial bool IsMarkdownPreview { get; set; }

    /// <summary>
    /// Both IsMarkdownRenderVisible and MarkdownToggleLabel depend on this flag, so each gets a
    /// change notification when it flips.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible)), NotifyPropertyChangedFor(nameof(MarkdownToggleLabel))]
    public partial bool IsMarkdownSourceView { get; set; }

    /// <summary>
    /// The rendered Markdown shows only for a Markdown preview whose source view is off; any other
    /// preview type leaves it hidden.
    /// </summary>
    public bool IsMarkdownRenderVisible => IsMarkdownPreview && !IsMarkdownSourceView;

    /// <summary>
    /// While the source view is on, the label comes from LabelSaveButtonPreviewLabel; otherwise it
    /// comes from LabelSourceButtonPreviewLabel.
    /// </summary>
    public string MarkdownToggleLabel => IsMarkdownSourceView
        ? AppResources.LabelSaveButtonPreviewLabel
        : AppResources.LabelSourceButtonPreviewLabel;

    [ObservableProperty]
    public partial string MonoFontFamily { get; set; }

    [ObservableProperty]
    public partial int PreviewFontSize { get; set; }

    [ObservableProperty]
    public partial bool PreviewSizeLimit10MB { get; set; }

    [ObservableProperty]
    public partial bool AutoColumnWidth { get; set; }

    /// <summary>
    /// Moves a newly selected extension to the front of ExtensionHistory. It does nothing while
    /// _suppressCheckboxSave is set or when the value is empty. It also does nothing when IndexOf
    /// returns 0 (already first) or -1 (not in the list).
    /// </summary>
    partial void OnSelectedExtensionChanged(string? value)
    {
        if (_suppressCheckboxSave)
        {
            return;
        }

        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        if (ExtensionHistory.IndexOf(value) <= 0)
        {
            return;
        }

        // The value is copied into a local so the posted lambda captures a fixed string.
        string target = value;
        // When Application.Current is null the move runs at once. Otherwise it is posted at
        // Background priority, so the list is reordered after the current SelectedExtension change
        // has finished and not inside it.
        if (Avalonia.Application.Current is null)
        {
            MoveExtensionToTop(target);
            return;
        }
        Dispatcher.UIThread.Post(() => MoveExtensionToTop(target), DispatcherPriority.Background);
    }

    partial void OnIncludeSubFoldersChanged(bool value)
    {
    }

    partial void OnSkipExcludedFoldersChanged(bool value)
    {
    }

    partial void OnReplaceHiddenFilesChanged(bool value)
    {
        // The static flag in AppServices is kept equal to this property on every change.
        AppServices.ReplaceHiddenFilesEnabled = value;
    }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial StatusLevel StatusLevel { get; set; } = StatusLevel.Normal;

    /// <summary>
    /// Any assignment of StatusMessage resets the level to Normal. While _isSetStatusInProgress is
    /// set the level is left alone, so a caller that sets message and level together keeps its own
    /// level.
    /// </summary>
    partial void OnStatusMessageChanged(string value)
    {
        if (_isSetStatusInProgress)
        {
            return;
        }

        StatusLevel = StatusLevel.Normal;
    }

    [ObservableProperty]
    public partial string EncodingMessage { get; set; }

    [ObservableProperty]
    public partial string EncodingMode { private get; set; }

    partial void OnPreviewSelectedFileChanged(bool value)
    {
        // The preview is rebuilt before the view is told whether it should be visible.
        UpdatePreview();
        PreviewVisibilityChanged?.Invoke(value);
    }

    partial void OnPreviewTextScrollingChanged(bool value)
    {
    }

    partial void OnPreviewSizeLimit10MBChanged(bool value)
    {
        // The size limit decides whether the current file can be previewed, so toggling it
        // rebuilds the preview for the same selection.
        UpdatePreview();
    }

    partial void OnAutoColumnWidthChanged(bool value)
    {
        AutoColumnWidthChanged?.Invoke(value);
    }

    partial void OnSelectedFileChanged(FileItemViewModel? value)
    {
        RequestPreviewUpdate();
    }

    [RelayCommand]
    private void ToggleMarkdownView()
    {
        // For previews that are not Markdown the toggle is ignored, so IsMarkdownSourceView stays
        // unchanged.
        if (!IsMarkdownPreview)
        {
            return;
        }

        IsMarkdownSourceView = !IsMarkdownSourceView;
    }

    [RelayCommand]
    private async Task ExtensionRegister()
    {
        // Empty input gives an information status and a value that fails TryNormalizeFilter gives
        // a warning. In both cases the text box keeps its content, because it is cleared only
        // after validation succeeds.
        string value = ExtensionRegisterText.Trim();
        if (value.Length == 0)
        {
            SetStatus(AppResources.StatusExtensionEmpty, StatusLevel.Information);
            return;
        }

        if (!ExtensionMatcher.TryNormalizeFilter(value, out string? normalized))
        {
            SetStatus(AppResources.StatusExtensionInvalid, StatusLevel.Warning);
            return;
        }

        ExtensionRegisterText = string.Empty;

        // The lookup uses the normalized form. A known extension is moved to the front and
        // searched at once, and only an unknown one goes through AddExtensionImmediate.
        int existingIndex = ExtensionHistory.IndexOf(normalized);
        if (existingIndex >= 0)
        {
            MoveExtensionToTop(normalized);
            await RunSearchAsync(normalized, null);
            return;
        }

        await AddExtensionImmediate(normalized);
    }

    [RelayCommand]
    private async Task ExtensionDelete()
    {
        // Deletes the selected extension from the visible history, picks a neighbour as the new
        // selection, persists the settings, and starts a preview of the files affected by the
        // deletion.
        string? target = SelectedExtension;
        if (string.IsNullOrEmpty(target))
        {
            SetStatus(AppResources.StatusExtensionNoneSelected, StatusLevel.Information);
            return;
        }

        int index = ExtensionHistory.IndexOf(target);
        // A selection that is not in ExtensionHistory returns without any status message.
        if (index < 0)
        {
            return;
        }

        ExtensionHistory.RemoveAt(index);

        if (ExtensionHistory.Count == 0)
        {
            SelectedExtension = null;
        }
        else
        {
            // The selection moves to the item that now sits at the removed position, or to the new
            // last item. For example, deleting "c" at index 2 from [a, b, c] leaves a count of 2,
            // so Min(2, 1) = 1 selects "b". Deleting "a" at index 0 selects "b" at its new index
            // 0.
            int nextIndex = Math.Min(index, ExtensionHistory.Count - 1);
            SelectedExtension = ExtensionHistory[nextIndex];
        }

        // The stored history is recomputed from the saved settings rather than copied from
        // ExtensionHistory. MergeHistory receives the saved list, an empty list, the deleted
        // extension and clear: false.
        AppSettings current = AppServices.Settings ?? new AppSettings();
        List<string> updatedHistory = ExtensionMatcher.MergeHistory(current.ExtensionHistory, Array.Empty<string>(), target, clear: false);

        // Every current search and preview toggle is saved together with the history, and the
        // depth and encoding values are normalized first.
        await PersistSettingsAsync(
            updatedHistory,
            RetypeableExtensionHistory(),
            selectedExtension: NormalizeSelectedExtension(SelectedExtension),
            searchDepthUnlimited: SearchDepthUnlimited,
            maxSearchDepth: AppSettings.NormalizeMaxSearchDepth(MaxSearchDepth),
            includeSubFolders: IncludeSubFolders,
            skipExcludedFolders: SkipExcludedFolders,
            previewSelectedFile: PreviewSelectedFile,
            previewSizeLimit10MB: PreviewSizeLimit10MB,
            autoColumnWidth: AutoColumnWidth,
            defaultEncodingMode: NormalizeEncodingMode(EncodingMode));

        // The preview task is not awaited, so the status below is set without waiting for it.
        _ = PreviewExtensionDeletedFilesAsync(target);
        RequestPreviewUpdate();

        SetStatus(string.Format(AppResources.StatusExtensionDeletedFormat, target), StatusLevel.Information);
    }

    [RelayCommand]
    private void OpenSpecialOperation()
    {
        // The parent must have a Path and that file must exist on disk; a missing Path returns
        // silently, while a missing file gives a warning.
        SpecialOperationItem? parent = SpecialOperations.Parent;
        if (parent is null || parent.Path is null)
        {
            return;
        }

        string path = parent.Path;
        if (!File.Exists(path))
        {
            SetStatus(AppResources.StatusExcludedListNotFound, StatusLevel.Warning);
            return;
        }

        try
        {
            // The window view model receives two flags from the backup search options: whether raw
            // binary files are included, and whether any extension filter is set.
            SearchOptions backupSearchOptions = CreateBackupSearchOptions();

            var view = new SpecialOperationWindowContent.ViewModel(
                path,
                backupSearchOptions.IncludeRawBinaryFiles,
                backupSearchOptions.ExtensionFilters.Count > 0);
            view.ReloadRequested += OnSpecialOperationReload;
            // The handler captures this view, so checkbox changes are saved from the instance that
            // raised them.
            view.CheckboxesChanged += (_, _) => SaveSpecialOperationCheckboxes(view);
            view.CloseRequested += _ => SpecialOperationClosed?.Invoke();

            var child = new SpecialOperationItem(parent)
            {
                IsApplication = true,
                SpecialOperationView = view,
                ClosePanelAction = () => SpecialOperationClosed?.Invoke(),
                OpenInBackupWindowAction = item => SpecialOperationOpenInBackupWindow?.Invoke(item),
                SaveAsAction = item => _ = SpecialOperationSaveAsAsync(item),
            };
            // The child is attached to its parent and selected before the host is asked to show
            // it.
            parent.AddChild(child);
            SpecialOperations.SelectedChild = child;
            SpecialOperationOpenRequested?.Invoke(child);
        }
        catch (Exception exception)
        {
            // Any failure while building the view is shown as a warning that joins both resource
            // texts with the exception message.
            SetStatus(AppResources.StatusExcludedListNotFound + " " + AppResources.ErrorSpecialOperationFailed + " " + exception.Message, StatusLevel.Warning);
        }
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        // Both the file picker service and a top-level are required; if either is missing, a
        // warning is shown and no dialog opens.
        if (AppServices.FilePicker is not { } picker || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            SetStatus(AppResources.StatusFolderPickerUnsupported, StatusLevel.Warning);
            return;
        }

        var picked = await BeginBusyAsync(AppResources.StatusWaitingForFolder, () => picker.PickFolderAsync(topLevel));
        // Cancelling and a failed dialog share one branch but give different status texts.
        if (picked.Cancelled || picked.PathOrNull is null)
        {
            SetStatus(picked.Cancelled ? AppResources.StatusAddFolderCancelled : AppResources.StatusFileDialogFailed);
            return;
        }

        if (!Directory.Exists(picked.PathOrNull))
        {
            SetStatus(AppResources.StatusFolderNotFound, StatusLevel.Warning);
            return;
        }

        // The search runs the whole extension history under the picked folder, and the status is
        // set only after the search has been awaited.
        await RunSearchAsync(ExtensionHistory, picked.PathOrNull);
        SetStatus(string.Format(AppResources.StatusAddedFolderFormat, picked.PathOrNull), StatusLevel.Information);
    }

    [RelayCommand]
    private async Task AddFiles()
    {
        if (AppServices.FilePicker is not { } picker || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            SetStatus(AppResources.StatusFilePickerUnsupported, StatusLevel.Warning);
            return;
        }

        // On Linux the dialog starts in the user profile folder; on other systems it starts on the
        // desktop.
        Environment.SpecialFolder initialFolder = OperatingSystem.IsLinux()
            ? Environment.SpecialFolder.UserProfile
            : Environment.SpecialFolder.Desktop;
        string initialDirectory = Environment.GetFolderPath(initialFolder);
        var picked = await BeginBusyAsync(AppResources.StatusWaitingForFile, () => picker.PickFilesAsync(topLevel, initialDirectory));
        if (picked.Cancelled || picked.PathsOrNull is null)
        {
            SetStatus(picked.Cancelled ? AppResources.StatusAddFilesCancelled : AppResources.StatusFileDialogFailed);
            return;
        }

        try
        {
            SearchOptions options = CreateSearchOptions();
            // The hidden-file flag in AppServices is updated from the new options before the items
            // are built.
            AppServices.ReplaceHiddenFilesEnabled = options.ReplaceHiddenFilesInPreview;
            var (items, _) = await BuildSpecificFileItemsAsync(picked.PathsOrNull, options);
            // The picked files replace the current list rather than being added to it.
            ReplaceFiles(items);
        }
        catch (Exception exception)
        {
            SetStatus(AppResources.ErrorAddFilesFailed + " " + exception.Message, StatusLevel.Warning);
            return;
        }

        // The count reported is the number of picked paths, not the number of items that were
        // built.
        SetStatus(string.Format(AppResources.StatusAddedFilesFormat, picked.PathsOrNull.Count), StatusLevel.Information);
    }

    [RelayCommand]
    private Task ClearFiles()
    {
        ClearAllFiles();
        SetStatus(AppResources.StatusMainListCleared, StatusLevel.Information);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Backup()
    {
        if (AppServices.Backup is not { } backup)
        {
            SetStatus(AppResources.ErrorBackupUnsupported, StatusLevel.Warning);
            return;
        }

        AppSettings settings = AppServices.Settings ?? new AppSettings();
        BackupOptions options = BuildBackupOptions(settings, null);
        // FlatZip mode returns here, before any folder picker is needed.
        if (options.BackupMode == BackupMode.FlatZip)
        {
            await BackupFlatZipAsync(backup, options);
            return;
        }

        if (AppServices.FolderPicker is not { } picker || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            SetStatus(AppResources.ErrorBackupUnsupported, StatusLevel.Warning);
            return;
        }

        // The directory of the first listed file, or null when the list is empty, is passed to
        // CreateAsync alongside the picked folder.
        string? destination = Files.Count > 0 ? Path.GetDirectoryName(Files[0].Path) : null;
        var picked = await BeginBusyAsync(AppResources.StatusBackupPicking, () => picker.PickFolderAsync(topLevel));

        if (picked.Cancelled || picked.PathOrNull is null)
        {
            SetStatus(picked.Cancelled ? AppResources.StatusBackupCancelled : AppResources.ErrorBackupFolderPickerFailed);
            return;
        }

        if (!Directory.Exists(picked.PathOrNull))
        {
            SetStatus(AppResources.StatusBackupDestinationInvalid, StatusLevel.Warning);
            return;
        }

        try
        {
            // The selection is captured from the current Files before the busy operation starts.
            var selection = CreateBackupSelectionForFilesSnapshot();
            BackupCreationResult result = await BeginBusyAsync(
                AppResources.StatusBackupRunning,
                rootGuard => backup.CreateAsync(selection, destination, picked.PathOrNull, options, rootGuard)
            );

            // Refresh browse roots and visible files to reflect on-disk changes (e.g. deleted wrappers).
            await RunSearchAsync(ExtensionHistory, BrowseRoot, progress: null, HiddenFilesState);

            // The status is set only after the refresh search has finished.
            SetStatus(FormatBackupResult(result), StatusLevel.Information);
        }
        catch (IgnoredFilesConflictException exception)
        {
            // This catch must stay ahead of the general one, otherwise conflicts would show the
            // generic warning and not their own message at Error level.
            SetStatus(exception.Conflict.Message, StatusLevel.Error);
        }
        catch (Exception exception)
        {
            SetStatus(AppResources.ErrorBackupFailed + " " + exception.Message, StatusLevel.Warning);
        }
    }

    [RelayCommand]
    private async Task Restore()
    {
        if (AppServices.Backup is not { } backup)
        {
            SetStatus(AppResources.ErrorBackupUnsupported, StatusLevel.Warning);
            return;
        }

        if (AppServices.FolderPicker is not { } picker || TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            SetStatus(AppResources.ErrorBackupUnsupported, StatusLevel.Warning);
            return;
        }

        // The picker opens in the directory of the first listed file when there is one.
        string? initialFolder = Files.Count > 0 ? Path.GetDirectoryName(Files[0].Path) : null;
        var picked = await BeginBusyAsync(
                        AppResources.StatusBackupWaitingForBackup,
                        () => picker.PickFolderAsync(topLevel, initialFolder));
        if (picked.Cancelled || picked.PathOrNull is null)
        {
            SetStatus(picked.Cancelled ? AppResources.StatusBackupCancelled : AppResources.ErrorBackupFolderPickerFailed);
            return;
        }
        if (!Directory.Exists(picked.PathOrNull))
        {
            SetStatus(AppResources.StatusBackupDestinationInvalid, StatusLevel.Warning);
            return;
        }

        try
        {
            // BeginOperation is paired with EndOperation in the finally block, so every exit from
            // this try ends the operation.
            AppServices.RootAccess.BeginOperation();
            (bool inShadow, string _, bool isFlatZip) = IsInShadRootOrFlatZip(picked.PathOrNull);

            // self is known if user use 'restore ' button on currently selected backup.
            bool selfBackupRestore = false;
            // A restore counts as a self restore when the picked folder string equals the
            // directory of the first listed file exactly.
            if (Files.Count>0)
            {
                string dir = Path.GetDirectoryName(Files[0].Path)!;
                if (dir is not null && dir == picked.PathOrNull)
                {
                    selfBackupRestore = true;
                }
            }

            // Flat zip folders go through RestoreFlatZipAsync, and all other folders go through
            // RestoreAsync.
            var result = isFlatZip
                ? await backup.RestoreFlatZipAsync(picked.PathOrNull)
                : await backup.RestoreAsync(picked.PathOrNull);

            // The list is replaced with the restored files unless a flat zip was restored into the
            // folder being shown. In that case the folder is searched again to pick up the files
            // on disk.
            if (!isFlatZip || !selfBackupRestore)
            {
                IReadOnlyList<FileItem> restored = result.RestoredFiles;
                ReplaceFiles(restored.Select(x => _fileItemFactory(x)));
            }
            else
            {
                // after restoring the ".bss*.zip", lets update new restored actual files
                await RunSearchAsync(ExtensionHistory, picked.PathOrNull, progress: null, HiddenFilesState);
            }

            SetStatus(FormatRestoreResult(result), StatusLevel.Information);

        }
        catch (BackupWrapperCollisionException exception)
        {
            SetStatus(exception.Message, StatusLevel.Error);
        }
        catch (Exception exception)
        {
            SetStatus(AppResources.ErrorBackupFailed + " " + exception.Message, StatusLevel.Warning);
        }
        finally
        {
            AppServices.RootAccess.EndOperation();
        }
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        // The previous settings are captured before the dialog opens. A null result from the
        // dialog means cancel, and nothing is changed.
        AppSettings? current = AppServices.Settings ?? new AppSettings();
        AppSettings? settings = OpenSettingsRequested();
        if (settings is null)
        {
            return;
        }

        ApplyAppSettings(settings);
        // The save runs through the AppServices.Settings object held before the swap below. That
        // property still refers to the previous settings during the save and the host callback,
        // and is replaced only afterwards.
        await AppServices.Settings!.SaveAsync(settings);
        await (OpenSettingsSaveRequested?.Invoke(current, settings) ?? Task.CompletedTask);
        AppServices.Settings = settings;
        AppResources.CurrentLanguageCode = settings.LanguageCode;
        SetEncodingMessage(settings.EncodingDisplay ?? string.Empty, settings.EncodingMode ?? Core.Text.EncodingMode.Off);

        // The new search options are built from the new and previous settings and persisted, and
        // then the stored search history is cleared on every accepted settings change.
        PersistSearchOptions(BuildSearchOptions(settings, current));
        if (AppServices.SearchHistory is { } searchHistory)
        {
            await searchHistory.ClearAllAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectedFile))]
    public async Task OpenSelectedFileAsync()
    {
        // The command is guarded by CanOpenSelectedFile, but the method is public and may be
        // called directly, so the null check still reports a status.
        if (SelectedFile is null)
        {
            SetStatus(AppResources.StatusNoFileSelected, StatusLevel.Information);
            return;
        }

        await OpenFileOrSelectExplorerAsync(SelectedFile.Path);
    }

    [RelayCommand]
    private void OpenTextViewer(FileItemViewModel? file)
    {
        // Only entries whose Item has IsText set open the text viewer; anything else, including a
        // null file, reports that no file is selected.
        if (file?.Item is not { IsText: true } item)
        {
            SetStatus(AppResources.StatusNoFileSelected, StatusLevel.Information);
            return;
        }

        string content = ReadPreviewText(item);
        TextViewerRequested?.Invoke(item.Path, content);
    }

    [RelayCommand(CanExecute = nameof(CanCompareSelectedFileWithBackup))]
    private async Task CompareSelectedFileWithBackupAsync()
    {
        // Requires a selected entry with a non-null Item that is a backup target; each missing
        // case sets an information status.
        if (SelectedFile is not { Item: { } item } selected)
        {
            SetStatus(AppResources.StatusNoFileSelected, StatusLevel.Information);
            return;
        }

        if (!item.IsBackupTarget)
        {
            SetStatus(AppResources.StatusDiffUnsupported, StatusLevel.Information);
            return;
        }

        try
        {
            // The chain stops at the first failing step. The no-backup message is shown when the
            // backup service is missing, no latest backup is found or no original path resolves.
            // It is also shown when the original file is missing, or when it equals the item path
            // ignoring case.
            if (AppServices.Backup is not { } backup
                || await backup.FindLatestBackupAsync(item.Path) is not { } backupPath
                || ShadowBackupService.ResolveOriginalPath(item.Path, backupPath) is not { } originalPath
                || !File.Exists(originalPath)
                || originalPath.Equals(item.Path, StringComparison.OrdinalIgnoreCase))
            {
                ShowMessage(
                    AppResources.StatusNoBackupTitle,
                    string.Format(AppResources.StatusNoBackupBodyFormat, Path.GetFileName(item.Path)),
                    StatusLevel.Information);
                return;
            }

            IReadOnlyList<FileItem> contentDiffFiles = BuildShadowContentDiffFiles(selected);
            // The diff is requested only when at least one file was built; an empty result ends
            // the command without any message.
            if (contentDiffFiles.Count > 0)
            {
                ExternalDiffRequested?.Invoke(contentDiffFiles);
                return;
            }
        }
        catch (Exception exception)
        {
            // Exceptions are logged under "ShadowContentDiff" and no status is shown.
            StartupDebugLog.WriteException("ShadowContentDiff", exception);
        }
    }

    [RelayCommand]
    private async void GoBack()
    {
        // On success, Message from ExecuteDiskOperationAsync becomes the search-results text with
        // an empty file list; on failure it is shown as a warning.
        if (!CanGoBack)
        {
            return;
        }

        (bool Succeeded, string Message) result = await ExecuteDiskOperationAsync(HistoryNavigator.GoBackAsync);

        if (!result.Succeeded)
        {
            SetStatus(result.Message, StatusLevel.Warning);
            return;
        }

        ApplySearchResults(result.Message, Array.Empty<FileItem>());
    }

    [RelayCommand]
    private async void GoNext()
    {
        // Mirrors GoBack, using CanGoNext and HistoryNavigator.GoNextAsync.
        if (!CanGoNext)
        {
            return;
        }

        (bool Succeeded, string Message) result = await ExecuteDiskOperationAsync(HistoryNavigator.GoNextAsync);

        if (!result.Succeeded)
        {
            SetStatus(result.Message, StatusLevel.Warning);
            return;
        }

        ApplySearchResults(result.Message, Array.Empty<FileItem>());
    }

    [RelayCommand]
    private void OpenHelp()
    {
        // Copies the help lines and appends a trailing space to a line when it and the next line
        // pass HasMatchingCjkLatinBoundary. Lines that start with three spaces count as
        // continuations, and any pair involving one is skipped. The loop stops one line early, so
        // the last line is never changed.
        var bodyLines = new List<string>(AppResources.HelpBodyLinesInternal);
        for (int i = 0; i < bodyLines.Count - 1; i++)
        {
            bool currentIsContinuation = bodyLines[i].StartsWith("   ", StringComparison.Ordinal);
            bool nextIsContinuation = bodyLines[i + 1].StartsWith("   ", StringComparison.Ordinal);

            if (currentIsContinuation || nextIsContinuation)
            {
                continue;
            }

            if (bodyLines[i].HasMatchingCjkLatinBoundary(bodyLines[i + 1]))
            {
                bodyLines[i] += " ";
            }
        }

        ShowMessage(AppResources.HelpTitle, string.Join(Environment.NewLine, bodyLines), StatusLevel.Information);
    }

    [RelayCommand]
    private void ToggleHidePathColumn()
    {
        // The new state is persisted and its result is discarded.
        _ = SetHidePathColumn(!HidePathColumn, source: UiStateMutationSource.UserCommand, persist: true);
    }

    /// <summary>
    /// An index of 0 means the item is already first and -1 means it is absent; both leave the list
    /// unchanged. Otherwise Move keeps the same item and raises a move notification rather than a
    /// remove and an add.
    /// </summary>
    private void MoveExtensionToTop(string extension)
    {
        int index = ExtensionHistory.IndexOf(extension);
        if (index <= 0)
        {
            return;
        }

        ExtensionHistory.Move(index, 0);
    }
}
