using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Markdown;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

// Change handlers, the settings screen and the text viewer of the main list.
public sealed partial class MainViewModel
{
    /// <summary>Raised after a settings reset so the window returns to its default size and splitters.</summary>
    public event Action? WindowResetRequested;

    partial void OnSelectedExtensionChanged(string value)
    {
        // Skips reordering while selection is being set programmatically, so loading saved state
        // does not reorder the history.
        if (_suppressCheckboxSave)
        {
            return;
        }

        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Returns on -1 (not in history) and on 0 (already first), so only a known extension that
        // is lower in the list is moved up.
        if (ExtensionHistory.IndexOf(value) <= 0)
        {
            return;
        }

        string target = value;
        if (Avalonia.Application.Current is null)
        {
            MoveExtensionToTop(target);
            return;
        }
        // Posted at background priority so the history reorder runs after the current selection
        // change finishes, instead of moving items in ExtensionHistory while the selector bound to
        // it is still handling the change.
        Dispatcher.UIThread.Post(() => MoveExtensionToTop(target), DispatcherPriority.Background);
    }

    partial void OnReplaceHiddenFilesChanged(bool value)
    {
        AppServices.ReplaceHiddenFilesEnabled = value;
    }

    partial void OnStatusMessageChanged(string value)
    {
        // SetStatus sets the message and the level together; without this guard the level it just
        // chose would be reset to Normal here. Any other message change falls back to Normal.
        if (_isSetStatusInProgress)
        {
            return;
        }

        StatusLevel = StatusLevel.Normal;
    }

    partial void OnPreviewSelectedFileChanged(bool value)
    {
        UpdatePreview();
        PreviewVisibilityChanged?.Invoke(value);
    }

    partial void OnPreviewSizeLimit10MBChanged(bool value)
    {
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

    /// <summary>Opens the settings screen over the main window and applies the saved settings when it closes.</summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        var repository = AppServices.SettingsRepository;
        if (repository is null)
        {
            SetStatusLoc("Status.Common.SettingsRepoNotReady.Text");
            return;
        }

        var vm = new OptionViewModel(repository) { OpenedFromFileSelection = true };
        await vm.LoadAsync();

        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible);
        var optionWindow = new OptionWindow { DataContext = vm };
        if (owner is null)
        {
            optionWindow.Closed += (_, _) => ApplySettingsAfterOptionWindow(vm);
            optionWindow.Show();
            return;
        }

        // The settings screen takes the main window's place and size while the main window is hidden.
        optionWindow.Position = owner.Position;
        optionWindow.Width = owner.Width;
        optionWindow.Height = owner.Height;
        optionWindow.Closed += (_, _) =>
        {
            owner.Show();
            WindowActivationHelper.ActivateTwice(owner);
            ApplySettingsAfterOptionWindow(vm);
        };
        owner.Hide();
        optionWindow.Show();
    }

    private void ApplySettingsAfterOptionWindow(OptionViewModel vm)
    {
        ApplyEncodingSettings(vm.Settings.Encoding);
        ApplyFontsSettings(vm.Settings.Fonts);
        try
        {
            HexEncoding.Refresh();
        }
        catch
        {
            // 表示更新の失敗は無視する
        }
        RefreshAllFileJudgementsAfterSettingsChanged();
    }

    /// <summary>
    /// Encoding, binary and media judgements depend on the settings, so every row is judged
    /// again and the preview reloaded.
    /// </summary>
    private void RefreshAllFileJudgementsAfterSettingsChanged()
    {
        foreach (var item in Files.ToList())
        {
            try
            {
                RefreshFileJudgement(item);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, nameof(RefreshAllFileJudgementsAfterSettingsChanged), item.FilePath ?? string.Empty);
            }
        }
        RequestPreviewUpdate();
    }

    /// <summary>
    /// Resets every setting to its default after a confirmation, applies the defaults to the
    /// main list and asks the window to return to its default geometry.
    /// </summary>
    public async Task PerformSettingsResetAsync()
    {
        var repository = AppServices.SettingsRepository;
        if (repository is null)
        {
            SetStatusLoc("Status.Common.SettingsRepoNotReady.Text");
            return;
        }
        if (ConfirmRequestedAsync is not null
            && !await ConfirmRequestedAsync(Loc.Instance["MsgBox.SettingsReset.Confirm.Text"]))
        {
            return;
        }

        var settings = new AppSettings();
        await repository.SaveAsync(settings);
        ApplyEncodingSettings(settings.Encoding);
        ApplyFontsSettings(settings.Fonts);
        await LoadExtensionHistoryAsync();
        WindowResetRequested?.Invoke();
        SetStatusLoc("Status.Main.SettingsReset.Text");
    }

    /// <summary>Opens a file in the built-in text viewer (read-only when the caller says so).</summary>
    [RelayCommand]
    private void OpenTextViewer(FileItemViewModel? target)
    {
        target ??= SelectedFile;
        if (!ValidateFileTarget(target, Loc.Instance["MainWindow.Validate.FileLabel.Text"]))
        {
            return;
        }
        OpenTextViewerCore(target!, !ReplaceHiddenFiles && target!.IsHiddenOrSystem);
    }

    private void OpenTextViewerCore(FileItemViewModel target, bool readOnly)
    {
        var path = target.FilePath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        TextViewModel? textVm = null;
        try
        {
            textVm = new TextViewModel();
            textVm.ApplyFontsSettings(Task.Run(async () => AppServices.SettingsRepository is { } r ? await r.LoadAsync() : null).GetAwaiter().GetResult()?.Fonts);
            var kind = DocumentKindDetector.Detect(path, false);
            (MediaProbeResult Probe, string Text, MediaTextKind Kind, int LineLimit, Func<string> Rebuild)? media = null;
            if (kind is DocumentKind.Docx or DocumentKind.Xlsx or DocumentKind.Pptx)
            {
                var office = ReadOfficePreviewCore(path, kind);
                textVm.SetOfficeText(office.Text, path);
                // As in the preview, only a message that replaces the whole text is marked.
                textVm.SetNotice(office.WholeText ? office.Level : PreviewNoticeLevel.None, office.WholeText ? int.MaxValue : 0);
            }
            else if (MediaRouteGate.IsMediaTarget(path, AppServices.MediaSettingsSnapshot)
                     && (media = TryBuildMediaText(path, "OpenTextViewer-Media", out _)) is { } mediaText)
            {
                var level = mediaText.Kind switch
                {
                    MediaTextKind.Metadata => mediaText.LineLimit > 0 ? PreviewNoticeLevel.Warning : PreviewNoticeLevel.None,
                    MediaTextKind.Error => PreviewNoticeLevel.Error,
                    _ => PreviewNoticeLevel.Warning,
                };
                textVm.SetMediaText(mediaText.Text, path, level, mediaText.LineLimit);
            }
            else if (target.IsBinary)
            {
                textVm.SetBinary(path);
            }
            else
            {
                var read = FileReader.ReadWithSettings(path, AppServices.EncodingSettingsSnapshot);
                var hasBom = (uint)read.Bom != 0;
                textVm.SetText(read.Text, path, hasBom);
                var item = textVm.CodePages.FirstOrDefault(c => c.CodePage == read.CodePage && c.WithBom == hasBom)
                           ?? textVm.CodePages.FirstOrDefault(c => c.CodePage == read.CodePage);
                // A code page left out of the enabled ones is added to the picker, so a save keeps
                // the file's own code page.
                if (item is null && read.CodePage > 0)
                {
                    item = new TextCodePageItem(read.CodePage, hasBom,
                        ResolveEncodingDisplayName(read.CodePage) + (hasBom ? " with BOM" : string.Empty));
                    textVm.CodePages = [.. textVm.CodePages, item];
                }
                if (item is not null)
                {
                    textVm.SetSelectedCodePageWithoutReload(item);
                }
                if (MarkdownFileTypes.IsMarkdownPath(path))
                {
                    textVm.MarkAsMarkdown();
                }

                // A new code page picked in the viewer reads the same file again with it.
                textVm.CodePageChanged += newCp =>
                {
                    if (newCp is null || newCp.CodePage == -1)
                    {
                        return;
                    }
                    try
                    {
                        var res = FileReader.ReadWithCodePage(path, newCp.CodePage);
                        var keepReadOnly = textVm.ForceReadOnly;
                        textVm.ForceReadOnly = false;
                        textVm.SetText(res.Text, path, (uint)res.Bom != 0);
                        textVm.ForceReadOnly = keepReadOnly;
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.Report(ex, "OpenTextViewer-Reload", path);
                    }
                };
            }
            textVm.ForceReadOnly = readOnly;
            // Saving in the viewer rewrites the file, so its row is judged again.
            textVm.Saved += () => RefreshAfterExternalEdit(target);
            LastCreatedTextVmForTest = textVm;

            var win = new TextWindow { DataContext = textVm };
            var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            WindowPlacementHelper.CopyPlacementFrom(win, owner);
            WindowActivationHelper.ActivateAppWindowWhenClosed(win, owner);
            win.Show();
        }
        catch (Exception ex)
        {
            textVm?.Dispose();
            ErrorReporter.Report(ex, nameof(OpenTextViewerCore), path);
            SetStatusLoc("MainWindow.Preview.LoadError.Format", ex.Message);
        }
    }
}
