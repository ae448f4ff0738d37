/*
 * Resets the window's three saved splitter positions to the -1 default and gives the affected grid
 * panes equal star sizes in the open window. Settings are loaded, optionally confirmed with the
 * user, saved, and only then is the live layout changed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using GarbeNex.App.Localization;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Views {

    public partial class BeginningWindow : Window {

        /// <summary>
        /// ツールバー「左右の分割線位置をリセット」ボタンのクリック。確認後に <c>Settings.Splitters</c> の UI 分割線 3 種
        /// （トップ検索の左右・下段取消の左右・上下）を「レイアウト済みから空き余白を足す」既定値 -1 に戻して保存し、開いている
        /// 各 Grid の Width/Height を 1* に即戻して開いた直後と同じ見た目にする。ウィンドウサイズやダイアログ等の位置は触らない。
        /// </summary>
        private async void BeginningWindow_OnSplitterResetClick(object? sender, RoutedEventArgs e) {
            try {
                ISettingsRepository? settingsRepo = AppServices.SettingsRepository;
                // With no repository nothing can be persisted, so the handler returns without
                // touching the grids.
                if (settingsRepo is null) return;
                AppSettings settings = await settingsRepo.LoadAsync();
                // The prompt appears only when the General.ConfirmDelete setting is on; cancelling
                // returns before any setting or grid changes.
                if (settings.General.ConfirmDelete) {
                    if (!await MessageDialog.ConfirmAsync(this,
                            Loc.Instance["MsgBox.SplitterReset.Confirm.Text"],
                            Loc.Instance["MsgBox.SplitterReset.Title.Text"])) return;
                }
                settings.Splitters.Beginning_TopPane_SearchForward = -1d;
                settings.Splitters.Beginning_BottomPane_SubstBack = -1d;
                settings.Splitters.Beginning_TopBottom = -1d;
                // Saving comes before the grid changes, so if it throws, the catch skips them and
                // the window keeps its current sizes.
                await settingsRepo.SaveAsync(settings);
                // Only indexes 0 and 2 are set; index 1 keeps its definition. Two 1* entries split
                // the remaining space evenly.
                if (TopPaneGrid is not null && TopPaneGrid.ColumnDefinitions.Count >= 3) {
                    TopPaneGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    TopPaneGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                }
                if (BottomPaneGrid is not null && BottomPaneGrid.ColumnDefinitions.Count >= 3) {
                    BottomPaneGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                    BottomPaneGrid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                }
                if (InquiryGrid is not null && InquiryGrid.RowDefinitions.Count >= 3) {
                    InquiryGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                    InquiryGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                }
                foreach (Grid? g in new[] { TopPaneGrid, BottomPaneGrid, InquiryGrid }) {
                    if (g is not null) {
                        g.InvalidateMeasure();
                        g.InvalidateArrange();
                    }
                }
                // Forces a layout pass on InquiryGrid right away instead of waiting for the next
                // scheduled one.
                InquiryGrid?.UpdateLayout();
            }
            catch (Exception ex) {
                // Because this is async void, an exception would not reach the caller, so it is
                // caught and logged here.
                ErrorLogger.SaveDebugOnly(ex, nameof(BeginningWindow_OnSplitterResetClick));
            }
        }
    }
}
