using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Services;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// Encoding picker for the text column of a hex view: the encodings chosen in the settings
/// (AppServices.SelectedCodePages), the selected one, and an event when the selection changes.
/// UTF-8 is selected at first.
/// </summary>
public sealed partial class HexEncodingSelector : ObservableObject
{
    private List<EncodingCatalogItem> _items = [];

    /// <summary>Labels shown in the combo box ("65001 - UTF-8" …), in the order of the items.</summary>
    public ObservableCollection<string> EncodingItems { get; } = [];

    [ObservableProperty]
    private int _selectedEncodingIndex = -1;

    /// <summary>Raised after the selected encoding changed.</summary>
    public event Action? SelectionChanged;

    public HexEncodingSelector()
    {
        Refresh();
    }

    /// <summary>Code page of the selected item; UTF-8 when nothing valid is selected.</summary>
    public int SelectedCodePage =>
        SelectedEncodingIndex >= 0 && SelectedEncodingIndex < _items.Count
            ? _items[SelectedEncodingIndex].CodePage
            : 65001;

    /// <summary>Selects the item with this code page; leaves the selection as it is when the list lacks it.</summary>
    public bool TrySelectCodePage(int codePage)
    {
        var index = _items.FindIndex(i => i.CodePage == codePage);
        if (index < 0)
            return false;
        SelectedEncodingIndex = index;
        return true;
    }

    /// <summary>
    /// Rebuilds the list from the encodings currently selected in the settings, keeping the
    /// selected code page when it is still listed (else UTF-8, else the first item).
    /// </summary>
    public void Refresh()
    {
        var current = SelectedEncodingIndex >= 0 && SelectedEncodingIndex < _items.Count
            ? _items[SelectedEncodingIndex].CodePage
            : 65001;
        _items = EncodingCatalog.GetSelected(AppServices.SelectedCodePages).ToList();
        EncodingItems.Clear();
        foreach (var item in _items)
            EncodingItems.Add(EncodingCatalog.FormatLabel(item));

        var index = _items.FindIndex(i => i.CodePage == current);
        if (index < 0)
            index = _items.FindIndex(i => i.CodePage == 65001);
        if (index < 0 && _items.Count > 0)
            index = 0;
        SelectedEncodingIndex = index;
    }

    partial void OnSelectedEncodingIndexChanged(int value)
    {
        if (value >= 0)
            SelectionChanged?.Invoke();
    }
}
