/*
 * Connects this window to a SpecialOperationViewModel after loading, so the view model's close and
 * help requests close the window or open a matching help page.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;

namespace GarbeNex.App.Views;

public partial class SpecialOperationWindow : Window
{
    public SpecialOperationWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SpecialOperationViewModel vm)
        {
            vm.CloseRequested += Close;
            vm.HelpRequested += OpenHelpUrl;
            // Detaching on Closed stops the view model from keeping this window alive.
            Closed += (_, _) =>
            {
                vm.CloseRequested -= Close;
                vm.HelpRequested -= OpenHelpUrl;
            };
        }
    }

    private static void OpenHelpUrl(string kind)
    {
        // Any kind other than "ext" or "bak" opens the official site.
        var url = kind switch
        {
            "ext" => HelpUrls.SpecialOperationExtension,
            "bak" => HelpUrls.SpecialOperationBackup,
            _ => HelpUrls.OfficialSite,
        };
        // Without a platform service, the help request does nothing.
        AppServices.Platform?.OpenUrl(url);
    }
}
