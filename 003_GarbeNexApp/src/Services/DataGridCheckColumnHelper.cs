/*
 * Makes checkbox columns in an Avalonia DataGrid usable by hooking the grid's routed events.
 * Attach adds two bubbling handlers: a click on a CheckBox inside a row selects that row's item,
 * and an unmodified Space toggles the first CheckBox in the selected row.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace GarbeNex.App.Services;

/// <summary>
/// DataGrid のチェック列で、Avalonia の編集トリガー未処理による
/// IsChecked トグル不能を回避する。
/// CheckBox の Click 時に行を編集モードにせず選択のみ行い、
/// Space キーで選択行のチェックをトグルする。
/// </summary>
public static class DataGridCheckColumnHelper
{
    public static void Attach(DataGrid grid)
    {
        // チェック列内の CheckBox をクリックしたとき、行を編集モードにせず選択だけ行う
        grid.AddHandler(Button.ClickEvent, (_, e) =>
        {
            // With handledEventsToo, this runs even after the CheckBox has handled its own click;
            // the selection is changed only when it differs.
            if (e.Source is Avalonia.Visual v
                && v.FindAncestorOfType<CheckBox>(includeSelf: true) is { } cb
                && cb.FindAncestorOfType<DataGridRow>() is { } row
                && row.DataContext is { } item
                && grid.SelectedItem != item)
            {
                grid.SelectedItem = item;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);

        // 修飾キーなしの Space で選択行のチェックをトグルする
        grid.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // A Space typed into a cell being edited stays in its text box.
            if (e.Key == Key.Space
                && e.KeyModifiers == KeyModifiers.None
                && e.Source is not TextBox
                && grid.SelectedItem is { } item
                && grid.GetVisualDescendants().OfType<DataGridRow>()
                        .FirstOrDefault(r => r.DataContext == item)
                        ?.GetVisualDescendants().OfType<CheckBox>().FirstOrDefault() is { } cb)
            {
                // A null state becomes true, so a three-state box goes from null to checked and
                // then from checked to unchecked. The row is searched among the grid's current
                // visuals, so a selected row that is not in the visual tree is not toggled.
                cb.IsChecked = !cb.IsChecked ?? true;
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
