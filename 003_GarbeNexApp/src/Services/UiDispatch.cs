using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;

namespace GarbeNex.App.Services;

/// <summary>
/// Dispatch helpers that fall back to inline execution when the Avalonia UI
/// thread is unavailable (headless unit-test context). In production code
/// <see cref="Application.Current"/> is always set, so these simply post /
/// invoke on <see cref="Dispatcher.UIThread"/>.
/// </summary>
public static class UiDispatch
{
    /// <summary>
    /// Post and InvokeAsync check this on every call, so the same code path also runs without an
    /// Application.
    /// </summary>
    private static bool HasUi => Application.Current is not null;

    /// <summary>
    /// Queue <paramref name="action"/> on the UI thread. Executes inline when
    /// no UI thread is available (test context with no Application).
    /// </summary>
    public static void Post(Action action)
    {
        // A null action is ignored rather than thrown, in all three helpers.
        if (action is null)
            return;
        if (!HasUi)
        {
            // Runs synchronously on the calling thread, so the action has run before Post returns
            // in this mode.
            action();
            return;
        }
        Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// Queue <paramref name="action"/> on the UI thread at <paramref name="priority"/>.
    /// Executes inline when no UI thread is available (test context with no Application).
    /// </summary>
    public static void Post(Action action, DispatcherPriority priority)
    {
        if (action is null)
            return;
        if (!HasUi)
        {
            action();
            return;
        }
        Dispatcher.UIThread.Post(action, priority);
    }

    /// <summary>
    /// Awaitable dispatcher invocation that executes inline when no UI thread
    /// is available (test context with no Application).
    /// </summary>
    public static async Task InvokeAsync(Action action)
    {
        if (action is null)
            return;
        if (!HasUi)
        {
            action();
            return;
        }
        // The returned task completes only after the action has run on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(action);
    }
}
