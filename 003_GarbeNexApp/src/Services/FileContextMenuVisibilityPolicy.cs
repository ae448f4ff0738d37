using Avalonia.Controls;

namespace GarbeNex.App.Services;

/// <summary>
/// Shows the file context menu items that depend on a row selection only while
/// rows are selected. Selection-free utilities (importing a list) remain visible
/// so the menu is not reduced to a nearly empty shell.
/// </summary>
internal static class FileContextMenuVisibilityPolicy {
    /// <summary>
    /// Menu items that stay available with no selection, identified by name
    /// instead of menu position.
    /// </summary>
    internal static readonly string[] SelectionFreeItemNames = { "MenuItemImportFileListCsv" };

    // `hasSelectionRequiredItemsVisible` is the result of the item-level visibility binding
    // (for example delete/move availability for the current selection).
    internal static bool ShouldShowItem(bool hasSelectionRequiredItemsVisible, string? itemName)
        => hasSelectionRequiredItemsVisible || IsSelectionFree(itemName);

    /// <summary>
    /// Whether an item is one of the named selection-free items. Menu separators
    /// do not qualify.
    /// </summary>
    internal static bool IsSelectionFree(string? itemName)
        => itemName is not null && Array.IndexOf(SelectionFreeItemNames, itemName) >= 0;

    /// <summary>
    /// Any entry that is neither a MenuItem nor a Separator keeps whatever visibility it already
    /// had; a null menu throws before anything is changed.
    /// </summary>
    internal static void Apply(ContextMenu menu, bool hasSelectionRequiredItemsVisible) {
        ArgumentNullException.ThrowIfNull(menu);

        foreach (var entry in menu.Items) {
            if (entry is MenuItem { } item) {
                // With no selection-required item visible, only items whose Name appears in
                // SelectionFreeItemNames stay shown; unnamed items are hidden.
                item.IsVisible = ShouldShowItem(hasSelectionRequiredItemsVisible, item.Name);
            }
            else if (entry is Separator { } separator) {
                // Separators above the selection-free items have nothing to control;
                // hide them when no selection-required item is visible.
                separator.IsVisible = hasSelectionRequiredItemsVisible;
            }
        }
    }
}
