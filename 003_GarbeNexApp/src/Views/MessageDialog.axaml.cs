/*
 * A modal dialog window with three modes: a plain message with an optional Cancel button (returns
 * bool?), a text prompt (returns the text or null), and a choice between two options (returns 1, 2
 * or null). The static helpers build and configure the window, set the mode flags, then await
 * ShowDialog. OnOk, OnCancel and the Escape handler read those flags to choose the value the
 * window closes with. Dialogs with the Error icon built through CreateConfigured record their
 * title and message when they open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GarbeNex.App.Localization;

namespace GarbeNex.App.Views;

public partial class MessageDialog : Window
{
    /// <summary>
    /// When set, OK closes with the text box contents and Cancel closes with null, instead of true
    /// or false.
    /// </summary>
    private bool _inputMode;
    /// <summary>
    /// Checked before _inputMode in both button handlers, so choose mode wins if both are set.
    /// </summary>
    private bool _chooseMode;

    public MessageDialog()
    {
        InitializeComponent();
    }

    public static async Task<bool?> ShowAsync(Window owner, string message, string? title = null, MessageDialogIcon icon = MessageDialogIcon.Information, bool showCancel = false)
    {
        var dlg = CreateConfigured(message, title, icon, showCancel);
        return await dlg.ShowDialog<bool?>(owner);
    }

    internal static MessageDialog CreateConfigured(string message, string? title, MessageDialogIcon icon, bool showCancel)
    {
        // A null title falls back to the localized default title.
        title ??= Loc.Instance["MessageDialog.Default.Title.Text"];
        MessageDialog dlg = new();
        dlg.Configure(title, message, icon, showCancel);
        AttachErrorLogging(dlg, title, message, icon);
        return dlg;
    }

    private static void AttachErrorLogging(MessageDialog dlg, string title, string message, MessageDialogIcon icon)
    {
        if (icon != MessageDialogIcon.Error)
        {
            return;
        }

        // Recording runs on Opened rather than here, so only dialogs that actually appear are
        // saved.
        dlg.Opened += (_, _) =>
        {
            try
            {
                GarbeNex.Core.IO.ErrorLogger.SaveShownDialog(title, message, "");
            }
            catch
            {
                // 記録失敗はUI動作へ影響させない
            }
        };
    }

    public static async Task<bool> ConfirmAsync(Window owner, string message, string? title = null)
    {
        title ??= Loc.Instance["MessageDialog.Confirm.Title.Text"];
        bool? result = await ShowAsync(owner, message, title, MessageDialogIcon.Question, true);
        // Cancel or Escape gives false, and closing without a button gives null, so both count as
        // not confirmed.
        return result == true;
    }

    public static async Task<string?> PromptAsync(Window owner, string message, string defaultText = "", string? title = null)
    {
        title ??= Loc.Instance["MessageDialog.Input.Title.Text"];
        MessageDialog dlg = CreateConfigured(message, title, MessageDialogIcon.Information, true);
        dlg._inputMode = true;
        dlg.InputText.IsVisible = true;
        dlg.InputText.Text = defaultText;
        dlg.Opened += (_, _) =>
        {
            dlg.InputText.Focus();
            dlg.InputText.SelectAll();
        };
        // Awaited as object? because OK closes with a string. The `as` cast turns Cancel, Escape
        // or any other close into null.
        object? result = await dlg.ShowDialog<object?>(owner);
        return result as string;
    }

    public static async Task<int?> ChooseAsync(Window owner, string message, string title, string option1, string option2)
    {
        // Built directly rather than through CreateConfigured, so the caller's title is used as
        // given and no error logging is attached.
        MessageDialog dlg = new();
        dlg.Configure(title, message, MessageDialogIcon.Question, true);
        dlg._chooseMode = true;
        dlg.OkButton.Content = option1;
        dlg.CancelButton.Content = option2;
        object? result = await dlg.ShowDialog<object?>(owner);
        // 1 means option1, 2 means option2, and null means Escape or a close without either
        // button.
        return result as int?;
    }

    private void Configure(string title, string message, MessageDialogIcon icon, bool showCancel)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        CancelButton.IsVisible = showCancel;

        // The colour name becomes part of the style class names. For example, Warning gives
        // "dlg-titlebar-warning" and "dlg-icon-warning". An unlisted icon gets an empty glyph and
        // info styling.
        var (glyph, color) = icon switch
        {
            MessageDialogIcon.Information => ("i", "info"),
            MessageDialogIcon.Warning => ("!", "warning"),
            MessageDialogIcon.Error => ("✕", "error"),
            MessageDialogIcon.Question => ("?", "question"),
            MessageDialogIcon.Success => ("✓", "success"),
            _ => ("", "info")
        };

        // With None, the method returns before any classes change, so the title bar keeps its
        // classes from the markup.
        if (icon == MessageDialogIcon.None)
        {
            IconBorder.IsVisible = false;
            return;
        }

        IconText.Text = glyph;
        // Clearing first makes sure that calling this again replaces the colour class rather than
        // stacking a second one.
        TitleBar.Classes.Clear();
        TitleBar.Classes.Add("dlg-titlebar-" + color);
        IconBorder.Classes.Clear();
        IconBorder.Classes.Add("dlg-icon-" + color);
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        if (_chooseMode)
        {
            Close(1);
            return;
        }
        if (_inputMode)
        {
            // A null text becomes an empty string, so an accepted empty input stays distinct from
            // the null of Cancel.
            Close(InputText.Text ?? string.Empty);
            return;
        }
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        if (_chooseMode)
        {
            Close(2);
            return;
        }
        if (_inputMode)
        {
            Close(null);
            return;
        }
        Close(false);
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_chooseMode)
            {
                // Escape returns null rather than 2, so the caller can tell a dismissal from a
                // pick of the second option.
                Close(null);
            }
            else
            {
                // In every other mode, Escape acts like Cancel: it gives false, or null in input
                // mode.
                OnCancel(sender, new RoutedEventArgs());
            }

            e.Handled = true;
        }
    }
}
