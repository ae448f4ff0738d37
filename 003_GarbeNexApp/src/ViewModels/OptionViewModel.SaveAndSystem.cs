/*
 * Persists the option settings and pushes the saved values into the process-wide AppServices state
 * and application resources. It also hosts the option window's commands for themes, language,
 * exclusion lists, encoding detection, clipboard export, help and the settings folder. Most
 * setters change Settings in place and then call RequestSave, which waits 500 ms and cancels any
 * earlier pending wait. It then reloads the stored settings, passes them through
 * CopyManagedGroups, saves them and re-applies them. Pickers, dialogs and the clipboard are
 * reached only through delegate properties the host assigns; when one is null, the command returns
 * early or skips the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Theming;
using GarbeNex.App.Views;
using GarbeNex.Core;
using GarbeNex.Core.Constants;
using GarbeNex.Core.IO;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Platform;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>
    /// 設定を保存し、<see cref="AppServices"/> の即時反映系フラグとリソースも同期更新する。
    /// </summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        // Stored settings are reloaded rather than saving _settings directly. After
        // CopyManagedGroups, the loaded object becomes the new Settings instance, so code still
        // holding the previous Settings object no longer refers to the saved one.
        AppSettings latest = await _settingsRepository.LoadAsync();
        CopyManagedGroups(latest);
        _settings = latest;
        // Raised before the save so bindings re-read Settings from the replaced object.
        OnPropertyChanged(nameof(Settings));
        await _settingsRepository.SaveAsync(_settings);
        // 反映（即時で OK な動作系フラグを AppServices 経由で同期更新）
        AppServices.OutputErrorLogEnabled = Settings.Advanced.OutputErrorLog;
        AppServices.ShowFileCodePageEnabled = Settings.Advanced.ShowFileCodePage;
        AppServices.ShowFileLineEndingEnabled = Settings.Advanced.ShowFileLineEnding;
        AppServices.ShowToolTipsEnabled = Settings.General.ShowToolTips;
        AppServices.TabKeyAcceptsTabEnabled = Settings.Advanced.TabKeyAcceptsTab;
        // The active code-page set is resolved with the startup UI culture, not with the language
        // code chosen in Settings.
        AppServices.SelectedCodePages = EncodingCatalog.ResolveSelectedSet(Settings.Advanced.EnabledCodePages, AppServices.StartupUiCulture);
        AppServices.RegexCompiledEnabled = Settings.Advanced.RegexCompiled;
        AppServices.AddBackupOnFileRegisterEnabled = Settings.General.AddBackupOnFileRegister;
        AppServices.ShowProcessingTimeEnabled = Settings.Advanced.ShowProcessingTime;
        AppServices.ConfirmDeleteEnabled = Settings.General.ConfirmDelete;
        AppServices.PatternHistoryMaxCount = Settings.Files.PatternHistoryMaxCount;
        AppServices.EmphasizeHeaderEnabled = Settings.General.EmphasizeHeader;
        AppServices.ShowHeaderEnabled = Settings.General.ShowHeader;
        AppServices.EncodingSettingsSnapshot = Settings.Encoding;
        AppServices.MediaSettingsSnapshot = Settings.Media;
        AppServices.SyntaxHighlightSnapshot = Settings.SyntaxHighlight;
        AppServices.DefaultCodePage = Settings.Logging.DefaultCodePage;
        AppServices.ShowHalfWidthSpacesEnabled = Settings.Appearance.ShowHalfWidthSpaces;
        AppServices.ShowFullWidthSpacesEnabled = Settings.Appearance.ShowFullWidthSpaces;
        AppServices.ShowTabsEnabled = Settings.Appearance.ShowTabs;
        AppServices.ShowLineEndingMarkersEnabled = Settings.Appearance.ShowLineEndingMarkers;
        // The coordinate caches are synced from Appearance first, then editors are asked to
        // redraw, then open windows are updated.
        EditorCoordinateHelper.SyncCachesFrom(Settings.Appearance);
        AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
        EditorCoordinateHelper.ApplyToOpenWindows();
        // Copies the Appearance line-ending marker flag into the General group of the in-memory
        // settings.
        Settings.General.ShowLineEndingMarks = Settings.Appearance.ShowLineEndingMarkers;
        App.SyncToolTipsAndAcceptsTabResources();
        // Header 表示切替を Style resource に反映
        App.SyncHeaderVisibilityResource();
        // Each AppServices value is assigned just before its matching App.Sync* call; keep that
        // order when adding a setting.
        AppServices.AlwaysShowScrollBarsEnabled = Settings.Appearance.AlwaysShowScrollBars;
        App.SyncScrollBarResource();
        // A blank or whitespace UI font falls back to the platform's default family, or to a fixed
        // family name when no platform service is registered.
        string fallbackUi = string.IsNullOrWhiteSpace(Settings.Fonts.UiFontFamily)
            ? (AppServices.Platform?.DefaultUiFontFamily ?? "Yu Gothic UI")
            : Settings.Fonts.UiFontFamily;
        AppServices.UiFontFamily = fallbackUi;
        App.SyncUiFontResource();
        // A blank mono font falls back to AppServices.DefaultMonoFontFamily, not to the CJK choice
        // EnsureFontDefaults would make.
        AppServices.CurrentMonoFontFamily = !string.IsNullOrWhiteSpace(Settings.Fonts.MonoFontFamily)
            ? Settings.Fonts.MonoFontFamily
            : AppServices.DefaultMonoFontFamily;
        App.SyncMonoFontResource();
        // Reached only when every step above succeeded; an exception from load or save skips the
        // rest, including this message.
        StatusMessage = Loc.Instance["Status.Option.Saved.Text"];
    }

    /// <summary>
    /// コンボボックス SelectionChanged / Move ボタン等から呼ばれる「保存依頼」Command。
    /// 500ms の debounce をかけて直近のリクエストだけを実行する。
    /// 保存完了・反映完了をテストが直接待てるように <see cref="LastRequestSaveTaskForTest"/> を公開。
    /// </summary>
    [RelayCommand]
    public Task RequestSave()
    {
        // The task is stored before being returned so tests can await the most recent request;
        // callers that ignore the result still get the debounce.
        Task t = RequestSaveCore();
        LastRequestSaveTaskForTest = t;
        return t;
    }

    /// <summary>
    /// Each call cancels the previous call's token, so only a call whose 500 ms wait ends with no
    /// newer request reaches the save. Example: requests at 0, 200 and 600 ms. The first is
    /// cancelled at 200, the second (due at 700) is cancelled at 600, and only the third saves, at
    /// about 1100 ms.
    /// </summary>
    private async Task RequestSaveCore()
    {
        _saveCts?.Cancel();
        _saveCts = new CancellationTokenSource();
        // The token is passed only to Task.Delay; once the wait has ended, a newer request no
        // longer stops this call's load, save and re-apply.
        CancellationToken ct = _saveCts.Token;
        // Only cancellation is caught; a failure while loading, saving or applying faults the
        // returned task, which LastRequestSaveTaskForTest then exposes.
        try
        {
            // Runs before the wait, on whichever Settings object is current at that moment.
            Settings.General.ShowLineEndingMarks = Settings.Appearance.ShowLineEndingMarkers;
            // Uses the TimeProvider overload of Task.Delay, so the 500 ms follows
            // SaveDebounceTimeProvider's clock.
            await Task.Delay(TimeSpan.FromMilliseconds(500), SaveDebounceTimeProvider, ct);
            // As in SaveAsync, stored settings are reloaded and passed through CopyManagedGroups
            // before becoming Settings and being written back.
            AppSettings latest = await _settingsRepository.LoadAsync();
            CopyManagedGroups(latest);
            _settings = latest;
            OnPropertyChanged(nameof(Settings));
            await _settingsRepository.SaveAsync(_settings);
            AppServices.OutputErrorLogEnabled = Settings.Advanced.OutputErrorLog;
            AppServices.ShowFileCodePageEnabled = Settings.Advanced.ShowFileCodePage;
            AppServices.ShowFileLineEndingEnabled = Settings.Advanced.ShowFileLineEnding;
            AppServices.ShowToolTipsEnabled = Settings.General.ShowToolTips;
            AppServices.TabKeyAcceptsTabEnabled = Settings.Advanced.TabKeyAcceptsTab;
            AppServices.SelectedCodePages = EncodingCatalog.ResolveSelectedSet(Settings.Advanced.EnabledCodePages, AppServices.StartupUiCulture);
            AppServices.RegexCompiledEnabled = Settings.Advanced.RegexCompiled;
            AppServices.AddBackupOnFileRegisterEnabled = Settings.General.AddBackupOnFileRegister;
            AppServices.ShowProcessingTimeEnabled = Settings.Advanced.ShowProcessingTime;
            AppServices.ConfirmDeleteEnabled = Settings.General.ConfirmDelete;
            AppServices.PatternHistoryMaxCount = Settings.Files.PatternHistoryMaxCount;
            AppServices.EmphasizeHeaderEnabled = Settings.General.EmphasizeHeader;
            AppServices.ShowHeaderEnabled = Settings.General.ShowHeader;
            // 表示・エンコーディング判定設定を開いているウィンドウに即反映
            AppServices.EncodingSettingsSnapshot = Settings.Encoding;
            AppServices.MediaSettingsSnapshot = Settings.Media;
            AppServices.DefaultCodePage = Settings.Logging.DefaultCodePage;
            AppServices.ShowHalfWidthSpacesEnabled = Settings.Appearance.ShowHalfWidthSpaces;
            AppServices.ShowFullWidthSpacesEnabled = Settings.Appearance.ShowFullWidthSpaces;
            AppServices.ShowTabsEnabled = Settings.Appearance.ShowTabs;
            AppServices.ShowLineEndingMarkersEnabled = Settings.Appearance.ShowLineEndingMarkers;
            // This path also pushes the per-view line number, ruler and current-line settings and
            // the colour overrides.
            AppServices.ShowLineNumbersInFileViews = Settings.Appearance.ShowLineNumbersInFileViews;
            AppServices.ShowRulerInFileViews = Settings.Appearance.ShowRulerInFileViews;
            AppServices.HighlightCurrentLineInFileViews = Settings.Appearance.HighlightCurrentLineInFileViews;
            AppServices.ShowLineNumbersInReplaceViews = Settings.Appearance.ShowLineNumbersInReplaceViews;
            AppServices.ShowRulerInReplaceViews = Settings.Appearance.ShowRulerInReplaceViews;
            AppServices.HighlightCurrentLineInReplaceViews = Settings.Appearance.HighlightCurrentLineInReplaceViews;
            AppServices.LineNumberFgOverride = Settings.Appearance.LineNumberFgOverride;
            AppServices.RulerBgOverride = Settings.Appearance.RulerBgOverride;
            AppServices.RulerFgOverride = Settings.Appearance.RulerFgOverride;
            AppServices.CoordAccentOverride = Settings.Appearance.CoordAccentOverride;
            AppServices.SelectionBgOverride = Settings.Appearance.SelectionBgOverride;
            AvaloniaEditMarkerHelper.NotifyAllEditorsRedraw();
            EditorCoordinateHelper.ApplyToOpenWindows();
            App.SyncToolTipsAndAcceptsTabResources();
            // Header 表示切替を Style resource に反映
            App.SyncHeaderVisibilityResource();
            AppServices.AlwaysShowScrollBarsEnabled = Settings.Appearance.AlwaysShowScrollBars;
            App.SyncScrollBarResource();
            string fallbackUi = string.IsNullOrWhiteSpace(Settings.Fonts.UiFontFamily)
                ? (AppServices.Platform?.DefaultUiFontFamily ?? "Yu Gothic UI")
                : Settings.Fonts.UiFontFamily;
            AppServices.UiFontFamily = fallbackUi;
            App.SyncUiFontResource();
            AppServices.CurrentMonoFontFamily = !string.IsNullOrWhiteSpace(Settings.Fonts.MonoFontFamily)
                ? Settings.Fonts.MonoFontFamily
                : AppServices.DefaultMonoFontFamily;
            App.SyncMonoFontResource();
        }
        catch (OperationCanceledException)
        {
            // debounce のスキップ。次の RequestSave() で保存されるので握りつぶし。
        }
    }

    /// <summary>
    /// UI / 等幅フォントの空欄をプラットフォーム既定で埋める。
    /// 等幅フォントが UI 言語向けの候補に無い場合は CJK 既定等幅フォントに置き換える。
    /// </summary>
    private void EnsureFontDefaults()
    {
        // Without a platform service nothing is filled in, not even the CJK-based monospace
        // default.
        IPlatformService? platform = AppServices.Platform;
        if (platform == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(Settings.Fonts.UiFontFamily))
        {
            Settings.Fonts.UiFontFamily = platform.DefaultUiFontFamily;
        }
        // An empty language code is treated as ja-JP when choosing font candidates;
        // RebuildAvailableMonoFonts uses the same rule.
        string ui = string.IsNullOrEmpty(Settings.General.LanguageCode) ? "ja-JP" : Settings.General.LanguageCode;
        string? cjkMono = CjkMonospaceFontFinder.GetDefaultMonospaceFont(ui);
        if (string.IsNullOrWhiteSpace(Settings.Fonts.MonoFontFamily))
        {
            // A blank mono font takes the CJK default for the language, or the platform default
            // when there is none.
            Settings.Fonts.MonoFontFamily = cjkMono ?? platform.DefaultMonoFontFamily;
        }
        else
        {
            // 候補一覧に無い等幅フォント（大文字小文字は無視）は CJK 既定へ置き換える
            if (!string.IsNullOrEmpty(cjkMono))
            {
                var preloaded = CjkMonospaceFontFinder.GetMonospaceFontsForUi(ui);
                if (!preloaded.Any(f => f.Equals(Settings.Fonts.MonoFontFamily, StringComparison.OrdinalIgnoreCase)))
                {
                    Settings.Fonts.MonoFontFamily = cjkMono!;
                }
            }
        }
    }

    [RelayCommand]
    public async Task SelectPath(string? key)
    {
        // With no picker delegate the command does nothing; a null result (dialog cancelled) saves
        // nothing.
        if (RequestOpenFilePicker == null)
        {
            return;
        }
        string? path = await RequestOpenFilePicker(key);
        if (path == null)
        {
            return;
        }
        // Keys other than the four below store nothing but still fall through to RequestSave.
        switch (key)
        {
            case "app1":
                Settings.ExternalApps.CustomApp1Path = path;
                break;
            case "app2":
                Settings.ExternalApps.CustomApp2Path = path;
                break;
            case "bgm":
                Settings.ExternalApps.FinalBgmPath = path;
                break;
            case "diff":
                Settings.ExternalApps.FileCompareToolPath = path;
                break;
        }
        // Awaited, so the command completes only after the debounced save finishes or is
        // superseded by a newer request.
        await RequestSave();
    }

    /// <summary>
    /// テーマ・言語変更時の重い再適用を呼び出し元の都合で後回しに実行させるためのフック。
    /// 処理を引き受けた場合は true を返す。未設定時は同期実行。
    /// </summary>
    public Func<Action, bool>? HeavyThemeReapplyDispatcher { get; set; }

    /// <summary>
    /// <see cref="HeavyThemeReapplyDispatcher"/> が設定されていればそちらへ渡し、
    /// 未設定か引き受けられなかった（戻り値 false）場合はその場で実行する。
    /// </summary>
    private void RunHeavyThemeApply(Action apply)
    {
        // A dispatcher returning true takes over running apply. If it returns false it must not
        // run apply itself, because apply then runs here synchronously.
        if (HeavyThemeReapplyDispatcher != null && HeavyThemeReapplyDispatcher(apply))
        {
            return;
        }
        apply();
    }

    /// <summary>
    /// テーマ切替共通: テーマを設定し、色の再適用・比較ウィンドウの再描画・座標色の再読込を行ってから保存を依頼する。
    /// </summary>
    private void ApplyTheme(ColorTheme theme)
    {
        // The theme is stored before the heavy apply, so a deferred apply still reads that theme's
        // custom colours from Settings when it runs.
        Settings.Appearance.ColorTheme = theme;
        RunHeavyThemeApply(() =>
        {
            ColorThemeResolver.Apply(Avalonia.Application.Current, theme, Settings.Appearance.GetCustomThemeFor(theme));
            // 比較ウィンドウの差分背景もテーマに追従させる
            GarbeNex.App.Views.FileCompareWindow.RefreshDiffVisualsInOpenWindows();
            LoadCoordinateColors();
        });
        // Notification and the save request happen immediately, even when the dispatcher deferred
        // the apply; the save itself still waits out the 500 ms debounce.
        NotifyAllThemeProps();
        // The returned task is not awaited; the save completes after this method returns.
        RequestSave();
    }

    /// <summary>
    /// 現在のテーマを保存せずに再適用する（カスタム色のプレビュー用）。
    /// </summary>
    public void ReapplyCurrentTheme()
    {
        // Unlike ApplyTheme, this neither saves, raises the IsTheme* notifications, nor reloads
        // coordinate colours.
        RunHeavyThemeApply(() =>
        {
            ColorThemeResolver.Apply(Avalonia.Application.Current, Settings.Appearance.ColorTheme, Settings.Appearance.GetCustomThemeFor(Settings.Appearance.ColorTheme));
            GarbeNex.App.Views.FileCompareWindow.RefreshDiffVisualsInOpenWindows();
        });
    }

    [RelayCommand] public void SetColorThemeAuto() => ApplyTheme(ColorTheme.Auto);
    [RelayCommand] public void SetColorThemeLight() => ApplyTheme(ColorTheme.Light);
    [RelayCommand] public void SetColorThemeDark() => ApplyTheme(ColorTheme.Dark);
    [RelayCommand] public void SetColorThemeHcLight() => ApplyTheme(ColorTheme.HcLight);
    [RelayCommand] public void SetColorThemeHcDark() => ApplyTheme(ColorTheme.HcDark);

    /// <summary>
    /// Raises every theme radio flag, custom ones included, so both the newly and the previously
    /// selected option refresh.
    /// </summary>
    private void NotifyAllThemeProps()
    {
        OnPropertyChanged(nameof(IsThemeAuto));
        OnPropertyChanged(nameof(IsThemeLight));
        OnPropertyChanged(nameof(IsThemeDark));
        OnPropertyChanged(nameof(IsThemeHcLight));
        OnPropertyChanged(nameof(IsThemeHcDark));
        OnPropertyChanged(nameof(IsThemeCustom));
        OnPropertyChanged(nameof(IsThemeCustom1));
        OnPropertyChanged(nameof(IsThemeCustom2));
        OnPropertyChanged(nameof(IsThemeCustom3));
        OnPropertyChanged(nameof(IsThemeAnyCustom));
    }

    /// <summary>言語コンボボックスの選択肢（表示名）。</summary>
    public System.Collections.Generic.IReadOnlyList<string> AvailableLanguages { get; } = BuildAvailableLanguages();

    /// <summary>
    /// Called once per instance from the AvailableLanguages initializer, so the list follows
    /// Loc.SupportedCultures order and is fixed afterwards. A code without a display entry appears
    /// as the raw code.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> BuildAvailableLanguages()
    {
        // SupportedCultures から表示名の一覧を導出（表示名が無いコードはそのまま表示）。
        var list = new System.Collections.Generic.List<string>();
        foreach (string code in Loc.SupportedCultures)
        {
            list.Add(_languageCodeToDisplay.TryGetValue(code, out var d) ? d : code);
        }
        return list;
    }

    /// <summary>
    /// 言語コンボボックスの表示名。変更時はカルチャ切替と言語依存の一覧の再構築を行い、保存を依頼する。
    /// </summary>
    public string SelectedLanguageDisplay
    {
        get
        {
            // An empty stored code shows the current UI culture; a code without a display name is
            // shown as the code itself.
            string code = string.IsNullOrEmpty(Settings.General.LanguageCode) ? Loc.Instance.CurrentCulture : Settings.General.LanguageCode;
            return _languageCodeToDisplay.TryGetValue(code, out var display) ? display : code;
        }
        set
        {
            string code = value;
            // Reverse lookup by display name: the first matching pair wins, and text matching no
            // display name is taken as a code.
            foreach (KeyValuePair<string, string> pair in _languageCodeToDisplay)
            {
                if (pair.Value == value)
                {
                    code = pair.Key;
                    break;
                }
            }
            // Compared with the stored code, not the shown one. With an empty stored code, picking
            // the language already in use still stores it explicitly and re-applies.
            if (Settings.General.LanguageCode == code)
            {
                return;
            }
            Settings.General.LanguageCode = code;
            OnPropertyChanged(nameof(SelectedLanguageDisplay));
            // The culture changes first and the rebuilds run after it; an empty code skips only
            // the culture change.
            RunHeavyThemeApply(() =>
            {
                if (!string.IsNullOrEmpty(code))
                {
                    Loc.Instance.SetCulture(code);
                }
                RebuildAvailableMonoFonts();
                RebuildCodePagePresetItems();
                if (Settings?.SyntaxHighlight != null)
                {
                    RebuildSyntaxColorRows();
                }
            });
            RequestSave();
        }
    }

    private void RebuildAvailableMonoFonts()
    {
        // Does nothing until the font collection exists.
        if (_availableMonoFonts == null)
        {
            return;
        }
        // The current family is captured before Clear and written back only if the new list
        // contains it. Contains uses default string equality, so case must match exactly.
        string previous = Settings.Fonts.MonoFontFamily;
        _availableMonoFonts.Clear();
        try
        {
            string ui = string.IsNullOrEmpty(Settings.General.LanguageCode) ? "ja-JP" : Settings.General.LanguageCode;
            foreach (string font in CjkMonospaceFontFinder.GetMonospaceFontsForUi(ui))
            {
                _availableMonoFonts.Add(font);
            }
        }
        catch (Exception)
        {
            // フォント列挙に失敗しても既定値の補完は続ける
        }
        if (!string.IsNullOrEmpty(previous) && _availableMonoFonts.Contains(previous))
        {
            Settings.Fonts.MonoFontFamily = previous;
        }
        // Fills a blank family, or swaps one missing from the language's candidates for the CJK
        // default. It runs even when enumeration threw.
        EnsureFontDefaults();
    }

    [RelayCommand]
    public async Task AddFolder()
    {
        if (RequestOpenFolderPicker == null)
        {
            return;
        }
        string? path = await RequestOpenFolderPicker();
        if (path == null)
        {
            return;
        }
        // The duplicate check ignores case, so C:\Work and c:\work count as one folder, and only a
        // status message is shown.
        StringComparison folderComp = StringComparison.OrdinalIgnoreCase;
        if (Settings.Exclusion.Folders.Any(e => string.Equals(e.Path, path, folderComp)))
        {
            StatusMessage = string.Format(Loc.Instance["Status.Common.AlreadyRegistered.Format"], path);
            return;
        }
        Settings.Exclusion.Folders.Add(new ExclusionFolderEntry
        {
            Path = path,
            IsEnabled = true,
            AddedAt = DateTimeOffset.Now,
        });
        await RequestSave();
    }

    /// <summary>確認ダイアログ（メッセージ, タイトル）。OK なら true。</summary>
    public Func<string, string, Task<bool>>? ConfirmRequestedAsync { get; set; }

    /// <summary>警告ダイアログ（メッセージ, タイトル）。</summary>
    public Func<string, string, Task>? WarnRequestedAsync { get; set; }

    /// <summary>
    /// If nothing is selected, shows a warning when a handler exists and returns false. With
    /// confirmation off or no confirm handler, deletion proceeds without asking. Otherwise the
    /// dialog's answer decides.
    /// </summary>
    private async Task<bool> ConfirmExclusionDeleteAsync(bool isFolder, bool hasSelection)
    {
        Loc loc = Loc.Instance;
        string noun = loc[isFolder ? "OptionWindow.Exclusion.Noun.Folder.Text" : "OptionWindow.Exclusion.Noun.File.Text"];
        string title = string.Format(loc["OptionWindow.Exclusion.Delete.Title.Format"], noun);
        if (!hasSelection)
        {
            if (WarnRequestedAsync != null)
            {
                await WarnRequestedAsync(string.Format(loc["OptionWindow.Exclusion.SelectToDelete.Format"], noun), title);
            }
            return false;
        }
        if (!AppServices.ConfirmDeleteEnabled || ConfirmRequestedAsync == null)
        {
            return true;
        }
        return await ConfirmRequestedAsync(string.Format(loc["OptionWindow.Exclusion.ConfirmDelete.Format"], noun), title);
    }

    /// <summary>
    /// Uses the same ConfirmDeleteEnabled rule as exclusion deletes but has no selection check.
    /// Message and title are localization keys, resolved here.
    /// </summary>
    internal async Task<bool> ConfirmResetAsync(string messageKey, string titleKey)
    {
        if (!AppServices.ConfirmDeleteEnabled || ConfirmRequestedAsync == null)
        {
            return true;
        }
        Loc loc = Loc.Instance;
        return await ConfirmRequestedAsync(loc[messageKey], loc[titleKey]);
    }

    [RelayCommand]
    public async Task RemoveFolder()
    {
        // The helper returns false when nothing is selected, so SelectedFolder is non-null past
        // this point.
        if (!await ConfirmExclusionDeleteAsync(true, SelectedFolder != null))
        {
            return;
        }
        var folders = Settings.Exclusion.Folders;
        // The new selection is the item just before the removed one. Removing the first item, or
        // one not in the list (IndexOf gives -1), clears the selection. Example: removing index 3
        // selects the item now at index 2.
        int index = folders.IndexOf(SelectedFolder!);
        folders.Remove(SelectedFolder!);
        SelectedFolder = index > 0 && index - 1 < folders.Count ? folders[index - 1] : null;
        // Not awaited; the debounced save continues after the command returns.
        RequestSave();
    }

    [RelayCommand]
    public async Task AddExcludeFileByDialog(string? filterPattern)
    {
        if (RequestOpenFilePicker == null)
        {
            return;
        }
        // The picker key is "exclude:" followed by the filter, or by nothing when no filter is
        // given, so it differs from SelectPath's keys.
        string? path = await RequestOpenFilePicker("exclude:" + (filterPattern ?? string.Empty));
        // An empty string is treated like cancellation.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        StringComparison comp = StringComparison.OrdinalIgnoreCase;
        // The chosen full path becomes the pattern. A case-insensitive match with an existing
        // pattern is reported instead of added.
        if (Settings.Exclusion.Files.Any(e => string.Equals(e.Pattern, path, comp)))
        {
            StatusMessage = string.Format(Loc.Instance["Status.Common.AlreadyRegistered.Format"], path);
            return;
        }
        Settings.Exclusion.Files.Add(new ExclusionFileEntry
        {
            Pattern = path,
            IsEnabled = true,
            AddedAt = DateTimeOffset.Now,
        });
        RequestSave();
    }

    [RelayCommand]
    public async Task RemoveFile()
    {
        if (!await ConfirmExclusionDeleteAsync(false, SelectedFile != null))
        {
            return;
        }
        var files = Settings.Exclusion.Files;
        int index = files.IndexOf(SelectedFile!);
        files.Remove(SelectedFile!);
        // Same selection rule as RemoveFolder.
        SelectedFile = index > 0 && index - 1 < files.Count ? files[index - 1] : null;
        RequestSave();
    }

    [RelayCommand]
    public void SetDetectionModeAuto()
    {
        Settings.Encoding.DetectionMode = DetectionMode.Auto;
        // Also raises the enabled-state properties of the controls tied to the mode; a new
        // dependent property must be added to this list.
        NotifyAllDetectionModeProps();
        RequestSave();
    }

    [RelayCommand]
    public void SetDetectionModeManual()
    {
        Settings.Encoding.DetectionMode = DetectionMode.Manual;
        NotifyAllDetectionModeProps();
        RequestSave();
    }

    private void NotifyAllDetectionModeProps()
    {
        OnPropertyChanged(nameof(IsDetectionModeAuto));
        OnPropertyChanged(nameof(IsDetectionModeManual));
        OnPropertyChanged(nameof(IsMetaSubcardEnabled));
        OnPropertyChanged(nameof(IsManualCpEnabled));
        OnPropertyChanged(nameof(IsMetaConflictEnabled));
    }

    /// <summary>判定エンジンのコンボボックス項目（初回参照時に生成）。</summary>
    public ObservableCollection<DetectionEngineItem> DetectionEngineItems =>
        _detectionEngineItems ??= new ObservableCollection<DetectionEngineItem>
        {
            new DetectionEngineItem("OptionWindow.Tab5ComboBoxDobon.Content"),
            new DetectionEngineItem("OptionWindow.Tab5ComboBoxNkf.Content"),
            new DetectionEngineItem("OptionWindow.Tab5ComboBoxUtfUnknown.Content"),
        };

    /// <summary>
    /// 判定エンジンのコンボボックス選択位置（0=Dobon, 1=Nkf, 2=UtfUnknown）。
    /// </summary>
    public int SelectedDetectionEngineIndex
    {
        // An engine value outside the three known kinds shows as index 0.
        get => Settings.Encoding.DetectionEngine switch
        {
            DetectionEngineKind.DobonExtended => 0,
            DetectionEngineKind.NkfManaged => 1,
            DetectionEngineKind.UtfUnknown => 2,
            _ => 0,
        };
        set
        {
            // Any index other than 1 or 2, such as -1, maps to DobonExtended. If that is already
            // the engine, nothing changes and no save is requested.
            DetectionEngineKind engine = value switch
            {
                1 => DetectionEngineKind.NkfManaged,
                2 => DetectionEngineKind.UtfUnknown,
                _ => DetectionEngineKind.DobonExtended,
            };
            if (Settings.Encoding.DetectionEngine == engine)
            {
                return;
            }
            Settings.Encoding.DetectionEngine = engine;
            OnPropertyChanged(nameof(SelectedDetectionEngineIndex));
            RequestSave();
        }
    }

    /// <summary>
    /// Same pattern as the detection mode setters: store the value, refresh every radio flag, then
    /// request a save.
    /// </summary>
    private void SetMetaConflict(MetaConflictResolution res)
    {
        Settings.Encoding.MetaConflictResolution = res;
        NotifyAllMetaConflictProps();
        RequestSave();
    }

    [RelayCommand] public void SetMetaConflictMetaThenGarbeNex() => SetMetaConflict(MetaConflictResolution.MetaThenGarbeNex);
    [RelayCommand] public void SetMetaConflictMetaOnly() => SetMetaConflict(MetaConflictResolution.MetaOnly);
    [RelayCommand] public void SetMetaConflictGarbeNexThenMeta() => SetMetaConflict(MetaConflictResolution.GarbeNexThenMeta);
    [RelayCommand] public void SetMetaConflictGarbeNexOnly() => SetMetaConflict(MetaConflictResolution.GarbeNexOnly);
    [RelayCommand] public void SetMetaConflictMetaEqualsGarbeNex() => SetMetaConflict(MetaConflictResolution.MetaEqualsGarbeNex);

    private void NotifyAllMetaConflictProps()
    {
        OnPropertyChanged(nameof(IsMetaConflictMetaThenGarbeNex));
        OnPropertyChanged(nameof(IsMetaConflictMetaOnly));
        OnPropertyChanged(nameof(IsMetaConflictGarbeNexThenMeta));
        OnPropertyChanged(nameof(IsMetaConflictGarbeNexOnly));
        OnPropertyChanged(nameof(IsMetaConflictMetaEqualsGarbeNex));
    }

    /// <summary>
    /// エンコーディング一覧をタブ区切りテキストとしてクリップボードへコピーする。
    /// </summary>
    [RelayCommand]
    public async Task CopyEncodingListToClipboard()
    {
        try
        {
            // The output is a localized header line, then one tab-separated line per code page:
            // number, web name, display name, header name and body name.
            var sb = new StringBuilder();
            sb.AppendLine(Loc.Instance["OptionWindow.EncodingListClipboard.Header.Text"]);
            foreach (CodePageSelectItem item in CodePageSelectItems)
            {
                sb.AppendLine($"{item.CodePage}\t{item.WebName}\t{item.DisplayName}\t{item.HeaderName}\t{item.BodyName}");
            }
            // Without a clipboard delegate nothing is copied, yet the success status with the item
            // count is still shown.
            if (RequestSetClipboardText != null)
            {
                await RequestSetClipboardText(sb.ToString());
            }
            StatusMessage = string.Format(Loc.Instance["Status.Option.EncodingListCopied.Format"], CodePageSelectItems.Count);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(CopyEncodingListToClipboard), "", null);
            StatusMessage = string.Format(Loc.Instance["Status.Option.CopyFailed.Format"], ex.Message);
        }
    }

    /// <summary>
    /// 選択中のタブに対応する節へのアンカー付きでヘルプページを開く。
    /// </summary>
    [RelayCommand]
    public void OpenHelp()
    {
        try
        {
            // Tabs without an anchor map to an empty string, and the URL then has no fragment.
            string anchor = SelectedTab switch
            {
                SettingsTab.General => "basic1",
                SettingsTab.Advanced => "basic2",
                SettingsTab.Design => "design",
                SettingsTab.Color => "color",
                SettingsTab.SyntaxColor => "syntaxcolor",
                SettingsTab.Office => "office",
                SettingsTab.Media => "media",
                SettingsTab.Exclusion => "exclusion",
                SettingsTab.Encoding => "cpjudgment",
                SettingsTab.EncodingList => "cplist",
                _ => string.Empty,
            };
            string url = string.IsNullOrEmpty(anchor) ? HelpUrls.Option : HelpUrls.Option + "#" + anchor;
            // With no platform service, nothing opens and no status message is set.
            AppServices.Platform?.OpenUrl(url);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(OpenHelp), "", null);
            StatusMessage = string.Format(Loc.Instance["Status.Option.BrowserOpenFailed.Format"], ex.Message);
        }
    }

    [RelayCommand]
    public void OpenSettingsFolder()
    {
        try
        {
            // A missing platform service is reported in the status bar instead of throwing.
            IPlatformService? platform = AppServices.Platform;
            if (platform == null)
            {
                StatusMessage = Loc.Instance["Status.Common.PlatformNotReady.Text"];
                return;
            }
            string folder = platform.GetUserConfigFolder();
            platform.RevealInFileManager(folder);
            StatusMessage = string.Format(Loc.Instance["Status.Option.SettingsFolderOpened.Format"], folder);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, nameof(OpenSettingsFolder), "", null);
            StatusMessage = string.Format(Loc.Instance["Status.Option.SettingsFolderOpenFailed.Format"], ex.Message);
        }
    }
}
