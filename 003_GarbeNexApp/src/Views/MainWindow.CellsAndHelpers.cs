/*
 * Builds the cell controls for the main window's file-list rows and holds small helper objects
 * that keep the preview editor in step with the view model. Each static cell factory returns a new
 * control whose bindings use property names, so they resolve against whatever item the row
 * supplies as its data context. PreviewEditorSubscription turns view-model property changes into
 * updates of the preview text, the notice and the font. Its detach handler removes those
 * subscriptions and unregisters the editor from the marker and highlighting services.
 * SettingsLoader and ColumnWidthRestorer each wrap a single call and rely on their public fields
 * being set before that call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.Models;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Selection check box of a file-list row.
    /// </summary>
    private static Control CreateFileSelectionCheckBox()
    {
        var checkBox = new CheckBox
        {
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
        };
        // Two-way, so ticking the box writes IsSelected back to the row item, and changes made on
        // the item show in the box.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        return checkBox;
    }

    /// <summary>
    /// Name, status and warning of a file-list row, coloured by the item state.
    /// </summary>
    private static Control CreateFileNameCell()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
        };

        var name = new TextBlock { IsTabStop = false };
        name.Bind(TextBlock.TextProperty, new Binding("FileName"));
        // Name and status text share the same state-to-brush converter, so both take the same
        // colour whenever State changes.
        name.Bind(TextBlock.ForegroundProperty, new Binding("State") { Converter = FileItemStateToBrushConverter.Instance });
        panel.Children.Add(name);

        var status = new TextBlock { IsTabStop = false };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, new Binding("State") { Converter = FileItemStateToBrushConverter.Instance });
        status.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(status);

        var warning = new TextBlock { IsTabStop = false };
        warning.Bind(TextBlock.TextProperty, new Binding("WarningText"));
        // The warning colour comes from a dynamic theme resource rather than the item state, so it
        // follows theme switches; the text is shown only while HasWarning is true.
        warning[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ModernColorStateWarning");
        warning.FontWeight = FontWeight.SemiBold;
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        panel.Children.Add(warning);

        return panel;
    }

    /// <summary>
    /// Encoding of a file-list row; flagged with the "cp-warning" class when the code page is suspect.
    /// </summary>
    private static Control CreateEncodingCell()
    {
        var encoding = new TextBlock
        {
            IsTabStop = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
        };
        encoding.Bind(TextBlock.TextProperty, new Binding("EncodingName"));
        // Adds the cp-warning style class while IsCodePageWarning is true and removes it when
        // false, so styles can pick out suspect encodings.
        encoding.BindClass("cp-warning", new Binding("IsCodePageWarning"), null);
        // The tooltip text comes from Loc.Instance, not from the row item, so every row shows the
        // same localised text.
        encoding.Bind(ToolTip.TipProperty, new Binding("CodePageWarningTooltip") { Source = Loc.Instance });
        return encoding;
    }

    /// <summary>
    /// Keeps the preview editor in step with the view model and releases the subscriptions again.
    /// </summary>
    private sealed class PreviewEditorSubscription
    {
        public MainViewModel vm;
        public MainWindow window;

        /// <summary>
        /// A null PreviewText becomes an empty string; line-ending markers are added only when the
        /// global setting is on.
        /// </summary>
        internal string GetDisplayText()
        {
            if (!AppServices.ShowLineEndingMarkersEnabled)
            {
                return vm.PreviewText ?? string.Empty;
            }
            return TextViewModel.AnnotateNewlines(vm.PreviewText ?? string.Empty);
        }

        internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes that arrive before the preview editor exists are ignored.
            if (window.PreviewEditor == null)
            {
                return;
            }
            if (e.PropertyName == "PreviewText")
            {
                // New text is pushed through the loading-overlay path, and the notice is then
                // reapplied for the new text.
                window.SetPreviewTextWithLoadingOverlay(GetDisplayText());
                window.ApplyPreviewNotice(vm);
                return;
            }
            if (e.PropertyName == "PreviewNoticeLevel" || e.PropertyName == "PreviewNoticeLineCount")
            {
                window.ApplyPreviewNotice(vm);
                return;
            }
            if (e.PropertyName == "MonoFontFamily" || e.PropertyName == "PreviewFontSize")
            {
                window.ApplyPreviewFontToEditor(vm);
                // The hex view's font is refreshed only while it is visible; a null border counts
                // as hidden.
                if (window.PreviewHexBorder?.IsVisible == true)
                {
                    window.ApplyHexPreviewFont();
                }
            }
        }

        /// <summary>
        /// Unsubscribing works only with the same handler instances that were attached, and the
        /// search controller may be absent.
        /// </summary>
        internal void OnDetach(object? sender, EventArgs e)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.PreviewUpdating -= window.OnPreviewUpdatingShowWaitCursor;
            window._previewSearchController?.Detach();
            AvaloniaEditMarkerHelper.Unregister(window.PreviewEditor);
            SyntaxHighlightService.Detach(window.PreviewEditor);
        }
    }

    private sealed class SettingsLoader
    {
        public ISettingsRepository repo;

        internal async Task<AppSettings> LoadAsync()
        {
            // Passes a default cancellation token, so this load cannot be cancelled.
            return await repo.LoadAsync(default);
        }
    }

    private sealed class ColumnWidthRestorer
    {
        public MainWindow window;
        public MainViewModel vm;

        internal void Restore()
        {
            window.RestoreFileListColumnWidths(vm);
        }
    }
}
