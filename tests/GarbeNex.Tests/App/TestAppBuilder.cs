using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GarbeNex.Tests.TestAppBuilder))]
// One application and dispatcher for the whole run: the program's static services (the settings
// save lock among them) outlive a test, so a dispatcher dropped between tests would strand their work.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The program keeps its settings in static AppServices state, so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeNex.Tests;

/// <summary>
/// Builds the program's own <see cref="GarbeNex.App.App"/> (App.axaml resources and styles) on the
/// headless platform once for the run. Skia does the drawing, so text is shaped and measured
/// with real fonts (AvaloniaEdit, the hex view) and CaptureRenderedFrame returns real pixels.
/// No application lifetime is set: the start chain (splash, main window) runs only where a test
/// sets a ClassicDesktopStyleApplicationLifetime itself (StartTests).
/// </summary>
public class TestAppBuilder
{
    // As Program.Main does before anything else: code pages such as Shift_JIS, for every test.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterCodePages() =>
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GarbeNex.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
