/*
 * Boots the Avalonia desktop app and holds its shared static state. Initialize installs three
 * global exception handlers. They skip benign D-Bus menu errors, log everything else, and show at
 * most one error window every three seconds. OnFrameworkInitializationCompleted shows a title
 * window right away. It then loads settings on a later dispatcher tick with a 3-second limit,
 * copies them into AppServices, and pushes them into application resources and open windows
 * through the Sync methods. It always creates the main window at the end. AppServices holds the
 * process-wide flags and snapshots, and TempFileRegistry collects temp file paths for deletion in
 * one sweep.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App.Localization;
using GarbeNex.App.Markdown;
using GarbeNex.App.Services;
using GarbeNex.App.Theming;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Settings;

namespace GarbeNex.App
{
    /// <summary>
    /// Avalonia calls Initialize before OnFrameworkInitializationCompleted, so the exception
    /// handlers hooked there are already active during the title screen and the settings load.
    /// </summary>
    public class App : Application
    {
        public override void Initialize()
        {
            // Loads the XAML paired with this class; it has to run before any code reads or writes
            // the application resource dictionary.
            AvaloniaXamlLoader.Load(this);

            // Three sources are covered: exceptions on any thread that reach the AppDomain,
            // faulted tasks whose exception nobody observed, and exceptions escaping UI dispatcher
            // callbacks. All three use the same filter, log and dialog path.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
        }

        /// <summary>
        /// Walks the chain from outer to inner exception and returns true at the first message that
        /// matches, so a wrapped D-Bus error is still recognised. Example: an outer "Operation
        /// failed" wrapping "ServiceUnknown: no AppMenu owner" matches on the inner message.
        /// </summary>
        private static bool IsBenignLinuxDBusMenuException(Exception ex)
        {
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                var msg = cur.Message;
                // A null or empty message is skipped, but the walk continues to the inner
                // exceptions.
                if (string.IsNullOrEmpty(msg))
                    continue;

                // Native menu integration on Linux can throw D-Bus AppMenu registrar errors.
                // These are benign and are suppressed.
                if (msg.Contains("com.canonical.AppMenu.Registrar", StringComparison.Ordinal))
                    return true;
                // Both parts are required, so a plain "ServiceUnknown" from another D-Bus service
                // does not match. "ServiceUnknown" is compared case-sensitively, while "AppMenu"
                // ignores case.
                if (msg.Contains("ServiceUnknown", StringComparison.Ordinal) &&
                    msg.Contains("AppMenu", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This handler cannot stop the process from terminating. It only records the exception,
        /// with the IsTerminating flag, and tries to show the dialog. The outer catch keeps the
        /// handler itself from throwing.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is typed as object; anything that is not an Exception is
                // ignored.
                if (e.ExceptionObject is Exception ex)
                {
                    if (IsBenignLinuxDBusMenuException(ex))
                        return;
                    // Logging happens before the dialog call, so the record exists even when the
                    // dialog is throttled away or never gets to appear.
                    GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "UnhandledException", $"IsTerminating={e.IsTerminating}");
                    ShowErrorDialog(ex, "UnhandledException");
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles faulted tasks that were never awaited or inspected. Both the benign branch and
        /// the reported branch mark the exception as observed.
        /// </summary>
        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                if (IsBenignLinuxDBusMenuException(e.Exception))
                {
                    e.SetObserved();
                    return;
                }
                GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(e.Exception, "UnobservedTaskException", string.Empty);
                ShowErrorDialog(e.Exception, "UnobservedTaskException");
                e.SetObserved();
            }
            catch { }
        }

        /// <summary>
        /// Setting Handled keeps the exception from leaving the dispatcher loop, so the UI thread
        /// keeps running after both benign and reported errors.
        /// </summary>
        private static void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                if (IsBenignLinuxDBusMenuException(e.Exception))
                {
                    e.Handled = true;
                    return;
                }
                GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(e.Exception, "DispatcherUnhandledException", string.Empty);
                ShowErrorDialog(e.Exception, "DispatcherUnhandledException");
                e.Handled = true;
            }
            catch { }
        }

        // ── Global error dialog ───────────────────────
        //
        // Throttle: at most one dialog every 3 s, to avoid stacking dialogs when
        // the same failure repeats.
        private static long _lastErrorDialogTicks;
        /// <summary>
        /// 3 seconds equals 30,000,000 ticks of 100 ns each. This is compared against the gap
        /// between two calls of ShowErrorDialog.
        /// </summary>
        private static readonly long _errorDialogThrottleTicks = TimeSpan.FromSeconds(3).Ticks;

        /// <summary>
        /// May be called from any thread. The 64-bit tick value is read and written through
        /// Interlocked so the access is atomic. Because the field starts at 0, the first call
        /// always passes. Example: with a dialog at t, an error at t+2 s gives 20,000,000 &lt;
        /// 30,000,000 and is dropped without queuing, while one at t+3 s is shown.
        /// </summary>
        private static void ShowErrorDialog(Exception ex, string category)
        {
            long nowTicks = DateTime.UtcNow.Ticks;
            long lastTicks = Interlocked.Read(ref _lastErrorDialogTicks);
            if (nowTicks - lastTicks < _errorDialogThrottleTicks) return;
            // The timestamp is stored before the window is built, so a later failure while
            // building it still counts toward the throttle.
            Interlocked.Exchange(ref _lastErrorDialogTicks, nowTicks);

            try
            {
                // Handlers can run on worker or finalizer threads, so the window is built and
                // shown on the UI thread through Post instead of directly.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // The report holds the category, the outer exception type and message,
                        // only the first inner exception, and the outer stack trace.
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine($"[{category}]");
                        sb.AppendLine();
                        sb.AppendLine($"{ex.GetType().FullName}: {ex.Message}");
                        if (ex.InnerException != null)
                        {
                            sb.AppendLine();
                            sb.AppendLine("--- Inner Exception ---");
                            sb.AppendLine($"{ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
                        }
                        sb.AppendLine();
                        sb.AppendLine("--- Stack Trace ---");
                        sb.AppendLine(ex.StackTrace ?? "(no stack)");
                        sb.AppendLine();
                        // The localized format string receives the path of the log file for the
                        // current local date as its first argument.
                        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.LogFooter.Format"],
                            GarbeNex.Core.IO.ErrorLogger.GetLogFilePath(DateTime.Now)));

                        var message = sb.ToString();
                        // Caps the text at 4000 characters. Example: a 5,200-character report
                        // keeps its first 4000 characters, then a newline and the localized
                        // suffix, so the final length is 4000 plus the suffix.
                        if (message.Length > 4000)
                            message = message.Substring(0, 4000) + "\n" + Loc.Instance["ErrorReporter.TruncationSuffix.Text"];

                        var dialogTitle = Loc.Instance["App.UnexpectedError.Title.Text"];
                        // The view model carries the localized title and the possibly truncated
                        // text that the window displays.
                        var vm = new ErrorViewModel(dialogTitle, message);
                        var window = new ErrorWindow { DataContext = vm };

                        // Persist the report once the window is shown.
                        window.Opened += (_, _) =>
                        {
                            try
                            {
                                // Runs only when the window actually opens, and it stores the same
                                // truncated text the user sees.
                                GarbeNex.Core.IO.ErrorLogger.SaveShownDialog(dialogTitle, message, category);
                            }
                            catch { /* best-effort */ }
                        };

                        // Looks up the desktop main window. During the title screen it has not
                        // been assigned yet, so owner is null at that point.
                        var owner = Avalonia.Application.Current?.ApplicationLifetime
                            is IClassicDesktopStyleApplicationLifetime desktop
                            ? desktop.MainWindow : null;
                        // With a visible main window the error is modal to it; otherwise, for
                        // example during startup, it opens as a standalone window.
                        if (owner is { IsVisible: true })
                            window.ShowDialog(owner);
                        else
                            window.Show();
                    }
                    catch { /* swallow — must not recurse */ }
                });
            }
            catch { /* dispatcher gone */ }
        }

        /// <summary>
        /// Startup order: markdown defaults, desktop-only setup (shutdown mode, theme watchers,
        /// tooltip hook, title window, deferred settings load, main window), then the base call.
        /// Non-desktop lifetimes skip the whole middle part.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            // Runs for every lifetime type, before any window exists.
            MarkdownPreviewSetup.ConfigureDefaults();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Ties shutdown to whichever window is assigned as MainWindow; the title window is
                // never assigned, so closing it alone does not end the app.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // Repaint theme for Default mode immediately when desktop color scheme changes.
                ActualThemeVariantChanged += (_, _) =>
                {
                    // Reapplies only while the requested variant is Default, meaning the app
                    // follows the OS. An explicitly chosen variant is left alone. Auto is passed
                    // without a custom theme.
                    if (RequestedThemeVariant == ThemeVariant.Default)
                        GarbeNex.App.Theming.ColorThemeResolver.Apply(this,
                            GarbeNex.Core.Models.Settings.ColorTheme.Auto, null);
                };

                // Also catch gsettings/KDE changes that don't always trigger ActualThemeVariantChanged.
                GarbeNex.App.Services.LinuxDesktopTheme.StartWatching(() =>
                {
                    // Same guard and call as the ThemeVariant handler, so both change sources lead
                    // to the same repaint.
                    if (RequestedThemeVariant == ThemeVariant.Default)
                        GarbeNex.App.Theming.ColorThemeResolver.Apply(this,
                            GarbeNex.Core.Models.Settings.ColorTheme.Auto, null);
                });

                // Registered before the title window is created, so every window, including the
                // title window, gets the current tooltip flag when it loads.
                RegisterWindowOpenedToolTipHook();

                // Topmost and centred so the title stays in front while the rest of startup
                // continues behind it.
                var titleWin = new TitleWindow
                {
                    DataContext = new TitleViewModel(),
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                };
                // Shown before the settings work is posted. The Background priority on the posted
                // work lets higher-priority dispatcher jobs run first.
                titleWin.Show();

                // Defer settings load (and MainWindow creation) to the next Dispatcher tick so that
                // the title screen becomes visible before the settings read begins.
                Dispatcher.UIThread.Post(
                    async () =>
                    {
                        try
                        {
                            // With no repository configured, all settings work is skipped and the
                            // main window opens with the AppServices defaults.
                            var repo = AppServices.SettingsRepository;
                            if (repo != null)
                            {
                                var settingsTask = repo.LoadAsync();
                                // Races the load against a 3000 ms delay. Example: a load that
                                // takes 5 s loses, the whole apply block is skipped, the defaults
                                // stay in place, and the late result is never used.
                                var completed = await Task.WhenAny(settingsTask, Task.Delay(3000));
                                if (completed == settingsTask)
                                {
                                // Awaiting the finished task yields its result or rethrows its
                                // fault; a fault lands in the empty catch, and the finally block
                                // still opens the main window.
                                var settings = await settingsTask;
                                AppServices.OutputErrorLogEnabled = settings.Advanced.OutputErrorLog;
                                AppServices.ShowFileCodePageEnabled = settings.Advanced.ShowFileCodePage;
                                AppServices.ShowFileLineEndingEnabled = settings.Advanced.ShowFileLineEnding;
                                AppServices.ShowToolTipsEnabled = settings.General.ShowToolTips;
                                AppServices.TabKeyAcceptsTabEnabled = settings.Advanced.TabKeyAcceptsTab;
                                // Captured before the settings language is applied further down,
                                // and passed to the code page resolution that follows.
                                AppServices.StartupUiCulture = System.Globalization.CultureInfo.CurrentUICulture;
                                // Item1 is written back as the preset. A non-null Item2 replaces
                                // the enabled list. That list is then turned into the set used
                                // across the app. Only the in-memory settings object changes;
                                // nothing here saves it.
                                var resolvedPreset = CodePagePresetCatalog.ResolveStartup(
                                    settings.Advanced.CodePagePreset,
                                    settings.Advanced.EnabledCodePages,
                                    AppServices.StartupUiCulture);
                                settings.Advanced.CodePagePreset = resolvedPreset.Item1;
                                if (resolvedPreset.Item2 != null)
                                    settings.Advanced.EnabledCodePages = resolvedPreset.Item2.ToList();
                                AppServices.SelectedCodePages = EncodingCatalog.ResolveSelectedSet(
                                    settings.Advanced.EnabledCodePages,
                                    AppServices.StartupUiCulture);
                                AppServices.RegexCompiledEnabled = settings.Advanced.RegexCompiled;
                                AppServices.AddBackupOnFileRegisterEnabled = settings.General.AddBackupOnFileRegister;
                                AppServices.ShowProcessingTimeEnabled = settings.Advanced.ShowProcessingTime;
                                AppServices.ConfirmDeleteEnabled = settings.General.ConfirmDelete;
                                AppServices.PatternHistoryMaxCount = settings.Files.PatternHistoryMaxCount;
                                AppServices.EmphasizeHeaderEnabled = settings.General.EmphasizeHeader;
                                AppServices.ShowHeaderEnabled = settings.General.ShowHeader;
                                AppServices.AlwaysShowScrollBarsEnabled = settings.Appearance.AlwaysShowScrollBars;
                                AppServices.EncodingSettingsSnapshot = settings.Encoding;
                                AppServices.MediaSettingsSnapshot = settings.Media;
                                AppServices.SyntaxHighlightSnapshot = settings.SyntaxHighlight;
                                AppServices.DefaultCodePage = settings.Logging.DefaultCodePage;
                                AppServices.DefaultCodePageWithBom = settings.Logging.DefaultCodePageWithBom;
                                AppServices.ShowHalfWidthSpacesEnabled = settings.Appearance.ShowHalfWidthSpaces;
                                AppServices.ShowFullWidthSpacesEnabled = settings.Appearance.ShowFullWidthSpaces;
                                AppServices.ShowTabsEnabled = settings.Appearance.ShowTabs;
                                AppServices.ShowLineEndingMarkersEnabled = settings.Appearance.ShowLineEndingMarkers;
                                GarbeNex.App.Services.EditorCoordinateHelper.SyncCachesFrom(settings.Appearance);
                                // Each of the six marker colours is parsed separately from its
                                // settings string through the same helper.
                                AppServices.MarkerColor = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColor);
                                AppServices.MarkerColorCrLf = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColorCrLf);
                                AppServices.MarkerColorCr = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColorCr);
                                AppServices.MarkerColorLf = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColorLf);
                                AppServices.MarkerColorFullWidthSpace = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColorFullWidthSpace);
                                AppServices.MarkerColorHalfWidthTab = GarbeNex.App.Services.ColorParseHelper.ParseColorOrDefault(settings.Appearance.MarkerColorHalfWidthTab);
                                // The language is applied only when a code is stored; otherwise
                                // Loc keeps its current culture.
                                if (!string.IsNullOrEmpty(settings.General.LanguageCode))
                                    Loc.Instance.SetCulture(settings.General.LanguageCode);
                                // Fallback chain: the stored family if it is not blank, otherwise
                                // the platform default, otherwise the literal. Example: a blank
                                // setting with Platform null gives the literal, which is also the
                                // property's initial value.
                                AppServices.UiFontFamily = string.IsNullOrWhiteSpace(settings.Fonts.UiFontFamily)
                                    ? AppServices.Platform?.DefaultUiFontFamily ?? "Yu Gothic UI"
                                    : settings.Fonts.UiFontFamily;
                                // Falls back to DefaultMonoFontFamily when the stored mono family
                                // is blank.
                                AppServices.CurrentMonoFontFamily = !string.IsNullOrWhiteSpace(settings.Fonts.MonoFontFamily)
                                    ? settings.Fonts.MonoFontFamily : AppServices.DefaultMonoFontFamily;
                                // Passes the custom theme stored for the selected ColorTheme along
                                // with the theme itself.
                                ColorThemeResolver.Apply(this, settings.Appearance.ColorTheme,
                                    settings.Appearance.GetCustomThemeFor(settings.Appearance.ColorTheme));
                                // The Sync calls read the AppServices values assigned above, so
                                // they must come after them. At this point only windows already
                                // open, such as the title window, are reached by their window
                                // sweeps.
                                SyncToolTipsAndAcceptsTabResources();
                                SyncHeaderVisibilityResource();
                                SyncScrollBarResource();
                                SyncUiFontResource();
                                SyncMonoFontResource();
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            // The finally block makes the main window appear on every path:
                            // success, timeout, missing repository or swallowed exception.
                            var mainWindow = new MainWindow();
                            desktop.MainWindow = mainWindow;
                            mainWindow.Show();
                        }
                    },
                    Avalonia.Threading.DispatcherPriority.Background);
            }

            // Called last, for every lifetime type.
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Writes two resource keys, then sweeps open windows. If Resources is null, the return
        /// inside the try also skips the sweep. If a write throws, the catch lets the sweep still
        /// run.
        /// </summary>
        public static void SyncToolTipsAndAcceptsTabResources()
        {
            try
            {
                if (Application.Current?.Resources is not { } resources)
                    return;
                // Read from AppServices, so the flags must be set before this call.
                resources["Tooltips.IsEnabled"] = AppServices.ShowToolTipsEnabled;
                resources["Tabkey.AcceptsTab"] = AppServices.TabKeyAcceptsTabEnabled;
            }
            catch { }

            ApplyToolTipsEnabledToAllWindows();
        }

        /// <summary>
        /// Pushes the global header setting into the shared Header.IsVisible app resource.
        /// </summary>
        public static void SyncHeaderVisibilityResource()
        {
            try
            {
                if (Application.Current?.Resources is not { } resources)
                    return;
                resources["Header.IsVisible"] = AppServices.ShowHeaderEnabled;
            }
            catch { }
        }

        /// <summary>
        /// ScrollBar.AllowAutoHide toggles the hide policy between auto-hide
        /// and always-visible. Flipping the app resource updates styles that
        /// look up this key; open windows are also swept for DataGrid-hosted
        /// ScrollBars.
        /// </summary>
        public static void SyncScrollBarResource()
        {
            try
            {
                if (Application.Current?.Resources is not { } resources)
                    return;
                // Inverted on purpose: AlwaysShowScrollBarsEnabled true stores AllowAutoHide
                // false.
                resources["ScrollBar.AllowAutoHide"] = !AppServices.AlwaysShowScrollBarsEnabled;

                if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Every open window is swept with the same per-window routine that can be
                    // called for a single window.
                    foreach (var window in desktop.Windows)
                    {
                        ApplyScrollBarPolicyToWindow(window);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks DataGrid-hosted ScrollBars under the supplied window and applies
        /// the grid's AllowAutoHide value to each of them directly.
        /// </summary>
        public static void ApplyScrollBarPolicyToWindow(Window window)
        {
            try
            {
                // Each grid's own AllowAutoHide value, which may come from styles, is copied to
                // every ScrollBar beneath that grid, including nested ones. Only parts of the
                // visual tree already created are touched; controls built later are not updated by
                // this call.
                foreach (var grid in window.GetVisualDescendants().OfType<DataGrid>())
                {
                    var allow = grid.GetValue(ScrollViewer.AllowAutoHideProperty);
                    foreach (var sb in grid.GetVisualDescendants().OfType<ScrollBar>())
                    {
                        sb.AllowAutoHide = allow;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the tooltip service flag on every open window. It is called from the
        /// ShowToolTipsEnabled setter and from SyncToolTipsAndAcceptsTabResources, so windows
        /// update without waiting for a reload.
        /// </summary>
        public static void ApplyToolTipsEnabledToAllWindows()
        {
            try
            {
                if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                    return;
                // Read once, so every window in this sweep gets the same value.
                var enabled = AppServices.ShowToolTipsEnabled;
                foreach (var window in desktop.Windows)
                {
                    ToolTip.SetServiceEnabled(window, enabled);
                }
            }
            catch { }
        }

        /// <summary>
        /// A class handler fires for every Window that loads after registration and covers windows
        /// created after the sweeps ran. Each call adds another handler, so it is called once,
        /// during startup.
        /// </summary>
        public static void RegisterWindowOpenedToolTipHook()
        {
            Window.LoadedEvent.AddClassHandler<Window>((window, _) =>
            {
                try
                {
                    ToolTip.SetServiceEnabled(window, AppServices.ShowToolTipsEnabled);
                }
                catch { }
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// One parsed FontFamily is stored under both the app's own key and
        /// ContentControlThemeFontFamily, so controls styled through either key pick up the font.
        /// Windows are then re-laid out.
        /// </summary>
        public static void SyncUiFontResource()
        {
            try
            {
                if (Application.Current?.Resources is not { } resources) return;
                var family = AppServices.UiFontFamily;
                // A blank family returns before parsing, leaving the previous resource values in
                // place.
                if (string.IsNullOrWhiteSpace(family)) return;
                var fontFamily = Avalonia.Media.FontFamily.Parse(family);
                resources["AppUiFont"] = fontFamily;
                resources["ContentControlThemeFontFamily"] = fontFamily;
                // Text size depends on the font, so every open window is measured again.
                InvalidateAllWindowsMeasure();
            }
            catch { }
        }

        /// <summary>
        /// Same flow as SyncUiFontResource, but for AppMonoFont only.
        /// </summary>
        public static void SyncMonoFontResource()
        {
            try
            {
                if (Application.Current?.Resources is not { } resources) return;
                var family = AppServices.CurrentMonoFontFamily;
                if (string.IsNullOrWhiteSpace(family)) return;
                resources["AppMonoFont"] = Avalonia.Media.FontFamily.Parse(family);
                InvalidateAllWindowsMeasure();
            }
            catch { }
        }

        /// <summary>
        /// Each window is invalidated inside its own try, so a failure in one window does not stop
        /// the others.
        /// </summary>
        private static void InvalidateAllWindowsMeasure()
        {
            try
            {
                if (Application.Current?.ApplicationLifetime is not global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                    return;
                foreach (var window in desktop.Windows)
                {
                    try { InvalidateVisualTreeRecursive(window); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walk visual tree and invalidate measure, arrange and visual on every element.
        /// Forces full remeasure when fonts change.
        /// </summary>
        private static void InvalidateVisualTreeRecursive(Avalonia.Visual visual)
        {
            // Recursion depth follows the depth of the visual tree; each element is invalidated
            // once per call.
            if (visual is null) return;

            // Only layoutable elements take part in measure and arrange; every visual is still
            // asked to redraw.
            if (visual is Avalonia.Layout.Layoutable layoutable)
            {
                try
                {
                    layoutable.InvalidateMeasure();
                    layoutable.InvalidateArrange();
                }
                catch { }
            }

            try { visual.InvalidateVisual(); } catch { }

            foreach (var child in visual.GetVisualChildren())
            {
                InvalidateVisualTreeRecursive(child);
            }
        }
    }

    /// <summary>
    /// Shared application-wide state and settings snapshots.
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// Written only through the setter-only PlatformInfo property.
        /// </summary>
        private static IPlatformInfo? _platformInfo;

        /// <summary>
        /// Stays null unless startup code assigns it, and App skips the whole settings load when it
        /// is null.
        /// </summary>
        public static GarbeNex.Core.Settings.ISettingsRepository? SettingsRepository { get; set; }

        /// <summary>Resolved OS integration.</summary>
        public static GarbeNex.Core.Platform.IPlatformService? Platform { get; set; }
        public static IPlatformInfo? PlatformInfo { set => _platformInfo = value; }

        /// <summary>Version shown in the splash and about text, "X.YY" from the assembly version.</summary>
        public static string DisplayVersion
        {
            // Major, then minor padded to at least two digits. Examples: 1.5 gives "1.05", 2.12
            // gives "2.12", and 1.123 gives "1.123". A null version gives "0.00".
            get
            {
                var v = typeof(AppServices).Assembly.GetName().Version;
                return v is null ? "0.00" : $"{v.Major}.{v.Minor:00}";
            }
        }

        /// <summary>Cross-platform BGM player.</summary>
        public static GarbeNex.Core.Platform.IBgmPlayer? BgmPlayer { get; set; }

        /// <summary>Cross-platform shortcut (.lnk) resolver.</summary>
        public static GarbeNex.Core.Platform.IShortcutResolver? ShortcutResolver { get; set; }
        /// <summary>
        /// Backed by the explicit field _markerColor, whose default matches the other marker
        /// colours.
        /// </summary>
        public static Avalonia.Media.Color MarkerColor { get => _markerColor; set => _markerColor = value; }

        /// <summary>
        /// Assigning the current value does nothing. Any change is pushed to all open windows at
        /// once, including the assignment made during startup.
        /// </summary>
        public static bool ShowToolTipsEnabled
        {
            get => _showToolTipsEnabled;
            set
            {
                if (_showToolTipsEnabled == value)
                    return;
                _showToolTipsEnabled = value;
                try
                {
                    App.ApplyToolTipsEnabledToAllWindows();
                }
                catch { }
            }
        }

        /// <summary>
        /// These snapshots stay null until the startup load finishes within its time limit.
        /// </summary>
        public static GarbeNex.Core.Models.Settings.EncodingSettings? EncodingSettingsSnapshot { get; set; }
        public static GarbeNex.Core.Models.Settings.MediaReplaceSettings? MediaSettingsSnapshot { get; set; }
        public static GarbeNex.Core.Models.Settings.SyntaxHighlightSettings? SyntaxHighlightSnapshot { get; set; }

        public static PatternMatchSnapshot? LastReplaceMatch { get; set; }

        /// <summary>
        /// These defaults apply until settings load. The UI font default is the same literal used
        /// as the last fallback during startup.
        /// </summary>
        public static string UiFontFamily { get; set; } = "Yu Gothic UI";
        public static string CurrentMonoFontFamily { get; set; } = "Cascadia Mono";

        /// <summary>Arguments passed when the process was launched (e.g. from shortcut or Open With).</summary>
        public static string[] StartupArgs { get; set; } = Array.Empty<string>();

        // ── Whitespace display settings ──────────────────────────────────────
        public static bool ShowHalfWidthSpacesEnabled { get; set; } = true;
        public static bool ShowFullWidthSpacesEnabled { get; set; } = true;
        public static bool ShowTabsEnabled { get; set; } = true;
        public static bool ShowLineEndingMarkersEnabled { get; set; } = true;
        // Editor coordinate gutter / ruler / caret highlight toggles, per editor family.
        public static bool ShowLineNumbersInFileViews { get; set; } = true;
        public static bool ShowRulerInFileViews { get; set; } = true;
        public static bool HighlightCurrentLineInFileViews { get; set; } = true;
        public static bool ShowLineNumbersInReplaceViews { get; set; } = true;
        public static bool ShowRulerInReplaceViews { get; set; } = true;
        public static bool HighlightCurrentLineInReplaceViews { get; set; } = true;
        // Resolved color overrides.
        public static string LineNumberFgOverride { get; set; } = string.Empty;
        public static string RulerBgOverride { get; set; } = string.Empty;
        public static string RulerFgOverride { get; set; } = string.Empty;
        public static string CoordAccentOverride { get; set; } = string.Empty;
        public static string SelectionBgOverride { get; set; } = string.Empty;
        private static Avalonia.Media.Color _markerColor = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static Avalonia.Media.Color MarkerColorCrLf { get; set; } = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static Avalonia.Media.Color MarkerColorCr { get; set; } = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static Avalonia.Media.Color MarkerColorLf { get; set; } = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static Avalonia.Media.Color MarkerColorFullWidthSpace { get; set; } = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static Avalonia.Media.Color MarkerColorHalfWidthTab { get; set; } = Avalonia.Media.Color.FromRgb(0, 100, 0);
        public static string DefaultMonoFontFamily { get; set; } = "Consolas";

        // ── Encoding defaults ───────────────────────────────────────────────
        public static int DefaultCodePage { get; set; } = 65001; // UTF-8
        public static bool DefaultCodePageWithBom { get; set; } = false;

        // ── Advanced settings ──
        public static bool OutputErrorLogEnabled { get; set; } = true;
        public static bool ShowFileCodePageEnabled { get; set; } = true;
        public static bool ShowFileLineEndingEnabled { get; set; } = true;
        public static bool ShowProcessingTimeEnabled { get; set; } = false;
        public static bool ConfirmDeleteEnabled { get; set; } = true;
        public static int PatternHistoryMaxCount { get; set; } = 30;
        public static bool EmphasizeHeaderEnabled { get; set; } = true;
        /// <summary>Global header mode.</summary>
        public static bool ShowHeaderEnabled { get; set; } = true;
        /// <summary>When true, ScrollBars stay visible instead of auto-hiding.</summary>
        public static bool AlwaysShowScrollBarsEnabled { get; set; } = true;
        /// <summary>
        /// Backing field for ShowToolTipsEnabled; it is true until settings say otherwise.
        /// </summary>
        private static bool _showToolTipsEnabled = true;
        public static bool TabKeyAcceptsTabEnabled { get; set; } = true;
        /// <summary>
        /// Seeded with a new set built from JapaneseDefaultCodePages. Startup replaces it with the
        /// set resolved from the stored code page list.
        /// </summary>
        public static System.Collections.Generic.IReadOnlySet<int> SelectedCodePages { get; set; }
            = new System.Collections.Generic.HashSet<int>(GarbeNex.Core.IO.EncodingCatalog.JapaneseDefaultCodePages);
        /// <summary>
        /// Taken when the class is first used, then reassigned during the settings load.
        /// </summary>
        public static System.Globalization.CultureInfo StartupUiCulture { get; set; } =
            System.Globalization.CultureInfo.CurrentUICulture;
        public static bool RegexCompiledEnabled { get; set; } = true;
        public static bool ReplaceHiddenFilesEnabled { get; set; } = false;
        /// <summary>
        /// ファイル登録時にバックアップフォルダへバックアップを作るトグル (既定 ON)。
        /// </summary>
        public static bool AddBackupOnFileRegisterEnabled { get; set; } = true;

        /// <summary>
        /// Per-process registry of temp files that must be removed when
        /// the application exits. DeleteAll is safe to call repeatedly.
        /// </summary>
        public static class TempFileRegistry
        {
            /// <summary>
            /// Guards _paths, because Register and DeleteAll may be called from different threads.
            /// </summary>
            private static readonly object _lock = new object();
            private static readonly System.Collections.Generic.List<string> _paths = new System.Collections.Generic.List<string>();

            /// <summary>
            /// Null or empty paths are ignored. Duplicates are found by a linear, case-sensitive
            /// ordinal search, so "a.tmp" and "A.TMP" are kept as two entries.
            /// </summary>
            public static void Register(string path)
            {
                if (string.IsNullOrEmpty(path))
                    return;
                lock (_lock)
                {
                    if (!_paths.Contains(path))
                        _paths.Add(path);
                }
            }

            /// <summary>
            /// Copies and clears the list under the lock, then deletes outside it, so slow file IO
            /// does not block Register. Paths whose deletion fails are dropped, not kept for a
            /// retry. A second call deletes only paths registered since the first.
            /// </summary>
            public static void DeleteAll()
            {
                string[] paths;
                lock (_lock)
                {
                    paths = _paths.ToArray();
                    _paths.Clear();
                }
                foreach (var path in paths)
                {
                    try
                    {
                        // Files that no longer exist are skipped; any IO error is swallowed per
                        // file, so the rest are still tried.
                        if (System.IO.File.Exists(path))
                            System.IO.File.Delete(path);
                    }
                    catch { }
                }
            }
        }
    }
}
