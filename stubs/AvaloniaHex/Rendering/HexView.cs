// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the view that lays a binary document out in lines of bytes, draws its columns and layers, and scrolls by line.

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaHex.Document;
using AvaloniaHex.Editing;

namespace AvaloniaHex.Rendering;

/// <summary>
/// Shows a document as lines of <see cref="ActualBytesPerLine"/> bytes under a header row, one
/// <see cref="Column"/> beside the other. It scrolls logically: the vertical offset, extent and viewport are
/// counted in lines, the horizontal ones in pixels.
/// </summary>
public class HexView : Control, ILogicalScrollable
{
    public static readonly StyledProperty<FontFamily> FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner<HexView>();

    public static readonly StyledProperty<double> FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner<HexView>();

    private readonly List<VisualBytesLine> _visualLines = [];
    private readonly List<Layer> _children = [];
    private readonly Dictionary<Column, double> _columnLeft = [];
    private IBinaryDocument? _document;
    private int? _bytesPerLine;
    private bool _linesValid;
    private int _lineCapacity;
    private double _contentWidth;
    private Size _extent;
    private Size _viewport;
    private Vector _offset;
    private bool _isCaretVisible;

    public HexView()
    {
        ClipToBounds = true;
        Caret = new Caret(this);
        Columns.CollectionChanged += OnColumnsChanged;
        Layers.CollectionChanged += (_, _) => SyncChildren();
        LineTransformers.CollectionChanged += (_, _) => InvalidateVisualLines();
        Layers.Add(new HeaderLayer());
        Layers.Add(new SelectionLayer());
        Layers.Add(new CaretLayer());
    }

    public event EventHandler? ScrollInvalidated;

    public ObservableCollection<Column> Columns { get; } = [];

    public ObservableCollection<Layer> Layers { get; } = [];

    /// <summary>Highlighters applied to every line when it is built.</summary>
    public ObservableCollection<ByteHighlighter> LineTransformers { get; } = [];

    public FontFamily FontFamily
    {
        get => GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    public double FontSize
    {
        get => GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public IBinaryDocument? Document
    {
        get => _document;
        set
        {
            if (ReferenceEquals(_document, value))
                return;
            if (_document is not null)
                _document.Changed -= OnDocumentChanged;
            _document = value;
            if (_document is not null)
                _document.Changed += OnDocumentChanged;
            Caret.Reset();
            _offset = default;
            UpdateExtent();
            InvalidateVisualLines();
            RaiseScrollInvalidated(EventArgs.Empty);
        }
    }

    /// <summary>Bytes per line; null fits as many as the width allows.</summary>
    public int? BytesPerLine
    {
        get => _bytesPerLine;
        set
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), "A line holds at least one byte.");
            _bytesPerLine = value;
            if (value is int count)
                ActualBytesPerLine = count;
            UpdateExtent();
            InvalidateVisualLines();
        }
    }

    /// <summary>The bytes per line in use; 0 until a width is known when <see cref="BytesPerLine"/> is null.</summary>
    public int ActualBytesPerLine { get; private set; }

    /// <summary>The visible area: the width in pixels and the number of whole lines.</summary>
    public Size Viewport => _viewport;

    /// <summary>The scroll position: X in pixels, Y as the index of the first visible line.</summary>
    public Vector ScrollOffset
    {
        get => _offset;
        set => SetOffset(value);
    }

    internal Caret Caret { get; }

    internal double LineHeight { get; private set; }

    internal double HeaderHeight { get; private set; }

    internal Typeface Typeface => new(FontFamily);

    internal bool IsCaretVisible
    {
        get => _isCaretVisible;
        set
        {
            _isCaretVisible = value;
            InvalidateLayers();
        }
    }

    /// <summary>The lines currently in view, built on first use after an invalidation.</summary>
    internal IReadOnlyList<VisualBytesLine> VisualLines
    {
        get
        {
            if (!_linesValid)
                BuildVisualLines();
            return _visualLines;
        }
    }

    /// <summary>Drops the built lines so they are read, highlighted and formatted again, and redraws.</summary>
    public void InvalidateVisualLines()
    {
        _linesValid = false;
        InvalidateMeasure();
        InvalidateLayers();
    }

    internal void InvalidateLayers()
    {
        InvalidateVisual();
        foreach (var child in _children)
            child.InvalidateVisual();
    }

    internal IEnumerable<Column> CellColumns => Columns.Where(c => c.HasCells && _columnLeft.ContainsKey(c));

    /// <summary>The left edge of a column in view coordinates (after horizontal scrolling).</summary>
    internal double GetColumnLeft(Column column)
        => _columnLeft.TryGetValue(column, out double left) ? left - _offset.X : 0;

    internal void EnsureVisible(ulong byteIndex)
    {
        if (ActualBytesPerLine <= 0)
            return;
        double line = byteIndex / (ulong)ActualBytesPerLine;
        double top = Math.Floor(_offset.Y);
        if (line < top)
            top = line;
        else if (_viewport.Height >= 1 && line >= top + _viewport.Height)
            top = line - _viewport.Height + 1;
        SetOffset(new Vector(_offset.X, top));
    }

    /// <summary>Finds the byte under a point of the view, in the nearest column that has byte cells.</summary>
    internal bool TryHitTest(Point point, out Column? column, out ulong byteIndex, out int nibble)
    {
        column = null;
        byteIndex = 0;
        nibble = 0;
        if (_document is not { Length: > 0 } document || ActualBytesPerLine <= 0 || LineHeight <= 0)
            return false;

        double best = double.MaxValue;
        foreach (var candidate in CellColumns)
        {
            double left = GetColumnLeft(candidate);
            double right = left + candidate.MinimumSize.Width;
            double distance = point.X < left ? left - point.X : point.X > right ? point.X - right : 0;
            if (distance < best)
            {
                best = distance;
                column = candidate;
            }
        }
        if (column is null)
            return false;

        int row = (int)Math.Floor((point.Y - HeaderHeight) / LineHeight);
        row = Math.Clamp(row, 0, Math.Max(0, _lineCapacity - 1));
        (int cell, nibble) = column.HitTestCell(point.X - GetColumnLeft(column));
        ulong line = (ulong)Math.Floor(_offset.Y) + (ulong)row;
        byteIndex = Math.Min(line * (ulong)ActualBytesPerLine + (ulong)cell, document.Length - 1);
        return true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == FontFamilyProperty || change.Property == FontSizeProperty)
        {
            foreach (var column in Columns)
                column.ResetTextRunProperties();
            InvalidateVisualLines();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        ActualBytesPerLine = _bytesPerLine ?? FitBytesPerLine(availableSize.Width);
        MeasureColumns();
        foreach (var child in _children)
            child.Measure(availableSize);
        UpdateExtent();

        double width = double.IsInfinity(availableSize.Width) ? _contentWidth : availableSize.Width;
        double height = double.IsInfinity(availableSize.Height)
            ? HeaderHeight + _extent.Height * LineHeight
            : availableSize.Height;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double rows = LineHeight > 0 ? Math.Max(0, (finalSize.Height - HeaderHeight) / LineHeight) : 0;
        int capacity = (int)Math.Ceiling(rows);
        if (capacity != _lineCapacity)
        {
            _lineCapacity = capacity;
            _linesValid = false;
        }

        bool changed = false;
        var viewport = new Size(finalSize.Width, Math.Floor(rows));
        if (viewport != _viewport)
        {
            _viewport = viewport;
            changed = true;
        }
        changed |= UpdateExtent();
        var offset = CoerceOffset(_offset);
        if (offset != _offset)
        {
            _linesValid &= Math.Floor(offset.Y) == Math.Floor(_offset.Y);
            _offset = offset;
            changed = true;
        }

        double gap = ColumnGap;
        foreach (var column in Columns)
        {
            column.Arrange(_columnLeft.TryGetValue(column, out double left)
                ? new Rect(left - _offset.X, 0, column.MinimumSize.Width + gap, finalSize.Height)
                : default);
        }
        foreach (var layer in Layers)
            layer.Arrange(new Rect(finalSize));

        if (changed)
            RaiseScrollInvalidated(EventArgs.Empty);
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        // A transparent fill makes the whole view hit-testable for the pointer.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        // Highlight backgrounds go below the selection and the text.
        var lines = VisualLines;
        foreach (var column in CellColumns)
        {
            double left = GetColumnLeft(column);
            for (int i = 0; i < lines.Count; i++)
            {
                double top = HeaderHeight + i * LineHeight;
                for (int b = 0; b < lines[i].Data.Length; b++)
                {
                    if (lines[i].GetBackground(b) is { } brush)
                        context.FillRectangle(brush, column.GetCellBounds(b).Translate(new Vector(left, top)));
                }
            }
        }
    }

    private double ColumnGap => Math.Round(FontSize);

    private void MeasureColumns()
    {
        _columnLeft.Clear();
        double x = 0;
        double lineHeight = 0;
        double gap = ColumnGap;
        foreach (var column in Columns)
        {
            if (!column.IsVisible)
                continue;
            column.Measure();
            _columnLeft[column] = x;
            x += column.MinimumSize.Width + gap;
            lineHeight = Math.Max(lineHeight, column.MinimumSize.Height);
        }
        _contentWidth = Math.Max(0, x - gap);
        if (lineHeight <= 0)
            lineHeight = Math.Ceiling(FontSize * 1.35);
        LineHeight = lineHeight;
        HeaderHeight = lineHeight;
    }

    private int FitBytesPerLine(double width)
    {
        if (double.IsInfinity(width) || double.IsNaN(width))
            return 16;
        int lo = 1, hi = 64;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            ActualBytesPerLine = mid;
            MeasureColumns();
            if (_contentWidth <= width)
                lo = mid;
            else
                hi = mid - 1;
        }
        return lo;
    }

    private bool UpdateExtent()
    {
        double lines = 0;
        if (_document is not null && ActualBytesPerLine > 0)
            lines = Math.Ceiling(_document.Length / (double)ActualBytesPerLine);
        var extent = new Size(_contentWidth, lines);
        if (extent == _extent)
            return false;
        _extent = extent;
        return true;
    }

    private Vector CoerceOffset(Vector value)
    {
        double x = Math.Clamp(value.X, 0, Math.Max(0, _extent.Width - _viewport.Width));
        double y = Math.Clamp(value.Y, 0, Math.Max(0, _extent.Height - _viewport.Height));
        return new Vector(x, y);
    }

    private void SetOffset(Vector value)
    {
        var offset = CoerceOffset(value);
        if (offset == _offset)
            return;
        if (Math.Floor(offset.Y) != Math.Floor(_offset.Y))
            _linesValid = false;
        _offset = offset;
        InvalidateArrange();
        InvalidateLayers();
        RaiseScrollInvalidated(EventArgs.Empty);
    }

    private void BuildVisualLines()
    {
        _linesValid = true;
        _visualLines.Clear();
        var document = _document;
        int bytesPerLine = ActualBytesPerLine;
        if (document is null || bytesPerLine <= 0)
            return;

        ulong first = (ulong)Math.Floor(_offset.Y);
        for (int i = 0; i < _lineCapacity; i++)
        {
            ulong start = (first + (ulong)i) * (ulong)bytesPerLine;
            if (start >= document.Length)
                break;
            ulong end = Math.Min(start + (ulong)bytesPerLine, document.Length);
            var range = new BitRange(start, end);
            var data = new byte[end - start];
            bool[]? invalid = null;
            if (document.ValidRanges.IsSuperSetOf(range))
            {
                document.ReadBytes(start, data);
            }
            else
            {
                // Only the readable bytes are read; the others are shown as unknown.
                invalid = new bool[data.Length];
                for (int b = 0; b < data.Length; b++)
                {
                    if (document.ValidRanges.Contains(new BitLocation(start + (ulong)b)))
                        document.ReadBytes(start + (ulong)b, data.AsSpan(b, 1));
                    else
                        invalid[b] = true;
                }
            }

            var line = new VisualBytesLine(range, data, invalid);
            foreach (var transformer in LineTransformers)
                transformer.Transform(this, line);
            _visualLines.Add(line);
        }
    }

    private void OnDocumentChanged(object? sender, BinaryDocumentChange change)
    {
        UpdateExtent();
        InvalidateVisualLines();
        RaiseScrollInvalidated(EventArgs.Empty);
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SyncChildren();
        InvalidateVisualLines();
    }

    /// <summary>Makes the layers and columns this view's children, in list order.</summary>
    private void SyncChildren()
    {
        var wanted = Layers.Concat<Layer>(Columns).ToList();
        foreach (var child in _children.Except(wanted).ToList())
        {
            child.HexView = null;
            VisualChildren.Remove(child);
            LogicalChildren.Remove(child);
            _children.Remove(child);
        }
        foreach (var child in wanted.Except(_children).ToList())
        {
            child.HexView = this;
            _children.Add(child);
            LogicalChildren.Add(child);
            VisualChildren.Add(child);
        }
        InvalidateMeasure();
    }

    // ILogicalScrollable: the ScrollViewer around the view reads and sets these.
    bool ILogicalScrollable.IsLogicalScrollEnabled => true;

    public bool CanHorizontallyScroll { get; set; }

    public bool CanVerticallyScroll { get; set; }

    Size IScrollable.Extent => _extent;

    Vector IScrollable.Offset
    {
        get => _offset;
        set => SetOffset(value);
    }

    Size IScrollable.Viewport => _viewport;

    Size ILogicalScrollable.ScrollSize => new(Math.Max(1, ColumnGap), 3);

    Size ILogicalScrollable.PageScrollSize => new(_viewport.Width, Math.Max(1, _viewport.Height));

    bool ILogicalScrollable.BringIntoView(Control target, Rect targetRect) => false;

    Control? ILogicalScrollable.GetControlInDirection(NavigationDirection direction, Control? from) => null;

    public void RaiseScrollInvalidated(EventArgs e) => ScrollInvalidated?.Invoke(this, e);
}
