/*
 * Declares part of an Avalonia window that holds four text-list button names.
 */
using Avalonia.Controls;

namespace GarbeNex.App.Views;

public partial class StringSetWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares this one array.
    /// </summary>
    private static readonly string[] TextListButtonNames =
    [
        "ButtonTextListMake",
        "ButtonTextListDelete",
        "ButtonTextListRename",
        "ButtonTextListCopy"
    ];
}
