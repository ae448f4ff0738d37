using System.Text;
using Xunit;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GarbeNex.App;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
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
}
