/*
 * Builds, in code, the small controls that show a row or option item in this window. Each method
 * returns a fresh control whose bindings resolve against the data context it is given: labels,
 * names, selection and check state, colours and a reset command. Tooltips and button text bound
 * with Loc.Instance as their source take localized text rather than values from the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using GarbeNex.App.Localization;

namespace GarbeNex.App.Views;

public partial class OptionWindow : Window
{
    private static Control BuildRunLabelTemplate()
    {
        var textBlock = new TextBlock
        {
            IsTabStop = false,
            FontSize = 12d
        };
        var run = new Run();
        run.Bind(Run.TextProperty, new Binding("Label"));
        // Inlines can be null on a new TextBlock, so a collection is created when needed and
        // assigned back so the Run is actually shown.
        var inlines = textBlock.Inlines ?? new InlineCollection();
        inlines.Add(run);
        textBlock.Inlines = inlines;
        return textBlock;
    }

    private static Control BuildNameTemplate()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private static Control BuildCellCheckBoxTemplate()
    {
        var checkBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(4d, 0d, 4d, 0d)
        };
        // TwoWay writes the user's clicks back to IsSelected on the item.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        // The "!" negates IsLocked, so a locked item shows a disabled checkbox that keeps its
        // current state.
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));
        return checkBox;
    }

    private static Control BuildOptionCheckBoxTemplate()
    {
        var checkBox = new CheckBox
        {
            FontSize = 12d,
            Margin = new Thickness(0d, 1d, 8d, 0d)
        };
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // Because the source is Loc.Instance, every option checkbox shows the same localized
        // tooltip, whatever its own item holds.
        checkBox.Bind(ToolTip.TipProperty, new Binding("OptionToolTip") { Source = Loc.Instance });
        return checkBox;
    }

    private static Control BuildColorRowTemplate()
    {
        // The star column gives the label all spare width, while the picker and reset button take
        // only what they need on the right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8d,
            Margin = new Thickness(0d, 1d, 8d, 0d)
        };

        var label = new TextBlock
        {
            IsTabStop = false,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12d
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(ToolTip.TipProperty, new Binding("Description"));
        grid.Children.Add(label);

        var colorPicker = new ColorPicker
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(colorPicker, 1);
        colorPicker.Bind(ColorView.ColorProperty, new Binding("Color") { Mode = BindingMode.TwoWay });
        colorPicker.Bind(ToolTip.TipProperty, new Binding("Description"));
        grid.Children.Add(colorPicker);

        var resetButton = new Button
        {
            MinHeight = 28d,
            FontSize = 12d,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(resetButton, 2);
        resetButton.Bind(ContentControl.ContentProperty, new Binding("ResetLabel") { Source = Loc.Instance });
        // The command comes from the row's item, so each reset button acts on its own colour
        // entry.
        resetButton.Bind(Button.CommandProperty, new Binding("ResetCommand"));
        resetButton.Bind(ToolTip.TipProperty, new Binding("ResetColorToolTip") { Source = Loc.Instance });
        grid.Children.Add(resetButton);

        return grid;
    }
}
