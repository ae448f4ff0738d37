/*
 * Starts the desktop app. It captures the OS UI culture and refuses a second instance for the same
 * user. It then picks the Windows, macOS or Linux implementations of the platform service,
 * platform info, BGM player and shortcut resolver, and stores them in AppServices before Avalonia
 * starts. The order matters: the settings repository and the error logger need the platform
 * service, and code page encodings are registered before the loggers are wired. Logger encoding
 * and enablement are delegates that read AppServices on each call, so later changes to those
 * values take effect without rewiring.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia;
using GarbeNex.App;
using GarbeNex.App.Services;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Settings;
using GarbeNex.Desktop.Platform;
using GarbeNex.Desktop.Services;

namespace GarbeNex.Desktop;

public static class Program
{
    // フィールドの Mutex を GC ルートに持たせないと GC に回収され多重起動検知が効かなくなる。
    private static System.Threading.Mutex? _singleInstanceMutex;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [STAThread]
    public static int Main(string[] args)
    {
        // This runs first, before any localized text is picked, including the unsupported OS
        // message below.
        GarbeNex.Core.Localization.UiLocaleHelper.CaptureOsUiCulture(null);

        // 多重起動禁止（ユーザーごとに 1 インスタンス）。
        _singleInstanceMutex = new System.Threading.Mutex(initiallyOwned: true, @"Global\GarbeNex6_SingleInstance_" + Environment.UserName, out bool createdNew);
        // createdNew is false when a mutex with this name already exists, meaning another process
        // of the same user created it. The user name in the mutex name keeps different users
        // apart. This instance then exits with code 0 without starting the UI.
        if (!createdNew)
        {
            // 既存インスタンスが立ち上がっていれば最前面に持ってくる（起動できたように見えなくなるため）。
            // 失敗しても握り潰す。
            try { ActivateExistingInstanceWindow(); }
            catch { /* ignore */ }
            return 0;
        }

        // Shift_JIS (CP932) など .NET 組み込みでないコードページを使えるように
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        IPlatformService platformService;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            platformService = new WindowsPlatformService();
            AppServices.PlatformInfo = new WindowsPlatformInfo();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            platformService = new MacPlatformService();
            AppServices.PlatformInfo = new MacPlatformInfo();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            platformService = new LinuxPlatformService();
            AppServices.PlatformInfo = new LinuxPlatformInfo();
        }
        else
        {
            // Any OS other than these three throws before any service is registered.
            throw new PlatformNotSupportedException(
                GarbeNex.Core.Localization.UiLocaleHelper.Pick(
                    "対応 OS は Windows 11 (24H2 以降) / macOS 14 Sonoma 以降 / Linux Mint 22.3 Xfce のみです。",
                    "Supported OSes are Windows 11 (24H2 or later) / macOS 14 Sonoma or later / and Linux Mint 22.3 Xfce only."));
        }

        AppServices.Platform = platformService;
        // The settings repository receives the platform service, so it can be created only after
        // the platform is chosen.
        AppServices.SettingsRepository = new JsonSettingsRepository(platformService);

        // BGM プレイヤーは OS 別（macOS=afplay / Linux=paplay）。その他の OS では何もしない実装を使う。
        IBgmPlayer bgmPlayer;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) bgmPlayer = new WindowsBgmPlayer();
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) bgmPlayer = new MacBgmPlayer();
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) bgmPlayer = new LinuxBgmPlayer();
        else bgmPlayer = new NoopBgmPlayer();
        AppServices.BgmPlayer = bgmPlayer;

        // プロセス終了時に BGM プレイヤーを破棄する。
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Dispose is called only if the chosen player implements IDisposable, and errors at
            // shutdown are swallowed.
            try { (AppServices.BgmPlayer as IDisposable)?.Dispose(); } catch { }
        };

        IShortcutResolver shortcutResolver;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            shortcutResolver = new WindowsShortcutResolver();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            shortcutResolver = new MacShortcutResolver();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            shortcutResolver = new LinuxShortcutResolver();
        }
        else
        {
            shortcutResolver = new NoopShortcutResolver();
        }
        AppServices.ShortcutResolver = shortcutResolver;

        string cjkMono = GarbeNex.App.Services.CjkMonospaceFontFinder.GetDefaultMonospaceFont("ja-JP");
        // A CJK monospace font found for ja-JP takes precedence. An empty result falls back to the
        // platform list, for example "DejaVu Sans Mono, Liberation Mono, monospace" on Linux.
        AppServices.DefaultMonoFontFamily = !string.IsNullOrEmpty(cjkMono) ? cjkMono : platformService.DefaultMonoFontFamily;

        // 例外ログ出力はアプリ層のスキーマに依存しないよう、プラットフォーム層を直接配線する
        GarbeNex.Core.IO.ErrorLogger.Initialize(platformService);
        GarbeNex.Core.IO.ErrorLogger.EncodingResolver = () =>
        {
            // 65001 is the UTF-8 code page. Any other value is looked up by its code page number,
            // while UTF-8 is created directly so that the BOM setting is applied.
            if (AppServices.DefaultCodePage != 65001)
            {
                return GarbeNex.Core.IO.EncodingFallbackHelper.GetEncodingSafe(AppServices.DefaultCodePage);
            }
            return new UTF8Encoding(AppServices.DefaultCodePageWithBom);
        };
        // Both loggers share one delegate, so they always write with the same encoding.
        GarbeNex.Core.IO.ReplaceLogger.EncodingResolver = GarbeNex.Core.IO.ErrorLogger.EncodingResolver;
        GarbeNex.Core.IO.ErrorLogger.OutputEnabledResolver = () => AppServices.OutputErrorLogEnabled;

        // A null args array is replaced with an empty one, so later code does not receive null.
        AppServices.StartupArgs = args ?? System.Array.Empty<string>();

        // The value returned by the Avalonia desktop lifetime becomes the process exit code.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args ?? System.Array.Empty<string>());
    }

    private static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<GarbeNex.App.App>()
            .UsePlatformDetect()
            // Warning 以上のみトレース出力する。
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
    }

    [SupportedOSPlatform("windows")]
    private static void ActivateExistingInstanceWindow()
    {
        var current = System.Diagnostics.Process.GetCurrentProcess();
        // Scans processes with the same name, skips this one, and restores and brings to the
        // foreground the first that has a main window. Errors for a single process, such as one
        // exiting during the scan, are ignored.
        foreach (var proc in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
        {
            try
            {
                if (proc.Id == current.Id)
                {
                    continue;
                }
                IntPtr hWnd = proc.MainWindowHandle;
                if (hWnd != IntPtr.Zero)
                {
                    // SW_RESTORE
                    const int SW_RESTORE = 9;
                    ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    break;
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
