/*
 * Font choices for the UI and for monospaced text, plus three sizes, with change notification
 * through ObservableObject. Families default to empty; sizes default to 14, 14 and 12.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace GarbeNex.Core.Models.Settings;

public sealed class FontsSettings : ObservableObject
{
    private string _uiFontFamily = "";
    private string _monoFontFamily = "";
    private int _searchSubstFontSize = 14;
    private int _previewFontSize = 14;
    private int _patternListFontSize = 12;

    /// <summary>
    /// Serialized under the key uiFontFamily600 rather than a name derived from the property.
    /// </summary>
    [JsonPropertyName("uiFontFamily600")]
    public string UiFontFamily { get => _uiFontFamily; set => SetProperty(ref _uiFontFamily, value); }

    public string MonoFontFamily { get => _monoFontFamily; set => SetProperty(ref _monoFontFamily, value); }

    public int SearchSubstFontSize { get => _searchSubstFontSize; set => SetProperty(ref _searchSubstFontSize, value); }

    public int PreviewFontSize { get => _previewFontSize; set => SetProperty(ref _previewFontSize, value); }

    public int PatternListFontSize { get => _patternListFontSize; set => SetProperty(ref _patternListFontSize, value); }
}
