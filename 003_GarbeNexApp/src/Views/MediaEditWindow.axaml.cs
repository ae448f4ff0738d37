/*
 * Edits the metadata of one media file through a MediaEditViewModel supplied as DataContext. On
 * open, the window restores the thumbnail/attribute split from settings, warns if the file cannot
 * be edited, and loads a thumbnail on a worker thread, handing the bitmap back to the UI thread.
 * Saving confirms with the user, builds metadata from the view model, and runs SaveCore on a
 * worker behind a modal wait window. Every programmatic Close sets _allowClose first, so OnClosing
 * prompts about unsaved changes only for closes started elsewhere.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.Views;

public partial class MediaEditWindow : Window
{
    /// <summary>
    /// Set only after SaveCore returns without throwing, so callers can check after the window
    /// closes whether the file was written.
    /// </summary>
    public bool SavedSuccessfully { get; private set; }

    /// <summary>
    /// The bitmap currently shown; the window disposes it when a new one replaces it and when the
    /// window closes.
    /// </summary>
    private Bitmap? _thumbBitmap;
    /// <summary>
    /// While false, OnClosing cancels a close if the view model has changes; each code path that
    /// calls Close sets it to true first.
    /// </summary>
    private bool _allowClose;

    public MediaEditWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closed += delegate
        {
            // The field is cleared before the old bitmap is disposed.
            var oldBmp = _thumbBitmap;
            _thumbBitmap = null;
            oldBmp?.Dispose();
        };

        if (ThumbSplitter != null)
        {
            ThumbSplitter.DragCompleted += OnThumbSplitterDragCompleted;
        }

        // Cmd/Ctrl+S で保存（TextBox にフォーカスがあっても処理できるようトンネル段階から介入する）。
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Runs in the tunnel phase, before a focused TextBox sees the key; Cmd/Ctrl+S is marked
    /// handled even when saving is not possible, and a save starts only if CanSave is true.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.S && Services.PlatformKeys.HasCommandModifier(e.KeyModifiers))
        {
            e.Handled = true;
            var vm = DataContext as MediaEditViewModel;
            if (vm != null && vm.CanSave)
            {
                OnSaveClick(this, new RoutedEventArgs());
            }
        }
    }

    /// <summary>フォント設定を適用する。</summary>
    public void ApplyFonts(FontsSettings? fonts)
    {
        if (fonts == null)
        {
            return;
        }
        // If FontFamily.Parse throws, the exception is swallowed and the font size step in the
        // same block is skipped too.
        try
        {
            // An empty setting falls back to the platform default; if both are empty, the current
            // family is kept.
            string? uiFamily = !string.IsNullOrEmpty(fonts.UiFontFamily) ? fonts.UiFontFamily : AppServices.Platform?.DefaultUiFontFamily;
            if (!string.IsNullOrEmpty(uiFamily))
            {
                FontFamily = FontFamily.Parse(uiFamily);
            }
            // A size of zero or less keeps the window's existing size.
            if (fonts.SearchSubstFontSize > 0)
            {
                FontSize = fonts.SearchSubstFontSize;
            }
        }
        catch
        {
        }
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // The split ratio is applied before any dialog is shown.
        await ApplyThumbSplitAsync();

        var vm = DataContext as MediaEditViewModel;
        if (vm?.IsFileNotEditable is true)
        {
            await MessageDialog.ShowAsync(this, vm.FileNotEditableReason, Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Warning);
        }

        if (DataContext is MediaEditViewModel loadedVm)
        {
            var path = loadedVm.FilePath;
            var probe = loadedVm.Probe;
            if (ThumbPlaceholderText != null)
            {
                // The container's short name serves as placeholder text until the background load
                // finishes.
                ThumbPlaceholderText.Text = MediaMetadataFormatter.GetContainerShortName(probe.Container);
            }
            // Decoding runs off the UI thread, and the result is posted back because the controls
            // and _thumbBitmap are touched only on the UI thread; the task is not awaited.
            _ = Task.Run(() =>
            {
                var thumb = MediaThumbnailHelper.Load(path, probe);
                Dispatcher.UIThread.Post(() =>
                {
                    var old = _thumbBitmap;
                    _thumbBitmap = thumb.Image;
                    old?.Dispose();
                    if (ThumbImage != null)
                    {
                        ThumbImage.Source = thumb.Image;
                        // Exactly one of the image or the placeholder border is visible, depending
                        // on whether a bitmap was produced.
                        ThumbImage.IsVisible = thumb.Image != null;
                    }
                    if (ThumbPlaceholderBorder != null)
                    {
                        ThumbPlaceholderBorder.IsVisible = thumb.Image == null;
                    }
                    // Text from the loader replaces the container name only when it is non-empty.
                    if (ThumbPlaceholderText != null && thumb.Image == null && thumb.PlaceholderText.Length > 0)
                    {
                        ThumbPlaceholderText.Text = thumb.PlaceholderText;
                    }
                    if (ThumbCaption != null)
                    {
                        ThumbCaption.Text = thumb.Caption;
                    }
                });
            });
        }
    }

    private async Task ApplyThumbSplitAsync()
    {
        try
        {
            // Defaults to 50/50. A stored value is used only if it lies strictly between 0 and 1,
            // so the reset marker -1 falls back to 0.5. Example: a stored 0.3 gives row 1 0.3* and
            // row 3 0.7*.
            double thumbRatio = 0.5;
            var repo = AppServices.SettingsRepository;
            if (repo != null)
            {
                var s = await repo.LoadAsync();
                if (s.Splitters.MediaEdit_ThumbSplit > 0 && s.Splitters.MediaEdit_ThumbSplit < 1)
                {
                    thumbRatio = s.Splitters.MediaEdit_ThumbSplit;
                }
            }
            // Needs at least five rows; otherwise the XAML heights stay unchanged.
            if (RootGrid != null && RootGrid.RowDefinitions.Count >= 5)
            {
                // ルート Grid の Row = 1 / 3 がサムネ側 / 属性側に対応
                RootGrid.RowDefinitions[1].Height = new GridLength(thumbRatio, GridUnitType.Star);
                RootGrid.RowDefinitions[3].Height = new GridLength(1 - thumbRatio, GridUnitType.Star);
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MediaEditApplyThumbSplit");
        }
    }

    private async void OnThumbSplitterDragCompleted(object? sender, VectorEventArgs e)
    {
        try
        {
            if (RootGrid == null || RootGrid.RowDefinitions.Count < 5)
            {
                return;
            }
            // Stores the thumbnail row's share of the two actual heights. Example: 240 and 360 px
            // give 240 / 600 = 0.4.
            double thumbH = RootGrid.RowDefinitions[1].ActualHeight;
            double attrH = RootGrid.RowDefinitions[3].ActualHeight;
            double sum = thumbH + attrH;
            // A zero sum, as before layout, would divide by zero, so nothing is saved.
            if (sum <= 0)
            {
                return;
            }
            var repo = AppServices.SettingsRepository;
            if (repo == null)
            {
                return;
            }
            // Settings are reloaded right before the write, so only this field changes relative to
            // what is stored.
            var settings = await repo.LoadAsync();
            settings.Splitters.MediaEdit_ThumbSplit = thumbH / sum;
            await repo.SaveAsync(settings);
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MediaEditThumbSplitterDragCompleted");
        }
    }

    private async void OnThumbSplitterResetClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo == null)
            {
                return;
            }
            var s = await repo.LoadAsync();
            // The user is asked to confirm only when the general ConfirmDelete setting is on.
            if (s.General.ConfirmDelete)
            {
                if (!await MessageDialog.ConfirmAsync(this, Loc.Instance["MsgBox.SplitterReset.Confirm.Text"], Loc.Instance["MsgBox.SplitterReset.Title.Text"]))
                {
                    return;
                }
            }
            // -1 lies outside (0, 1), so ApplyThumbSplitAsync treats it as unset and uses 0.5 next
            // time.
            s.Splitters.MediaEdit_ThumbSplit = -1;
            await repo.SaveAsync(s);
            if (RootGrid != null && RootGrid.RowDefinitions.Count >= 5)
            {
                RootGrid.RowDefinitions[1].Height = new GridLength(0.5, GridUnitType.Star);
                RootGrid.RowDefinitions[3].Height = new GridLength(0.5, GridUnitType.Star);
                // Forces an immediate relayout so the rows snap back to equal heights.
                RootGrid.InvalidateMeasure();
                RootGrid.UpdateLayout();
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MediaEditThumbSplitterReset");
        }
    }

    private void OnHelpClick(object? sender, RoutedEventArgs e)
    {
        AppServices.Platform?.OpenUrl(HelpUrls.TextEdit);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as MediaEditViewModel;
        if (vm == null || !vm.CanSave)
        {
            return;
        }
        try
        {
            // With nothing changed, the window shows an information message and closes without
            // writing; SavedSuccessfully stays false.
            if (!vm.HasChanges)
            {
                await MessageDialog.ShowAsync(this, Loc.Instance["MsgBox.Common.NoChangeToSave.Text"], Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Information);
                _allowClose = true;
                Close();
                return;
            }

            if (!await MessageDialog.ConfirmAsync(this, Loc.Instance["MsgBox.Common.SaveConfirm.Text"], Loc.Instance["MediaEditWindow.DlgTitle.Text"]))
            {
                return;
            }
            var (meta, error) = vm.BuildSaveMetadata();
            // A null meta without an error message shows an empty error dialog and does not save.
            if (error != null || meta == null)
            {
                await MessageDialog.ShowAsync(this, error ?? string.Empty, Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Error);
                return;
            }
            var repo = AppServices.SettingsRepository;
            // Without a repository, null settings are passed to the options factory.
            AppSettings? settings = repo != null ? await repo.LoadAsync() : null;
            var options = Services.VbCompatWriteOptionsFactory.BuildForExternalEdit(settings);

            var waitVm = new WaitViewModel
            {
                IsCancelVisible = false,
                Title = Loc.Instance["MediaEditWindow.SaveWaitTitle.Text"]
            };
            var wait = new WaitWindow { DataContext = waitVm };
            // Assigned inside the worker and read only after the wait window has awaited saveTask.
            Exception? saveError = null;
            var saveTask = Task.Run(() =>
            {
                try
                {
                    vm.SaveCore(meta, options);
                }
                catch (Exception ex)
                {
                    saveError = ex;
                    ErrorLogger.SaveDebugOnly(ex, "MediaEditSave", vm.FilePath);
                }
                finally
                {
                    // Runs in finally so the wait window is signalled on both success and failure.
                    waitVm.RequestComplete();
                }
            });
            waitVm.Start();
            await wait.ShowDialogUntilAsync(this, saveTask);

            if (saveError != null)
            {
                await MessageDialog.ShowAsync(this, MediaReplacer.ToUserMessage(saveError), Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Error);
                return;
            }
            SavedSuccessfully = true;
            await MessageDialog.ShowAsync(this, Loc.Instance["MsgBox.Common.SaveDone.Text"], Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Information);
            _allowClose = true;
            Close();
        }
        catch (Exception ex)
        {
            // Covers failures outside the worker, such as the settings load or a dialog.
            ErrorLogger.SaveDebugOnly(ex, "MediaEditSaveOuter", vm.FilePath);
            await MessageDialog.ShowAsync(this, MediaReplacer.ToUserMessage(ex), Loc.Instance["MediaEditWindow.DlgTitle.Text"], MessageDialogIcon.Error);
        }
    }

    private async Task TryCloseWithDiscardConfirmAsync()
    {
        // The user is asked only when there are changes; declining leaves the window open with
        // _allowClose still false.
        if (DataContext is MediaEditViewModel vm && vm.HasChanges)
        {
            if (!await MessageDialog.ConfirmAsync(this, Loc.Instance["MediaEditWindow.ConfirmDiscard.Text"], Loc.Instance["MediaEditWindow.DlgTitle.Text"]))
            {
                return;
            }
        }
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A close started outside this window's code paths, such as the title bar button, is
        // cancelled when there are changes and handed to TryCloseWithDiscardConfirmAsync, whose
        // own Close then passes with _allowClose set.
        if (!_allowClose)
        {
            if (DataContext is MediaEditViewModel vm && vm.HasChanges)
            {
                e.Cancel = true;
                // Not awaited, because the cancel decision has to be made before OnClosing
                // returns.
                _ = TryCloseWithDiscardConfirmAsync();
            }
        }
        base.OnClosing(e);
    }
}
