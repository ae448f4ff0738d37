using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App.Localization;
using GarbeNex.App.Views;
using Xunit;

namespace GarbeNex.Tests.App;

public class LocalizationTests
{
    private static Dictionary<string, string> LanguageFile(string culture)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"GarbeNex.App.Localization.lang.{culture}.json");
        Assert.NotNull(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    /// <summary>
    /// Both language files hold the same keys, and a main-window label follows a switch to ja-JP
    /// (as the settings window's language picker or a Japanese system switches it).
    /// </summary>
    [AvaloniaFact]
    public void Japanese_file_has_every_key_and_the_main_window_reads_it()
    {
        var ja = LanguageFile("ja-JP");
        Assert.Equal(LanguageFile("en-US").Keys.Order(), ja.Keys.Order());

        var loc = Loc.Instance;
        string before = loc.CurrentCulture;
        var window = new MainWindow();
        window.Show();
        try
        {
            loc.SetCulture("ja-JP");
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(window.GetVisualDescendants().OfType<Button>(),
                b => Equals(b.Content, ja["MainWindow.ButtonAddFolder.Content"]));
        }
        finally
        {
            loc.SetCulture(before);
            window.Close();
        }
    }
}
