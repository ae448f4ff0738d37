/*
 * Shrinks and moves a window so it stays inside its screen's working area. FitIntoWorkingArea
 * gathers a normal-state window's size, minimum size, chrome and position, picks a screen and
 * passes them to Fit, which only does the arithmetic. The window is written back only when Fit
 * reports a change, and any exception there is logged with the window left as it is.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using GarbeNex.Core.IO;

namespace GarbeNex.App.Services;

/// <summary>
/// Shrinks a restored window so it fits inside its screen's working area.
/// </summary>
internal static class WindowFitHelper
{
    /// <summary>
    /// Width and Height are the client size in DIP; X and Y are the top-left corner in device
    /// pixels.
    /// </summary>
    public readonly record struct FitResult(double Width, double Height, int X, int Y, bool Changed);

    /// <summary>
    /// Pure geometry fit. Sizes are DIP; <paramref name="x"/>, <paramref name="y"/> and
    /// <paramref name="workingArea"/> are device pixels, and the working area is divided by
    /// <paramref name="scaling"/> for the size comparison. The window chrome is subtracted
    /// from the available space; the returned size is the client size.
    /// </summary>
    public static FitResult Fit(
        double width,
        double height,
        double minWidth,
        double minHeight,
        double chromeWidth,
        double chromeHeight,
        int x,
        int y,
        PixelRect workingArea,
        double scaling)
    {
        if (scaling <= 0) scaling = 1;
        if (workingArea.Width <= 0 || workingArea.Height <= 0 || width <= 0 || height <= 0)
            return new FitResult(width, height, x, y, false);

        chromeWidth = Math.Max(0, chromeWidth);
        chromeHeight = Math.Max(0, chromeHeight);
        minWidth = Math.Max(0, minWidth);
        minHeight = Math.Max(0, minHeight);

        // Example: a 1920x1080 pixel area at scaling 1.5 is 1280x720 DIP, and chrome of 16x39
        // leaves 1264x681.
        var availWidth = workingArea.Width / scaling - chromeWidth;
        var availHeight = workingArea.Height / scaling - chromeHeight;

        // Sizes only ever shrink; when the minimum exceeds the space left, the minimum wins.
        var fitWidth = width > availWidth ? Math.Max(minWidth, availWidth) : width;
        var fitHeight = height > availHeight ? Math.Max(minHeight, availHeight) : height;

        // Continuing the example, a fitted height of 681 gives (681 + 39) * 1.5 = 1080 outer
        // pixels.
        var outerWidth = (int)Math.Round((fitWidth + chromeWidth) * scaling, MidpointRounding.AwayFromZero);
        var outerHeight = (int)Math.Round((fitHeight + chromeHeight) * scaling, MidpointRounding.AwayFromZero);

        // The corner is pulled back so the outer frame ends inside the area, and since Max is
        // applied last, the left edge wins when the frame is wider than the area. Example: x 1000,
        // outer width 1200, area 0 to 1920 gives min(1000, 720) = 720.
        var newX = Math.Max(workingArea.X, Math.Min(x, workingArea.X + workingArea.Width - outerWidth));
        var newY = Math.Max(workingArea.Y, Math.Min(y, workingArea.Y + workingArea.Height - outerHeight));

        var changed = !AreClose(fitWidth, width) || !AreClose(fitHeight, height) || newX != x || newY != y;
        return new FitResult(fitWidth, fitHeight, newX, newY, changed);
    }

    public static void FitIntoWorkingArea(Window window)
    {
        try
        {
            // Maximised, minimised and full-screen windows are left alone.
            if (window is null || window.WindowState != WindowState.Normal)
                return;

            var screens = window.Screens;
            if (screens is null)
                return;

            var screen = screens.ScreenFromWindow(window) ?? screens.Primary ?? (screens.All.Count > 0 ? screens.All[0] : null);
            if (screen is null)
                return;

            // A NaN Width means no explicit size was set, so the current client size is used.
            var w = double.IsNaN(window.Width) ? window.ClientSize.Width : window.Width;
            var h = double.IsNaN(window.Height) ? window.ClientSize.Height : window.Height;
            if (w <= 0 || h <= 0)
                return;

            // Window chrome (title bar + borders): outer frame minus client.
            double chromeWidth = 0, chromeHeight = 0;
            var frame = window.FrameSize;
            // Without a frame size, the chrome stays 0 and the window is fitted by its client size
            // alone.
            if (frame is { } frameSize && window.ClientSize.Width > 0 && window.ClientSize.Height > 0)
            {
                chromeWidth = Math.Max(0, frameSize.Width - window.ClientSize.Width);
                chromeHeight = Math.Max(0, frameSize.Height - window.ClientSize.Height);
            }

            var result = Fit(
                w, h,
                window.MinWidth, window.MinHeight,
                chromeWidth, chromeHeight,
                window.Position.X, window.Position.Y,
                screen.WorkingArea, screen.Scaling);

            if (!result.Changed)
                return;

            window.Width = result.Width;
            window.Height = result.Height;
            window.Position = new PixelPoint(result.X, result.Y);
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, @"WindowFitHelper_FitIntoWorkingArea");
        }
    }

    /// <summary>
    /// Sizes within half a DIP count as unchanged, which absorbs rounding.
    /// </summary>
    private static bool AreClose(double a, double b) => Math.Abs(a - b) < 0.5;
}
