/*
 * Holds the main window's file-pattern, preview and extension-history state, and wires it to
 * localization changes, startup arguments, saved settings and media previews. Settings flow in
 * through LoadExtensionHistoryAsync and back out through ApplyCheckboxStatesToSettings, with
 * _suppressCheckboxSave raised while values are applied in bulk. ExtensionRegister and
 * ExtensionDelete keep FilePattern, SelectedExtension and ExtensionHistory in step. Shortcut
 * resolution counts broken links in _pendingShortcutSkipCount, which BuildShortcutSkipSuffix reads
 * for the status bar. Media thumbnails load on a worker thread and are posted back to the UI
 * thread, where a result for a file that is no longer selected is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Validation;
using DiffPlex.DiffBuilder.Model;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// FilePattern is the editable pattern text and SelectedExtension the history entry chosen.
    /// Both start on the first default history entry, and register, delete and load set them
    /// together.
    /// </summary>
    [ObservableProperty] private string _filePattern = "*.html;*.htm";
    [ObservableProperty] private string _selectedExtension = "*.html;*.htm";
    public ObservableCollection<string> ExtensionHistory { get; } = [];
    [ObservableProperty] private bool _saveFileState = true;
    [ObservableProperty] private bool _includeSubFolders = true;
    // 除外フォルダスキップの UI 状態。
    [ObservableProperty] private bool _skipExcludedFolders = true;
    [ObservableProperty] private bool _previewSelectedFile = true;
    /// <summary>
    /// A change here also raises change notifications for the three derived wrap and scroll-bar
    /// properties, so their bindings re-read them.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PreviewTextWrapping))]
    [NotifyPropertyChangedFor(nameof(PreviewHorizontalScrollBarVisibility))]
    [NotifyPropertyChangedFor(nameof(PreviewWordWrap))]
    private bool _previewTextScrolling = true;
    [ObservableProperty] private string _monoFontFamily = AppServices.DefaultMonoFontFamily;
    [ObservableProperty] private int _previewFontSize = 12;
    [ObservableProperty] private bool _previewSizeLimit10MB = true;
    [ObservableProperty] private bool _autoColumnWidth = true;
    /// <summary>
    /// A plain list rather than an observable one, so changes raise no notifications. It is copied
    /// in from settings and copied back out.
    /// </summary>
    public List<double> FileListColumnWidths { get; set; } = [];
    [ObservableProperty] private string _statusMessage = Loc.Instance["MainWindow.StatusMessage.Initial.Text"];
    [ObservableProperty] private string _encodingMessage = EncodingFooterFormatter.Build(new EncodingSettings());
    [ObservableProperty] private string _encodingMode = "Auto";
    public ObservableCollection<FileItemViewModel> Files { get; } = [];
    [ObservableProperty] private string _previewUrl = AppVersion.BuildSplashDataUrl();
    [ObservableProperty] private string _previewText = AppVersion.BuildSplashText();
    [ObservableProperty] private string _mediaThumbnailCaption = string.Empty;
    [ObservableProperty] private string _mediaThumbnailPlaceholder = string.Empty;
    public HexEncodingSelector HexEncoding { get; } = new();

    public event Action<bool>? AutoColumnWidthChanged;
    public event Action<bool>? PreviewVisibilityChanged;
    public event Action<string>? RequestBinaryPreview;

    // ---- Markdown プレビュー状態 ----
    public bool IsMarkdownRenderVisible => IsMarkdownPreview && !IsMarkdownSourceView;
    /// <summary>
    /// The label names the mode the toggle switches to: while the source is shown it offers the
    /// rendered view, and the reverse.
    /// </summary>
    public string MarkdownToggleLabel => IsMarkdownSourceView
        ? Loc.Instance["Markdown.ToggleRender.Text"]
        : Loc.Instance["Markdown.ToggleSource.Text"];

    [RelayCommand]
    private void ToggleMarkdownView() => IsMarkdownSourceView = !IsMarkdownSourceView;

    public event Action<string>? RequestMarkdownPreview;

    public MainViewModel()
    {
        // Any add, remove or reset of Files refreshes both count properties and re-evaluates
        // whether the open and compare-with-backup commands can run.
        Files.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged("FileCount");
            OnPropertyChanged(nameof(FileCountText));
            OpenSelectedFileCommand.NotifyCanExecuteChanged();
            CompareSelectedFileWithBackupCommand.NotifyCanExecuteChanged();
        };

        // Loc raises PropertyChanged for any of its properties, so the culture is remembered and
        // labels are rebuilt only when the culture string really differs (ordinal compare).
        _lastUiCulture = Loc.Instance.CurrentCulture;
        Loc.Instance.PropertyChanged += (_, _) =>
        {
            var culture = Loc.Instance.CurrentCulture;
            if (string.Equals(culture, _lastUiCulture, StringComparison.Ordinal)) return;
            _lastUiCulture = culture;
            RefreshUiLanguageDependentLabels();
        };

        // These defaults are used until LoadExtensionHistoryAsync finds a non-empty saved history
        // and replaces them. The first entry matches the initial FilePattern.
        ExtensionHistory.Add("*.html;*.htm");
        ExtensionHistory.Add("*.shtm;*.shtml");
        ExtensionHistory.Add("*.txt");
        ExtensionHistory.Add("*.php;*.cgi;*.pl");
        ExtensionHistory.Add("*.cgi;*.pl");
        ExtensionHistory.Add("*.cs;*.vb");
        ExtensionHistory.Add("*.json;*.xml");
        ExtensionHistory.Add("*.md");
        ExtensionHistory.Add("*.docx;*.xlsx");
        ExtensionHistory.Add("*.jpg;*.jpeg;*.png;*.gif;*.tif;*.tiff");
        ExtensionHistory.Add("*.mp3;*.wav");
        ExtensionHistory.Add("*.mp4;*.m4a;*.m4v;*.mov;*.avi;*.mkv;*.webm");
        ExtensionHistory.Add("index.htm;index.html");
        ExtensionHistory.Add("*.*");

        // This second handler filters on the property name rather than comparing cultures, so it
        // also runs when CurrentCulture is raised with an unchanged value.
        Loc.Instance.PropertyChanged += OnLocPropertyChangedForFileItems;
    }

    private void OnLocPropertyChangedForFileItems(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "CurrentCulture") return;
        RefreshAllStateLabels();
        OnPropertyChanged(nameof(FileCountText));
        RefreshStatusMessageForLocale();
        // With no files, the splash text is rebuilt in the new language. Otherwise a refresh is
        // flagged, allowed even with nothing selected, and forced. Any failure is swallowed so a
        // language switch is not interrupted by the preview.
        try
        {
            if (Files.Count == 0)
            {
                SetPreviewTextForMessage(AppVersion.BuildSplashText());
            }
            else
            {
                _pendingPreviewRefreshAllowsUnselected = true;
                _pendingPreviewRefresh = true;
                ForcePreviewRefresh();
            }
        }
        catch
        {
        }
    }

    public void RefreshAllStateLabels()
    {
        foreach (var item in Files)
        {
            item.RaiseStateLabelChanged();
        }
    }

    public void RefreshAllStateColors()
    {
        foreach (var item in Files)
        {
            item.RaiseStateColorRefresh();
        }
    }

    /// <summary>
    /// args[0] is the path and the optional args[1] replaces both pattern fields. The pattern is
    /// validated even when args[1] is absent. A folder is added without subfolders whatever
    /// IncludeSubFolders says, and a path that does not exist is ignored.
    /// </summary>
    public async Task HandleStartupArgsAsync(string[] args)
    {
        if (args is null || args.Length == 0) return;
        try
        {
            var path = args[0];
            if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]))
            {
                FilePattern = args[1];
                SelectedExtension = args[1];
            }

            var validation = ValidateAndNormalizeExtension();
            if (!validation.Success)
            {
                // The error dialog's owner is the desktop main window, or null when there is no
                // classic desktop lifetime.
                var startupOwner = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                await ShowExtensionErrorAsync(startupOwner, validation, Loc.Instance["MainWindow.ExtError.Context.StartupArgs.Text"]);
                return;
            }

            if (Directory.Exists(path))
            {
                AddFolderInternal(path, includeSubFolders: false);
            }
            else if (File.Exists(path))
            {
                AddFilesInternal([path]);
            }
        }
        catch (Exception ex)
        {
            // Null args are rejected at the top, so the ?? [] only keeps Join from receiving null.
            ErrorReporter.Report(ex, "HandleStartupArgs", string.Join(' ', args ?? []));
        }
    }

    /// <summary>
    /// Null settings leave everything at its defaults. An empty or missing saved history keeps the
    /// built-in list but still applies the checkbox values below. If the current selection is not
    /// in the loaded history, it falls back to the first entry, or "*.txt" if the list is empty.
    /// </summary>
    public async Task LoadExtensionHistoryAsync()
    {
        var settings = await LoadSettingsSafelyAsync();
        if (settings is null) return;
        var snapshot = settings.Files.ExtensionHistory;
        if (snapshot is not null && snapshot.Count > 0)
        {
            ExtensionHistory.Clear();
            foreach (var x in snapshot)
            {
                ExtensionHistory.Add(x);
            }

            if (!ExtensionHistory.Contains(SelectedExtension))
            {
                SelectedExtension = ExtensionHistory.FirstOrDefault() ?? "*.txt";
            }

            FilePattern = SelectedExtension;
        }

        // The flag is true only during these assignments and is cleared in finally even if one of
        // them throws.
        _suppressCheckboxSave = true;
        try
        {
            AutoColumnWidth = settings.Files.AutoColumnWidth;
            // A new list is built so that later edits to FileListColumnWidths do not change the
            // list held by settings.
            FileListColumnWidths = new List<double>(settings.Files.FileListColumnWidths);
            IncludeSubFolders = settings.Files.IncludeSubFolders;
            SkipExcludedFolders = settings.Files.SkipExcludedFolders;
            PreviewSelectedFile = settings.Files.PreviewSelectedFile;
            PreviewTextScrolling = settings.Files.PreviewTextScrolling;
            PreviewSizeLimit10MB = settings.Files.PreviewSizeLimit10MB;
            ReplaceHiddenFiles = settings.Files.ReplaceHiddenFiles;
        }
        finally
        {
            _suppressCheckboxSave = false;
        }
    }

    /// <summary>
    /// Mirrors the assignments in LoadExtensionHistoryAsync and also writes out a copy of the
    /// extension history.
    /// </summary>
    internal void ApplyCheckboxStatesToSettings(AppSettings settings)
    {
        if (settings is null) return;
        settings.Files.AutoColumnWidth = AutoColumnWidth;
        settings.Files.FileListColumnWidths = new List<double>(FileListColumnWidths);
        settings.Files.IncludeSubFolders = IncludeSubFolders;
        settings.Files.SkipExcludedFolders = SkipExcludedFolders;
        settings.Files.PreviewSelectedFile = PreviewSelectedFile;
        settings.Files.PreviewTextScrolling = PreviewTextScrolling;
        settings.Files.PreviewSizeLimit10MB = PreviewSizeLimit10MB;
        settings.Files.ReplaceHiddenFiles = ReplaceHiddenFiles;
        settings.Files.ExtensionHistory = new List<string>(ExtensionHistory);
    }

    private string BuildProblemSuffix()
    {
        // Example: 2 Warn and 0 Error items give only the warn part, which is wrapped in the
        // suffix format. With two parts they are joined with " / ", and with no problems the
        // result is empty.
        var warn = Files.Count(f => f.State == FileItemState.Warn);
        var error = Files.Count(f => f.State == FileItemState.Error);
        if (warn == 0 && error == 0) return string.Empty;
        var parts = new List<string>();
        if (warn > 0) parts.Add(string.Format(Loc.Instance["MainWindow.Problem.WarnCount.Format"], warn));
        if (error > 0) parts.Add(string.Format(Loc.Instance["MainWindow.Problem.ErrorCount.Format"], error));
        return string.Format(Loc.Instance["MainWindow.Problem.Suffix.Format"],
            string.Join(" / ", parts));
    }

    // 登録時に検出したショートカットの取り扱い方。
    private string? ResolveShortcutForRegistration(string path)
    {
        // With no resolver the path is returned unchanged. A resolved shortcut becomes its target.
        // A broken one returns null and bumps the skip counter atomically. Other kinds, and any
        // exception, keep the original path.
        var resolver = AppServices.ShortcutResolver;
        if (resolver is null) return path;
        try
        {
            var result = resolver.Resolve(path);
            switch (result.Kind)
            {
                case GarbeNex.Core.Platform.ShortcutResolveKind.ResolvedFile:
                case GarbeNex.Core.Platform.ShortcutResolveKind.ResolvedDirectory:
                    return result.TargetPath;
                case GarbeNex.Core.Platform.ShortcutResolveKind.Broken:
                    Interlocked.Increment(ref _pendingShortcutSkipCount);
                    return null;
                default:
                    return path;
            }
        }
        catch
        {
            return path;
        }
    }

    /// <summary>ステータスバー末尾に挿入する注記。0 件なら空文字。</summary>
    internal string BuildShortcutSkipSuffix()
    {
        // Example: a count of 3 is formatted into the localized suffix. Zero or less yields an
        // empty string.
        var count = _pendingShortcutSkipCount;
        if (count <= 0) return string.Empty;
        return string.Format(Loc.Instance["MainWindow.Shortcut.SkippedSuffix.Format"], count);
    }

    private void MoveExtensionToTop(string value)
    {
        // Nothing happens when the value is already first (index 0) or absent (-1). In those cases
        // SelectedExtension and FilePattern are not reassigned either.
        var currentIndex = ExtensionHistory.IndexOf(value);
        if (currentIndex > 0)
        {
            _suppressCheckboxSave = true;
            try
            {
                ExtensionHistory.RemoveAt(currentIndex);
                ExtensionHistory.Insert(0, value);
            }
            finally
            {
                _suppressCheckboxSave = false;
            }

            SelectedExtension = value;
            FilePattern = value;
        }
    }

    [RelayCommand]
    private async Task ExtensionRegister()
    {
        // The trimmed input is validated, and only the normalized form is stored. For example, two
        // spellings that normalize alike end up as one entry.
        var raw = (FilePattern ?? string.Empty).Trim();
        var validation = ExtensionValidator.ValidateExtensionInput(raw);
        if (!validation.Success)
        {
            var registerOwner = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            await ShowExtensionErrorAsync(registerOwner, validation, Loc.Instance["MainWindow.ExtError.Context.RegisterExt.Text"]);
            return;
        }

        var pattern = validation.NormalizedInput;
        // If the pattern is already first, only a status is shown and nothing is saved.
        if (ExtensionHistory.Count > 0 && ExtensionHistory[0] == pattern)
        {
            SetStatusLoc("Status.Main.ExtAlreadyRegistered.Format", pattern);
            return;
        }

        // The loop walks backward so that RemoveAt does not shift entries that have not been
        // checked yet, and every duplicate is removed.
        for (var i = ExtensionHistory.Count - 1; i >= 0; i--)
        {
            if (ExtensionHistory[i] == pattern)
            {
                ExtensionHistory.RemoveAt(i);
            }
        }

        ExtensionHistory.Insert(0, pattern);
        var settings = await LoadSettingsSafelyAsync();
        // The limit comes from settings, or is 20 when they cannot be loaded. Example: 21 entries
        // with a limit of 20 drop the last, oldest one.
        var maxCount = settings?.Files.ExtensionHistoryMaxCount ?? 20;
        while (ExtensionHistory.Count > maxCount)
        {
            ExtensionHistory.RemoveAt(ExtensionHistory.Count - 1);
        }

        SelectedExtension = pattern;
        await SaveExtensionHistoryAsync();
        SetStatusLoc("Status.Main.ExtRegistered.Format", pattern);
    }

    [RelayCommand]
    private async Task ExtensionDelete()
    {
        var target = SelectedExtension;
        // Only an entry actually present in the history can be deleted. An empty or stale
        // selection just shows a status message.
        if (string.IsNullOrEmpty(target) || !ExtensionHistory.Contains(target))
        {
            SetStatusLoc("Status.Main.NoExtSelected.Text");
            return;
        }

        var settings = await LoadSettingsSafelyAsync();
        // Confirmation is asked only when settings request it and a confirm handler is attached.
        // Declining leaves the history unchanged.
        if (settings?.General.ConfirmDelete == true && ConfirmRequestedAsync is not null)
        {
            var ok = await ConfirmRequestedAsync(Loc.Instance["MainWindow.Confirm.DeleteExtension.Text"]);
            if (!ok) return;
        }

        ExtensionHistory.Remove(target);
        // After removal the first remaining entry becomes the selection, or an empty string when
        // none are left.
        SelectedExtension = ExtensionHistory.FirstOrDefault() ?? string.Empty;
        FilePattern = SelectedExtension;
        await SaveExtensionHistoryAsync();
        SetStatusLoc("Status.Main.ExtRemoved.Format", target);
    }

    /// <summary>
    /// Returns the preview text with its kind, line limit and a Rebuild delegate. Localized Rebuild
    /// delegates read Loc when invoked, so they follow a later culture change. probeOrNull receives
    /// the probe, or a synthesized Unknown one, before every return after probing, so callers see
    /// it even when null is returned.
    /// </summary>
    private static (MediaProbeResult Probe, string Text, MediaTextKind Kind, int LineLimit, Func<string> Rebuild)? TryBuildMediaText(
        string path, string errorContext, out MediaProbeResult? probeOrNull)
    {
        var loc = Loc.Instance;
        probeOrNull = null;
        MediaProbeResult probe;
        try
        {
            probe = MediaService.Probe(path);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, errorContext, path);
            // A probe that throws is replaced by an all-Unknown result and treated like protected
            // media.
            probe = new MediaProbeResult(MediaContainerType.Unknown, MediaKind.Unknown, MediaProtectionStatus.Unknown, false, null, false);
            probeOrNull = probe;
            return (probe, loc["MainWindow.Preview.MediaProtected.Text"], MediaTextKind.Protected, int.MaxValue,
                () => loc["MainWindow.Preview.MediaProtected.Text"]);
        }

        probeOrNull = probe;
        // An unknown container, like a non-editable probe below, yields null, so the caller does
        // not treat the file as media text.
        if (probe.Container == MediaContainerType.Unknown)
        {
            return null;
        }

        if (probe.Protection is MediaProtectionStatus.Protected or MediaProtectionStatus.Unknown)
        {
            return (probe, loc["MainWindow.Preview.MediaProtected.Text"], MediaTextKind.Protected, int.MaxValue,
                () => loc["MainWindow.Preview.MediaProtected.Text"]);
        }

        // Non-metadata texts use int.MaxValue as their line limit. Only formatted metadata
        // supplies a real limit.
        if (probe.Container == MediaContainerType.Mpeg)
        {
            return (probe, "⚠ " + MediaReplacer.MpegUnsupportedMessage, MediaTextKind.Unsupported, int.MaxValue,
                () => "⚠ " + MediaReplacer.MpegUnsupportedMessage);
        }

        if (!probe.IsEditable) return null;

        try
        {
            var metadata = MediaService.Read(path);
            var editability = MediaService.InspectEditability(path, probe.Container);
            var text = MediaMetadataFormatter.Format(probe, metadata, editability, out var lineLimit);
            return (probe, text, MediaTextKind.Metadata, lineLimit,
                () => MediaMetadataFormatter.Format(probe, metadata, editability, out _));
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, errorContext, path);
            // The exception message is captured so that Rebuild can re-format it after the
            // exception is gone.
            var exMessage = ex.Message;
            return (probe, string.Format(loc["MainWindow.Preview.MediaReadError.Format"], exMessage), MediaTextKind.Error, int.MaxValue,
                () => string.Format(loc["MainWindow.Preview.MediaReadError.Format"], exMessage));
        }
    }

    /// <summary>
    /// A null probe, or one not flagged as camera raw, selects the generic unrecognized-media
    /// notice.
    /// </summary>
    private static string UnrecognizedMediaBannerKey(MediaProbeResult? probe)
        => probe?.IsCameraRaw == true
            ? "MainWindow.Preview.MediaCameraRawNotice.Format"
            : "MainWindow.Preview.MediaUnrecognizedNotice.Format";

    public bool HasMediaThumbnailImage => MediaThumbnailImage is not null;

    private void ResetMediaPreviewPane()
    {
        ShowMediaThumbnailPane = false;
        // The image is detached from the property before it is disposed, so bindings never hold a
        // disposed bitmap.
        var oldImage = MediaThumbnailImage;
        MediaThumbnailImage = null;
        oldImage?.Dispose();
        MediaThumbnailCaption = string.Empty;
        MediaThumbnailPlaceholder = string.Empty;
    }

    /// <summary>
    /// The pane shows the container's short name as a placeholder at once. The load then runs on
    /// the thread pool, and its result is applied on the UI thread.
    /// </summary>
    private void BeginLoadMediaThumbnail(string path, MediaProbeResult probe)
    {
        ShowMediaThumbnailPane = true;
        MediaThumbnailPlaceholder = MediaMetadataFormatter.GetContainerShortName(probe.Container);
        MediaThumbnailCaption = string.Empty;
        _ = Task.Run(() =>
        {
            var result = MediaThumbnailHelper.Load(path, probe);
            Dispatcher.UIThread.Post(() =>
            {
                // If the pane was hidden or another file was selected while loading, the new image
                // is disposed and discarded, so a stale thumbnail never appears.
                if (!ShowMediaThumbnailPane || SelectedFile?.FilePath != path)
                {
                    result.Image?.Dispose();
                    return;
                }

                var oldImage = MediaThumbnailImage;
                MediaThumbnailImage = result.Image;
                oldImage?.Dispose();
                MediaThumbnailCaption = result.Caption;
                // The placeholder text is replaced only when no image was produced. Otherwise the
                // container name placeholder remains set under the image.
                if (result.Image is null)
                {
                    MediaThumbnailPlaceholder = result.PlaceholderText;
                }
            });
        });
    }
}
