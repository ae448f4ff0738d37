/*
 * Code-behind for the assist window: once loaded, it hooks the view model's close and help
 * requests, gives the three editors the view model's monospace font or the default, and unhooks
 * both requests when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.App.Views;

public partial class AssistWindow : Window
{
    public AssistWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Does nothing unless DataContext is already an AssistViewModel when Loaded fires.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AssistViewModel vm)
        {
            vm.CloseRequested += Close;
            vm.HelpRequested += OpenHelp;

            // 应用等宽字体
            var monoFont = !string.IsNullOrEmpty(vm.MonoFontFamily)
                ? new Avalonia.Media.FontFamily(vm.MonoFontFamily)
                : Avalonia.Media.FontFamily.Default;
            if (BeforeEditor is not null) BeforeEditor.FontFamily = monoFont;
            if (AfterEditor is not null) AfterEditor.FontFamily = monoFont;
            if (HelpEditor is not null) HelpEditor.FontFamily = monoFont;

            // Unhooking stops the view model from keeping this closed window referenced.
            Closed += (_, _) =>
            {
                vm.CloseRequested -= Close;
                vm.HelpRequested -= OpenHelp;
            };
        }
    }

    private static void OpenHelp()
    {
        AppServices.Platform?.OpenUrl(HelpUrls.ReplaceMethod(PatternType.Regex));
    }
}
