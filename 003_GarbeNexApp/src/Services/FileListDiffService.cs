using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace GarbeNex.App.Services;

/// <summary>
/// One rendered row in a file-compare pane. `RealLineNo` is null on a
/// padding row (the other pane has a line the aligned pane does not).
/// </summary>
internal sealed record CompareLine(
    int? RealLineNo,
    string Text,
    ChangeType Type,
    IReadOnlyList<(int Offset, int Length)> Pieces,
    bool IsPadding);

/// <summary>Both panes of a text compare, aligned row-for-row.</summary>
internal sealed record CompareModel(
    IReadOnlyList<CompareLine> Left,
    IReadOnlyList<CompareLine> Right);

/// <summary>Half-open `[Offset, Offset+Length)` byte range.</summary>
internal readonly record struct BinaryRange(long Offset, long Length);

/// <summary>
/// A byte-level comparison of two files. Bytes are compared positionally
/// over the common prefix; what follows the shorter file is its length
/// delta, recorded separately rather than reported as a modified range.
/// `ModifiedRanges` therefore cover only the common prefix and have no tail.
/// </summary>
internal sealed record BinaryCompareModel(
    IReadOnlyList<BinaryRange> ModifiedRanges,
    long LeftLength,
    long RightLength) {
    /// <summary>
    /// Only bytes below CommonLength are compared; a file's tail is whatever lies past it.
    /// </summary>
    public long CommonLength => Math.Min(LeftLength, RightLength);
    /// <summary>
    /// The two tail flags are never both true, and both are false when the lengths are equal.
    /// </summary>
    public bool LeftHasTail => LeftLength > RightLength;
    public bool RightHasTail => RightLength > LeftLength;
}

/// <summary>
/// Pure diff logic for the comparison dialog, kept free of any UI type so it
/// is unit-testable. Text comparison wraps DiffPlex's side-by-side model;
/// binary comparison is a positional byte scan.
/// </summary>
internal static class FileDiffService {
    /// <summary>
    /// Side-by-side model of the two texts. DiffPlex's `NewText` is the
    /// left pane and `OldText` the right, so the builder receives
    /// (right, left) in that order. Padding rows (`ChangeType.Imaginary`)
    /// are kept and flagged so the panes stay row-aligned.
    /// </summary>
    public static CompareModel BuildText(string leftText, string rightText) {
        // The old text goes first and the new text second, so passing (right, left) makes NewText
        // the left pane; swapping them would mirror the panes.
        SideBySideDiffModel model = new SideBySideDiffBuilder(new Differ())
            .BuildDiffModel(rightText ?? string.Empty, leftText ?? string.Empty);

        IReadOnlyList<CompareLine> left = ConvertPane(model.NewText);
        IReadOnlyList<CompareLine> right = ConvertPane(model.OldText);
        return new CompareModel(left, right);
    }

    private static IReadOnlyList<CompareLine> ConvertPane(DiffPaneModel pane) {
        List<CompareLine> converted = new(pane.Lines.Count);
        foreach (DiffPiece line in pane.Lines) {
            // Imaginary rows keep their place so both panes have the same row count; their
            // Position is the null line number.
            bool isPadding = line.Type == ChangeType.Imaginary;
            converted.Add(new CompareLine(
                line.Position,
                line.Text ?? string.Empty,
                line.Type,
                line.Type == ChangeType.Modified
                    ? BuildPieces(line.SubPieces)
                    : Array.Empty<(int, int)>(),
                isPadding));
        }
        return converted;
    }

    /// <summary>
    /// The `SubPieces` of a modified line partition its text into
    /// `[Unchanged, Deleted, Inserted]` runs; only the non-`Unchanged` runs are
    /// highlight ranges, as `[Offset, Length)` over the line text. Offsets
    /// count UTF-16 code units, matching the line text's string indices.
    /// </summary>
    private static IReadOnlyList<(int Offset, int Length)> BuildPieces(
        List<DiffPiece>? subPieces) {
        if (subPieces is null || subPieces.Count == 0) {
            return Array.Empty<(int, int)>();
        }

        // Adjacent Deleted and Inserted runs merge into one range. For example, pieces "ab"
        // (Unchanged), "c" (Deleted), "d" (Inserted) and "e" (Unchanged) give the single range (2,
        // 2).
        List<(int Offset, int Length)> pieces = new();
        int offset = 0;
        int start = -1;
        int length = 0;
        foreach (DiffPiece piece in subPieces) {
            int pieceLength = piece.Text?.Length ?? 0;
            // Deleted and Inserted are both a highlight: the left pane carries
            // deletions and the right pane insertions, while every Unchanged
            // run is skipped, so one scan serves both panes correctly.
            bool isChange = piece.Type != ChangeType.Unchanged && pieceLength > 0;

            if (isChange) {
                if (start < 0) {
                    start = offset;
                    length = 0;
                }
                length += pieceLength;
            }
            else if (start >= 0) {
                pieces.Add((start, length));
                start = -1;
            }

            // The offset advances past every piece, including Unchanged ones, so ranges stay in
            // line-text indices.
            offset += pieceLength;
        }

        // A change run that reaches the end of the line is still open here and must be flushed.
        if (start >= 0) {
            pieces.Add((start, length));
        }
        return pieces;
    }

    /// <summary>Positional byte comparison over the common prefix.</summary>
    public static BinaryCompareModel BuildBinary(
        ReadOnlySpan<byte> left,
        ReadOnlySpan<byte> right) {
        List<BinaryRange> ranges = new();
        // Bytes past the shorter length are never scanned, so tails never become ranges.
        long common = Math.Min(left.Length, right.Length);
        long rangeStart = -1;

        for (long index = 0; index < common; index++) {
            // The index stays below the length of a span, so the int cast cannot truncate.
            bool differs = left[(int)index] != right[(int)index];
            if (differs) {
                if (rangeStart < 0) {
                    rangeStart = index;
                }
            }
            else if (rangeStart >= 0) {
                // The range ends at the first equal byte. For example, differences at bytes 3 and
                // 4 with byte 5 equal give (3, 2).
                ranges.Add(new BinaryRange(rangeStart, index - rangeStart));
                rangeStart = -1;
            }
        }
        if (rangeStart >= 0) {
            // A run still open at the end of the common prefix is closed at `common`, not at
            // either file's full length.
            ranges.Add(new BinaryRange(rangeStart, common - rangeStart));
        }

        return new BinaryCompareModel(ranges, left.Length, right.Length);
    }
}
