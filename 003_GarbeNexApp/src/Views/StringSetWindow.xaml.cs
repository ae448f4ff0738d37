/*
 * Creates the controls that item templates in the window use. Each static builder makes a new
 * control on each call, binds it to the item's data context by property name and returns it as an
 * object. None of the builders read the service provider. The controls are choice checkboxes, text
 * blocks and a compact toggle.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using GarbeNex.App.Localization;

namespace GarbeNex.App.Views;

public partial class StringSetWindow : Window
{
	private partial class XamlClosure_10
	{
		/// <summary>
		/// Also binds IsEnabled, so an item whose IsEnabled is false shows its choice greyed out
		/// and ignores clicks.
		/// </summary>
		public static object Build_2(IServiceProvider serviceProvider)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
			checkBox.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
			checkBox.FontSize = 14.0;
			checkBox.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
			return checkBox;
		}

		/// <summary>
		/// Gives the same control as Build_5: a 12-point checkbox whose tooltip shows the item's
		/// Description.
		/// </summary>
		public static object Build_3(IServiceProvider serviceProvider)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
			checkBox.FontSize = 12.0;
			checkBox.Bind(ToolTip.TipProperty, new Binding("Description"));
			return checkBox;
		}

		public static object Build_4(IServiceProvider serviceProvider)
		{
			TextBlock textBlock = new TextBlock();
			// Turning off IsTabStop keeps keyboard tab navigation from stopping on this read-only
			// text.
			textBlock.IsTabStop = false;
			textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
			return textBlock;
		}

		public static object Build_5(IServiceProvider serviceProvider)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
			checkBox.FontSize = 12.0;
			checkBox.Bind(ToolTip.TipProperty, new Binding("Description"));
			return checkBox;
		}

		public static object Build_6(IServiceProvider serviceProvider)
		{
			TextBlock textBlock = new TextBlock();
			textBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));
			textBlock.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
			textBlock.HorizontalAlignment = HorizontalAlignment.Center;
			textBlock.VerticalAlignment = VerticalAlignment.Center;
			// The tooltip binds to Loc.Instance instead of the item, so the text comes from
			// Loc.Instance, while the status text and visibility (HasStatus) follow the item.
			textBlock.Bind(ToolTip.TipProperty, new Binding("StatusToolTip") { Source = Loc.Instance });
			return textBlock;
		}

		public static object Build_7(IServiceProvider serviceProvider)
		{
			CheckBox checkBox = new CheckBox();
			// TwoWay writes each click back to IsActive; the next lines drop focus, minimum size
			// and padding so the box fits a narrow, centred cell.
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.TwoWay });
			checkBox.Focusable = false;
			checkBox.HorizontalAlignment = HorizontalAlignment.Center;
			checkBox.VerticalAlignment = VerticalAlignment.Center;
			checkBox.MinWidth = 0.0;
			checkBox.MinHeight = 0.0;
			checkBox.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
			return checkBox;
		}
	}
}
