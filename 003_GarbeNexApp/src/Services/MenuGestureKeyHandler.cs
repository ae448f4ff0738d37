using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace GarbeNex.App.Services;

/// <summary>
/// Runs a context menu's or flyout's item shortcuts while it is open, matching only unmodified or
/// Shift gestures against visible items.
/// </summary>
internal static class MenuGestureKeyHandler
{
    // Subscribes to KeyDown before the menu, so the shortcut triggers even
    // when a host DataGrid/ListBox holds keyboard focus. No-op while the
    // ContextMenu is closed.
    public static void Attach(ContextMenu menu)
    {
        ArgumentNullException.ThrowIfNull(menu);
        menu.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            HandleKey(e, menu.IsOpen, menu.Items, menu.Close),
            RoutingStrategies.Tunnel);
    }

    // Same subscription for a MenuFlyout whose items live inside an internal
    // MenuFlyoutPresenter, which may be instantiated lazily (item container
    // realization). Attaching is deferred until each item element enters
    // the visual tree — at which point its parent presenter exists — and
    // repeated attaches are deduplicated per presenter. No-op while the
    // flyout is closed.
    public static void Attach(MenuFlyout flyout)
    {
        ArgumentNullException.ThrowIfNull(flyout);
        var hookedPresenters = new System.Collections.Generic.HashSet<Interactive>();
        EventHandler<KeyEventArgs> handler = (_, e) =>
            HandleKey(e, flyout.IsOpen, flyout.Items, flyout.Hide);
        foreach (var item in flyout.Items.OfType<MenuItem>())
        {
            item.AttachedToVisualTree += (sender, _) =>
            {
                if (sender is not MenuItem { Parent: Interactive presenter })
                    return;
                // A presenter is hooked once even though every item's attach event reaches it, and
                // again on each reopen, so the command never runs twice.
                if (!hookedPresenters.Add(presenter))
                    return;
                presenter.AddHandler(InputElement.KeyDownEvent, handler, RoutingStrategies.Tunnel);
            };
        }
    }

    // macOS: the key labelled Delete reports Back; map it to Delete so
    // Delete gestures match there as well.
    internal static Key NormalizeKey(Key key, bool isMacOs) =>
        isMacOs && key == Key.Back ? Key.Delete : key;

    internal static void HandleKey(
        KeyEventArgs e,
        bool isMenuOpen,
        System.Collections.IEnumerable? items,
        Action close)
    {
        // An already handled key, a closed menu or no items leaves the event untouched.
        if (e.Handled || items is null || !isMenuOpen)
            return;

        var modifiers = e.KeyModifiers;
        // Control, Alt or Meta combinations stay with normal handling; only plain keys and
        // Shift+key match item gestures.
        if (modifiers is not (KeyModifiers.None or KeyModifiers.Shift))
            return;

        var gesture = new KeyGesture(NormalizeKey(e.Key, OperatingSystem.IsMacOS()), e.KeyModifiers);
        foreach (var item in items.OfType<MenuItem>())
        {
            if (!item.IsVisible || item.InputGesture is null || !item.InputGesture.Equals(gesture))
                continue;

            // A matching gesture is consumed even when the item is disabled or its command
            // refuses, so the key never falls through to the host control.
            e.Handled = true;
            if (!item.IsEffectivelyEnabled)
                return;

            var command = item.Command;
            var parameter = item.CommandParameter;
            if (command?.CanExecute(parameter) != true)
                return;

            // Closing before Execute means the command runs with the menu already dismissed; only
            // the first matching item fires.
            close();
            command.Execute(parameter);
            return;
        }
    }
}
