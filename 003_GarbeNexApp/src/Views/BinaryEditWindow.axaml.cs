/*
 * Hosts a hex editor over a slice of a file held by BinaryEditViewModel, fixed in overwrite mode.
 * When the window opens, it reads settings for the font size and code page. It then installs a
 * highlighter that asks the view model which offsets are modified, and builds a
 * MemoryBinaryDocument over the view model's WindowBytes. The document is rebuilt whenever the
 * view model raises WindowReloaded, and every document change is pushed back through
 * SyncOverlayFromWindow. Saving runs SaveCore on a background task behind a wait dialog and then
 * stores the selected code page. Closing with unsaved changes is cancelled until the user confirms
 * the discard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaHex.Document;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views;

public partial class BinaryEditWindow : Window
{
    /// <summary>
    /// Set only after the discard check has passed, so the programmatic Close that follows gets
    /// through OnClosing instead of being cancelled again.
    /// </summary>
    private bool _allowClose;
    private BaseOffsetColumn? _offsetColumn;
    private EncodedTextColumn? _textColumn;
    private ModifiedBytesHighlighter? _highlighter;
    /// <summary>
    /// Replaced on every reload, so Changed must be detached from the old instance before a new one
    /// is created.
    /// </summary>
    private MemoryBinaryDocument? _document;
    private BinaryEditViewModel? _vm;

    /// <summary>
    /// Becomes true once any save finishes without error, and this class never sets it back to
    /// false.
    /// </summary>
    public bool SavedSuccessfully { get; private set; }

    public BinaryEditWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        // Tunnel routing lets the window see key presses before the hex editor does, which is what
        // allows Insert and paste to be blocked here.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    public void ApplyFonts(FontsSettings? fonts)
    {
        if (fonts == null)
        {
            return;
        }
        try
        {
            // If the settings give no UI family, the platform default is used; if both are empty,
            // the window keeps its current font family.
            string family = !string.IsNullOrEmpty(fonts.UiFontFamily)
                ? fonts.UiFontFamily
                : AppServices.Platform?.DefaultUiFontFamily;
            if (!string.IsNullOrEmpty(family))
            {
                FontFamily = Avalonia.Media.FontFamily.Parse(family);
            }
            // A size of zero or less leaves the current font size unchanged.
            if (fonts.SearchSubstFontSize > 0)
            {
                FontSize = fonts.SearchSubstFontSize;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// If the DataContext is not a BinaryEditViewModel, this returns before any document is
    /// attached, so the editor stays empty.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (DataContext is not BinaryEditViewModel vm)
        {
            return;
        }
        _vm = vm;

        _offsetColumn = EditorHex.Columns.OfType<BaseOffsetColumn>().FirstOrDefault();
        _textColumn = EditorHex.Columns.OfType<EncodedTextColumn>().FirstOrDefault();

        ISettingsRepository? repo = AppServices.SettingsRepository;
        AppSettings? settings = repo != null
            ? await repo.LoadAsync(System.Threading.CancellationToken.None) : null;
        // Falls back to 13 when settings could not be loaded or the stored size is not positive;
        // for example, a stored PreviewFontSize of 0 gives 13.
        int previewSize = settings?.Fonts.PreviewFontSize > 0 ? settings!.Fonts.PreviewFontSize : 13;
        HexPreviewHelper.ApplyFont(EditorHex, previewSize);
        HexPreviewHelper.ApplyColors(EditorHex);
        EditorHex.HexView.BytesPerLine = 16;

        // The predicate reads _vm each time a line is rendered, so after a reload it reflects the
        // current window. Theme brushes are used if present, with fixed colours as fallbacks.
        _highlighter = new ModifiedBytesHighlighter
        {
            IsModified = idx => _vm?.IsModifiedAt(idx) == true,
            Background = TryFindBrush("ModernColorWarning") ?? Brushes.Orange,
            Foreground = TryFindBrush("ModernColorSurface") ?? Brushes.White,
        };
        EditorHex.HexView.LineTransformers.Add(_highlighter);

        // A stored code page is applied only when it is positive, and the result of
        // TrySelectCodePage is ignored.
        if (settings != null && settings.Text.HexTextEncoding > 0)
        {
            vm.TrySelectCodePage(settings.Text.HexTextEncoding);
        }

        vm.WindowReloaded += OnWindowReloaded;
        // Called directly once after subscribing, so the first document and offset labels are
        // built without waiting for a reload event.
        OnWindowReloaded();

        // Overwrite モード: 既存バイトを in-place で書き換える。
        EditorHex.Caret.Mode = AvaloniaHex.Editing.EditingMode.Overwrite;
    }

    /// <summary>
    /// Looks the key up under the current theme variant and returns null when the key is missing or
    /// the value is not a brush.
    /// </summary>
    private IBrush? TryFindBrush(string key)
    {
        return (this.TryFindResource(key, ActualThemeVariant, out var value)
                && value is IBrush b)
            ? b
            : null;
    }

    private void OnWindowReloaded()
    {
        if (_vm == null)
        {
            return;
        }
        if (_document != null)
        {
            _document.Changed -= OnDocumentChanged;
        }
        // AsMemory gives a view over the array rather than a copy, so the document is built over
        // the same bytes that the view model keeps in WindowBytes.
        _document = new MemoryBinaryDocument(_vm.WindowBytes.AsMemory(), false);
        _document.Changed += OnDocumentChanged;

        EditorHex.Document = _document;
        // Set again after every document swap so that each new document is also edited in
        // overwrite mode.
        EditorHex.Caret.Mode = AvaloniaHex.Editing.EditingMode.Overwrite;

        if (_offsetColumn != null)
        {
            // The unchecked cast turns a negative WindowStart into a wrapped value instead of
            // throwing. Labels start at WindowStart, so a start of 0x1000 puts 0x1000 on the first
            // row.
            _offsetColumn.BaseOffset = unchecked((ulong)_vm.WindowStart);
        }
        if (_textColumn != null)
        {
            _textColumn.Map = _vm.BuildTextMap();
        }
        // Forces a redraw so the highlighter and the new text map are applied to lines that are
        // already visible.
        EditorHex.HexView.InvalidateVisualLines();
    }

    private void OnDocumentChanged(object? sender, BinaryDocumentChange e)
    {
        // 編集内容を同期し、変更マーカとテキスト列を更新する。
        if (_vm == null)
        {
            return;
        }
        // Runs on every document change, so the modified-byte markers and HasChanges follow each
        // edit before the text column is rebuilt.
        _vm.SyncOverlayFromWindow();
        if (_textColumn != null)
        {
            _textColumn.Map = _vm.BuildTextMap();
        }
        EditorHex.HexView.InvalidateVisualLines();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Insert キーによる挿入モードへの切替は抑止 (上書きモード固定)。
        if (e.Key == Key.Insert)
        {
            e.Handled = true;
            return;
        }
        // エディタ上での貼り付けは抑止。
        if (e.Key == Key.V && PlatformKeys.HasCommandModifier(e.KeyModifiers)
                            && EditorHex.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            return;
        }
        // Applies anywhere in the window, including the address box, and starts the async save
        // without awaiting it.
        if (e.Key == Key.S && PlatformKeys.HasCommandModifier(e.KeyModifiers))
        {
            e.Handled = true;
            OnSaveClick(this, new RoutedEventArgs());
        }
    }

    private async void OnGoClick(object? sender, RoutedEventArgs e)
    {
        await GoToAddressAsync();
    }

    private async void OnAddressBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await GoToAddressAsync();
        }
    }

    /// <summary>
    /// Copies the box text into the view model before navigating, with null text becoming empty,
    /// and shows a warning when TryGoToAddress rejects it.
    /// </summary>
    private async Task GoToAddressAsync()
    {
        if (_vm == null)
        {
            return;
        }
        if (AddressBox != null)
        {
            _vm.AddressText = AddressBox.Text ?? string.Empty;
        }
        if (!_vm.TryGoToAddress())
        {
            await MessageDialog.ShowAsync(this,
                Loc.Instance["BinaryEditWindow.InvalidAddress.Text"],
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                icon: MessageDialogIcon.Warning);
        }
    }

    private void OnPrevWindowClick(object? sender, RoutedEventArgs e)
    {
        _vm?.PrevWindow();
    }

    private void OnNextWindowClick(object? sender, RoutedEventArgs e)
    {
        _vm?.NextWindow();
    }

    private void OnHelpClick(object? sender, RoutedEventArgs e)
    {
        AppServices.Platform?.OpenUrl(HelpUrls.TextEdit);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }
        // With nothing changed, only an information message is shown; neither the save
        // confirmation nor the settings are touched.
        if (!_vm.HasChanges)
        {
            await MessageDialog.ShowAsync(this,
                Loc.Instance["MsgBox.Common.NoChangeToSave.Text"],
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                icon: MessageDialogIcon.Information);
            return;
        }
        try
        {
            bool confirm = await MessageDialog.ConfirmAsync(this,
                Loc.Instance["MsgBox.Common.SaveConfirm.Text"],
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"]);
            if (!confirm)
            {
                return;
            }

            ISettingsRepository? repo = AppServices.SettingsRepository;
            AppSettings? settings = repo != null
                ? await repo.LoadAsync(System.Threading.CancellationToken.None) : null;
            // Settings may be null here; they are passed through to the factory as they are.
            ReplaceOptions options = VbCompatWriteOptionsFactory.BuildForExternalEdit(settings);

            // A local copy gives the background lambda a non-null view model reference.
            BinaryEditViewModel capturedVm = _vm;
            var waitVm = new WaitViewModel
            {
                IsCancelVisible = false,
                Title = Loc.Instance["BinaryEditWindow.SaveWaitTitle.Text"],
            };
            var wait = new WaitWindow { DataContext = waitVm };

            Exception? saveError = null;
            // SaveCore runs on a thread-pool thread. Exceptions are stored in saveError instead of
            // faulting the task, and RequestComplete in finally ends the wait dialog whether the
            // save succeeds or fails.
            Task saveTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    capturedVm.SaveCore(options);
                }
                catch (Exception ex)
                {
                    saveError = ex;
                    ErrorLogger.SaveDebugOnly(ex, "BinaryEditSave", capturedVm.FilePath);
                }
                finally
                {
                    waitVm.RequestComplete();
                }
            });
            waitVm.Start();
            // Blocks this handler until saveTask completes, so saveError is only read after the
            // background work has finished.
            await wait.ShowDialogUntilAsync(this, saveTask);

            if (saveError != null)
            {
                await MessageDialog.ShowAsync(this,
                    saveError.Message,
                    Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                    icon: MessageDialogIcon.Error);
                return;
            }

            SavedSuccessfully = true;
            _vm.OnSaved();

            // The code page is written back only when settings were loaded successfully above.
            if (repo != null && settings != null)
            {
                settings.Text.HexTextEncoding = _vm.SelectedCodePage;
                await repo.SaveAsync(settings, System.Threading.CancellationToken.None);
            }

            await MessageDialog.ShowAsync(this,
                Loc.Instance["MsgBox.Common.SaveDone.Text"],
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                icon: MessageDialogIcon.Information);
        }
        catch (Exception ex)
        {
            // Handles failures outside the background save, such as the confirmation dialog or
            // loading and saving settings.
            ErrorLogger.SaveDebugOnly(ex, "BinaryEditSaveOuter", _vm.FilePath);
            await MessageDialog.ShowAsync(this,
                ex.Message,
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"],
                icon: MessageDialogIcon.Error);
        }
    }

    /// <summary>
    /// Returning after a refused confirmation leaves the window open with its edits. Otherwise the
    /// encoding is stored and _allowClose is set, so Close re-enters OnClosing without being
    /// cancelled.
    /// </summary>
    private async Task TryCloseWithDiscardConfirmAsync()
    {
        BinaryEditViewModel? vm = _vm;
        if (vm != null && vm.HasChanges)
        {
            bool ok = await MessageDialog.ConfirmAsync(this,
                Loc.Instance["MediaEditWindow.ConfirmDiscard.Text"],
                Loc.Instance["BinaryEditWindow.DlgTitle.Text"]);
            if (!ok)
            {
                return;
            }
        }
        await PersistEncodingSelectionAsync();
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Writes settings only when the selected code page differs from the stored one and ignores
    /// every error. This keeps the second call from OnClosed harmless after
    /// TryCloseWithDiscardConfirmAsync has already stored it.
    /// </summary>
    private async Task PersistEncodingSelectionAsync()
    {
        try
        {
            if (_vm == null)
            {
                return;
            }
            ISettingsRepository? repo = AppServices.SettingsRepository;
            if (repo == null)
            {
                return;
            }
            AppSettings settings = await repo.LoadAsync(System.Threading.CancellationToken.None);
            if (settings.Text.HexTextEncoding != _vm.SelectedCodePage)
            {
                settings.Text.HexTextEncoding = _vm.SelectedCodePage;
                await repo.SaveAsync(settings, System.Threading.CancellationToken.None);
            }
        }
        catch
        {
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only the first close attempt with pending changes is cancelled; the confirmation then
        // runs without being awaited, because OnClosing cannot wait for it.
        if (!_allowClose && _vm?.HasChanges == true)
        {
            e.Cancel = true;
            _ = TryCloseWithDiscardConfirmAsync();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // OnClosed は待機できないため fire-and-forget。
        _ = PersistEncodingSelectionAsync();

        // Detaching the handlers stops the view model and the last document from calling back into
        // this closed window.
        if (_vm != null)
        {
            _vm.WindowReloaded -= OnWindowReloaded;
        }
        if (_document != null)
        {
            _document.Changed -= OnDocumentChanged;
        }
        EditorHex.Document = null;
        base.OnClosed(e);
    }
}
