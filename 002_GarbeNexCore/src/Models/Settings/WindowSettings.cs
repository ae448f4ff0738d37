/*
 * Saved window geometry: X and Y default to -1, size defaults to 1280 by 720, and the window
 * starts not maximized.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class WindowSettings
{
    public int X { get; set; } = -1;

    public int Y { get; set; } = -1;

    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 720;

    public bool IsMaximized { get; set; }
}
