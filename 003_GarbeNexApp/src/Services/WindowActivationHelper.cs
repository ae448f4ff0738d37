using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace GarbeNex.App.Services;

/// <summary>
/// Restores main-window activation after child windows/message boxes close.
/// Avalonia on macOS sometimes leaves the app active but AppKit keyWindow unset,
/// so a single Activate() call is not always enough.
/// </summary>
public static class WindowActivationHelper
{
    /// <summary>Subscribe once so every child Closed event reactivates the main window.</summary>
    public static void ActivateAppWindowWhenClosed(Window child, Window? preferred = null)
    {
        if (child is null)
            return;

        // The handler is never removed; it lives as long as the child window does.
        child.Closed += (_, _) => ActivateAppWindow(preferred, child);
    }

    /// <summary>
    /// Activates <paramref name="preferred"/> when visible, otherwise the most recently
    /// opened visible app window (excluding <paramref name="exclude"/>). Call after a
    /// child window or modal message box has closed.
    /// </summary>
    public static void ActivateAppWindow(Window? preferred = null, Window? exclude = null)
    {
        // Windows is in opening order, so LastOrDefault picks the most recently opened visible
        // window.
        Window? target = preferred is not null && preferred.IsVisible
            ? preferred
            : (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
                .Windows
                .LastOrDefault(w => w.IsVisible && !ReferenceEquals(w, exclude));

        if (target is null)
            return;

        // A single Activate() can leave no key window on macOS, so activation is repeated on a
        // later dispatcher pass.
        ActivateTwice(target);
    }

    /// <summary>Activate now, then once more on the next UI-thread cycle.</summary>
    public static void ActivateTwice(Window target)
    {
        if (target is null)
            return;

        TryActivate(target);
        // Background priority defers the second attempt until pending layout and input work has
        // run.
        Dispatcher.UIThread.Post(() => TryActivate(target), DispatcherPriority.Background);
    }

    private static void TryActivate(Window target)
    {
        try
        {
            // The window may have been hidden or closed before the deferred attempt runs.
            if (target.IsVisible)
                target.Activate();
        }
        catch (Exception)
        {
            // Best-effort; never block a restored window.
        }
    }
}
