// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the columns of a hex view (base class, offset column, hex byte column). Each column is one text line per byte line.

using System.Text;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace AvaloniaHex.Rendering;

/// <summary>
/// A column of a <see cref="HexView"/>: it measures itself (<see cref="Measure()"/>, <see cref="MinimumSize"/>)
/// and turns each byte line into one text line (<see cref="CreateTextLine"/>), which it draws below the header.
/// </summary>
public abstract class Column : Layer
{
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<Column, IBrush?>(nameof(Foreground));

    public static readonly StyledProperty<IBrush?> HeaderForegroundProperty =
        AvaloniaProperty.Register<Column, IBrush?>(nameof(HeaderForeground));

    private TextRunProperties? _textRunProperties;
    private TextRunProperties? _headerRunProperties;

    protected Column()
    {
        // Columns draw above the selection and below the caret.
        ZIndex = 1;
        ClipToBounds = true;
    }

    /// <summary>Text brush; when null the view's inherited foreground is used.</summary>
    public IBrush? Foreground
    {
        get => GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>Header text brush; when null the column's text brush is used.</summary>
    public IBrush? HeaderForeground
    {
        get => GetValue(HeaderForegroundProperty);
        set => SetValue(HeaderForegroundProperty, value);
    }

    /// <summary>The size one line of this column needs, as found by the last <see cref="Measure()"/>.</summary>
    public abstract Size MinimumSize { get; }

    /// <summary>Works out <see cref="MinimumSize"/> for the view's current font and bytes per line.</summary>
    public abstract void Measure();

    /// <summary>Builds the text shown for one byte line, or null to show nothing.</summary>
    public abstract TextLine? CreateTextLine(VisualBytesLine line);

    /// <summary>Run properties for this column's text: the view's font with <see cref="Foreground"/>.</summary>
    protected TextRunProperties GetTextRunProperties()
        => _textRunProperties ??= CreateRunProperties(Foreground ?? DefaultForeground);

    internal TextRunProperties GetHeaderRunProperties()
        => _headerRunProperties ??= CreateRunProperties(HeaderForeground ?? Foreground ?? DefaultForeground);

    internal TextRunProperties CreateRunProperties(IBrush? brush)
        => new GenericTextRunProperties(HexView?.Typeface ?? Typeface.Default, HexView?.FontSize ?? 12,
            foregroundBrush: brush);

    private IBrush DefaultForeground => HexView?.GetValue(TextElement.ForegroundProperty) ?? Brushes.Black;

    internal void ResetTextRunProperties()
    {
        _textRunProperties = null;
        _headerRunProperties = null;
    }

    /// <summary>Whether the column shows one cell per byte (selection, caret and highlight backgrounds).</summary>
    internal virtual bool HasCells => true;

    internal virtual string? GetHeaderText() => null;

    /// <summary>The cell of the byte at <paramref name="indexInLine"/>, relative to the column's left edge and the line's top.</summary>
    internal virtual Rect GetCellBounds(int indexInLine)
    {
        double width = CellSlotWidth;
        return new Rect(indexInLine * width, 0, width, HexView?.LineHeight ?? 0);
    }

    internal virtual Rect GetCaretBounds(int indexInLine, int nibble) => GetCellBounds(indexInLine);

    /// <summary>The byte (and for hex cells the half-byte) under <paramref name="x"/>, relative to the column's left edge.</summary>
    internal virtual (int Index, int Nibble) HitTestCell(double x)
    {
        int count = Math.Max(1, HexView?.ActualBytesPerLine ?? 1);
        double width = CellSlotWidth;
        int index = width > 0 ? (int)Math.Floor(x / width) : 0;
        return (Math.Clamp(index, 0, count - 1), 0);
    }

    // A column that lays out its own text gets equal slots per byte across its measured width.
    private double CellSlotWidth => MinimumSize.Width / Math.Max(1, HexView?.ActualBytesPerLine ?? 1);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ForegroundProperty || change.Property == HeaderForegroundProperty)
        {
            ResetTextRunProperties();
            HexView?.InvalidateVisualLines();
        }
    }

    internal static TextLine? FormatText(string text, TextRunProperties properties)
    {
        var source = new RunTextSource();
        source.Add(text, properties);
        return FormatText(source, properties);
    }

    internal static TextLine? FormatText(RunTextSource source, TextRunProperties defaults)
        => TextFormatter.Current.FormatLine(source, 0, double.MaxValue,
            new GenericTextParagraphProperties(defaults, TextAlignment.Left, TextWrapping.NoWrap, 0, 0));

    public override void Render(DrawingContext context)
    {
        var view = HexView;
        if (view is null)
            return;

        if (GetHeaderText() is { Length: > 0 } header && FormatText(header, GetHeaderRunProperties()) is { } headerLine)
            headerLine.Draw(context, new Point(0, (view.HeaderHeight - headerLine.Height) / 2));

        var lines = view.VisualLines;
        double lineHeight = view.LineHeight;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].GetTextLine(this) is not { } textLine)
                continue;
            double top = view.HeaderHeight + i * lineHeight;
            textLine.Draw(context, new Point(0, top + (lineHeight - textLine.Height) / 2));
        }
    }

    /// <summary>A text source made of consecutive runs, each with its own properties.</summary>
    internal sealed class RunTextSource : ITextSource
    {
        private readonly List<(int Start, string Text, TextRunProperties Properties)> _runs = [];
        private int _length;

        public void Add(string text, TextRunProperties properties)
        {
            if (text.Length == 0)
                return;
            _runs.Add((_length, text, properties));
            _length += text.Length;
        }

        public TextRun? GetTextRun(int textSourceIndex)
        {
            foreach (var (start, text, properties) in _runs)
            {
                if (textSourceIndex >= start && textSourceIndex < start + text.Length)
                    return new TextCharacters(text.AsMemory(textSourceIndex - start), properties);
            }
            return null;
        }
    }
}

/// <summary>Shows the document offset of each line's first byte.</summary>
public class OffsetColumn : Column
{
    private Size _minimumSize;
    private bool _isUppercase = true;

    public bool IsUppercase
    {
        get => _isUppercase;
        set
        {
            _isUppercase = value;
            HexView?.InvalidateVisualLines();
        }
    }

    public override Size MinimumSize => _minimumSize;

    internal override bool HasCells => false;

    protected virtual string FormatOffset(ulong offset) => offset.ToString(IsUppercase ? "X8" : "x8");

    public override void Measure()
    {
        var view = HexView;
        if (view is null)
        {
            _minimumSize = default;
            return;
        }

        // The widest label is at least as wide as that of the first or the last line.
        ulong lastLine = 0;
        ulong bytesPerLine = (ulong)Math.Max(1, view.ActualBytesPerLine);
        if (view.Document is { Length: > 0 } document)
            lastLine = (document.Length - 1) / bytesPerLine * bytesPerLine;
        var first = FormatText(FormatOffset(0), GetTextRunProperties());
        var last = FormatText(FormatOffset(lastLine), GetTextRunProperties());
        _minimumSize = new Size(
            Math.Max(first?.WidthIncludingTrailingWhitespace ?? 0, last?.WidthIncludingTrailingWhitespace ?? 0),
            Math.Max(first?.Height ?? 0, last?.Height ?? 0));
    }

    public override TextLine? CreateTextLine(VisualBytesLine line)
        => HexView is null ? null : FormatText(FormatOffset(line.Range.Start.ByteIndex), GetTextRunProperties());
}

/// <summary>Shows each byte as two hex digits, separated by spaces; highlighters may recolour single bytes.</summary>
public class HexColumn : Column
{
    private Size _minimumSize;
    private double _digitWidth;

    public override Size MinimumSize => _minimumSize;

    public override void Measure()
    {
        var view = HexView;
        if (view is null)
        {
            _minimumSize = default;
            _digitWidth = 0;
            return;
        }

        int count = Math.Max(1, view.ActualBytesPerLine);
        var sample = FormatText(string.Join(' ', Enumerable.Repeat("FF", count)), GetTextRunProperties());
        double width = sample?.WidthIncludingTrailingWhitespace ?? 0;
        _digitWidth = width / (3 * count - 1);
        _minimumSize = new Size(width, sample?.Height ?? 0);
    }

    public override TextLine? CreateTextLine(VisualBytesLine line)
    {
        if (HexView is null)
            return null;

        var defaults = GetTextRunProperties();
        var source = new RunTextSource();
        for (int i = 0; i < line.Data.Length; i++)
        {
            if (i > 0)
                source.Add(" ", defaults);
            string digits = line.IsValid(i) ? line.Data[i].ToString("X2") : "??";
            var properties = line.TryGetForeground(i, out var brush)
                ? CreateRunProperties(brush ?? Brushes.Transparent)
                : defaults;
            source.Add(digits, properties);
        }
        return FormatText(source, defaults);
    }

    internal override string? GetHeaderText()
    {
        int count = Math.Max(1, HexView?.ActualBytesPerLine ?? 1);
        var sb = new StringBuilder(count * 3);
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
                sb.Append(' ');
            sb.Append((i & 0xFF).ToString("X2"));
        }
        return sb.ToString();
    }

    internal override Rect GetCellBounds(int indexInLine)
        => new(indexInLine * 3 * _digitWidth, 0, 2 * _digitWidth, HexView?.LineHeight ?? 0);

    internal override Rect GetCaretBounds(int indexInLine, int nibble)
        => new((indexInLine * 3 + nibble) * _digitWidth, 0, _digitWidth, HexView?.LineHeight ?? 0);

    internal override (int Index, int Nibble) HitTestCell(double x)
    {
        int count = Math.Max(1, HexView?.ActualBytesPerLine ?? 1);
        double cell = 3 * _digitWidth;
        if (cell <= 0)
            return (0, 0);
        int index = Math.Clamp((int)Math.Floor(x / cell), 0, count - 1);
        return (index, x - index * cell >= _digitWidth ? 1 : 0);
    }
}
