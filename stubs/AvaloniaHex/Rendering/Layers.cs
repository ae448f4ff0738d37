// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the layers drawn over a hex view, the byte lines it shows, and the highlighters that colour single bytes.

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaHex.Document;

namespace AvaloniaHex.Rendering;

/// <summary>A drawing surface covering a <see cref="HexView"/>; pointer input passes through to the view.</summary>
public abstract class Layer : Control
{
    protected Layer()
    {
        IsHitTestVisible = false;
    }

    /// <summary>The view this layer belongs to, or null while it is not part of one.</summary>
    public HexView? HexView { get; internal set; }
}

/// <summary>Fills the header row of the view.</summary>
public class HeaderLayer : Layer
{
    public static readonly StyledProperty<IBrush?> HeaderBackgroundProperty =
        AvaloniaProperty.Register<HeaderLayer, IBrush?>(nameof(HeaderBackground));

    static HeaderLayer()
    {
        AffectsRender<HeaderLayer>(HeaderBackgroundProperty);
    }

    public IBrush? HeaderBackground
    {
        get => GetValue(HeaderBackgroundProperty);
        set => SetValue(HeaderBackgroundProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (HexView is { } view && HeaderBackground is { } brush)
            context.FillRectangle(brush, new Rect(0, 0, Bounds.Width, view.HeaderHeight));
    }
}

/// <summary>One displayed line of the view: the bytes of <see cref="Range"/> as read from the document.</summary>
public sealed class VisualBytesLine
{
    private readonly Dictionary<Column, TextLine?> _textLines = [];
    private readonly bool[]? _invalid;
    private CellStyle[]? _styles;

    internal VisualBytesLine(BitRange range, byte[] data, bool[]? invalid)
    {
        Range = range;
        Data = data;
        _invalid = invalid;
    }

    /// <summary>The document range this line covers.</summary>
    public BitRange Range { get; }

    /// <summary>The bytes of <see cref="Range"/>; bytes outside the document's valid ranges read as 0.</summary>
    public byte[] Data { get; }

    internal bool IsValid(int index) => _invalid is null || !_invalid[index];

    internal void ApplyHighlight(int index, IBrush? foreground, IBrush? background)
    {
        _styles ??= new CellStyle[Data.Length];
        _styles[index] = new CellStyle(true, foreground, background ?? _styles[index].Background);
    }

    /// <summary>True when a highlighter set this byte's text brush (a null brush hides the byte).</summary>
    internal bool TryGetForeground(int index, out IBrush? foreground)
    {
        foreground = _styles?[index].Foreground;
        return _styles is not null && _styles[index].Highlighted;
    }

    internal IBrush? GetBackground(int index) => _styles?[index].Background;

    internal TextLine? GetTextLine(Column column)
    {
        if (!_textLines.TryGetValue(column, out var line))
            _textLines[column] = line = column.CreateTextLine(this);
        return line;
    }

    private readonly record struct CellStyle(bool Highlighted, IBrush? Foreground, IBrush? Background);
}

/// <summary>
/// Colours the bytes for which <see cref="IsHighlighted"/> is true: their text takes <see cref="Foreground"/>
/// (null leaves them blank) and, when set, their cell is filled with <see cref="Background"/>.
/// Add it to <see cref="HexView.LineTransformers"/>.
/// </summary>
public abstract class ByteHighlighter
{
    public IBrush? Foreground { get; set; }

    public IBrush? Background { get; set; }

    protected abstract bool IsHighlighted(HexView hexView, VisualBytesLine line, BitLocation location);

    internal void Transform(HexView hexView, VisualBytesLine line)
    {
        ulong start = line.Range.Start.ByteIndex;
        for (int i = 0; i < line.Data.Length; i++)
        {
            if (IsHighlighted(hexView, line, new BitLocation(start + (ulong)i)))
                line.ApplyHighlight(i, Foreground, Background);
        }
    }
}
