using Avalonia.Controls;
using GarbeNex.App.Services;

namespace GarbeNex.App.Views;

/// <summary>編集↔diff 遷移用の統一ヘルパー。</summary>
public static class WindowTransitionHelper
{
    /// <summary>
    /// 親ウィンドウを非表示にし、target を表示する。
    /// 双方向遷移を対称的に:
    ///  - target の Closing で親のサイズ/位置/状態を target から同期
    ///  - target の Closed で親を見えない状態で show → 位置補正 → 表示
    /// </summary>
    public static void HideOwnerAndShow(
        Window owner, Window window,
        Func<bool>? shouldShowOwner = null)
    {
        // 表示前に target を owner に合わせる。Normal 状態だと Windows 11 では
        // 枠黒 → 自動最大化の二段処理が走り、最小化 → 次回開で最大化再現できない事象が出る。
        // Maximized / FullScreen は Show 前に適用すれば OS が目標状態で直接描画する。
        window.WindowState = owner.WindowState;
        // Position and size are copied after the state so that a Normal window opens where the
        // owner was and at the owner's size.
        window.Position = owner.Position;
        window.Width = owner.Width;
        window.Height = owner.Height;

        // ─ target が閉じる前に、target の最終状態を owner へ反映しておく ─
        window.Closing += (_, _) =>
        {
            // Runs before the target closes, while its geometry can still be read, so the owner
            // reopens at the size, position and state the user left.
            owner.WindowState = window.WindowState;
            owner.Position = window.Position;
            owner.Width = window.Width;
            owner.Height = window.Height;
        };

        // ─ target が閉じた後:親を見えない状態で表示してから可視化 ─
        // (1) 親を Opacity 0 の状態で Show。
        // (2) Maximized でなければ親の Width/Height/Position を元に戻す。
        // (3) Opacity を 1 に戻す。
        window.Closed += (_, _) =>
        {
            // When the callback returns false, the owner stays hidden and nothing below runs.
            if (shouldShowOwner != null && !shouldShowOwner()) return;

            var ownerPos = owner.Position;
            var ownerW = owner.Width;
            var ownerH = owner.Height;
            bool wasMaximized = owner.WindowState == WindowState.Maximized;

            if (!wasMaximized)
                owner.Position = ownerPos;

            // The owner is shown at zero opacity so that any resizing Show does on its own is
            // never visible.
            owner.Opacity = 0;
            owner.Show();
            // Show は遅延でサイズ決定することがあるので、補正後に widths を念のため再適用。
            if (!wasMaximized)
            {
                owner.Position = ownerPos;
                owner.Width = ownerW;
                owner.Height = ownerH;
            }
            owner.Opacity = 1;

            // 2 回フォーカスを試みて新規起動でも前面に来るようにする。
            WindowActivationHelper.ActivateTwice(owner);
        };

        // The owner is hidden before the target is shown, so only one window is on screen at a
        // time.
        owner.Hide();
        window.Show();
    }
}
