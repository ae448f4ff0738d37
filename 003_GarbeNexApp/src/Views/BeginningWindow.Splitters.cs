/*
 * Handles the beginning window's settings button and keeps the sizes of three grid splits: rows 0
 * and 2 of InquiryGrid, and columns 0 and 2 of TopPaneGrid and BottomPaneGrid. Each split is
 * stored in the settings repository as one ratio, the first star size divided by the sum of both
 * star sizes. On restore, that ratio is turned back into a pair of star sizes. The reset handler
 * sets equal row heights, reapplies minimum sizes and then saves, so the stored ratio follows the
 * reset. Each method catches its own exceptions and only writes them to the debug log.
 */
using System;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using AvaloniaHex.Editing;
using GarbeNex.App.Controls;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.App.Views;

public partial class BeginningWindow : Window
{
    /// <summary>
    /// Because this handler is async void, an exception escaping it would not reach any caller, so
    /// the whole body sits inside the try below.
    /// </summary>
    private async void OnSettingsButtonTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var vm = DataContext as BeginningViewModel;
        if (vm == null) return;
        try
        {
            // Ctrl+クリックで設定全リセットを実行（確認ダイアログはこのウィンドウを親に表示）
            if ((e.KeyModifiers & Avalonia.Input.KeyModifiers.Control) != 0)
            {
                // The reset goes through MainWindow's view model, found among the desktop
                // lifetime's open windows. If no MainWindow or MainViewModel is found, the reset
                // is skipped without notice, but the settings command below still runs.
                var lt = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                var main = lt?.Windows.OfType<MainWindow>().FirstOrDefault();
                var mainVm = main?.DataContext as MainViewModel;
                if (mainVm != null)
                {
                    // The view model's confirm callback is swapped for one that shows the dialog
                    // over this window. The old callback is kept here so it can be put back
                    // afterwards.
                    var original = mainVm.ConfirmRequestedAsync;
                    mainVm.ConfirmRequestedAsync = async (msg) =>
                    {
                        return await MessageDialog.ConfirmAsync(this, msg, null);
                    };
                    // The finally block restores the original callback even if the reset throws.
                    // Without it, MainViewModel would keep showing its confirmations over this
                    // window.
                    try
                    {
                        await mainVm.PerformSettingsResetAsync();
                    }
                    finally
                    {
                        // 元の ConfirmRequestedAsync へ戻す
                        mainVm.ConfirmRequestedAsync = original;
                    }
                }
            }
            // This runs with or without Ctrl, so a Ctrl+click first resets the settings and then
            // still opens the settings screen.
            if (vm.OpenSettingsCommand.CanExecute(null))
            {
                await vm.OpenSettingsCommand.ExecuteAsync(null);
            }
            // Handled is set only when no exception occurred, because a throw above jumps straight
            // to the catch block.
            e.Handled = true;
        }
        catch (Exception ex)
        {
            // The error is only logged. Nothing is shown to the user and nothing is rethrown.
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BeginningWindow_OnSettingsButtonTapped", string.Empty);
        }
    }

    /// <summary>
    /// KeyDown。
    /// <para>
    /// Ctrl+Tab によるペイン切替は MainWindow の PreviewKeyDown ハンドラで処理するため、
    /// ここでは何も処理しない。
    /// </para>
    /// </summary>
    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
    }

    /// <summary>
    /// 入力画面のスプリッタ位置を既定値に戻す。
    /// 横スプリット（InquiryGrid 行 0/2）の行高を等分にし、最小サイズを再適用して保存する。
    /// </summary>
    private async void OnSplitterResetClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // 横スプリット（入力 / 前向き / 置き換え後）の行高を 0.3333 ずつへ
            if (InquiryGrid != null && InquiryGrid.RowDefinitions.Count >= 3)
            {
                // Rows 0 and 2 are both set to 1/3 star, so the later save stores (1/3)/(2/3) =
                // 0.5. The split columns of TopPaneGrid and BottomPaneGrid are left unchanged
                // here.
                InquiryGrid.RowDefinitions[0].Height = new Avalonia.Controls.GridLength(1.0 / 3.0, Avalonia.Controls.GridUnitType.Star);
                InquiryGrid.RowDefinitions[2].Height = new Avalonia.Controls.GridLength(1.0 / 3.0, Avalonia.Controls.GridUnitType.Star);
            }
            // TopPaneGrid・BottomPaneGrid は v6.8.18+ で初期位置の選択値復活を撤去（既定値のみ）
            await System.Threading.Tasks.Task.Yield();
            ApplySplitterMinSizes();
            TrySaveSplitterPositions();
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BeginningWindow_OnSplitterResetClick", string.Empty);
        }
    }

    /// <summary>
    /// Both the row and column indices used here are 0 and 2, so each grid needs at least three
    /// definitions. A grid with fewer is skipped rather than failing.
    /// </summary>
    private void ApplySplitterMinSizes()
    {
        try
        {
            // v6.8.9: 行0/行2 の最小高を 80 へ。
            if (InquiryGrid != null && InquiryGrid.RowDefinitions.Count >= 3)
            {
                // Sets an 80-pixel minimum on both outer rows, so a splitter drag cannot collapse
                // either pane to nothing.
                InquiryGrid.RowDefinitions[0].MinHeight = 80;
                InquiryGrid.RowDefinitions[2].MinHeight = 80;
            }
            // v6.8.9: 横スプリットの最小幅を 40 → 120 に変更。
            if (TopPaneGrid != null && TopPaneGrid.ColumnDefinitions.Count >= 3)
            {
                // Sets the same 120-pixel minimum on each side of the top grid and of the bottom
                // grid.
                TopPaneGrid.ColumnDefinitions[0].MinWidth = 120;
                TopPaneGrid.ColumnDefinitions[2].MinWidth = 120;
            }
            if (BottomPaneGrid != null && BottomPaneGrid.ColumnDefinitions.Count >= 3)
            {
                BottomPaneGrid.ColumnDefinitions[0].MinWidth = 120;
                BottomPaneGrid.ColumnDefinitions[2].MinWidth = 120;
            }
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BeginningWindow_ApplySplitterMinSizes", string.Empty);
        }
    }

    /// <summary>
    /// v6.8.3 で追加。現在の分割位置を保存する。
    /// 横スプリット（入力/前向き/置き換え後）= Splitters.Beginning_TopBottom（0..1）
    /// ・ 前向き:置き換え後 = Beginning_TopPane_SearchForward（0..1）
    /// ・ 後向き:置き換え前 = Beginning_BottomPane_SubstBack（0..1）
    /// </summary>
    private void TrySaveSplitterPositions()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo == null) return;
            // Loading runs on a thread-pool task, and GetResult blocks the calling thread until it
            // finishes. Other saved settings are loaded first so that the save below writes them
            // back along with the split ratios.
            var s = System.Threading.Tasks.Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();

            // Left/Right 比 = Left / (Left+Right)（Left 列幅の比率）
            if (TopPaneGrid != null && TopPaneGrid.ColumnDefinitions.Count >= 3)
            {
                var left = TopPaneGrid.ColumnDefinitions[0].Width;
                var right = TopPaneGrid.ColumnDefinitions[2].Width;
                // A ratio is computed only when both sides are star sized; pixel or Auto values
                // are not comparable and leave the stored value as it was.
                if (left.GridUnitType == Avalonia.Controls.GridUnitType.Star && right.GridUnitType == Avalonia.Controls.GridUnitType.Star)
                {
                    // For example, left 2* and right 1* gives a total of 3, so 2/3 ≈ 0.667 is
                    // stored. A total of zero is skipped to avoid dividing by zero.
                    var total = left.Value + right.Value;
                    if (total > 0) s.Splitters.Beginning_TopPane_SearchForward = left.Value / total;
                }
            }
            if (BottomPaneGrid != null && BottomPaneGrid.ColumnDefinitions.Count >= 3)
            {
                var left = BottomPaneGrid.ColumnDefinitions[0].Width;
                var right = BottomPaneGrid.ColumnDefinitions[2].Width;
                if (left.GridUnitType == Avalonia.Controls.GridUnitType.Star && right.GridUnitType == Avalonia.Controls.GridUnitType.Star)
                {
                    var total = left.Value + right.Value;
                    if (total > 0) s.Splitters.Beginning_BottomPane_SubstBack = left.Value / total;
                }
            }
            if (InquiryGrid != null && InquiryGrid.RowDefinitions.Count >= 3)
            {
                var top = InquiryGrid.RowDefinitions[0].Height;
                var bottom = InquiryGrid.RowDefinitions[2].Height;
                if (top.GridUnitType == Avalonia.Controls.GridUnitType.Star && bottom.GridUnitType == Avalonia.Controls.GridUnitType.Star)
                {
                    var total = top.Value + bottom.Value;
                    if (total > 0) s.Splitters.Beginning_TopBottom = top.Value / total;
                }
            }
            // The whole settings object is saved back synchronously, in the same blocking way as
            // the load.
            System.Threading.Tasks.Task.Run(async () => await repo.SaveAsync(s)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BeginningWindow_TrySaveSplitterPositions", string.Empty);
        }

    }

    /// <summary>
    /// v6.8.3 で追加。保存値を分割位置へ反映する。
    /// </summary>
    private void TryRestoreSplitterPositions()
    {
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo == null) return;
            var s = System.Threading.Tasks.Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();

            // Only ratios strictly between 0 and 1 are applied. A stored 0, a stored 1 or an
            // out-of-range value leaves that grid at its layout defaults.
            var topPaneRatio = s.Splitters.Beginning_TopPane_SearchForward;
            if (topPaneRatio > 0 && topPaneRatio < 1 && TopPaneGrid != null && TopPaneGrid.ColumnDefinitions.Count >= 3)
            {
                // With a stored 0.667, the left column becomes 0.667* and the right 0.333*, which
                // reproduces the proportion that was saved.
                TopPaneGrid.ColumnDefinitions[0].Width = new Avalonia.Controls.GridLength(topPaneRatio, Avalonia.Controls.GridUnitType.Star);
                TopPaneGrid.ColumnDefinitions[2].Width = new Avalonia.Controls.GridLength(1 - topPaneRatio, Avalonia.Controls.GridUnitType.Star);
            }
            var bottomPaneRatio = s.Splitters.Beginning_BottomPane_SubstBack;
            if (bottomPaneRatio > 0 && bottomPaneRatio < 1 && BottomPaneGrid != null && BottomPaneGrid.ColumnDefinitions.Count >= 3)
            {
                BottomPaneGrid.ColumnDefinitions[0].Width = new Avalonia.Controls.GridLength(bottomPaneRatio, Avalonia.Controls.GridUnitType.Star);
                BottomPaneGrid.ColumnDefinitions[2].Width = new Avalonia.Controls.GridLength(1 - bottomPaneRatio, Avalonia.Controls.GridUnitType.Star);
            }
            var topBottomRatio = s.Splitters.Beginning_TopBottom;
            if (topBottomRatio > 0 && topBottomRatio < 1 && InquiryGrid != null && InquiryGrid.RowDefinitions.Count >= 3)
            {
                // The middle row, index 1, is not touched here. Only the two outer rows share the
                // space by ratio.
                InquiryGrid.RowDefinitions[0].Height = new Avalonia.Controls.GridLength(topBottomRatio, Avalonia.Controls.GridUnitType.Star);
                InquiryGrid.RowDefinitions[2].Height = new Avalonia.Controls.GridLength(1 - topBottomRatio, Avalonia.Controls.GridUnitType.Star);
            }
        }
        catch (Exception ex)
        {
            // A failed load or apply is only logged, and the window keeps whatever sizes it
            // already had.
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "BeginningWindow_TryRestoreSplitterPositions", string.Empty);
        }
    }
}
