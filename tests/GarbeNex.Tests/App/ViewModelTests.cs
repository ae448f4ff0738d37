using System.Text;
using Xunit;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using GarbeNex.App;
using GarbeNex.App.ViewModels;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.App.Views;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;
using GarbeNex.Desktop.Platform;
using GarbeNex.Tests.Core;

namespace GarbeNex.Tests;

/// <summary>The jobs of the view-models, driven the way their windows drive them.</summary>
public class ViewModelTests
{
    /// <summary>Files added to the main list get a row each, numbered, with the encoding found in them.</summary>
    [AvaloniaFact]
    public void Main_list_adds_files_and_shows_their_detected_encoding()
    {
        using var dir = new TempDir();
        var utf8 = dir.File("utf8.txt", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("こんにちは、世界。\r\n")]);
        var sjis = dir.File("sjis.txt", Encoding.GetEncoding(932).GetBytes(
            "日本語の文章です。これはシフトJISで保存されたテキストファイルです。\r\n漢字とひらがなとカタカナを含みます。\r\n"));
        var (oldShowCp, oldBackup) = (AppServices.ShowFileCodePageEnabled, AppServices.AddBackupOnFileRegisterEnabled);
        AppServices.ShowFileCodePageEnabled = true;
        AppServices.AddBackupOnFileRegisterEnabled = false;
        try
        {
            var vm = new MainViewModel();

            Assert.Equal(2, vm.AddFilesInternal([utf8, sjis]));

            Assert.Equal(new[] { 1, 2 }, vm.Files.Select(f => f.No));
            Assert.Equal(new[] { utf8, sjis }, vm.Files.Select(f => f.FilePath));
            Assert.Equal(new[] { "65001 - UTF-8 with BOM", "932 - Shift-JIS" }, vm.Files.Select(f => f.Encoding));
            // A file already listed is not added twice.
            Assert.Equal(0, vm.AddFilesInternal([utf8]));
        }
        finally
        {
            (AppServices.ShowFileCodePageEnabled, AppServices.AddBackupOnFileRegisterEnabled) = (oldShowCp, oldBackup);
        }
    }

    /// <summary>
    /// Rows are added, typed, given options and reordered in the pattern editor; the test runs the
    /// selected row and then all rows, in list order, on the sample text.
    /// </summary>
    [AvaloniaFact]
    public async Task Pattern_editor_edits_the_list_and_tests_it_on_sample_text()
    {
        var vm = new StringSetViewModel([], isMacroLauncher: false);
        vm.AddPatternCommand.Execute(null);
        vm.AddPatternCommand.Execute(null);
        Assert.Equal(new[] { 1, 2 }, vm.Patterns.Select(p => p.No));

        var regexRow = vm.Patterns[0];
        vm.SelectedPattern = regexRow;
        await vm.SetTypeRegexCommand.ExecuteAsync(null);
        Assert.Equal(PatternType.Regex, regexRow.Type);
        regexRow.Search = "c(at)";
        regexRow.Subst = "d$1";
        // The option checkboxes follow the row's type; ticking one writes its tag into the row.
        var ignoreCase = vm.SearchOptions.Single(o => o.Tag == "[英字大小区別無]");
        ignoreCase.IsChecked = true;
        Assert.True(PatternOptionTagHelper.ContainsTag(regexRow.SearchOpt, "[英字大小区別無]"));

        vm.TestInput = "Cat cat CAT";
        vm.RunTest_EditPatternCommand.Execute(null);
        Assert.Equal("dat dat dAT", vm.TestOutput);

        var normalRow = vm.Patterns[1];
        normalRow.Search = "dat";
        normalRow.Subst = "dog";
        vm.RunTest_AllPatternCommand.Execute(null);
        Assert.Equal("dog dog dAT", vm.TestOutput);

        // Moved to the top, the plain row runs first and finds nothing yet.
        vm.SelectedPattern = normalRow;
        vm.MoveUpCommand.Execute(null);
        Assert.Same(normalRow, vm.Patterns[0]);
        Assert.Equal(new[] { 1, 2 }, vm.Patterns.Select(p => p.No));
        vm.RunTest_AllPatternCommand.Execute(null);
        Assert.Equal("dat dat dAT", vm.TestOutput);
    }

    /// <summary>
    /// The replace run in ask mode stops at every hit; Yes replaces it, No leaves it, and the
    /// files are written with only the accepted replacements.
    /// </summary>
    private static readonly PatternEntry CatToDog = new()
    {
        No = 1, Run = true, Type = PatternType.Normal,
        Search = "cat", Subst = "dog", SearchOpt = "", SubstOpt = "",
    };

    /// <summary>
    /// Runs the replace screen as the user would: each hit shown is answered by <paramref name="answer"/>
    /// (given how many were asked before), and each message box is read and closed with its OK.
    /// </summary>
    private static async Task<(int Asked, List<string?> Messages)> RunAnswering(BeginningViewModel vm, Action<int> answer)
    {
        var window = new BeginningWindow { DataContext = vm };
        window.Show();
        vm.OwnerResolverOverrideForTest = () => window;

        var asked = 0;
        var messages = new List<string?>();
        var run = vm.StartCommand.ExecuteAsync(null);
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !run.IsCompleted && DateTime.UtcNow < deadline;)
        {
            Dispatcher.UIThread.RunJobs();
            if (vm.IsInquiryActive)
                answer(asked++);
            foreach (var dialog in window.OwnedWindows.OfType<MessageDialog>().ToList())
            {
                messages.Add(dialog.MessageText.Text);
                dialog.Close();
            }
            await Task.Delay(10);
        }
        Assert.True(run.IsCompleted, $"the run did not finish: {vm.StatusMessage}");
        await run;
        window.Close();
        return (asked, messages);
    }

    [AvaloniaFact]
    public async Task Replace_run_writes_only_the_hits_answered_yes()
    {
        using var dir = new TempDir();
        var first = dir.File("a.txt", Encoding.UTF8.GetBytes("cat cat\n"));
        var second = dir.File("b.txt", Encoding.UTF8.GetBytes("a cat\n"));
        var vm = new BeginningViewModel([first, second], [CatToDog]);
        Assert.True(vm.ConfirmShow);
        Assert.True(vm.SaveYes);

        bool[] answers = [true, false, true];
        var (asked, _) = await RunAnswering(vm, n =>
        {
            if (answers[n])
                vm.YesCommand.Execute(null);
            else
                vm.NoCommand.Execute(null);
        });

        Assert.Equal(3, asked);
        Assert.Equal("dog cat\n", File.ReadAllText(first));
        Assert.Equal("a dog\n", File.ReadAllText(second));
    }

    /// <summary>Cancel all in ask mode leaves the file as it was and closes with the cancel message.</summary>
    [AvaloniaFact]
    public async Task Replace_run_cancelled_at_a_hit_reports_the_cancel()
    {
        using var dir = new TempDir();
        var file = dir.File("a.txt", Encoding.UTF8.GetBytes("cat cat\n"));
        var vm = new BeginningViewModel([file], [CatToDog]);

        // Yes to the first hit, then Cancel all at the second.
        var (asked, messages) = await RunAnswering(vm, n =>
        {
            if (n == 0)
                vm.YesCommand.Execute(null);
            else
                vm.AllCancelCommand.Execute(null);
        });

        Assert.Equal(2, asked);
        Assert.Equal("cat cat\n", File.ReadAllText(file));
        Assert.Equal([GarbeNex.App.Localization.Loc.Instance["BeginningWindow.Completion.CancelWithSave.Text"]], messages);
    }

    /// <summary>A text list renamed with edits not yet saved keeps them under its new name.</summary>
    [AvaloniaFact]
    public async Task Renaming_a_text_list_keeps_its_unsaved_edits()
    {
        using var configHome = new TempConfigHome();
        var oldPlatform = AppServices.Platform;
        try
        {
            AppServices.Platform = new LinuxPlatformService();
            var vm = new StringSetViewModel([], isMacroLauncher: false);
            var names = new Queue<string>(["ListTwo", "ListRenamed2"]);
            vm.RequestTextListNameAsync = (_, _, _) => Task.FromResult<string?>(names.Dequeue());
            await vm.MakeTextListCommand.ExecuteAsync(null);
            vm.SelectedPattern!.Search = "abc";

            await vm.RenameTextListCommand.ExecuteAsync(null);

            Assert.Equal("ListRenamed2", vm.SelectedTextListFile);
            Assert.DoesNotContain("ListTwo", vm.TextListFiles);
            // The renamed list is read back from its file.
            Assert.Equal("abc", Assert.Single(vm.Patterns).Search);
        }
        finally
        {
            AppServices.Platform = oldPlatform;
        }
    }

    /// <summary>
    /// A setting changed on the settings screen is saved and read back; what other windows stored
    /// in the same file (the extension history) is kept.
    /// </summary>
    [AvaloniaFact]
    public async Task Settings_screen_saves_a_changed_setting_and_reads_it_back()
    {
        using var configHome = new TempConfigHome();
        var oldConfirmDelete = AppServices.ConfirmDeleteEnabled;
        try
        {
            var platform = new LinuxPlatformService();
            var vm = new OptionViewModel(new JsonSettingsRepository(platform));
            await vm.LoadAsync();

            // While the screen is open, the main window stores its extension history.
            var other = new JsonSettingsRepository(platform);
            var mainWindowSettings = await other.LoadAsync();
            mainWindowSettings.Files.ExtensionHistory = ["*.abc"];
            await other.SaveAsync(mainWindowSettings);

            var confirmDelete = !vm.Settings.General.ConfirmDelete;
            vm.Settings.General.ConfirmDelete = confirmDelete;
            await vm.SaveAsync();

            var reread = await new JsonSettingsRepository(platform).LoadAsync();
            Assert.Equal(confirmDelete, reread.General.ConfirmDelete);
            Assert.Equal(new[] { "*.abc" }, reread.Files.ExtensionHistory);
            Assert.Equal(confirmDelete, AppServices.ConfirmDeleteEnabled);

            var reopened = new OptionViewModel(new JsonSettingsRepository(platform));
            await reopened.LoadAsync();
            Assert.Equal(confirmDelete, reopened.Settings.General.ConfirmDelete);
        }
        finally
        {
            AppServices.ConfirmDeleteEnabled = oldConfirmDelete;
        }
    }

    /// <summary>The assist panel converts between text and hex, decimal, binary and Base64; bad input gives a message.</summary>
    [AvaloniaFact]
    public void Assist_converts_text_and_reports_bad_input()
    {
        var vm = new AssistViewModel();
        vm.SelectedCodePage = vm.CodePages.Single(c => c.CodePage == 65001);

        string Convert(BinaryConvertType type, string input)
        {
            vm.SelectedConvertType = vm.ConvertTypes.Single(t => t.Type == type);
            vm.BeforeText = input;
            vm.ConvertCommand.Execute(null);
            return vm.AfterText;
        }

        Assert.Equal("あA", Convert(BinaryConvertType.HexToString, "E3 81 82 41"));
        Assert.Equal("41 42", Convert(BinaryConvertType.StringToHex, "AB"));
        Assert.Equal("AB", Convert(BinaryConvertType.DecimalToString, "65, 66"));
        Assert.Equal("A", Convert(BinaryConvertType.BinaryToString, "01000001"));
        Assert.Equal("AB", Convert(BinaryConvertType.Base64ToString, "QUI="));

        var loc = GarbeNex.App.Localization.Loc.Instance;
        Assert.Equal(
            string.Format(loc["Assist.ConvertError.Format"], string.Format(loc["Assist.DecimalOutOfRange.Format"], 2, 300)),
            Convert(BinaryConvertType.DecimalToString, "65 300"));
    }
}
