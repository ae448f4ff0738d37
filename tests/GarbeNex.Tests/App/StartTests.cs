using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GarbeNex.App;
using GarbeNex.App.Views;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;
using GarbeNex.Desktop.Platform;
using GarbeNex.Desktop.Services;
using Xunit;

namespace GarbeNex.Tests;

public class StartTests
{
    /// <summary>
    /// The start chain as Program.Main wires it on Linux: the settings saved in the platform's
    /// config folder (XDG_CONFIG_HOME here) are read by App and the main window opens with them.
    /// </summary>
    [AvaloniaFact]
    public async Task App_start_opens_the_main_window_with_the_saved_settings()
    {
        using var configHome = new TempConfigHome();
        var (oldPlatform, oldRepo, oldBgm, oldResolver) =
            (AppServices.Platform, AppServices.SettingsRepository, AppServices.BgmPlayer, AppServices.ShortcutResolver);
        try
        {
            var platform = new LinuxPlatformService();
            AppServices.Platform = platform;
            AppServices.PlatformInfo = new LinuxPlatformInfo();
            var repo = new JsonSettingsRepository(platform);
            AppServices.SettingsRepository = repo;
            AppServices.BgmPlayer = new LinuxBgmPlayer();
            AppServices.ShortcutResolver = new LinuxShortcutResolver();
            GarbeNex.Core.IO.ErrorLogger.Initialize(platform);

            var saved = new AppSettings();
            saved.General.RememberWindowSizePosition = true;
            saved.MainWindow.Width = 900;
            saved.MainWindow.Height = 640;
            saved.Fonts.UiFontFamily = "DejaVu Sans";
            await repo.SaveAsync(saved);
            Assert.True(File.Exists(Path.Combine(configHome.Path, "GarbeNex", "Setting", "settings.json")));

            // As AppBuilder starts it, with the desktop lifetime StartWithClassicDesktopLifetime
            // gives (the headless session's own App has no lifetime and cannot take one any more).
            var desktop = new ClassicDesktopStyleApplicationLifetime();
            var app = new GarbeNex.App.App { ApplicationLifetime = desktop };
            app.Initialize();
            app.OnFrameworkInitializationCompleted();

            // The splash shows first; the main window follows once the settings are read.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (desktop.MainWindow is null && DateTime.UtcNow < deadline)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(20);
            }

            var main = Assert.IsType<MainWindow>(desktop.MainWindow);
            Assert.True(main.IsVisible);
            Assert.Equal(900, main.Width);
            Assert.Equal(640, main.Height);
            Assert.Equal("DejaVu Sans", AppServices.UiFontFamily);
        }
        finally
        {
            (AppServices.Platform, AppServices.SettingsRepository, AppServices.BgmPlayer, AppServices.ShortcutResolver) =
                (oldPlatform, oldRepo, oldBgm, oldResolver);
        }
    }
}
