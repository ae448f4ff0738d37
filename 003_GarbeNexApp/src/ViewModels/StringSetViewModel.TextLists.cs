/*
 * Manages the string-set window's named text lists, which are pattern lists stored as files
 * through TextListService, and hands test results to other viewers. Commands create, delete,
 * rename and copy lists, and they share the selected list name (SelectedTextListFile), the
 * on-screen Patterns and the _suppressAutoSaveOnTextListChange flag. Before a list is renamed or
 * copied, SaveCurrentPatterns writes the grid to disk so the file being moved holds what is shown.
 * The last selected list is saved to the settings repository on close, and RefreshTextListFiles
 * reads it back when choosing a selection. Other members open the compare window, an external
 * custom app, the options window and help.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Settings;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    /// <summary>
    /// Opens two files side by side in the app's compare window, placed over the visible string-set
    /// window; any failure is reported and shown as a status message rather than thrown.
    /// </summary>
    private void OpenInBuiltinCompareWindow(string leftPath, string rightPath)
    {
        try
        {
            // PendingLoadPair carries the left and right paths followed by two localization keys,
            // one for each side.
            var vm = new FileCompareViewModel
            {
                PendingLoadPair = (leftPath, rightPath, "StringSetWindow.CardTestTitle.Text", "StringSetWindow.CardTestResultTitle.Text"),
            };

            // Apply shared font settings before the window is shown.
            var settings = System.Threading.Tasks.Task.Run(async () => AppServices.SettingsRepository is { } r ? await r.LoadAsync() : null).GetAwaiter().GetResult();
            // Settings are loaded by running LoadAsync on the thread pool and blocking on the
            // result; with no repository the value is null, so ApplyFontsSettings receives null.
            vm.ApplyFontsSettings(settings?.Fonts);

            var w = new FileCompareWindow
            {
                DataContext = vm
            };

            // Only a classic desktop lifetime exposes a Windows list; otherwise stringWindow stays
            // null and is passed to both helpers as null.
            var lt = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var stringWindow = lt?.Windows.OfType<StringSetWindow>().FirstOrDefault(x => x.IsVisible);
            WindowPlacementHelper.CopyPlacementFrom(w, stringWindow);
            WindowActivationHelper.ActivateAppWindowWhenClosed(w, stringWindow);
            w.Show();
        }
        catch (Exception ex)
        {
            // The context string joins both paths with " | " so the report shows which pair
            // failed.
            ErrorReporter.Report(ex, nameof(OpenInBuiltinCompareWindow), leftPath + " | " + rightPath);
            SetStatusLoc("Status.StringSet.BuiltinViewerFailed.Format", ex.Message);
        }
    }

    /// <summary>
    /// Opens a test-result file with custom app 1 or 2 from settings: slot 1 picks CustomApp1Path
    /// and any other value picks CustomApp2Path. It checks, in order, that the path is set, that it
    /// exists and that the platform service is present; each failed check shows a dialog and a
    /// status message, then stops.
    /// </summary>
    private async Task LaunchCustomAppForTestResultAsync(int slot, string tempPath)
    {
        // For example, slot 2 is formatted into the localized label text, and that label titles
        // every dialog below.
        string label = string.Format(Loc.Instance["MsgBox.StringSet.CustomAppLabel.Format"], slot);
        // Without a repository this awaits an already-completed null task, so settings and
        // customPath are null and the "path not set" branch runs.
        var settings = await (AppServices.SettingsRepository?.LoadAsync() ?? Task.FromResult<AppSettings?>(null));
        string? customPath = slot == 1 ? settings?.ExternalApps.CustomApp1Path : settings?.ExternalApps.CustomApp2Path;

        if (string.IsNullOrEmpty(customPath))
        {
            string msg = string.Format(Loc.Instance["MsgBox.Main.CustomAppPathNotSet.Format"], label);
            await ShowMessageDialogAsync(msg, label, MessageDialogIcon.Warning);
            SetStatusLoc("Status.StringSet.CustomAppPathNotSet.Format", label);
            return;
        }

        if (ExternalAppPathPolicy.IsMissingSpecifiedPath(customPath))
        {
            string msg = string.Format(Loc.Instance["MsgBox.Main.CustomAppNotFound.Format"], label, customPath);
            await ShowMessageDialogAsync(msg, label, MessageDialogIcon.Error);
            SetStatusLoc("Status.StringSet.CustomAppNotFound.Format", label, customPath);
            return;
        }

        if (AppServices.Platform is null)
        {
            string msg = Loc.Instance["Common.MsgBox.PlatformServiceUnavailable.Text"];
            await ShowMessageDialogAsync(msg, label, MessageDialogIcon.Error);
            SetStatus(msg, StatusLevel.Error);
            return;
        }

        try
        {
            // The temp file path is passed as the only argument to the launched program.
            AppServices.Platform.LaunchExternalProcess(customPath, new[] { tempPath });
            SetStatusLoc("Status.StringSet.OpenedTestResultWith.Format", label);
        }
        catch (Exception ex)
        {
            // Launch errors are reported with both the app path and the file path, then shown as a
            // dialog and as status.
            ErrorReporter.Report(ex, "LaunchCustomAppForTestResult", $"app={customPath} file={tempPath}");
            string msg = string.Format(Loc.Instance["MsgBox.Main.CustomAppLaunchFailed.Format"], label, ex.Message);
            await ShowMessageDialogAsync(msg, label, MessageDialogIcon.Error);
            SetStatusLoc("Status.StringSet.CustomAppLaunchFailed.Format", label, ex.Message);
        }
    }
    /// <summary>
    /// Exposes the injected service; GetTextListService prefers it over creating a new one.
    /// </summary>
    internal TextListService? TextListServiceForTest => _textListService;
    /// <summary>
    /// Host-supplied warning dialog; when it is null, warnings reach the user only through
    /// StatusMessage.
    /// </summary>
    public Func<string, Task>? RequestWarnAsync { get; set; }

    /// <summary>
    /// Returns whether a name can be used for a list. The character check runs first; a name equal
    /// to originalName, ignoring case, is then accepted without touching disk, so renaming "List"
    /// to "list" passes; otherwise an existing file with that name rejects it. A missing service
    /// returns false without any message.
    /// </summary>
    private async Task<bool> ValidateTextListNameAsync(string name, string? originalName = null)
    {
        if (!TextListService.IsValidName(name))
        {
            string msg = Loc.Instance["StringSet.MsgBox.InvalidCharacters.Text"];
            StatusMessage = msg;
            StatusLevel = StatusLevel.Warning;
            if (RequestWarnAsync is not null) await RequestWarnAsync(msg);
            return false;
        }
        if (string.Equals(name, originalName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var svc = GetTextListService();
        if (svc is null) return false;
        var path = svc.GetTextListPath(name);
        if (File.Exists(path))
        {
            string msg = string.Format(Loc.Instance["MsgBox.StringSet.NameAlreadyExists.Format"], name);
            StatusMessage = msg;
            StatusLevel = StatusLevel.Warning;
            if (RequestWarnAsync is not null) await RequestWarnAsync(msg);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Host-supplied name prompt taking title, message and default text; callers treat a null or
    /// blank result as cancellation.
    /// </summary>
    public Func<string, string, string, Task<string?>>? RequestTextListNameAsync { get; set; }

    /// <summary>
    /// A new TextListService is built from the platform on each call unless a test instance is set;
    /// returns null when no platform is available.
    /// </summary>
    private TextListService? GetTextListService()
    {
        if (TextListServiceForTest is not null) return TextListServiceForTest;
        var platform = AppServices.Platform;
        if (platform is null) return null;
        return new TextListService(platform);
    }

    /// <summary>
    /// Blocks on a settings load and returns -1 when there is no repository or when loading throws.
    /// </summary>
    private static int TryLoadLastSelectedTextListIndex()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return -1;
            var settings = System.Threading.Tasks.Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();
            return settings.General.LastSelectedTextListIndex;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Same blocking load as above; returns an empty string on a missing repository, a missing name
    /// or any exception.
    /// </summary>
    private static string TryLoadLastSelectedTextListName()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return "";
            var settings = System.Threading.Tasks.Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();
            return settings.General.LastSelectedTextListName ?? "";
        }
        catch
        {
            return "";
        }
    }

    public void OnWindowClosing()
    {
        // Patterns are written synchronously before the selection is persisted, so the list file
        // is up to date when the window closes.
        SaveCurrentPatterns();
        // Fire-and-forget async so window close doesn't block UI.
        PersistLastSelectedTextListAsync();
    }

    /// <summary>
    /// Returns void despite its name: the save runs in the background and nobody awaits it. Name
    /// and index are captured on the calling thread first; IndexOf gives -1 for a pattern not in
    /// Patterns, and Math.Max turns that into 0. The whole settings object is loaded, changed and
    /// saved, and errors are dropped.
    /// </summary>
    private void PersistLastSelectedTextListAsync()
    {
        var lastName = SelectedTextListFile ?? "";
        var lastIndex = SelectedPattern is not null
            ? Math.Max(0, Patterns.IndexOf(SelectedPattern))
            : 0;
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var repo = AppServices.SettingsRepository;
                if (repo is null) return;
                var settings = await repo.LoadAsync();
                settings.General.LastSelectedTextListIndex = lastIndex;
                settings.General.LastSelectedTextListName = lastName;
                await repo.SaveAsync(settings);
            }
            catch
            {
                // best-effort
            }
        });
    }

    /// <summary>
    /// Yields 0 when no encoding is selected, when a meta tag is selected, or when the display
    /// label carries no code page.
    /// </summary>
    private int ResolveTestAnsCodePageForSave()
    {
        if (string.IsNullOrEmpty(SelectedTestAnsEncoding))
        {
            return 0;
        }
        if (IsMetaTagSelection(SelectedTestAnsEncoding))
        {
            return 0;
        }
        return PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedTestAnsEncoding) ?? 0;
    }

    /// <summary>
    /// Writes the on-screen patterns to targetName, or to the selected list when targetName is
    /// null. It returns silently on a blank or invalid name, on an empty Patterns collection, so an
    /// empty grid never overwrites a file, or when there is no service. Exceptions are reported,
    /// not thrown.
    /// </summary>
    public void SaveCurrentPatterns(string? targetName = null)
    {
        try
        {
            string? fileName = targetName ?? SelectedTextListFile;
            if (string.IsNullOrWhiteSpace(fileName)) return;
            if (!TextListService.IsValidName(fileName)) return;
            if (this.Patterns.Count == 0) return;

            var svc = GetTextListService();
            if (svc is null) return;
            var path = svc.GetTextListPath(fileName);

            // AppVersion is a fixed string; the three beginning options come from fields, and each
            // pattern is converted with ToEntry.
            var userList = new UserStringList
            {
                AppVersion = "6.0.0",
                TestString = this.TestInput,
                TestAnsCodePage = ResolveTestAnsCodePageForSave(),
                BeginningOption1 = _currentBeginningOption1,
                BeginningOption2 = _currentBeginningOption2,
                BeginningOption3 = _currentBeginningOption3,
                Patterns = this.Patterns.Select(p => p.ToEntry()).ToArray(),
            };

            TssWriter.WriteUserStringList(path, userList);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(SaveCurrentPatterns), targetName ?? string.Empty);
        }
    }

    /// <summary>
    /// Reloads list names from disk into TextListFiles. With none on disk, a locale-dependent
    /// default name is added to the collection only; no file is created here. A selection that is
    /// still listed is kept; otherwise the last saved name is used if it is listed, else the first
    /// item.
    /// </summary>
    public void RefreshTextListFiles()
    {
        var svc = GetTextListService();
        if (svc is null) return;
        try
        {
            var names = svc.ScanTextListNames();
            TextListFiles.Clear();
            foreach (var n in names) TextListFiles.Add(n);
            if (TextListFiles.Count == 0)
            {
                TextListFiles.Add(UiLocaleHelper.IsJapaneseOsLocale() ? "検索と置換のリスト" : "SearchReplaceList");
            }
            if (string.IsNullOrEmpty(SelectedTextListFile) || !TextListFiles.Contains(SelectedTextListFile))
            {
                var lastName = TryLoadLastSelectedTextListName();
                if (!string.IsNullOrEmpty(lastName) && TextListFiles.Contains(lastName))
                {
                    SelectedTextListFile = lastName;
                }
                else
                {
                    SelectedTextListFile = TextListFiles[0];
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are reported and shown; TextListFiles may already be cleared at that point.
            ErrorReporter.Report(ex, nameof(RefreshTextListFiles));
            SetStatusLoc("StringSet.Status.PatternListFetchFailed.Format", ex.Message);
        }
    }

    /// <summary>
    /// Prompts for a name, validates it and creates the list; the refresh runs before selecting so
    /// the new name is already in TextListFiles.
    /// </summary>
    [RelayCommand]
    private async Task MakeTextList()
    {
        var svc = GetTextListService();
        if (svc is null)
        {
            SetStatusLoc("Status.Common.PatternListSvcNotReady.Text");
            return;
        }
        string? name = await PromptTextListNameAsync(Loc.Instance["StringSet.TextList.NewPrompt.Title"], Loc.Instance["StringSet.TextList.NewPrompt.Body"]);
        if (string.IsNullOrWhiteSpace(name))
        {
            SetStatusLoc("Status.StringSet.CreateCancelled.Text");
            return;
        }
        if (!await ValidateTextListNameAsync(name)) return;
        // A false result from the service falls back to a generic "invalid or existing name"
        // warning.
        if (svc.MakeTextList(name))
        {
            RefreshTextListFiles();
            SelectedTextListFile = name;
            SetStatusLoc("Status.StringSet.PatternListCreated.Format", name);
        }
        else
        {
            string msg = Loc.Instance["StringSet.MsgBox.InvalidOrExistingName.Text"];
            StatusMessage = msg;
            if (RequestWarnAsync is not null) await RequestWarnAsync(msg);
        }
    }

    /// <summary>
    /// Deletes the selected list after up to two confirmations: the first only when ConfirmOnClear
    /// is on, the second whenever a checkbox dialog is available. Cancelling either one stops the
    /// delete.
    /// </summary>
    [RelayCommand]
    private async Task DeleteTextList()
    {
        var svc = GetTextListService();
        if (svc is null)
        {
            SetStatusLoc("Status.Common.PatternListSvcNotReady.Text");
            return;
        }
        string? name = SelectedTextListFile;
        if (string.IsNullOrWhiteSpace(name))
        {
            SetStatusLoc("Status.StringSet.NoDeletionTarget.Text");
            return;
        }

        // The last remaining list is never deleted; RequestConfirm is awaited here only as a
        // notice and its answer is ignored.
        if (TextListFiles.Count <= 1)
        {
            if (RequestConfirm is not null)
            {
                await RequestConfirm(Loc.Instance["StringSet.MsgBox.CannotDeleteAllLists.Text"]);
            }
            SetStatusLoc("Status.StringSet.CannotDeleteLastItem.Text");
            return;
        }

        if (ConfirmOnClear && RequestConfirm is not null)
        {
            if (!await RequestConfirm(string.Format(Loc.Instance["StringSet.Confirm.DeleteTextList.Format"], name)))
            {
                SetStatusLoc("Status.Common.RemoveCancelled.Text");
                return;
            }
        }

        if (RequestConfirmWithCheckBox is not null)
        {
            if (!await RequestConfirmWithCheckBox(
                string.Format(Loc.Instance["StringSet.Confirm.DeleteTextListCheckBox.Body.Format"], name),
                Loc.Instance["StringSet.Confirm.DeleteTextListCheckBox.CheckLabel.Text"]))
            {
                SetStatusLoc("Status.StringSet.DeleteCancelledAtFinal.Text");
                return;
            }
        }

        bool success;
        try
        {
            // A thrown exception is reported as a failure, while a false result is treated as "not
            // found".
            success = await svc.DeleteTextListAsync(name);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(DeleteTextList), name);
            SetStatusLoc("Status.StringSet.PatternListDeleteFailed.Format", name);
            return;
        }

        if (success)
        {
            // The flag is raised only while the selection is reassigned and is cleared in finally
            // even if the refresh throws. The final selection is always the first list in the
            // refreshed order, or null if the list is empty.
            _suppressAutoSaveOnTextListChange = true;
            try
            {
                SelectedTextListFile = null;
                RefreshTextListFiles();
                SelectedTextListFile = TextListFiles.FirstOrDefault();
            }
            finally
            {
                _suppressAutoSaveOnTextListChange = false;
            }
            SetStatusLoc("Status.StringSet.PatternListDeleted.Format", name);
        }
        else
        {
            SetStatusLoc("Status.StringSet.PatternListNotFound.Format", name);
        }
    }

    /// <summary>
    /// Renames the selected list; originalName is passed to validation so a change of letter case
    /// alone is not rejected as an existing file.
    /// </summary>
    [RelayCommand]
    private async Task RenameTextList()
    {
        var svc = GetTextListService();
        if (svc is null)
        {
            SetStatusLoc("Status.Common.PatternListSvcNotReady.Text");
            return;
        }
        string? oldName = SelectedTextListFile;
        if (string.IsNullOrWhiteSpace(oldName))
        {
            SetStatusLoc("Status.StringSet.NoRenameTarget.Text");
            return;
        }

        string? newName = await PromptTextListNameAsync(
            Loc.Instance["StringSet.TextList.RenamePrompt.Title"],
            Loc.Instance["StringSet.TextList.RenamePrompt.Body"],
            defaultText: oldName);
        if (string.IsNullOrWhiteSpace(newName))
        {
            SetStatusLoc("Status.StringSet.RenameCancelled.Text");
            return;
        }
        if (!await ValidateTextListNameAsync(newName, oldName)) return;
        // The patterns on screen are saved first, as a list switch does, so the file renamed on
        // disk holds them.
        SaveCurrentPatterns(oldName);
        // After a successful rename, the refresh and selection run under the suppression flag, as
        // in delete and copy.
        if (svc.RenameTextList(oldName, newName))
        {
            _suppressAutoSaveOnTextListChange = true;
            try
            {
                RefreshTextListFiles();
                SelectedTextListFile = newName;
            }
            finally
            {
                _suppressAutoSaveOnTextListChange = false;
            }
            SetStatusLoc("Status.StringSet.PatternListRenamed.Format", oldName, newName);
        }
        else
        {
            string msg = Loc.Instance["StringSet.MsgBox.InvalidOrExistingName.Text"];
            StatusMessage = msg;
            if (RequestWarnAsync is not null) await RequestWarnAsync(msg);
        }
    }

    /// <summary>
    /// Copies the selected list under a prompted name; unlike create and rename, a failed copy only
    /// sets a status message and shows no warning dialog.
    /// </summary>
    [RelayCommand]
    private async Task CopyTextList()
    {
        var svc = GetTextListService();
        if (svc is null)
        {
            SetStatusLoc("Status.Common.PatternListSvcNotReady.Text");
            return;
        }
        string? sourceName = SelectedTextListFile;
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            SetStatusLoc("Status.StringSet.NoCopySource.Text");
            return;
        }

        string? destName = await PromptTextListNameAsync(
            Loc.Instance["StringSet.TextList.CopyPrompt.Title"],
            Loc.Instance["StringSet.TextList.CopyPrompt.Body"],
            defaultText: "");
        if (string.IsNullOrWhiteSpace(destName))
        {
            SetStatusLoc("Status.StringSet.CopyCancelled.Text");
            return;
        }
        if (!await ValidateTextListNameAsync(destName)) return;
        // Saved first, as a list switch does, so the source and the copy both hold the patterns
        // on screen.
        SaveCurrentPatterns(sourceName);
        if (svc.CopyTextList(sourceName, destName))
        {
            _suppressAutoSaveOnTextListChange = true;
            try
            {
                RefreshTextListFiles();
                SelectedTextListFile = destName;
            }
            finally
            {
                _suppressAutoSaveOnTextListChange = false;
            }
            SetStatusLoc("Status.StringSet.PatternListCopied.Format", sourceName, destName);
        }
        else
        {
            SetStatusLoc("Status.StringSet.InvalidOrExistingName.Text");
        }
    }

    /// <summary>
    /// Returns null when the host supplies no prompt, which every caller treats as cancellation.
    /// </summary>
    private async Task<string?> PromptTextListNameAsync(string title, string message, string defaultText = "")
    {
        if (RequestTextListNameAsync is null)
        {
            return null;
        }
        return await RequestTextListNameAsync(title, message, defaultText);
    }

    /// <summary>
    /// Loads an options view model and shows the options window. When a visible string-set window
    /// exists, the options window takes its position and size, and that window is hidden until the
    /// options window closes. The Closed handler is attached before Show so it is in place for the
    /// close.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        var repo = AppServices.SettingsRepository;
        if (repo is null)
        {
            SetStatusLoc("Status.Common.SettingsRepoNotReady.Text");
            return;
        }

        var vm = new OptionViewModel(repo);
        await vm.LoadAsync();

        // Fetch the visible StringSetWindow instance from desktop windows immediately before opening.
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var owner = lifetime?.Windows.OfType<StringSetWindow>().FirstOrDefault(w => w.IsVisible);

        var win = new OptionWindow { DataContext = vm };
        if (owner is not null)
        {
            // Position the OptionWindow exactly over StringSetWindow and copy size.
            win.Position = owner.Position;
            win.Width = owner.Width;
            win.Height = owner.Height;

            win.Closed += (_, _) =>
            {
                // The owner is shown again and activated, its layout is re-applied, and then its
                // view model takes the new settings.
                owner.Show();
                WindowActivationHelper.ActivateTwice(owner);

                owner.ApplySwapLayout(null);

                if (owner.DataContext is StringSetViewModel svm)
                {
                    // vm.Settings is read as it stands when the window closes, and encoding,
                    // fonts, marker colours and the two general flags are re-applied.
                    svm.ApplyEncodingSettings(vm.Settings.Encoding);
                    svm.RefreshEncodingCatalogs();
                    svm.ApplyFontsSettings(vm.Settings.Fonts);
                    owner.ApplyFontSettingsToEditorsPublic(svm);
                    owner.RefreshAllMarkerColors();
                    svm.TextTestHorizontalScroll = vm.Settings.General.TextTestHorizontalScroll;
                    svm.CompareTestTextAndResult = vm.Settings.General.CompareTestTextAndResult;
                    svm.SettingsChangedCallback?.Invoke();
                }
            };

            // The string-set window is hidden before the options window appears in its place.
            owner.Hide();
            win.Show();
        }
        else
        {
            win.Show();
        }
    }

    [RelayCommand]
    private void OpenHelp()
    {
        // The help page is chosen by the selected pattern's type, or Normal when nothing is
        // selected; without a platform service nothing opens.
        string url = HelpUrls.ReplaceMethod(SelectedPattern?.Type ?? PatternType.Normal);
        AppServices.Platform?.OpenUrl(url);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Same save and persist steps as closing the window, followed by the close request to the
        // host.
        SaveCurrentPatterns();
        PersistLastSelectedTextListAsync();
        CloseRequested?.Invoke();
    }
}
