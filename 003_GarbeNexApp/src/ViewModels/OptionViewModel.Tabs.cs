/*
 * Supplies the settings dialog's tab plumbing: it builds encoding checklist rows, exposes one
 * boolean and one switch command per tab, rebuilds the media format rows, and connects the syntax
 * color tab to Settings.SyntaxHighlight. The syntax color rows write their edits straight into the
 * settings dictionaries through callbacks handed to each row. Every such edit then goes through
 * TouchSyntaxColor, which sets the change flag and raises the sample refresh event. The media rows
 * rebuild themselves whenever the localization culture changes, through a handler attached on the
 * first rebuild.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Theming;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

public sealed partial class OptionViewModel : ObservableObject
{
    /// <summary>
    /// Builds the encoding checklist rows from an arbitrary set of selected
    /// code pages, displayed in the fixed canonical order.
    /// </summary>
    static ObservableCollection<EncodingInfoItem> BuildEncodingItems(
        IReadOnlyCollection<int> selected)
    {
        // The collection is created outside the try, so a failure partway through returns whatever
        // rows were added before it, or an empty list.
        var result = new ObservableCollection<EncodingInfoItem>();
        try
        {
            // Register the full code-page provider first so the checklist
            // labels cover the legacy code pages as well.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The inner try lets a code page that Encoding.GetEncoding rejects drop only its own
            // row instead of ending the whole loop.
            foreach (var item in EncodingCatalog.GetSelected(selected))
            {
                try
                {
                    // Resolve the names through Encoding.GetEncoding(int).
                    var encoding = Encoding.GetEncoding(item.CodePage);
                    // The final false marks this as the plain row; this builder never produces BOM
                    // rows.
                    result.Add(new EncodingInfoItem(
                        item.CodePage,
                        item.DisplayName,
                        encoding.WebName,
                        encoding.HeaderName,
                        encoding.BodyName,
                        false));
                }
                catch
                {
                    // Invalid code page — skipped silently.
                }
            }
        }
        catch (Exception)
        {
            // If enumeration fails, return an empty list.
        }
        return result;
    }

    /// <summary>
    /// Builds the Encoding-tab BOM checklist rows: one "BOM" row per listed
    /// encoding that can carry a preamble (UTF-8 and the UTF-16/32 variants),
    /// followed by the plain row.
    /// </summary>
    static ObservableCollection<EncodingInfoItem> BuildEncodingItemsWithBom(
        IReadOnlyCollection<int> selected)
    {
        var result = new ObservableCollection<EncodingInfoItem>();
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Only these code pages are preamble-prefixable (UTF-8 and the
            // UTF-16 / UTF-32 LE+BE variants); no "BOM" row is added for any
            // other code page.
            HashSet<int> preambleInsertableCodePages = new HashSet<int>
            {
                65001,
                1200, 1201,
                12000, 12001
            };
            foreach (var item in EncodingCatalog.GetSelected(selected))
            {
                try
                {
                    var encoding = Encoding.GetEncoding(item.CodePage);
                    // For example, if the selection is {65001, 1252} and the catalog lists 65001
                    // first, the rows are UTF-8 with BOM, UTF-8 plain, then 1252 plain.
                    if (preambleInsertableCodePages.Contains(item.CodePage))
                    {
                        result.Add(new EncodingInfoItem(
                            item.CodePage,
                            item.DisplayName,
                            encoding.WebName,
                            encoding.HeaderName,
                            encoding.BodyName,
                            true));
                    }

                    // The plain row is added for every resolved code page, after the BOM row, so a
                    // BOM variant always sits directly above its plain counterpart.
                    result.Add(new EncodingInfoItem(
                        item.CodePage,
                        item.DisplayName,
                        encoding.WebName,
                        encoding.HeaderName,
                        encoding.BodyName,
                        false));
                }
                catch
                {
                    // Invalid code page — skipped silently.
                }
            }
        }
        catch (Exception)
        {
        }
        return result;
    }

    // Selected tab visibility wrappers so the StackPanel tree can bind a
    // single bool per tab rather than a parameter-bound equality test.
    public bool IsTabGeneral      => SelectedTab == SettingsTab.General;
    /// <summary>
    /// These getters read SelectedTab on each call and hold no state of their own.
    /// </summary>
    public bool IsTabAdvanced     => SelectedTab == SettingsTab.Advanced;
    public bool IsTabDesign       => SelectedTab == SettingsTab.Design;
    public bool IsTabExclusion    => SelectedTab == SettingsTab.Exclusion;
    public bool IsTabEncoding     => SelectedTab == SettingsTab.Encoding;
    public bool IsTabEncodingList => SelectedTab == SettingsTab.EncodingList;

    // Tab-switch commands for the Settings side navigation.
    [RelayCommand] public void SelectTabGeneral()      => SelectedTab = SettingsTab.General;
    [RelayCommand] public void SelectTabAdvanced()     => SelectedTab = SettingsTab.Advanced;
    [RelayCommand] public void SelectTabDesign()       => SelectedTab = SettingsTab.Design;
    [RelayCommand] public void SelectTabExclusion()    => SelectedTab = SettingsTab.Exclusion;
    [RelayCommand] public void SelectTabEncoding()     => SelectedTab = SettingsTab.Encoding;
    [RelayCommand] public void SelectTabEncodingList() => SelectedTab = SettingsTab.EncodingList;

    public bool IsTabMedia => SelectedTab == SettingsTab.Media;

    [RelayCommand] public void SelectTabMedia()        => SelectedTab = SettingsTab.Media;

    /// <summary>
    /// This defaults to true when Settings or Settings.Media is null. In that case the setter
    /// ignores the write and raises no notification.
    /// </summary>
    public bool MediaTreatAsMedia
    {
        get => Settings?.Media?.TreatAsMedia ?? true;
        set
        {
            var media = Settings?.Media;
            if (media != null && media.TreatAsMedia != value)
            {
                media.TreatAsMedia = value;
                OnPropertyChanged();
            }
        }
    }

    void RebuildMediaFormatRows()
    {
        // The flag attaches the localization handler once per instance, so repeated rebuilds do
        // not stack up duplicate handlers.
        if (!_mediaLocHooked)
        {
            _mediaLocHooked = true;
            Loc.Instance.PropertyChanged += (_, e) =>
            {
                // Only a culture change triggers a rebuild; other Loc property changes are
                // ignored.
                if (e.PropertyName == nameof(Loc.CurrentCulture))
                    RebuildMediaFormatRows();
            };
        }

        // The handler is hooked before this null check, so a later culture change retries the
        // rebuild even when Media was missing at first.
        var media = Settings?.Media;
        if (media == null) return;

        // The order of this list is the display order. The Mpeg row is created with null in place
        // of a per-format settings object.
        var rows = new List<MediaOptionFormatRow>
        {
            new("Jpeg", GarbeNex.Core.Engine.Media.MediaContainerType.Jpeg, media.Jpeg),
            new("Png", GarbeNex.Core.Engine.Media.MediaContainerType.Png, media.Png),
            new("Tiff", GarbeNex.Core.Engine.Media.MediaContainerType.Tiff, media.Tiff),
            new("Gif", GarbeNex.Core.Engine.Media.MediaContainerType.Gif, media.Gif),
            new("Mp3", GarbeNex.Core.Engine.Media.MediaContainerType.Mp3, media.Mp3),
            new("Wav", GarbeNex.Core.Engine.Media.MediaContainerType.Wav, media.Wav),
            new("Mp4", GarbeNex.Core.Engine.Media.MediaContainerType.Mp4, media.Mp4),
            new("Mov", GarbeNex.Core.Engine.Media.MediaContainerType.Mov, media.Mov),
            new("Avi", GarbeNex.Core.Engine.Media.MediaContainerType.Avi, media.Avi),
            new("Mkv", GarbeNex.Core.Engine.Media.MediaContainerType.Mkv, media.Mkv),
            new("Mpeg", GarbeNex.Core.Engine.Media.MediaContainerType.Mpeg, null),
        };

        // The key is read before the rows are replaced, so the same format stays selected after a
        // rebuild. If there is no previous selection or no match, the first row (Jpeg) is chosen.
        var selectedKey = SelectedMediaFormatRow?.Key;
        MediaFormatRows = rows;
        SelectedMediaFormatRow = rows.Find(r => r.Key == selectedKey) ?? rows[0];

        // The getter reads Settings.Media, which may be a different object since the last
        // notification, so bindings are told to re-read it.
        OnPropertyChanged(nameof(MediaTreatAsMedia));
    }

    public bool IsTabOffice => SelectedTab == SettingsTab.Office;
    [RelayCommand] public void SelectTabOffice() => SelectedTab = SettingsTab.Office;

    // --- Syntax Color Settings ---
    public bool IsTabSyntaxColor => SelectedTab == SettingsTab.SyntaxColor;
    [RelayCommand] public void SelectTabSyntaxColor() => SelectedTab = SettingsTab.SyntaxColor;

    /// <summary>
    /// Only TouchSyntaxColor sets this flag, and nothing in this code clears it.
    /// </summary>
    internal bool SyntaxColorChangedSinceOpen { get; private set; }

    /// <summary>
    /// Every syntax color edit path ends here, so the change flag and the sample refresh stay in
    /// step.
    /// </summary>
    void TouchSyntaxColor()
    {
        SyntaxColorChangedSinceOpen = true;
        SyntaxColorSampleRefreshRequested?.Invoke();
    }

    internal event Action? SyntaxColorSampleRefreshRequested;

    // --- Language checkboxes ---
    public bool SyntaxColorEnabled
    {
        // Unlike the media properties, these dereference Settings without a null check, so
        // Settings must be assigned before the syntax color tab binds.
        get => Settings.SyntaxHighlight.Enabled;
        set
        {
            // The equality guard avoids a spurious notification, and it avoids marking the
            // settings changed when the value is the same.
            if (Settings.SyntaxHighlight.Enabled == value) return;
            Settings.SyntaxHighlight.Enabled = value;
            OnPropertyChanged();
            TouchSyntaxColor();
        }
    }

    public bool SyntaxColorHighlightLargeFiles
    {
        get => Settings.SyntaxHighlight.HighlightLargeFiles;
        set
        {
            if (Settings.SyntaxHighlight.HighlightLargeFiles == value) return;
            Settings.SyntaxHighlight.HighlightLargeFiles = value;
            OnPropertyChanged();
            TouchSyntaxColor();
        }
    }

    // --- Row building ---

    internal void RebuildSyntaxColorRows()
    {
        // Both row collections are cleared and refilled in place, so existing bindings to the
        // collections stay valid.
        SyntaxLanguageRows.Clear();
        foreach (var language in SyntaxHighlightCatalog.Languages)
        {
            // A missing entry means enabled; only an explicit false disables a language. For
            // example, no key gives true, a stored false gives false, and a stored true gives
            // true.
            bool isEnabled = !Settings.SyntaxHighlight.LanguageEnabled.TryGetValue(language.CatalogId, out var stored) || stored;
            SyntaxLanguageRows.Add(new SyntaxLanguageRowViewModel(
                language.CatalogId,
                Loc.Instance[language.LocKey],
                isEnabled,
                OnSyntaxLanguageToggled));
        }

        // Custom colors are keyed first by the effective theme key and then by category id, so
        // each theme keeps its own overrides.
        var key = CurrentSyntaxThemeKey();
        SyntaxCategoryRows.Clear();
        foreach (var categoryId in SyntaxHighlightCatalog.CategoryIds)
        {
            var defaultHex = SyntaxHighlightService.GetDefaultCategoryColorHex(
                ColorThemeResolver.CurrentEffectiveTheme,
                ColorThemeResolver.CurrentBackgroundIsDark,
                categoryId);
            // The custom hex applies only when both the theme lookup and the category lookup
            // succeed; otherwise the row falls back to the theme default.
            string? customHex =
                Settings.SyntaxHighlight.CustomColors.TryGetValue(key, out var byCategory)
                && byCategory.TryGetValue(categoryId, out var hex)
                    ? hex
                    : null;
            SyntaxCategoryRows.Add(new SyntaxCategoryRowViewModel(
                categoryId,
                Loc.Instance["SyntaxColor.Category." + categoryId + ".Text"],
                customHex ?? defaultHex,
                defaultHex,
                OnSyntaxCategoryColorEdited,
                ResetSyntaxCategoryAsync));
        }

        // The rebuild refreshes the sample directly without calling TouchSyntaxColor, so
        // rebuilding does not count as a user change.
        SyntaxColorSampleRefreshRequested?.Invoke();
    }

    static string CurrentSyntaxThemeKey()
        => SyntaxHighlightService.ThemeKey(ColorThemeResolver.CurrentEffectiveTheme);

    // --- Per-row actions ---

    void OnSyntaxLanguageToggled(SyntaxLanguageRowViewModel row)
    {
        // Re-enabling removes the key instead of storing true, which keeps the dictionary sparse
        // and matches the missing-means-enabled rule used when rows are built.
        if (row.IsEnabled)
            Settings.SyntaxHighlight.LanguageEnabled.Remove(row.CatalogId);
        else
            Settings.SyntaxHighlight.LanguageEnabled[row.CatalogId] = false;
        TouchSyntaxColor();
    }

    void OnSyntaxCategoryColorEdited(SyntaxCategoryRowViewModel row)
    {
        // The color is stored under the theme that is current at edit time. The inner dictionary
        // is created on first use.
        var key = CurrentSyntaxThemeKey();
        if (!Settings.SyntaxHighlight.CustomColors.TryGetValue(key, out var byCategory))
        {
            byCategory = new Dictionary<string, string>();
            Settings.SyntaxHighlight.CustomColors[key] = byCategory;
        }
        byCategory[row.CategoryId] = row.ColorHex;
        TouchSyntaxColor();
    }

    async Task ResetSyntaxCategoryAsync(SyntaxCategoryRowViewModel row)
    {
        // If the user declines the confirmation, the settings, the row and the change flag are all
        // left untouched.
        if (!await ConfirmSyntaxColorResetAsync()) return;
        var key = CurrentSyntaxThemeKey();
        if (Settings.SyntaxHighlight.CustomColors.TryGetValue(key, out var byCategory))
        {
            byCategory.Remove(row.CategoryId);
            // An inner dictionary left empty is removed, so a theme with no overrides has no entry
            // at all.
            if (byCategory.Count == 0)
                Settings.SyntaxHighlight.CustomColors.Remove(key);
        }
        row.ResetToDefault();
        TouchSyntaxColor();
    }

    [RelayCommand]
    private async Task ResetAllSyntaxCategories()
    {
        if (!await ConfirmSyntaxColorResetAsync()) return;
        // Only the current theme's overrides are cleared; custom colors saved under other theme
        // keys remain.
        Settings.SyntaxHighlight.CustomColors.Remove(CurrentSyntaxThemeKey());
        foreach (var row in SyntaxCategoryRows)
            row.ResetToDefault();
        TouchSyntaxColor();
    }

    Task<bool> ConfirmSyntaxColorResetAsync()
        => ConfirmResetAsync(
            "MsgBox.SyntaxColorReset.Confirm.Text",
            "MsgBox.SyntaxColorReset.Title.Text");

    /// <summary>
    /// Both sample texts are looked up in Loc on each read, so the current culture decides which
    /// text is returned.
    /// </summary>
    public string SyntaxSampleCSharp =>
        Loc.Instance["OptionWindow.SyntaxColorSampleCSharp.Text"];

    public string SyntaxSampleMarkdown =>
        Loc.Instance["OptionWindow.SyntaxColorSampleMarkdown.Text"];
}
