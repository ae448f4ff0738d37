using Avalonia.Controls;

namespace GarbeNex.App.Services;

/// <summary>
/// Copies size and position between modal dialogs so a dialog opened from
/// another dialog appears over that parent.
/// </summary>
internal static class WindowPlacementHelper
{
    /// <summary>
    /// Match the given dialog's geometry to the owning dialog that opened
    /// it. Falls back to <see cref="WindowStartupLocation.CenterScreen"/>
    /// when no owning dialog is provided.
    /// </summary>
    public static void CopyPlacementFrom(Window? target, Window? owner)
    {
        // A null target makes the call do nothing.
        if (target is null)
            return;
        if (owner is null)
        {
            target.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        // Position is copied before size; the window state is set last so a maximised owner gives
        // a maximised dialog.
        target.Position = owner.Position;
        target.Width = owner.Width;
        target.Height = owner.Height;
        target.WindowState = owner.WindowState;
    }
}
