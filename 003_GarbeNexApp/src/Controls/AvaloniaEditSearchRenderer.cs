/*
 * Highlights search matches in an AvaloniaEdit text view by filling background geometry behind the
 * text. SetMatches and Clear replace the match list and the current index. Draw runs when the view
 * repaints: it skips matches outside the visible document range and fills each remaining match
 * with CurrentMatchBrush or MatchBrush. Changing the matches does not redraw by itself, so the
 * caller has to invalidate the view.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using GarbeNex.Core.Engine;

namespace GarbeNex.App.Controls;

/// <summary>
/// AvaloniaEdit 上の検索一致（<see cref="TextMatchRange"/>: 文書オフセットと長さ）を
/// 背景色で強調表示する <see cref="IBackgroundRenderer"/>。
/// </summary>
public sealed class AvaloniaEditSearchRenderer : IBackgroundRenderer
{
    private IReadOnlyList<TextMatchRange> _matches = Array.Empty<TextMatchRange>();
    private int _currentIndex = -1;

    /// <summary>すべての一致の背景色。</summary>
    public IBrush? MatchBrush { get; set; }

    /// <summary>現在の一致（<see cref="SetMatches"/> の currentIndex）の背景色。</summary>
    public IBrush? CurrentMatchBrush { get; set; }

    /// <inheritdoc />
    public KnownLayer Layer => KnownLayer.Background;

    /// <summary>
    /// 一致一覧と現在位置を更新する。<paramref name="currentIndex"/> は
    /// <paramref name="matches"/> 上の 0 始まりのインデックス（該当なしは -1）。
    /// 呼び出し側は描画を無効化すること。
    /// </summary>
    public void SetMatches(IReadOnlyList<TextMatchRange> matches, int currentIndex)
    {
        // A null list becomes an empty array, so Draw can read Count without checking for null.
        _matches = matches ?? Array.Empty<TextMatchRange>();
        _currentIndex = currentIndex;
    }

    /// <summary>一致一覧と現在位置を消去する。</summary>
    public void Clear()
    {
        _matches = Array.Empty<TextMatchRange>();
        _currentIndex = -1;
    }

    /// <inheritdoc />
    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_matches.Count == 0 || !textView.VisualLinesValid || textView.VisualLines.Count == 0)
            return;

        // The visible range runs from the start of the first visual line's document line to the
        // end of the last one.
        int viewStart = textView.VisualLines[0].FirstDocumentLine.Offset;
        int viewEnd = textView.VisualLines[textView.VisualLines.Count - 1].LastDocumentLine.EndOffset;

        for (int i = 0; i < _matches.Count; i++)
        {
            var m = _matches[i];
            // With viewStart 100, a match at Start 90 with Length 10 ends at 100 and is skipped,
            // while Start 95 with Length 10 overlaps and is drawn.
            if (m.Length <= 0 || m.Start + m.Length <= viewStart || m.Start >= viewEnd) continue;

            // Index -1 never equals i, so with no current match every match uses MatchBrush; a
            // null brush leaves that match unpainted.
            var brush = (i == _currentIndex) ? CurrentMatchBrush : MatchBrush;
            if (brush == null) continue;

            var segment = new TextSegment { StartOffset = m.Start, Length = m.Length };
            var builder = new BackgroundGeometryBuilder
            {
                AlignToWholePixels = true,
                CornerRadius = 0,
            };
            builder.AddSegment(textView, segment);
            Geometry? geometry = builder.CreateGeometry();
            if (geometry != null)
                drawingContext.DrawGeometry(brush, null, geometry);
        }
    }
}
