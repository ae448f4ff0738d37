/*
 * Builds Avalonia data templates in code for option rows and grid cells. Each static template
 * calls a builder that creates a new control tree for every item it shows. The controls bind by
 * name to properties of their data context, such as IsChecked, Title, Badge or Text, so items
 * shown with a template must expose those names. Two-way bindings write checkbox changes back to
 * the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using Avalonia.Layout;
using Avalonia.Platform;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;

namespace GarbeNex.App.Views
{
    public partial class OptionWindow : Window
    {
        /// <summary>
        /// The lambda ignores both the item and the scope. Controls reach the item only through
        /// their binding paths, which resolve against the inherited data context.
        /// </summary>
        public static IDataTemplate ToggleBadgeRowTemplate { get; } =
            new FuncDataTemplate<object>((item, scope) => BuildToggleBadgeRow());

        public static IDataTemplate ToggleHintRowTemplate { get; } =
            new FuncDataTemplate<object>((item, scope) => BuildToggleHintRow());

        public static IDataTemplate EnabledCellTemplate { get; } =
            new FuncDataTemplate<object>((item, scope) => BuildCenteredCheckBox("IsEnabled"));

        public static IDataTemplate SelectedCellTemplate { get; } =
            new FuncDataTemplate<object>((item, scope) => BuildCenteredCheckBox("IsSelected"));

        public static IDataTemplate TextCellTemplate { get; } =
            new FuncDataTemplate<object>((item, scope) => BuildTextCell());

        private static Control BuildToggleBadgeRow()
        {
            // Auto,*,Auto keeps the checkbox and the badge at their natural widths and gives all
            // the remaining width to the title.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8
            };
            // Binding Opacity on the grid lets the item dim the whole row, including the title and
            // the badge.
            grid.Bind(Visual.OpacityProperty, new Binding("Opacity"));

            var checkBox = new CheckBox();
            Grid.SetColumn(checkBox, 0);
            // TwoWay mode makes a click on the checkbox update IsChecked on the item, not only the
            // item update the checkbox.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            // Only the checkbox follows IsEnabled, so a disabled row still shows its title and
            // badge at normal strength unless Opacity also changes.
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            grid.Children.Add(checkBox);

            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(badge, 2);
            // The background follows the "ModernColorBg" resource as an observable, so it updates
            // if that resource changes. The lookup depends on where the badge sits in the tree.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("ModernColorBg"));
            var badgeText = new TextBlock { FontSize = 11 };
            badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
            badge.Child = badgeText;
            grid.Children.Add(badge);

            return grid;
        }

        private static Control BuildToggleHintRow()
        {
            var row = new Border();
            // The "opt-row" class lets styles target these rows.
            row.Classes.Add("opt-row");
            row.Bind(Visual.OpacityProperty, new Binding("Opacity"));

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            row.Child = panel;

            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            panel.Children.Add(checkBox);

            var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            hint.Classes.Add("helper-note");
            hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
            // HasHint controls whether the hint is shown, so an item can hide its hint without
            // clearing the text.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
            panel.Children.Add(hint);

            return row;
        }

        /// <summary>
        /// The path parameter picks which boolean property the checkbox binds, so the enabled and
        /// selected cells can share this builder.
        /// </summary>
        private static Control BuildCenteredCheckBox(string path)
        {
            // The checkbox cannot take focus. Its minimum sizes and padding are zero so it centres
            // tightly in a narrow cell.
            var checkBox = new CheckBox
            {
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0)
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return checkBox;
        }

        private static Control BuildTextCell()
        {
            // IsTabStop false keeps the text cell out of the tab order.
            var text = new TextBlock
            {
                IsTabStop = false,
                FontSize = 12
            };
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            return text;
        }
    }
}
