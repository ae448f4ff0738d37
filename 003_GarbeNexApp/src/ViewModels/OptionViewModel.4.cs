using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels
{
    /// <summary>
    /// オプションウィンドウ用ViewModel
    /// </summary>
    public sealed partial class OptionViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public property from each field, named without the underscore
        /// and capitalised (for example CustomTextBoxBg). It raises PropertyChanged only when the
        /// new value differs, so the class must stay partial. Write through the property, not the
        /// field.
        /// </summary>
        [ObservableProperty]
        private Color _customTextBoxBg;

        [ObservableProperty]
        private Color _customTextBoxFg;

        [ObservableProperty]
        private Color _customButtonBg;

        [ObservableProperty]
        private Color _customButtonFg;

        [ObservableProperty]
        private Color _customButtonColoredFg;

        [ObservableProperty]
        private Color _customGridHeaderBg;

        [ObservableProperty]
        private Color _customGridHeaderFg;

        [ObservableProperty]
        private Color _customGridDataBg;

        [ObservableProperty]
        private Color _customGridSelBg;

        [ObservableProperty]
        private Color _customGridSelFg;

        [ObservableProperty]
        private Color _customGridLine;

        [ObservableProperty]
        private Color _customCheckMark;

        [ObservableProperty]
        private Color _customCheckBorder;

        [ObservableProperty]
        private Color _customDiffModifiedBg;

        [ObservableProperty]
        private Color _customDiffPieceBg;

        [ObservableProperty]
        private Color _customDiffInsertedBg;

        [ObservableProperty]
        private Color _customDiffDeletedBg;

        [ObservableProperty]
        private Color _customDiffSelectedBg;

        [ObservableProperty]
        private Color _customDiffSelectedPieceBg;

        [ObservableProperty]
        private Color _coordLineNumberFg;

        [ObservableProperty]
        private Color _coordRulerBg;

        [ObservableProperty]
        private Color _coordRulerFg;

        [ObservableProperty]
        private Color _coordAccent;

        /// <summary>
        /// Color is a struct, so a binding updates only when a whole new colour is assigned through
        /// the property.
        /// </summary>
        [ObservableProperty]
        private Color _selectionBg;

        [ObservableProperty]
        private Color _markerColorCrLf;

        [ObservableProperty]
        private Color _markerColorCr;

        [ObservableProperty]
        private Color _markerColorLf;

        [ObservableProperty]
        private Color _markerColorFullWidthSpace;

        [ObservableProperty]
        private Color _markerColorHalfWidthTab;

        [ObservableProperty]
        private Color _markerColorAll;

        /// <summary>
        /// Only replacing the whole AppSettings object raises a change notification. Editing
        /// members of the current instance does not notify through this view model.
        /// </summary>
        [ObservableProperty]
        private AppSettings _settings;

        /// <summary>
        /// Set this through the generated property so the view shows the new text.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage;
    }
}
