/*
 * Shows a modal confirmation whose result is true only when the user ticks the check box and then
 * presses OK. ShowAsync fills in the title, message and check box label, then awaits the dialog.
 * Cancel, Escape or closing the window without a result all give false.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GarbeNex.App.Localization;

namespace GarbeNex.App.Views;

public partial class ConfirmWithCheckBoxDialog : Window
{
    public ConfirmWithCheckBoxDialog()
    {
        InitializeComponent();
    }

    public static async Task<bool> ShowAsync(
        Window owner,
        string message,
        string checkBoxLabel,
        string? title = null)
    {
        // A null title falls back to the localized default title text.
        title ??= Loc.Instance["ConfirmDialog.Default.Title.Text"];

        var dlg = new ConfirmWithCheckBoxDialog();
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.ConfirmCheckBox.Content = checkBoxLabel;

        return await dlg.ShowDialog<bool?>(owner) ?? false;
    }

    private void OnCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so an indeterminate (null) state counts as unchecked and disables
        // OK.
        OkButton.IsEnabled = ConfirmCheckBox.IsChecked == true;
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Rechecks the box itself rather than relying on OK being disabled.
        if (ConfirmCheckBox.IsChecked == true)
            Close(true);
        else
            Close(false);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the header starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancel(sender, new RoutedEventArgs());
            // Marking Escape handled stops it from propagating further.
            e.Handled = true;
        }
    }
}
