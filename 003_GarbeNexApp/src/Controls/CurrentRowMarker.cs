/*
 * Draws a filled right-pointing triangle in a left margin of an AvaloniaEdit editor, beside the
 * line that holds the caret. The constructor subscribes to caret moves to redraw and to font-size
 * changes to re-measure, since the marker width follows the font size. OnTextViewChanged moves the
 * visual-line and scroll handlers from the old TextView to the new one, so the marker redraws as
 * lines are laid out or scrolled. Render finds the visual line containing the caret's document
 * line and draws the triangle once, centred on that line's first row.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace GarbeNex.App.Controls;

/// <summary>
/// 本文左の余白に置く現在行の印。キャレットのある行の高さの中央に右向きの三角を描く。
/// 色は <see cref="EditorCoordinateHelper"/> が設定する。
/// </summary>
public sealed class CurrentRowMarker : AbstractMargin
{
    /// <summary>
    /// Read again at every measure and render for the font size and the caret line.
    /// </summary>
    private readonly TextEditor _editor;

    /// <summary>印の色。</summary>
    public Color AccentColor { get; set; } = Color.FromRgb(198, 40, 40);

    public CurrentRowMarker(TextEditor editor)
    {
        // The null check runs before any handler is attached, so a null editor leaves nothing
        // subscribed.
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        editor.TextArea.Caret.PositionChanged += (_, _) => InvalidateVisual();
        editor.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextEditor.FontSizeProperty)
                InvalidateMeasure();
        };
    }

    /// <summary>
    /// A font size of 14 gives 8.4, rounded to 8; a size of 8 gives 4.8, rounded to 5, which the
    /// minimum then raises to 6.
    /// </summary>
    private double MarkerWidth => Math.Max(6, Math.Round(_editor.FontSize * 0.6));

    /// <summary>
    /// Two extra units keep a gap beside the triangle, and the zero height asks for no height of
    /// its own.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(MarkerWidth + 2, 0);

    protected override void OnTextViewChanged(TextView oldTextView, TextView newTextView)
    {
        // The handlers are removed from the old view first, so a replaced view no longer triggers
        // redraws of this margin.
        if (oldTextView is not null)
        {
            oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
            oldTextView.ScrollOffsetChanged -= OnVisualLinesChanged;
        }
        base.OnTextViewChanged(oldTextView, newTextView);
        if (newTextView is not null)
        {
            newTextView.VisualLinesChanged += OnVisualLinesChanged;
            newTextView.ScrollOffsetChanged += OnVisualLinesChanged;
        }
        // The new view has different lines, so the marker is redrawn at once.
        InvalidateVisual();
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        var textView = TextView;
        // Visual lines can be stale during layout, so nothing is drawn until they are valid again.
        if (textView is null || !textView.VisualLinesValid) return;

        int caretLine = _editor.TextArea.Caret.Line;
        foreach (var line in textView.VisualLines)
        {
            // One visual line can cover several document lines, for example a folded section, so
            // the caret line is matched against that whole range.
            if (caretLine < line.FirstDocumentLine.LineNumber || caretLine > line.LastDocumentLine.LineNumber)
                continue;
            // 折り返しで複数段になる行は先頭段に描く。
            double top = line.VisualTop - textView.VerticalOffset;
            // Only the first row's height is used, so a wrapped line keeps a marker of one row's
            // size; a line without text rows falls back to its full height.
            double rowHeight = line.TextLines.Count > 0 ? line.TextLines[0].Height : line.Height;
            // With a marker width of 8 and a row height of 20, the size is min(8, 12) = 8.
            double size = Math.Min(MarkerWidth, rowHeight * 0.6);
            double centerY = top + rowHeight / 2;
            double left = 1;
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // For size 8 the points are (1, centerY−4), (9, centerY) and (1, centerY+4), which
                // form a triangle pointing right.
                ctx.BeginFigure(new Point(left, centerY - size / 2), true);
                ctx.LineTo(new Point(left + size, centerY));
                ctx.LineTo(new Point(left, centerY + size / 2));
                ctx.EndFigure(true);
            }
            context.DrawGeometry(new ImmutableSolidColorBrush(AccentColor), null, geometry);
            // At most one line can hold the caret, so drawing stops after the first match.
            break;
        }
    }
}
