/*
 * Declares a two-value enum, FileViews and ReplaceViews; FileViews is zero and so the default.
 */
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace GarbeNex.App.Controls;

public enum CoordinateGroup
{
    FileViews,
    ReplaceViews
}
