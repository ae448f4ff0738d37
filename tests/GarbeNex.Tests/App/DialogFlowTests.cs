using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using GarbeNex.Core.Settings;
using GarbeNex.Desktop.Platform;
using Xunit;

namespace GarbeNex.Tests;

/// <summary>Secondary windows opened from where the program opens them.</summary>
public class DialogFlowTests
{
    /// <summary>
    /// The settings screen opened from the file list (the main window) lets its "Migrate TSS.NET
    /// lists" button go on to the program picker instead of the "open it from the file list" notice.
    /// </summary>
    [AvaloniaFact]
    public async Task Settings_opened_from_the_file_list_allow_the_TSS_NET_migration()
    {
        // As Program.Main does first, so the encoding catalog built below holds the code pages.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var configHome = new TempConfigHome();
        var oldRepo = AppServices.SettingsRepository;
        // Collects the windows opened from here on, as the program's desktop lifetime does.
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));
        try
        {
            AppServices.SettingsRepository = new JsonSettingsRepository(new LinuxPlatformService());

            await new MainViewModel().OpenSettingsCommand.ExecuteAsync(null);

            var window = Assert.Single(opened.OfType<OptionWindow>());
            var vm = Assert.IsType<OptionViewModel>(window.DataContext);
            bool? openedFromFileSelection = null;
            vm.RequestMigrateTssNetPatternLists = fromFileSelection =>
            {
                openedFromFileSelection = fromFileSelection;
                return Task.CompletedTask;
            };
            await vm.MigrateTssNetPatternListsCommand.ExecuteAsync(null);
            Assert.True(openedFromFileSelection);
        }
        finally
        {
            // Closing saves the settings first; the save finishes before the folder goes.
            foreach (var w in opened) w.Close();
            for (var deadline = DateTime.UtcNow.AddSeconds(10); opened.Any(w => w.IsVisible) && DateTime.UtcNow < deadline;)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(20);
            }
            AppServices.SettingsRepository = oldRepo;
        }
    }

    /// <summary>Rename list, from the pattern editor's own button: the name box holds the list's current name.</summary>
    [AvaloniaFact]
    public async Task Rename_list_dialog_offers_the_current_name()
    {
        using var configHome = new TempConfigHome();
        var oldPlatform = AppServices.Platform;
        AppServices.Platform = new LinuxPlatformService();
        var vm = new StringSetViewModel([], isMacroLauncher: false);
        var window = new StringSetWindow { DataContext = vm };
        try
        {
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var current = vm.SelectedTextListFile;

            var rename = vm.RenameTextListCommand.ExecuteAsync(null);
            Window? dialog = null;
            for (var deadline = DateTime.UtcNow.AddSeconds(10); dialog is null && DateTime.UtcNow < deadline; await Task.Delay(20))
            {
                Dispatcher.UIThread.RunJobs();
                dialog = window.OwnedWindows.FirstOrDefault();
            }

            Assert.NotNull(dialog);
            Assert.False(string.IsNullOrEmpty(current));
            Assert.Equal(current, dialog.GetVisualDescendants().OfType<TextBox>().Single().Text);
            dialog.Close(null);
            await rename;
        }
        finally
        {
            window.Close();
            AppServices.Platform = oldPlatform;
        }
    }
}
