using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaloniaHex.Document;
using GarbeNex.App.Controls;
using GarbeNex.App.Localization;
using GarbeNex.Core;
using GarbeNex.Core.Engine.Media;
using GarbeNex.App.ViewModels;

namespace GarbeNex.App.Views;

public partial class FileCompareWindow : Window
{
    /// <summary>
    /// Shared by every instance because it is static; weak references let a closed window be
    /// collected even while its entry is still in this list.
    /// </summary>
    private static readonly List<WeakReference<FileCompareWindow>> _openWindows = [];

    /// <summary>왼쪽 텍스트 편집 영역에 포커스를 줍니다.</summary>
    private void FocusTextPanes() => LeftEditor.TextArea.Focus();

    /// <summary>
    /// Finds the first ScrollViewer inside each hex editor's visual tree, so it finds nothing until
    /// the editors' templates are applied. If either side has none, neither direction is linked.
    /// Otherwise each side's scroll change is mirrored onto the other, and the location viewport is
    /// refreshed once for the current position.
    /// </summary>
    private void AttachHexSynchronizedScrollers()
    {
        _leftHexScroll = LeftHexEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        _rightHexScroll = RightHexEditor.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (_leftHexScroll is null || _rightHexScroll is null)
            return;

        _leftHexScroll.ScrollChanged += (_, _) => MirrorHexScroll(_leftHexScroll, _rightHexScroll);
        _rightHexScroll.ScrollChanged += (_, _) => MirrorHexScroll(_rightHexScroll, _leftHexScroll);
        UpdateHexLocationViewport();
    }

    /// <summary>
    /// When the hex brushes become invalid, the diff colouring is rebuilt through
    /// RefreshHexDiffBrushes.
    /// </summary>
    private void OnHexBrushesInvalidated(object? sender, EventArgs e)
    {
        RefreshHexDiffBrushes();
    }

    /// <summary>
    /// Writes only the offsets whose byte differs from the loaded original. The comparison stops at
    /// the shorter of the two arrays: with original [1,2,3] and current [1,9,3], the overlay is {1:
    /// 9}.
    /// </summary>
    private async Task SaveHexAsync(FileCompareViewModel vm)
    {
        var overlay = new Dictionary<long, byte>();
        var original = vm.LeftBytesOriginal;
        var current = vm.LeftBytes;

        // Collect only changed bytes
        for (long i = 0; i < current.Length && i < original.Length; i++)
        {
            if (current[i] != original[i])
                overlay[i] = current[i];
        }

        // With nothing changed, the dirty flag is cleared and no file write or wait dialog
        // happens.
        if (overlay.Count == 0)
        {
            vm.IsDirty = false;
            return;
        }

        var settingsRepo = AppServices.SettingsRepository;
        // Settings stay null when no repository is registered; the write options are built from
        // whatever is passed here.
        var settings = settingsRepo is null
            ? null
            : await settingsRepo.LoadAsync();
        var options = Services.VbCompatWriteOptionsFactory.BuildForExternalEdit(settings);

        var waitVm = new WaitViewModel
        {
            IsCancelVisible = false,
            Title = Loc.Instance["BinaryEditWindow.SaveWaitTitle.Text"],
        };
        var waitWindow = new WaitWindow { DataContext = waitVm };
        Exception? saveError = null;
        var path = vm.FilePath;

        // The patch runs on the thread pool inside MediaReplacer.RunSerialized. Failures are
        // captured and logged instead of escaping the task, and the finally block always signals
        // the wait view model, whether the write succeeded or failed.
        var jobTask = Task.Run(() =>
        {
            try
            {
                Core.Engine.Media.MediaReplacer.RunSerialized(() =>
                {
                    Core.IO.BinaryPatchWriter.Save(path, overlay, options);
                });
            }
            catch (Exception ex)
            {
                saveError = ex;
                Core.IO.ErrorLogger.SaveDebugOnly(ex, "FileCompareHexSave", path);
            }
            finally
            {
                waitVm.RequestComplete();
            }
        });

        waitVm.Start();
        // The wait window stays up while jobTask runs, which keeps the UI responsive during the
        // write.
        await waitWindow.ShowDialogUntilAsync(this, jobTask);

        // The captured exception is rethrown only after the dialog has closed, so the caller
        // handles the failure. In that case the commit and re-diff below are skipped.
        if (saveError is not null)
            throw saveError;

        // After a successful write, the saved state is committed, the binary diff is recomputed
        // and the hex diff display is updated.
        vm.CommitHexSaved();
        vm.RediffBinary();
        UpdateHexDiffState(vm);
    }

    /// <summary>
    /// Each editor is detached from its document before the documents are disposed. The change
    /// handler is removed only from the left document. The fields are nulled afterwards, so a
    /// second call does nothing.
    /// </summary>
    private void ReleaseHexDocuments()
    {
        if (LeftHexEditor is not null)
            LeftHexEditor.Document = null;
        if (RightHexEditor is not null)
            RightHexEditor.Document = null;
        if (_leftHexDoc is not null)
            _leftHexDoc.Changed -= OnLeftHexDocumentChanged;
        _leftHexDoc?.Dispose();
        _rightHexDoc?.Dispose();
        _leftHexDoc = null;
        _rightHexDoc = null;
    }

    // ── Media comparison ──────────────────────────────────────────────────

    private void BuildMediaComparePanel(FileCompareViewModel vm)
    {
        // Resetting to -1 means the first MoveToMediaDiff(+1) lands on block 0, because Clamp(-1 +
        // 1, 0, count - 1) is 0.
        _mediaDiffIndex = -1;

        var probe = vm.MediaCurrent?.Probe;
        var filePath = vm.FilePath;

        if (MediaThumbImage is null || MediaThumbPlaceholderBorder is null)
            return;

        // Reset to placeholder state while loading
        MediaThumbImage.IsVisible = false;
        MediaThumbPlaceholderBorder.IsVisible = true;
        if (MediaThumbPlaceholderText is not null && probe is not null)
            MediaThumbPlaceholderText.Text =
                Services.MediaMetadataFormatter.GetContainerShortName(probe.Container);

        // Without probe data the placeholder stays and no thumbnail load starts.
        if (probe is null)
            return;

        // The thumbnail is loaded off the UI thread, and the result is posted back to the UI
        // thread.
        _ = Task.Run(() =>
        {
            var thumb = Services.MediaThumbnailHelper.Load(filePath, probe);

            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Abort if user switched to another file while loading
                if (DataContext is not FileCompareViewModel current || current.FilePath != filePath)
                    return;

                // If no image was produced, the placeholder stays visible, but the caption is
                // still updated.
                if (thumb.Image is not null)
                {
                    MediaThumbImage.Source = thumb.Image;
                    MediaThumbImage.IsVisible = true;
                    MediaThumbPlaceholderBorder.IsVisible = false;
                }

                if (MediaThumbCaption is not null)
                    MediaThumbCaption.Text = thumb.Caption;
            });
        });
    }

    /// <summary>
    /// 미디어 변경 사항을 저장한다. 저장 성공 시 true.
    /// </summary>
    private async Task<bool> SaveMediaAsync(FileCompareViewModel vm)
    {
        var dlgTitle = Loc.Instance["FileCompareWindow.DlgTitle.Text"];
        var mediaVm = vm.MediaCurrent;
        // Returns false, with no message, when there is no media view model or it cannot save.
        if (mediaVm is null || !mediaVm.CanSave)
            return false;

        if (!mediaVm.HasChanges)
        {
            await MessageDialog.ShowAsync(
                this, Loc.Instance["MsgBox.Common.NoChangeToSave.Text"],
                dlgTitle, MessageDialogIcon.Information);
            return false;
        }

        (MediaMetadata? meta, var error) = mediaVm.BuildSaveMetadata();
        // An error or a missing metadata result stops the save before anything is written. The
        // message shown may be empty.
        if (error is not null || meta is null)
        {
            await MessageDialog.ShowAsync(
                this, error ?? string.Empty, dlgTitle, MessageDialogIcon.Error);
            return false;
        }

        var settingsRepo = AppServices.SettingsRepository;
        var settings = settingsRepo is null ? null : await settingsRepo.LoadAsync();
        var options = Services.VbCompatWriteOptionsFactory.BuildForExternalEdit(settings);

        var waitVm = new WaitViewModel
        {
            IsCancelVisible = false,
            Title = Loc.Instance["MediaEditWindow.SaveWaitTitle.Text"],
        };
        var waitWindow = new WaitWindow { DataContext = waitVm };
        Exception? saveError = null;

        // Follows the same wait pattern as the hex save. Unlike the hex save, a failure here is
        // shown to the user as a message and reported by returning false, not rethrown.
        var jobTask = Task.Run(() =>
        {
            try
            {
                mediaVm.SaveCore(meta, options);
            }
            catch (Exception ex)
            {
                saveError = ex;
                Core.IO.ErrorLogger.SaveDebugOnly(ex, "FileCompareMediaSave", mediaVm.FilePath);
            }
            finally
            {
                waitVm.RequestComplete();
            }
        });

        waitVm.Start();
        await waitWindow.ShowDialogUntilAsync(this, jobTask);

        if (saveError is not null)
        {
            await MessageDialog.ShowAsync(
                this, Core.Engine.Media.MediaReplacer.ToUserMessage(saveError),
                dlgTitle, MessageDialogIcon.Error);
            return false;
        }

        // Rebuilding the panel also resets the diff index to -1, so navigation starts over for the
        // reloaded file.
        vm.ReloadMediaAfterSave();
        vm.IsDirty = false;
        BuildMediaComparePanel(vm);
        UpdateNavState();
        return true;
    }

    // ── Media diff navigation ────────────────────────────────────────────

    private void MoveToMediaDiff(int direction)
    {
        if (DataContext is not FileCompareViewModel vm ||
            vm.DiffBlocks.Count == 0 ||
            MediaCompareScroll is null)
            return;

        var count = vm.DiffBlocks.Count;
        var idx = Math.Clamp(_mediaDiffIndex + direction, 0, count - 1);
        // At either end of the list the index cannot change, so neither the scroll position nor
        // the navigation state is touched.
        if (idx == _mediaDiffIndex && _mediaDiffIndex >= 0)
            return;

        _mediaDiffIndex = idx;

        var block = vm.DiffBlocks[idx];
        var totalRows = Math.Max(1, vm.MediaRows.Count);
        // Maps the block's starting row to a proportional share of the content height. For
        // example, row 50 of 200 rows with an extent of 4000 gives 1000, which is then clamped so
        // the view does not scroll past the last viewport.
        var targetY = ((double)block.Item1 / totalRows) * MediaCompareScroll.Extent.Height;
        var maxScroll = Math.Max(0, MediaCompareScroll.Extent.Height - MediaCompareScroll.Viewport.Height);
        MediaCompareScroll.Offset = new Vector(
            MediaCompareScroll.Offset.X,
            Math.Clamp(targetY, 0, maxScroll));

        UpdateNavState();
    }

    private (bool Prev, bool Next) GetMediaDiffNavState()
    {
        var count = (DataContext as FileCompareViewModel)?.DiffBlocks.Count ?? 0;
        if (count == 0)
            return (false, false);
        // Before any navigation the index is -1, so with 3 blocks Prev is false and Next is true.
        return (_mediaDiffIndex > 0, _mediaDiffIndex < count - 1);
    }
}
