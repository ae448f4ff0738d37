/*
 * Provides two static helpers for the compare window: a key handler that keeps Insert and
 * command-modified V from reaching read-only editors, and a factory for one labelled row that sets
 * an editable left value beside a read-only right value. The row's bindings name paths but no
 * source, so they resolve against the DataContext the row inherits, which must expose IsModified,
 * IsInserted, IsDeleted, Field and RightValue.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Platform;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using AvaloniaEdit.Search;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Services;
using TextMateSharp.Grammars;
using System.Security.Cryptography;
using AvaloniaHex.Editing;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Controls;
using GarbeNex.Core;

namespace GarbeNex.App.Views;

public partial class FileCompareWindow : Window
{
    private static void OnReadOnlyEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Marking Insert handled stops it from reaching the editor, and the early return skips the
        // paste check.
        if (e.Key == Key.Insert)
        {
            e.Handled = true;
            return;
        }

        // Only V pressed with the command modifier, as PlatformKeys reports it, is swallowed, so
        // plain V and other shortcuts still pass through.
        if (e.Key == Key.V && PlatformKeys.HasCommandModifier(e.KeyModifiers))
        {
            e.Handled = true;
        }
    }

    private static Control BuildMediaCompareRow()
    {
        // A Panel lays its children over the same area, so the three borders added first draw
        // behind the grid and act as the row's colored background.
        var row = new Panel
        {
            Margin = new Thickness(0, 3, 0, 3)
        };

        var modifiedBackground = new Border
        {
            IsTabStop = false,
            CornerRadius = new CornerRadius(3)
        };
        // Visibility follows the row's flag, and the brush comes from a resource observable, so it
        // updates if that resource changes.
        modifiedBackground.Bind(Visual.IsVisibleProperty, new Binding("IsModified"));
        modifiedBackground.Bind(Border.BackgroundProperty, modifiedBackground.GetResourceObservable("ModernColorDiffModifiedBg"));
        row.Children.Add(modifiedBackground);

        var insertedBackground = new Border
        {
            IsTabStop = false,
            CornerRadius = new CornerRadius(3)
        };
        insertedBackground.Bind(Visual.IsVisibleProperty, new Binding("IsInserted"));
        insertedBackground.Bind(Border.BackgroundProperty, insertedBackground.GetResourceObservable("ModernColorDiffInsertedBg"));
        row.Children.Add(insertedBackground);

        var deletedBackground = new Border
        {
            IsTabStop = false,
            CornerRadius = new CornerRadius(3)
        };
        deletedBackground.Bind(Visual.IsVisibleProperty, new Binding("IsDeleted"));
        deletedBackground.Bind(Border.BackgroundProperty, deletedBackground.GetResourceObservable("ModernColorDiffDeletedBg"));
        row.Children.Add(deletedBackground);

        var grid = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(4, 2, 4, 2)
        };
        // The shared size group gives the label column one width across all rows in the same
        // shared size scope, so the value columns line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "MediaCompareLabelCol" });
        // The two star columns split the remaining width evenly between the left and right values.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(grid);

        var label = new TextBlock
        {
            IsTabStop = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Field.Label"));
        grid.Children.Add(label);

        var leftValue = new TextBox
        {
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(leftValue, 1);
        // TwoWay writes edits back to Field.Value, and IsEnabled follows Field.IsEditable, so a
        // non-editable field is shown but can't be changed.
        leftValue.Bind(TextBox.TextProperty, new Binding("Field.Value") { Mode = BindingMode.TwoWay });
        leftValue.Bind(TextBox.AcceptsReturnProperty, new Binding("Field.AcceptsReturn"));
        leftValue.Bind(TextBox.MinLinesProperty, new Binding("Field.MinLines"));
        leftValue.Bind(TextBox.VerticalContentAlignmentProperty, new Binding("Field.VerticalContentAlignment"));
        leftValue.Bind(InputElement.IsEnabledProperty, new Binding("Field.IsEditable"));
        leftValue.Bind(TextBox.PlaceholderTextProperty, new Binding("Field.Placeholder"));
        grid.Children.Add(leftValue);

        // The right side is display-only: it is read-only, skipped by Tab and bound one way to
        // RightValue.
        var rightValue = new TextBox
        {
            IsReadOnly = true,
            IsTabStop = false,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(rightValue, 2);
        rightValue.Bind(TextBox.TextProperty, new Binding("RightValue"));
        rightValue.Bind(TextBox.VerticalContentAlignmentProperty, new Binding("Field.VerticalContentAlignment"));
        grid.Children.Add(rightValue);

        return row;
    }
}
