/*
 * A view model for a two-tab window. One tab replaces file extensions and the other deletes backup
 * files. It keeps the chosen folders and options and scans those folders for .bak files, dropping
 * any that match exclusions from an optional provider. The scan runs either synchronously or with
 * progress and cancellation, and its results go into BakFiles for display. The commands do no file
 * work themselves; they raise events with the current settings for subscribers to act on. The file
 * also holds the row type for each found backup file and a converter from StatusLevel to theme
 * brushes with fixed fallbacks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Validation;

namespace GarbeNex.App.ViewModels;

public sealed partial class SpecialOperationViewModel : ObservableObject
{
    /// <summary>
    /// Changing the tab also raises notifications for both derived booleans, so views bound to
    /// IsExtensionTabSelected and IsBackupTabSelected switch together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExtensionTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsBackupTabSelected))]
    private SpecialOperationTab _selectedTab;

    [ObservableProperty]
    private string _title = Loc.Instance["SpecialOperationWindow.Title.Text"];

    [ObservableProperty]
    private string _subtitle = Loc.Instance["SpecialOperationWindow.Subtitle.Text"];

    [ObservableProperty]
    private string _searchExtension = ".htm";

    [ObservableProperty]
    private string _replaceExtension = ".html";

    [ObservableProperty]
    private bool _includeSubfolders = true;

    [ObservableProperty]
    private bool _sendToTrash = true;

    /// <summary>
    /// Both collections are created here, before the handler is attached, so BakFileCountText is
    /// refreshed by every Clear and Add that a rescan makes.
    /// </summary>
    public SpecialOperationViewModel()
    {
        SelectedFolders = new ObservableCollection<string>();
        BakFiles = new ObservableCollection<BakFileItem>();

        BakFiles.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(BakFileCountText));
        };

        Loc.Instance.PropertyChanged += OnLocPropertyChangedForBakFiles;
    }

    /// <summary>
    /// The badge format string comes from localization, so it only needs rebuilding when the
    /// culture changes; other Loc property changes are ignored.
    /// </summary>
    private void OnLocPropertyChangedForBakFiles(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Loc.CurrentCulture))
        {
            return;
        }
        OnPropertyChanged(nameof(BakFileCountText));
    }

    /// <summary>
    /// The localized format receives only the item count; with three files found, the format is
    /// filled with 3.
    /// </summary>
    public string BakFileCountText => string.Format(
        Loc.Instance["SpecialOperationWindow.BakFileCountBadge.Format"],
        BakFiles.Count);

    public ObservableCollection<BakFileItem> BakFiles { get; }

    /// <summary>
    /// The provider is called again at every scan, so exclusion edits made between scans take
    /// effect on the next rescan.
    /// </summary>
    public Func<(IReadOnlyList<string> Folders, IReadOnlyList<string> Filenames)>? ExclusionProvider { get; set; }

    /// <summary>
    /// If there is no provider, or the provider throws, both lists stay empty and nothing is
    /// excluded; normalization still runs on the empty lists.
    /// </summary>
    private (IReadOnlyList<string> Folders, IReadOnlyList<string> Files) ResolveNormalizedExclusions()
    {
        IReadOnlyList<string> rawFolders = Array.Empty<string>();
        IReadOnlyList<string> rawFiles = Array.Empty<string>();
        if (ExclusionProvider is not null)
        {
            try
            {
                (rawFolders, rawFiles) = ExclusionProvider();
            }
            catch
            {
                // Ignore provider failures and fall back to empty exclusions.
            }
        }

        var folders = MainViewModel.NormalizeExclusionFolders(rawFolders);
        var files = ExclusionFilePatternMatcher.Normalize(rawFiles);
        return (folders, files);
    }

    /// <summary>
    /// Folder exclusion is checked first, and the file-pattern check runs only for paths outside
    /// the excluded folders.
    /// </summary>
    private static bool IsBakExcluded(
        string bakPath,
        IReadOnlyList<string> exFolders,
        IReadOnlyList<string> exPatterns)
    {
        if (MainViewModel.IsExcluded(bakPath, exFolders))
        {
            return true;
        }
        return ExclusionFilePatternMatcher.IsBakProtectedByExcludeFiles(bakPath, exPatterns);
    }

    /// <summary>
    /// Runs on the calling thread and changes BakFiles directly. It clears first, so an error
    /// leaves the list with whatever was added before it. If enumerating a folder fails, the rest
    /// of that folder is dropped; if reading one file's metadata fails, only that file is skipped.
    /// </summary>
    public void RescanBakFiles()
    {
        BakFiles.Clear();
        var searchOption = IncludeSubfolders
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        var (exFolders, exPatterns) = ResolveNormalizedExclusions();

        foreach (var folder in SelectedFolders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            try
            {
                foreach (var bakPath in Directory.EnumerateFiles(folder, "*.bak", searchOption))
                {
                    if (IsBakExcluded(bakPath, exFolders, exPatterns))
                    {
                        continue;
                    }
                    try
                    {
                        var info = new FileInfo(bakPath);
                        BakFiles.Add(new BakFileItem
                        {
                            FolderPath = Path.GetDirectoryName(bakPath) ?? string.Empty,
                            FileName = info.Name,
                            SizeText = string.Format(Loc.Instance["SpecialOperationWindow.BakFileSize.Format"], info.Length),
                            LastWriteText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The folder list is copied first, so edits to SelectedFolders during the scan cannot disturb
    /// the loop. Nothing is awaited before the final step, so gathering and metadata reading run on
    /// the caller's thread. BakFiles is replaced only at the end, so a cancelled scan leaves the
    /// previous list in place.
    /// </summary>
    public async Task RescanBakFilesAsync(IProgress<ReplaceProgress>? progress = null, CancellationToken token = default)
    {
        var folders = SelectedFolders.ToList();
        var searchOption = IncludeSubfolders
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        var (exFolders, exPatterns) = ResolveNormalizedExclusions();

        // 1. Gather all candidate paths first
        var allBakPaths = new List<string>();
        foreach (var folder in folders)
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(folder))
            {
                continue;
            }

            try
            {
                foreach (var path in Directory.EnumerateFiles(folder, "*.bak", searchOption))
                {
                    // A cancellation thrown here is caught by the folder's catch below, which ends
                    // only this folder; the check at the next folder, or in the second loop, then
                    // throws it out of the method.
                    token.ThrowIfCancellationRequested();
                    if (IsBakExcluded(path, exFolders, exPatterns))
                    {
                        continue;
                    }
                    allBakPaths.Add(path);
                }
            }
            catch
            {
            }
        }

        // The total counts every gathered path, including files whose metadata later fails to
        // load, so progress still ends at total. For example, with 10 paths and one failure there
        // are 9 items, but the last report is 10 of 10.
        var total = allBakPaths.Count;
        var count = 0;
        var items = new List<BakFileItem>(total);

        // 2. Process metadata and update progress bar
        foreach (var path in allBakPaths)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                var info = new FileInfo(path);
                items.Add(new BakFileItem
                {
                    FolderPath = Path.GetDirectoryName(path) ?? string.Empty,
                    FileName = info.Name,
                    SizeText = string.Format(Loc.Instance["SpecialOperationWindow.BakFileSize.Format"], info.Length),
                    LastWriteText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            catch
            {
            }

            count++;
            // Reported after each path whether or not it produced an item, so CompletedFiles rises
            // by one each time.
            progress?.Report(new ReplaceProgress
            {
                CompletedFiles = count,
                TotalFiles = total,
                CurrentFile = path
            });
        }

        // 3. Batch update observable collection on main thread
        if (Avalonia.Application.Current is not null)
        {
            // Clear and all Adds run in a single UI-thread callback, so bindings see the old list
            // replaced in one pass rather than mixed with results from other threads.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                BakFiles.Clear();
                foreach (var item in items)
                {
                    BakFiles.Add(item);
                }
            });
        }
        else
        {
            BakFiles.Clear();
            foreach (var item in items)
            {
                BakFiles.Add(item);
            }
        }
    }

    public bool IsExtensionTabSelected => SelectedTab == SpecialOperationTab.ExtensionReplace;
    public bool IsBackupTabSelected => SelectedTab == SpecialOperationTab.BackupDelete;

    [RelayCommand]
    private void SelectExtensionTab()
    {
        SelectedTab = SpecialOperationTab.ExtensionReplace;
    }

    [RelayCommand]
    private void SelectBackupTab()
    {
        SelectedTab = SpecialOperationTab.BackupDelete;
    }

    public string ExtensionDescription => Loc.Instance["SpecialOperationWindow.ExtensionDescription.Text"];
    public string ExtensionDotNote => Loc.Instance["SpecialOperationWindow.ExtensionDotNote.Text"];
    public string ExtensionSingleNote => Loc.Instance["SpecialOperationWindow.ExtensionSingleNote.Text"];
    public string ExtensionRestoreNote => Loc.Instance["SpecialOperationWindow.ExtensionRestoreNote.Text"];

    public string BackupDescription => Loc.Instance["SpecialOperationWindow.BackupDescription.Text"];

    public ObservableCollection<string> SelectedFolders { get; }

    /// <summary>
    /// These events hand the work to subscribers; with no subscriber attached, the matching command
    /// does nothing.
    /// </summary>
    public event Action<string, string>? ExtensionReplaceRequested;
    public event Action<IReadOnlyList<string>, bool, bool>? BackupDeleteRequested;
    public event Action? FolderSelectionRequested;
    public event Action<string>? HelpRequested;
    public event Action? CloseRequested;

    [RelayCommand]
    private void RunExtensionReplace()
    {
        ExtensionReplaceRequested?.Invoke(SearchExtension, ReplaceExtension);
    }

    [RelayCommand]
    private void RunBackupDelete()
    {
        // The live SelectedFolders collection is passed, not a snapshot, along with the two
        // current flags.
        BackupDeleteRequested?.Invoke(SelectedFolders, IncludeSubfolders, SendToTrash);
    }

    [RelayCommand]
    private void SelectFolder()
    {
        FolderSelectionRequested?.Invoke();
    }

    [RelayCommand]
    private void HelpGlobal()
    {
        // Sends the help key "ext" on the extension tab and "bak" for any other tab.
        HelpRequested?.Invoke(IsExtensionTabSelected ? "ext" : "bak");
    }

    /// <summary>
    /// Called by the generated setter, so toggling subfolders immediately runs a synchronous rescan
    /// on the thread that set the property.
    /// </summary>
    partial void OnIncludeSubfoldersChanged(bool value)
    {
        RescanBakFiles();
    }
}

public sealed partial class BakFileItem : ObservableObject
{
    public string FolderPath { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    public string SizeText { get; init; } = string.Empty;

    public string LastWriteText { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the init-only display fields, State and IsFailed can change after the row is created
    /// and raise notifications so bound rows update.
    /// </summary>
    [ObservableProperty]
    private string _state = string.Empty;

    [ObservableProperty]
    private bool _isFailed;
}

/// <summary>
/// Warning and Error look up theme brushes and fall back to orange and red. Any other level, or a
/// value that is not a StatusLevel, gets the status bar foreground, or white if that resource is
/// missing.
/// </summary>
public sealed class StatusLevelToBrushConverter : IValueConverter
{
    /// <summary>
    /// A shared instance that bindings can reference statically, since the converter keeps no
    /// state.
    /// </summary>
    public static readonly StatusLevelToBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is StatusLevel level)
        {
            return level switch
            {
                StatusLevel.Warning => ResolveOrFallback("ModernColorStateWarning", Brushes.Orange),
                StatusLevel.Error => ResolveOrFallback("ModernColorStateError", Brushes.Red),
                _ => ResolveStatusBarFg()
            };
        }
        return ResolveStatusBarFg();
    }

    /// <summary>
    /// The resource is used only if an application exists and the found value is an IBrush; a
    /// resource of any other type also falls back.
    /// </summary>
    private static IBrush ResolveOrFallback(string key, IBrush fallback)
    {
        if (Application.Current is { } app)
        {
            if (app.TryFindResource(key, out var resource) && resource is IBrush brush)
            {
                return brush;
            }
        }
        return fallback;
    }

    private static IBrush ResolveStatusBarFg()
    {
        if (Application.Current is { } app)
        {
            if (app.TryFindResource("ModernColorStatusBarFg", out var resource) && resource is IBrush brush)
            {
                return brush;
            }
        }
        return Brushes.White;
    }

    /// <summary>
    /// The converter is one-way; a two-way binding through it would throw here.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
