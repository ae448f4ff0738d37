// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the caret and its editing mode, and the layers that draw the selection and the caret.

using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;

namespace AvaloniaHex.Editing;

/// <summary>How typed hex digits change the document.</summary>
public enum EditingMode
{
    /// <summary>Typed digits replace the digits under the caret.</summary>
    Overwrite,

    /// <summary>A digit typed at a byte's start inserts a new byte, where the document allows insertion.</summary>
    Insert,
}

/// <summary>The editing position of a hex view: a byte, the half-byte within it, and a selection anchor.</summary>
public sealed class Caret
{
    private readonly HexView _view;
    private EditingMode _mode = EditingMode.Overwrite;

    internal Caret(HexView view)
    {
        _view = view;
    }

    public EditingMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            _view.InvalidateLayers();
        }
    }

    internal ulong Index { get; private set; }

    /// <summary>0 for the high hex digit of the byte, 1 for the low one.</summary>
    internal int Nibble { get; private set; }

    /// <summary>Where a selection started, or null when nothing is selected.</summary>
    internal ulong? Anchor { get; private set; }

    /// <summary>The column the caret was last placed in.</summary>
    internal Column? Column { get; set; }

    /// <summary>The column typing goes to: the last one clicked, else the first hex column.</summary>
    internal Column? PrimaryColumn
        => Column is not null && _view.Columns.Contains(Column) && Column.HasCells
            ? Column
            : _view.Columns.OfType<HexColumn>().FirstOrDefault() ?? _view.Columns.FirstOrDefault(c => c.HasCells);

    internal BitRange Selection
        => Anchor is { } anchor ? new BitRange(Math.Min(anchor, Index), Math.Max(anchor, Index) + 1) : default;

    internal void MoveTo(ulong index, int nibble, bool extendSelection)
    {
        ulong length = _view.Document?.Length ?? 0;
        if (length == 0)
        {
            Reset();
            return;
        }
        if (extendSelection)
            Anchor ??= Index;
        else
            Anchor = null;
        Index = Math.Min(index, length - 1);
        Nibble = nibble;
        _view.EnsureVisible(Index);
        _view.InvalidateLayers();
    }

    internal void Reset()
    {
        Index = 0;
        Nibble = 0;
        Anchor = null;
    }
}

/// <summary>
/// Draws the selected bytes: in the caret's column with the primary brushes, in the other byte columns with the
/// secondary ones. Without a selection, while the editor has focus, the caret's byte is marked in the other columns.
/// </summary>
public class SelectionLayer : Layer
{
    public static readonly StyledProperty<IBrush?> PrimarySelectionBackgroundProperty =
        AvaloniaProperty.Register<SelectionLayer, IBrush?>(nameof(PrimarySelectionBackground),
            new ImmutableSolidColorBrush(Color.FromArgb(0x66, 0x33, 0x99, 0xFF)));

    public static readonly StyledProperty<IPen?> PrimarySelectionBorderProperty =
        AvaloniaProperty.Register<SelectionLayer, IPen?>(nameof(PrimarySelectionBorder),
            new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF))));

    public static readonly StyledProperty<IBrush?> SecondarySelectionBackgroundProperty =
        AvaloniaProperty.Register<SelectionLayer, IBrush?>(nameof(SecondarySelectionBackground),
            new ImmutableSolidColorBrush(Color.FromArgb(0x33, 0x33, 0x99, 0xFF)));

    public static readonly StyledProperty<IPen?> SecondarySelectionBorderProperty =
        AvaloniaProperty.Register<SelectionLayer, IPen?>(nameof(SecondarySelectionBorder),
            new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(0x99, 0x33, 0x99, 0xFF))));

    static SelectionLayer()
    {
        AffectsRender<SelectionLayer>(PrimarySelectionBackgroundProperty, PrimarySelectionBorderProperty,
            SecondarySelectionBackgroundProperty, SecondarySelectionBorderProperty);
    }

    public IBrush? PrimarySelectionBackground
    {
        get => GetValue(PrimarySelectionBackgroundProperty);
        set => SetValue(PrimarySelectionBackgroundProperty, value);
    }

    public IPen? PrimarySelectionBorder
    {
        get => GetValue(PrimarySelectionBorderProperty);
        set => SetValue(PrimarySelectionBorderProperty, value);
    }

    public IBrush? SecondarySelectionBackground
    {
        get => GetValue(SecondarySelectionBackgroundProperty);
        set => SetValue(SecondarySelectionBackgroundProperty, value);
    }

    public IPen? SecondarySelectionBorder
    {
        get => GetValue(SecondarySelectionBorderProperty);
        set => SetValue(SecondarySelectionBorderProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (HexView is not { Document: not null } view)
            return;

        var caret = view.Caret;
        var selection = caret.Selection;
        bool markCaretOnly = selection.IsEmpty;
        if (markCaretOnly && !view.IsCaretVisible)
            return;
        if (markCaretOnly)
            selection = new BitRange(caret.Index, caret.Index + 1);
        var primary = caret.PrimaryColumn;
        var lines = view.VisualLines;

        foreach (var column in view.CellColumns)
        {
            bool isPrimary = column == primary;
            if (markCaretOnly && isPrimary)
                continue;
            var brush = isPrimary ? PrimarySelectionBackground : SecondarySelectionBackground;
            var pen = isPrimary ? PrimarySelectionBorder : SecondarySelectionBorder;
            double left = view.GetColumnLeft(column);

            for (int i = 0; i < lines.Count; i++)
            {
                var range = lines[i].Range;
                ulong start = Math.Max(selection.Start.ByteIndex, range.Start.ByteIndex);
                ulong end = Math.Min(selection.End.ByteIndex, range.End.ByteIndex);
                if (start >= end)
                    continue;
                var first = column.GetCellBounds((int)(start - range.Start.ByteIndex));
                var last = column.GetCellBounds((int)(end - 1 - range.Start.ByteIndex));
                double top = view.HeaderHeight + i * view.LineHeight;
                context.DrawRectangle(brush, pen,
                    new Rect(left + first.X, top, last.Right - first.X, view.LineHeight));
            }
        }
    }
}

/// <summary>Draws the caret in its column while the editor has focus: a bar under the digit when overwriting,
/// a line before it when inserting.</summary>
internal sealed class CaretLayer : Layer
{
    public CaretLayer()
    {
        ZIndex = 2;
    }

    public override void Render(DrawingContext context)
    {
        if (HexView is not { IsCaretVisible: true, Document: { Length: > 0 } } view || view.ActualBytesPerLine <= 0)
            return;
        var caret = view.Caret;
        if (caret.PrimaryColumn is not { } column)
            return;

        ulong bytesPerLine = (ulong)view.ActualBytesPerLine;
        long row = (long)(caret.Index / bytesPerLine) - (long)Math.Floor(view.ScrollOffset.Y);
        if (row < 0 || row >= view.VisualLines.Count)
            return;

        var cell = column.GetCaretBounds((int)(caret.Index % bytesPerLine), caret.Nibble)
            .Translate(new Vector(view.GetColumnLeft(column), view.HeaderHeight + row * view.LineHeight));
        var brush = column.Foreground ?? view.GetValue(TextElement.ForegroundProperty) ?? Brushes.Black;
        var bar = caret.Mode == EditingMode.Overwrite
            ? new Rect(cell.X, cell.Bottom - 2, cell.Width, 2)
            : new Rect(cell.X - 1, cell.Y, 2, cell.Height);
        context.FillRectangle(brush, bar);
    }
}
