/*
 * Exposes the options window's settings and status text as toolkit-generated observable
 * properties, which is why the class must be partial.
 */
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
        [ObservableProperty]
        private AppSettings _settings;

        /// <summary>
        /// Becomes a StatusMessage property that notifies bindings when its value changes.
        /// </summary>
        [ObservableProperty]
        private string _statusMessage;
    }
}
