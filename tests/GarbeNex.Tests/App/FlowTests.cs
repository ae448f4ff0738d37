using System.Reflection;
using System.Text;
using Xunit;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;
using GarbeNex.Core.Settings;
using GarbeNex.Desktop.Platform;
using GarbeNex.Tests.Core;

namespace GarbeNex.Tests;

/// <summary>Faults found by walking the main flow of the running program.</summary>
public class FlowTests
{
    /// <summary>
    /// A file backed up when it is added to the list can be backed up again with the Back up
    /// button, and its backup can be deleted as closing the program does.
    /// </summary>
    [AvaloniaFact]
    public async Task A_file_backed_up_when_added_can_be_backed_up_again_and_its_backup_deleted()
    {
        using var dir = new TempDir();
        var file = dir.File("a.txt", Encoding.UTF8.GetBytes("one\n"));
        var oldBackup = AppServices.AddBackupOnFileRegisterEnabled;
        AppServices.AddBackupOnFileRegisterEnabled = true;
        try
        {
            var vm = new MainViewModel();
            vm.AddFilesInternal([file]);
            Assert.Equal(FileItemState.BackupSuccess, vm.Files.Single().State);

            File.WriteAllText(file, "two\n");
            await vm.BackupCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(FileItemState.BackupSuccessRun, vm.Files.Single().State);
            Assert.Equal("two\n", File.ReadAllText(file + ".bak"));
            Assert.True(BackupService.DeleteBackup(file));
        }
        finally
        {
            AppServices.AddBackupOnFileRegisterEnabled = oldBackup;
        }
    }

    /// <summary>
    /// Clear list in the main window, answered OK, with the default settings (backups deleted):
    /// the wait closes, the grid and the list are empty and the backup is gone.
    /// </summary>
    [AvaloniaFact]
    public async Task Clear_list_closes_its_wait_and_empties_the_grid()
    {
        using var dir = new TempDir();
        var file = dir.File("a.txt", Encoding.UTF8.GetBytes("one\n"));
        using var configHome = new TempConfigHome();
        var (oldRepo, oldBackup) = (AppServices.SettingsRepository, AppServices.AddBackupOnFileRegisterEnabled);
        AppServices.SettingsRepository = new JsonSettingsRepository(new LinuxPlatformService());
        AppServices.AddBackupOnFileRegisterEnabled = true;
        var window = new MainWindow();
        // The view-model finds its owner window through the desktop lifetime, which the headless
        // session's App no longer takes once set up: it is put in the App's field.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            window.Show();
            var vm = (MainViewModel)window.DataContext!;
            vm.AddFilesInternal([file]);
            Assert.True(File.Exists(file + ".bak"));

            var run = vm.ClearFilesCommand.ExecuteAsync(null);
            for (var deadline = DateTime.UtcNow.AddSeconds(15); !run.IsCompleted && DateTime.UtcNow < deadline;)
            {
                Dispatcher.UIThread.RunJobs();
                foreach (var dialog in window.OwnedWindows.OfType<MessageDialog>().ToList())
                    dialog.OkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(20);
            }
            Assert.True(run.IsCompleted, "the wait dialog did not close");
            await run;
            Dispatcher.UIThread.RunJobs();

            Assert.Empty(vm.Files);
            Assert.DoesNotContain(window.FindControl<DataGrid>("FilesDataGrid")!.GetVisualDescendants().OfType<DataGridRow>(), r => r.IsVisible);
            Assert.False(File.Exists(file + ".bak"));
        }
        finally
        {
            window.Close();
            lifetime.SetValue(Application.Current, null);
            (AppServices.SettingsRepository, AppServices.AddBackupOnFileRegisterEnabled) = (oldRepo, oldBackup);
        }
    }

    /// <summary>
    /// "Open in GarbeNex" on a Shift_JIS text file, with the code pages an English system enables
    /// (932 left out): the text view shows the file's code page, and Save writes the file back as it was.
    /// </summary>
    [AvaloniaFact]
    public async Task Text_view_saves_a_Shift_JIS_file_in_its_own_code_page()
    {
        using var dir = new TempDir();
        var bytes = Encoding.GetEncoding(932).GetBytes("日本語の文章です。これはシフトJISで保存されたテキストです。\r\n");
        var file = dir.File("sjis.txt", bytes);
        var (oldCodePages, oldBackup) = (AppServices.SelectedCodePages, AppServices.AddBackupOnFileRegisterEnabled);
        AppServices.SelectedCodePages = EncodingCatalog.ResolveSelectedSet(null, new System.Globalization.CultureInfo("en-US"))!;
        AppServices.AddBackupOnFileRegisterEnabled = false;
        var opened = new List<Window>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => opened.Add((Window)s!));
        try
        {
            Assert.DoesNotContain(932, AppServices.SelectedCodePages);
            var vm = new MainViewModel();
            vm.AddFilesInternal([file]);
            await vm.ContextOpenFileInGarbeNexCommand.ExecuteAsync(vm.Files.Single());
            var window = Assert.Single(opened.OfType<TextWindow>());
            var textVm = (TextViewModel)window.DataContext!;
            Assert.Equal(932, textVm.SelectedCodePage.CodePage);

            var saved = false;
            textVm.Saved += () => saved = true;
            window.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The save is confirmed and its done message closed as the user would.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline;)
            {
                Dispatcher.UIThread.RunJobs();
                var dialogs = window.OwnedWindows.OfType<MessageDialog>().ToList();
                if (saved && dialogs.Count == 0) break;
                foreach (var dialog in dialogs)
                    dialog.OkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(20);
            }
            Assert.True(saved, "the text view did not save");
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }
        finally
        {
            foreach (var w in opened) w.Close();
            (AppServices.SelectedCodePages, AppServices.AddBackupOnFileRegisterEnabled) = (oldCodePages, oldBackup);
        }
    }
}
