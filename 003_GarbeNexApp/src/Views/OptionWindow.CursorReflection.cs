/*
 * Looks up, once when the type initializes, a cursor-setting method on the platform top-level
 * interface and the platform implementation property on Cursor.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;

namespace GarbeNex.App.Views;

public partial class OptionWindow : Window
{
    /// <summary>
    /// This is null if no instance method has that name, and GetMethod throws if several overloads
    /// match.
    /// </summary>
    private static readonly MethodInfo? s_topLevelSetCursor = typeof(ITopLevelImpl).GetMethod(
        "SetCursor",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// NonPublic lets a hidden property be found, and the result stays null if none exists.
    /// </summary>
    private static readonly PropertyInfo? s_cursorPlatformImpl = typeof(Cursor).GetProperty(
        "PlatformImpl",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}
