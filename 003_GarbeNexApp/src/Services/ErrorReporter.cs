using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;

namespace GarbeNex.App.Services;

/// <summary>
/// Reports failures without blocking the caller: records to log and posts an
/// error dialog. The dialog is rate-limited to one display every three
/// seconds to defend against runaway loops.
/// </summary>
public static class ErrorReporter
{
    /// <summary>
    /// Holds UTC ticks of the last dialog shown. It is internal so tests can reset the throttle.
    /// </summary>
    internal static long _lastDialogTicks;
    private static readonly long _throttleTicks = TimeSpan.FromSeconds(3).Ticks;

    public readonly record struct AggregatedFailure(string FilePath, string Reason);

    /// <summary>
    /// Records an exception and optionally surfaces a dialog. Dialog display is throttled.
    /// </summary>
    public static void Report(Exception ex, string methodName, string contextPath = "", Window? owner = null)
    {
        // Logging always happens, even when the throttle suppresses the dialog.
        if (ex is null) return;

        ErrorLogger.SaveDebugOnly(ex, methodName, contextPath);

        if (!TryAcquireDisplaySlot()) return;

        string message = BuildSingleMessage(ex, methodName, contextPath);
        PostShowErrorWindow(Loc.Instance["ErrorReporter.SingleErrorTitle.Text"], message, owner);
    }

    /// <summary>
    /// Aggregates multiple failures from a batch operation (Move/Delete/Send2Trash/Xattr) into
    /// a single dialog (subject to the same throttle).
    /// </summary>
    public static void ReportAggregated(
        int successCount,
        int failedCount,
        string operationName,
        Window? owner = null,
        IReadOnlyList<AggregatedFailure>? failures = null)
    {
        // A batch with no failures shows nothing and does not use up the throttle slot.
        if (failedCount <= 0) return;

        if (!TryAcquireDisplaySlot()) return;

        string message = BuildAggregatedMessage(successCount, failedCount, operationName, failures);
        PostShowErrorWindow(
            string.Format(Loc.Instance["ErrorReporter.AggregatedTitle.Format"], operationName, failedCount),
            message,
            owner);
    }

    internal static bool TryAcquireDisplaySlot()
    {
        // The read and the exchange are separate steps, so two threads racing inside the window
        // can both succeed. The throttle is best effort.
        long now = DateTime.UtcNow.Ticks;
        long current = Interlocked.Read(ref _lastDialogTicks);
        if (now - current < _throttleTicks) return false;
        Interlocked.Exchange(ref _lastDialogTicks, now);
        return true;
    }

    internal static string BuildSingleMessage(Exception ex, string methodName, string contextPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"[{methodName}]");
        if (!string.IsNullOrEmpty(contextPath))
            sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.TargetLabel.Format"], contextPath));
        sb.AppendLine();
        sb.AppendLine($"{ex.GetType().FullName}: {ex.Message}");
        if (ex.InnerException is not null)
        {
            sb.AppendLine();
            sb.AppendLine("--- Inner Exception ---");
            sb.AppendLine($"{ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
        }
        sb.AppendLine();
        sb.AppendLine("--- Stack Trace ---");
        sb.AppendLine(ex.StackTrace ?? "(no stack)");
        sb.AppendLine();
        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.LogFooter.Format"], ErrorLogger.GetLogFilePath(DateTime.Now)));
        string result = sb.ToString();
        // The body is capped at 4000 chars with a localized suffix, so a deep stack cannot produce
        // an oversized dialog.
        const int MaxChars = 4000;
        if (result.Length > MaxChars)
            result = result.Substring(0, MaxChars) + "\r\n" + Loc.Instance["ErrorReporter.TruncationSuffix.Text"];
        return result;
    }

    internal static string BuildAggregatedMessage(
        int successCount,
        int failedCount,
        string operationName,
        IReadOnlyList<AggregatedFailure>? failures)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.AggregatedHeading.Format"], operationName));
        sb.AppendLine();
        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.AggregatedSuccess.Format"], successCount));
        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.AggregatedFailed.Format"], failedCount));

        if (failures is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine(Loc.Instance["ErrorReporter.FailureContentHeading.Text"]);
            int shown = 0;
            foreach (var f in failures)
            {
                // At most 5 failures are listed, and the overflow line gives the remaining count,
                // for example 8 failures give 5 lines plus "3".
                if (shown >= 5)
                {
                    sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.OverflowLine.Format"], failures.Count - shown));
                    break;
                }
                sb.AppendLine(string.IsNullOrEmpty(f.Reason)
                    ? $"- {f.FilePath}"
                    : $"- {f.FilePath} : {f.Reason}");
                shown++;
            }
        }

        sb.AppendLine();
        sb.AppendLine(string.Format(Loc.Instance["ErrorReporter.LogDetailFooter.Format"], ErrorLogger.GetLogFilePath(DateTime.Now)));
        return sb.ToString();
    }

    private static void PostShowErrorWindow(string title, string message, Window? owner)
    {
        // Without a running application there is no UI to post to, so the report is logged only.
        if (Application.Current is null) return;
        try
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ShowWindowOnUIThread(title, message, owner));
        }
        catch
        {
            // Dispatcher may not be available outside the Avalonia runtime
            // (headless tests).
        }
    }

    /// <summary>
    /// Test observer that replaces the dialog body. Set in tests to capture
    /// the Title / Message that would have been shown, and swallow the Show.
    /// </summary>
    internal static Action<string, string, Window?>? _observerForTest;

    private static void ShowWindowOnUIThread(string title, string message, Window? owner)
    {
        if (_observerForTest is not null)
        {
            try { _observerForTest(title, message, owner); } catch { /* observer isolation */ }
            return;
        }

        try
        {
            var vm = new ErrorViewModel(title, message);
            var win = new ErrorWindow { DataContext = vm };
            // Audit trail records the actual on-screen content for the dialog. Hooked on Opened
            // (instead of at ShowDialog call time) so the log entry is tied to a confirmed display;
            // queued dispatcher closures whose owner has been disposed do not generate orphan entries.
            win.Opened += (_, _) =>
            {
                try
                {
                    ErrorLogger.SaveShownDialog(title, message, "");
                }
                catch
                {
                }
            };
            var mainWin = ((Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            // An explicit owner wins. Otherwise the dialog is modal to the main window only when
            // that window is visible, and a free-standing window is shown in all other cases.
            var effectiveOwner = owner ?? (mainWin is not null && mainWin.IsVisible ? mainWin : null);
            if (effectiveOwner is not null) win.ShowDialog(effectiveOwner);
            else win.Show();
        }
        catch
        {
            // Last-resort safety: a dialog failure must not propagate to the caller.
        }
    }
}
