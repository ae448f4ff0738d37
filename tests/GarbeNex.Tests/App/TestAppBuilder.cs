using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GarbeNex.Tests.TestAppBuilder))]

namespace GarbeNex.Tests;

/// <summary>
/// Builds the program's own <see cref="GarbeNex.App.App"/> (App.axaml resources and styles) on the
/// headless platform for every [AvaloniaFact]. Skia does the drawing, so text is shaped and measured
/// with real fonts (AvaloniaEdit, the hex view) and CaptureRenderedFrame returns real pixels.
/// No application lifetime is set: the start chain (splash, main window) runs only where a test
/// sets a ClassicDesktopStyleApplicationLifetime itself (StartTests).
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GarbeNex.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
