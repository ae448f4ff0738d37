using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.ViewModels;

// Construction and loading of the settings screen, and the lists and flags its tabs read.
public sealed partial class OptionViewModel
{
    /// <param name="settingsRepository">Where the settings are loaded from and saved to.</param>
    public OptionViewModel(ISettingsRepository settingsRepository)
    {
        _settingsRepository = settingsRepository;
        _settings = new AppSettings();
        _statusMessage = string.Empty;
        _defaultCodePageItems = [];
        _manualCodePageItems = [];
    }

    /// <summary>
    /// Reads the settings and fills every tab from them: fonts, colours, binary range, encodings,
    /// media formats and syntax colours.
    /// </summary>
    public async Task LoadAsync()
    {
        Settings = await _settingsRepository.LoadAsync();
        EnsureFontDefaults();
        LoadColorTabFromSettings();
        SyncBinaryRangeTexts();

        _defaultCodePageItems = BuildEncodingItemsWithBom(AppServices.SelectedCodePages);
        _manualCodePageItems = BuildEncodingItemsWithBom(AppServices.SelectedCodePages);
        OnPropertyChanged(nameof(DefaultCodePageItems));
        OnPropertyChanged(nameof(ManualCodePageItems));
        _suppressDefaultCodePageItemSave = true;
        SelectedDefaultCodePageItem = FindEncodingItem(_defaultCodePageItems, Settings.Logging.DefaultCodePage, Settings.Logging.DefaultCodePageWithBom);
        _suppressDefaultCodePageItemSave = false;
        _suppressManualCodePageItemSave = true;
        SelectedManualCodePageItem = FindEncodingItem(_manualCodePageItems, Settings.Encoding.ManualCodePage, Settings.Encoding.ManualCodePageWithBom);
        _suppressManualCodePageItemSave = false;

        _codePageSelectItems = null;
        OnPropertyChanged(nameof(CodePageSelectItems));
        RebuildCodePagePresetItems();
        RebuildSyntaxColorRows();
        NotifyAllThemeProps();
        NotifyAllDetectionModeProps();
        NotifyAllMetaConflictProps();
        OnPropertyChanged(nameof(SelectedLanguageDisplay));
        OnPropertyChanged(nameof(SelectedDetectionEngineIndex));
        OnPropertyChanged(nameof(MetaTagEnabled));
    }

    private static EncodingInfoItem? FindEncodingItem(IEnumerable<EncodingInfoItem> items, int codePage, bool withBom) =>
        items.FirstOrDefault(i => i.CodePage == codePage && i.WithBom == withBom)
        ?? items.FirstOrDefault(i => i.CodePage == codePage);

    /// <summary>
    /// Copies the groups this screen edits onto <paramref name="target"/>, so a save keeps what
    /// other windows stored in the rest (file list, window places, splitters, text lists).
    /// </summary>
    private void CopyManagedGroups(AppSettings target)
    {
        target.General = Settings.General;
        target.Advanced = Settings.Advanced;
        target.Logging = Settings.Logging;
        target.Encoding = Settings.Encoding;
        target.ExternalApps = Settings.ExternalApps;
        target.Fonts = Settings.Fonts;
        target.Appearance = Settings.Appearance;
        target.Exclusion = Settings.Exclusion;
        target.DocxXlsx = Settings.DocxXlsx;
        target.Media = Settings.Media;
        target.SyntaxHighlight = Settings.SyntaxHighlight;
        target.Files.PatternHistoryMaxCount = Settings.Files.PatternHistoryMaxCount;
    }

    /// <summary>Encodings offered as the default code page for new files and logs.</summary>
    public ObservableCollection<EncodingInfoItem> DefaultCodePageItems => _defaultCodePageItems;

    /// <summary>Encodings offered for manual detection.</summary>
    public ObservableCollection<EncodingInfoItem> ManualCodePageItems => _manualCodePageItems;

    /// <summary>Format rows of the media tab.</summary>
    [ObservableProperty]
    private IReadOnlyList<MediaOptionFormatRow> _mediaFormatRows = [];

    /// <summary>Languages of the syntax colour tab, each switchable.</summary>
    public ObservableCollection<SyntaxLanguageRowViewModel> SyntaxLanguageRows { get; } = [];

    /// <summary>Colour categories of the syntax colour tab.</summary>
    public ObservableCollection<SyntaxCategoryRowViewModel> SyntaxCategoryRows { get; } = [];

    public bool IsThemeCustom => Settings.Appearance.ColorTheme == ColorTheme.Custom;

    // The META tag card only applies to automatic detection; the manual code page only to manual detection.
    public bool IsMetaSubcardEnabled => Settings.Encoding.DetectionMode == DetectionMode.Auto;
    public bool IsManualCpEnabled => Settings.Encoding.DetectionMode == DetectionMode.Manual;

    public bool IsMetaConflictGarbeNexThenMeta => Settings.Encoding.MetaConflictResolution == MetaConflictResolution.GarbeNexThenMeta;
    public bool IsMetaConflictGarbeNexOnly => Settings.Encoding.MetaConflictResolution == MetaConflictResolution.GarbeNexOnly;
    public bool IsMetaConflictMetaEqualsGarbeNex => Settings.Encoding.MetaConflictResolution == MetaConflictResolution.MetaEqualsGarbeNex;

    /// <summary>
    /// Every encoding of the catalog with a tick for those enabled in the lists of the program
    /// (Advanced.EnabledCodePages). UTF-8 is always enabled. Ticking saves the new set.
    /// </summary>
    public ObservableCollection<CodePageSelectItem> CodePageSelectItems => _codePageSelectItems ??= BuildCodePageSelectItems();

    private ObservableCollection<CodePageSelectItem> BuildCodePageSelectItems()
    {
        IReadOnlyCollection<int> enabled = Settings.Advanced.EnabledCodePages is { } saved
            ? saved
            : AppServices.SelectedCodePages;
        var items = new ObservableCollection<CodePageSelectItem>();
        foreach (var entry in EncodingCatalog.GetAll())
        {
            string webName = entry.WebName, headerName = string.Empty, bodyName = string.Empty;
            try
            {
                var encoding = System.Text.Encoding.GetEncoding(entry.CodePage);
                webName = encoding.WebName;
                headerName = encoding.HeaderName;
                bodyName = encoding.BodyName;
            }
            catch
            {
                // Names stay as the catalog has them when the code page cannot be loaded here.
            }
            var item = new CodePageSelectItem
            {
                CodePage = entry.CodePage,
                DisplayName = entry.DisplayName,
                WebName = webName,
                HeaderName = headerName,
                BodyName = bodyName,
                IsLocked = entry.CodePage == 65001,
                IsSelected = entry.CodePage == 65001 || enabled.Contains(entry.CodePage),
            };
            item.PropertyChanged += OnCodePageSelectItemChanged;
            items.Add(item);
        }
        return items;
    }

    private void OnCodePageSelectItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CodePageSelectItem.IsSelected) || _suppressCodePageSync)
            return;
        if (sender is CodePageSelectItem { IsLocked: true, IsSelected: false } locked)
        {
            _suppressCodePageSync = true;
            locked.IsSelected = true;
            _suppressCodePageSync = false;
            return;
        }
        Settings.Advanced.EnabledCodePages = CodePageSelectItems.Where(i => i.IsSelected).Select(i => i.CodePage).ToList();
        RequestSave();
    }

    /// <summary>Language presets of the encoding list, named in the current language.</summary>
    public ObservableCollection<CodePagePresetDisplayItem> CodePagePresetItems => _codePagePresetItems ??= [];

    /// <summary>Builds the preset names again (after a language change), keeping the selected preset.</summary>
    private void RebuildCodePagePresetItems()
    {
        var selectedKey = _selectedCodePagePresetItem?.Key ?? Settings.Advanced.CodePagePreset;
        var items = CodePagePresetItems;
        items.Clear();
        var built = new List<CodePagePresetDisplayItem>();
        foreach (var entry in CodePagePresetCatalog.All)
        {
            string text = entry.Kind switch
            {
                CodePagePresetKind.Manual => Loc.Instance["OptionWindow.CodePagePreset.Manual.Text"],
                CodePagePresetKind.Other => Loc.Instance["OptionWindow.CodePagePreset.Other.Text"],
                _ => CultureDisplayName(entry.CultureName),
            };
            // Manual first, then the languages by name, then Other.
            string sortKey = entry.Kind switch
            {
                CodePagePresetKind.Manual => "0",
                CodePagePresetKind.Other => "2",
                _ => "1" + text,
            };
            built.Add(new CodePagePresetDisplayItem(entry.Key, text, sortKey, entry.Kind));
        }
        foreach (var item in built.OrderBy(i => i.SortKey, StringComparer.CurrentCulture))
            items.Add(item);
        _selectedCodePagePresetItem = items.FirstOrDefault(i => i.Key == selectedKey);
    }

    private static string CultureDisplayName(string? cultureName)
    {
        if (string.IsNullOrEmpty(cultureName))
            return string.Empty;
        try
        {
            return CultureInfo.GetCultureInfo(cultureName).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return cultureName;
        }
    }
}
