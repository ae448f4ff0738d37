/*
 * Draws a vertical strip that maps diff ranges and the visible window, both given as 0..1
 * fractions of the total, onto the control's height. It also turns pointer presses and drags into
 * a jump ratio. Callers push data through UpdateMarks and UpdateViewport, which store it and
 * request a redraw that Render then reads. A press sets the dragging flag, moves raise
 * JumpRequested only while it is set, and a release clears it.
 */
using System;
using System.Collections.Generic;

namespace GarbeNex.App.Controls;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// 차이 막대(Diff Location Bar): 차이 구간을 전체 높이에 비율로 표시하고,
/// 현재 화면 창 위치를 드러낸다. 클릭/드래그로 해당 비율 지점 점프.
/// </summary>
internal sealed class DiffLocationBar : Control
{
    // 차이 구간 [start, end) 비율 0..1
    private IReadOnlyList<(double Start, double End)> _marks = Array.Empty<(double, double)>();
    // 현재 화면 창 [top, bottom) 비율
    private (double Top, double Bottom)? _viewport;

    /// <summary>창 비율 0..1로 점프 요청.</summary>
    public event Action<double>? JumpRequested;

    public void UpdateMarks(IReadOnlyList<(double Start, double End)> marks)
    {
        _marks = marks;
        InvalidateVisual();
    }

    public void UpdateViewport(double topRatio, double bottomRatio)
    {
        _viewport = (topRatio, bottomRatio);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var b = Bounds;
        var bg = FindBrush("ModernColorSurfaceAlt") ?? Brushes.Transparent;
        context.FillRectangle(bg, new Rect(0, 0, b.Width, b.Height));

        // 차이 구간 틱
        if (FindBrush("ModernColorDiffPieceBg") is { } markBrush)
        {
            foreach (var (start, end) in _marks)
            {
                var y = start * b.Height;
                // Each mark is at least 3 px tall so a tiny range stays visible: 0.5 to 0.501 on a
                // 400 px bar gives 0.4 px, raised to 3; the next line clips it at the bottom edge.
                var h = Math.Max((end - start) * b.Height, 3);
                context.FillRectangle(markBrush, new Rect(1, y, b.Width - 2, Math.Min(h, b.Height - y)));
            }
        }

        // 현재 화면 창 위치: 반투명 채움 + 테두리, 1px 인셋으로 치수 안에 완전 렌더 보장
        if (_viewport is var (top, bottom))
        {
            var y = top * b.Height;
            var h = Math.Max((bottom - top) * b.Height, 4);
            // The half-pixel offset and 1 px shrink keep the 1 px pen stroke inside the bounds.
            var rect = new Rect(0.5, y + 0.5, b.Width - 1, Math.Min(h, b.Height - y) - 1);
            if (FindBrush("ModernColorPrimary") is ISolidColorBrush primary)
                context.FillRectangle(new SolidColorBrush(primary.Color, 0.18), rect);
            var border = FindBrush("ModernColorPrimary") ?? FindBrush("ModernColorBorderStrong") ?? Brushes.Gray;
            context.DrawRectangle(null, new Pen(border, 1), rect);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _dragging = true;
        RaiseJump(e);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) RaiseJump(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragging = false;
    }

    private bool _dragging;

    private void RaiseJump(PointerEventArgs e)
    {
        var b = Bounds;
        // A zero-height bar would divide by zero, so no jump is raised.
        if (b.Height <= 0) return;
        // A pointer at y 150 on a 300 px bar yields 0.5; dragging above or below the bar clamps to
        // 0 or 1.
        var ratio = Math.Clamp(e.GetPosition(this).Y / b.Height, 0d, 1d);
        JumpRequested?.Invoke(ratio);
    }

    private IBrush? FindBrush(string key)
    {
        return this.TryFindResource(key, out var resource) && resource is IBrush brush ? brush : null;
    }
}
