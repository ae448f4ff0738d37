/*
 * Paints compare results behind the text of an AvaloniaEdit view, one visual line at a time. Each
 * line's change type picks a brush from the host's resources. Lines inside the diff block that
 * holds the caret switch to the selected brushes. Character pieces within a line are then filled
 * again with a piece brush. Lines, blocks and caret come from delegates called on every draw, so
 * the renderer keeps no copy of them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using DiffPlex.DiffBuilder.Model;
using GarbeNex.App.Services;

namespace GarbeNex.App.Views.Rendering;

/// <summary>仮想行単位で比較結果を背景色で塗るレンダラ。半分見えている行も色が付く。</summary>
internal sealed class DiffBackgroundRenderer : IBackgroundRenderer
{
    private readonly Control _resourceHost;
    private readonly Func<IReadOnlyList<CompareLine>> _linesProvider;
    /// <summary>現在の差分ブロック（0-indexed 行範囲リスト）を返す。挿入行用。</summary>
    private readonly Func<IReadOnlyList<(int Start, int End)>>? _blocksProvider;
    /// <summary>キャレット位置の行（0-indexed）を返す。挿入行の選択ブロック判定用。</summary>
    private readonly Func<int>? _caretLineProvider;

    public DiffBackgroundRenderer(
        Control resourceHost,
        Func<IReadOnlyList<CompareLine>> linesProvider,
        Func<IReadOnlyList<(int Start, int End)>>? blocksProvider = null,
        Func<int>? caretLineProvider = null)
    {
        _resourceHost = resourceHost;
        _linesProvider = linesProvider;
        _blocksProvider = blocksProvider;
        _caretLineProvider = caretLineProvider;
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // VisualLines must not be read while the view marks them invalid.
        if (!textView.VisualLinesValid) return;
        var lines = _linesProvider();
        if (lines == null || lines.Count == 0) return;

        // Brushes are looked up on every draw, so a resource change shows on the next redraw, and
        // a missing key leaves that brush null.
        var modifiedBg = FindBrush("ModernColorDiffModifiedBg");
        var insertedBg = FindBrush("ModernColorDiffInsertedBg");
        var deletedBg = FindBrush("ModernColorDiffDeletedBg");
        var pieceBg = FindBrush("ModernColorDiffPieceBg");
        var selBlockBg = FindBrush("ModernColorDiffSelectedBg");
        var selPieceBg = FindBrush("ModernColorDiffSelectedPieceBg");

        // 現在のブロック（キャレット行に含まれる差分ブロック）を特定する
        (int Start, int End)? selectedBlock = null;
        var blocks = _blocksProvider?.Invoke();
        if (blocks != null && blocks.Count > 0 && _caretLineProvider != null)
        {
            int caretLine = _caretLineProvider();
            foreach (var blk in blocks)
            {
                if (caretLine >= blk.Start && caretLine <= blk.End)
                {
                    selectedBlock = blk;
                    break;
                }
            }
        }

        foreach (var vl in textView.VisualLines)
        {
            var docLine = vl.FirstDocumentLine;
            int visIdx = docLine.LineNumber - 1;
            if (visIdx < 0 || visIdx >= lines.Count) continue;
            var compareLine = lines[visIdx];

            bool isSelectedBlock = selectedBlock is { } block
                && visIdx >= block.Start && visIdx <= block.End;

            // Imaginary lines are painted like deleted ones, and any other type gets no
            // background.
            var lineBg = compareLine.Type switch
            {
                ChangeType.Modified => modifiedBg,
                ChangeType.Inserted => insertedBg,
                ChangeType.Deleted => deletedBg,
                ChangeType.Imaginary => deletedBg,
                _ => null,
            };
            // The selected brush replaces only an existing diff colour, so unchanged lines inside
            // the block stay unpainted.
            if (isSelectedBlock && lineBg != null && selBlockBg != null)
                lineBg = selBlockBg;
            if (lineBg == null) continue;

            // VisualTop is in document space, and subtracting the scroll offset gives view space,
            // so a half-scrolled line is still filled across the full width.
            double top = vl.VisualTop - textView.VerticalOffset;
            drawingContext.FillRectangle(
                lineBg,
                new Rect(0, top, textView.Bounds.Width, vl.Height));

            var pieceBrush = isSelectedBlock && selPieceBg != null ? selPieceBg : pieceBg;
            if (compareLine.Pieces.Count == 0 || pieceBrush == null) continue;
            foreach (var (s, l) in compareLine.Pieces)
            {
                // Pieces are (start, length) pairs relative to the line start, e.g. line offset
                // 100 with piece (3,4) covers 103 to 107. Empty pieces are skipped, and pieces
                // running past the line end are dropped, not clipped.
                if (l <= 0) continue;

                int start = docLine.Offset + s;
                int end = docLine.Offset + s + l;
                if (end > docLine.EndOffset) continue;
                var seg = new TextSegment { StartOffset = start, Length = l };
                // A wrapped segment can yield several rectangles.
                foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, seg))
                {
                    drawingContext.FillRectangle(pieceBrush, rect);
                }
            }
        }
    }

    /// <summary>
    /// Returns null when the key is missing or the resource is not a brush.
    /// </summary>
    private IBrush? FindBrush(string key) =>
        _resourceHost.TryFindResource(key, out var v) ? v as IBrush : null;
}
