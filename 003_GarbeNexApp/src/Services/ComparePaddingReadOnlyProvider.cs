/*
 * Keeps the padding lines of a diff editor from being edited while leaving the caret and selection
 * free. For each padding line, SetPaddingLines records an anchor at the line's start and a pair of
 * anchors. The pair spans from the end of the line before it to the end of its own line break. The
 * editor calls CanInsert and GetDeletableSegments, which read the anchors' current offsets, so the
 * ranges follow edits elsewhere. GetCurrentPaddingLines turns the start anchors back into
 * zero-based line indexes. Until SetPaddingLines is called, every insertion and deletion is
 * allowed.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace GarbeNex.App.Services;

/// <summary>
/// Diff 余白行は読み取り専用にし、カーソル移動・選択は許可する。
/// 各余白行の開始位置にアンカーを打ち、編集後も現在の余白行位置を求められるようにする。
///
/// 削除時は、余白行の範囲(直前の行末から余白行の改行末尾まで)を除いた区間だけを削除可能とする。
/// </summary>
internal sealed class ComparePaddingReadOnlyProvider : IReadOnlySectionProvider
{
    private readonly List<(TextAnchor Start, TextAnchor End)> _segments = new();
    private readonly List<TextAnchor> _paddingLineStarts = new();
    private TextDocument? _document;

    /// <summary>
    /// 各余白行の開始オフセットに AfterInsertion アンカーを打つ。
    /// また、直前の行末オフセットに BeforeInsertion、
    /// 余白行の改行末尾オフセットに AfterInsertion のアンカーを打ち、読み取り専用範囲とする。
    /// </summary>
    public void SetPaddingLines(TextDocument document, IReadOnlyList<int> paddingLineIndexes)
    {
        _document = document;
        // Earlier anchors are dropped on each call, so only the latest padding indexes are
        // enforced.
        _segments.Clear();
        _paddingLineStarts.Clear();

        foreach (var lineIndex in paddingLineIndexes)
        {
            // Indexes are zero-based; out-of-range ones are skipped.
            if (lineIndex < 0 || lineIndex >= document.LineCount)
                continue;

            var displayLine = document.GetLineByNumber(lineIndex + 1);
            var paddingLineStart = document.CreateAnchor(displayLine.Offset);
            paddingLineStart.MovementType = AnchorMovementType.AfterInsertion;
            _paddingLineStarts.Add(paddingLineStart);

            var lineStart = displayLine.Offset;
            // Starting at the previous line's end takes in the break before the padding line: in
            // "a\n\nb" with padding index 1, the range is offsets 1 to 3. A first line has no
            // previous line, so its range starts at its own offset.
            if (displayLine.PreviousLine is { } previousLine)
                lineStart = previousLine.EndOffset;
            var lineEnd = displayLine.EndOffset + displayLine.DelimiterLength;

            var start = document.CreateAnchor(lineStart);
            start.MovementType = AnchorMovementType.BeforeInsertion;
            var end = document.CreateAnchor(lineEnd);
            end.MovementType = AnchorMovementType.AfterInsertion;
            _segments.Add((start, end));
        }
    }

    public IReadOnlyList<int> GetCurrentPaddingLines()
    {
        if (_document is not { } document)
            return [];

        var result = new List<int>(_paddingLineStarts.Count);
        foreach (var start in _paddingLineStarts)
        {
            // Anchors whose text was deleted are left out, so the result can be shorter than the
            // list that was set.
            if (!start.IsDeleted)
                result.Add(document.GetLineByOffset(start.Offset).LineNumber - 1);
        }

        return result;
    }

    public bool CanInsert(int offset)
    {
        if (_document is not { } document)
            return true;

        foreach (var (start, end) in _segments)
        {
            if (start.IsDeleted || end.IsDeleted)
                continue;

            var rangeStart = start.Offset;
            var rangeEnd = end.Offset;
            // 余白行の範囲内への挿入は許可しない。
            if (offset > rangeStart && offset < rangeEnd)
                return false;
            // 文書の先頭・末尾に接する余白範囲の境界への挿入も禁止。
            if (offset == rangeStart && rangeStart == 0)
                return false;
            // The >= test covers a range that reaches the document end, which is the case when the
            // padding line is last.
            if (offset == rangeEnd && rangeEnd >= document.TextLength)
                return false;
        }

        return true;
    }

    public IEnumerable<ISegment> GetDeletableSegments(ISegment segment)
    {
        if (_document is null || _segments.Count == 0)
        {
            yield return segment;
            yield break;
        }

        // Ranges are visited in start order and clipped to the request, and each gap before a
        // range is yielded; in "a\n\nb", deleting offsets 0 to 4 yields 0–1 and 3–4.
        var position = segment.Offset;
        var end = segment.EndOffset;
        foreach (var entry in _segments.Where(t => !t.Start.IsDeleted && !t.End.IsDeleted).OrderBy(t => t.Start.Offset))
        {
            var paddingStart = Math.Max(entry.Start.Offset, segment.Offset);
            var paddingEnd = Math.Min(entry.End.Offset, end);
            if (paddingEnd <= position || paddingStart >= end)
                continue;

            // 余白範囲より前の区間は削除可能。
            if (paddingStart > position)
                yield return new TextSegment { StartOffset = position, Length = paddingStart - position };
            // Max keeps the position from moving back when ranges overlap.
            position = Math.Max(position, paddingEnd);
        }

        if (position < end)
            yield return new TextSegment { StartOffset = position, Length = end - position };
    }
}
