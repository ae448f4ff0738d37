// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the hex editor control: a scrollable HexView with its columns, a caret moved by keys and pointer, and
// overwriting of bytes by typing hex digits into a writable document.

using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using AvaloniaHex.Document;
using AvaloniaHex.Editing;
using AvaloniaHex.Rendering;

namespace AvaloniaHex;

/// <summary>Shows an <see cref="IBinaryDocument"/> in a scrollable <see cref="Rendering.HexView"/> and edits it.</summary>
public class HexEditor : TemplatedControl
{
    private bool _selecting;

    public HexEditor()
    {
        HexView = new HexView();
        Focusable = true;
        Template = new FuncControlTemplate<HexEditor>((editor, _) =>
        {
            // A re-applied template takes the view over from the previous scroll viewer.
            if (editor.HexView.Parent is ScrollViewer previous)
                previous.Content = null;
            var scrollViewer = new ScrollViewer
            {
                Content = editor.HexView,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            var border = new Border { Child = scrollViewer };
            border.Bind(Border.BackgroundProperty, editor.GetObservable(BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, editor.GetObservable(BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, editor.GetObservable(BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, editor.GetObservable(CornerRadiusProperty));
            border.Bind(Decorator.PaddingProperty, editor.GetObservable(PaddingProperty));
            return border;
        });
    }

    public HexView HexView { get; }

    /// <summary>The columns shown, left to right (offset, hex, text …).</summary>
    public ObservableCollection<Column> Columns => HexView.Columns;

    public IBinaryDocument? Document
    {
        get => HexView.Document;
        set => HexView.Document = value;
    }

    public Caret Caret => HexView.Caret;

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        HexView.IsCaretVisible = true;
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        HexView.IsCaretVisible = false;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(HexView);
        if (!point.Properties.IsLeftButtonPressed || !new Rect(HexView.Bounds.Size).Contains(point.Position))
            return;

        Focus();
        if (HexView.TryHitTest(point.Position, out var column, out ulong index, out int nibble))
        {
            Caret.Column = column;
            Caret.MoveTo(index, nibble, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            _selecting = true;
            e.Pointer.Capture(this);
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_selecting && HexView.TryHitTest(e.GetPosition(HexView), out _, out ulong index, out int nibble)
            && index != Caret.Index)
        {
            Caret.MoveTo(index, nibble, extendSelection: true);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_selecting)
        {
            _selecting = false;
            e.Pointer.Capture(null);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Document is not { Length: > 0 } document)
            return;

        if (e.Key == Key.Insert)
        {
            Caret.Mode = Caret.Mode == EditingMode.Overwrite ? EditingMode.Insert : EditingMode.Overwrite;
            e.Handled = true;
            return;
        }

        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool jump = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool hexDigits = Caret.PrimaryColumn is HexColumn && !shift;
        ulong bytesPerLine = (ulong)Math.Max(1, HexView.ActualBytesPerLine);
        ulong page = bytesPerLine * (ulong)Math.Max(1, HexView.Viewport.Height);
        ulong last = document.Length - 1;
        ulong index = Caret.Index;
        int nibble = Caret.Nibble;

        switch (e.Key)
        {
            case Key.Left when hexDigits && nibble == 1:
                nibble = 0;
                break;
            case Key.Left when index > 0:
                index--;
                nibble = hexDigits ? 1 : 0;
                break;
            case Key.Right when hexDigits && nibble == 0:
                nibble = 1;
                break;
            case Key.Right when index < last:
                index++;
                nibble = 0;
                break;
            case Key.Up when index >= bytesPerLine:
                index -= bytesPerLine;
                break;
            case Key.Down when last - index >= bytesPerLine:
                index += bytesPerLine;
                break;
            case Key.PageUp:
                index = index >= page ? index - page : index % bytesPerLine;
                break;
            case Key.PageDown:
                index = last - index >= page ? index + page : last;
                break;
            case Key.Home:
                index = jump ? 0 : index - index % bytesPerLine;
                nibble = 0;
                break;
            case Key.End:
                index = jump ? last : Math.Min(index - index % bytesPerLine + bytesPerLine - 1, last);
                nibble = 0;
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down:
                break;
            default:
                return;
        }

        Caret.MoveTo(index, nibble, shift);
        e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (e.Handled || string.IsNullOrEmpty(e.Text) || Caret.PrimaryColumn is not HexColumn
            || Document is not { IsReadOnly: false, Length: > 0 } document)
        {
            return;
        }

        foreach (char c in e.Text)
        {
            if (!Uri.IsHexDigit(c))
                continue;
            WriteDigit(document, (byte)Convert.ToInt32(c.ToString(), 16));
            e.Handled = true;
        }
    }

    /// <summary>Writes one hex digit at the caret and moves the caret to the next digit.</summary>
    private void WriteDigit(IBinaryDocument document, byte digit)
    {
        ulong index = Caret.Index;
        int nibble = Caret.Nibble;
        var buffer = new byte[1];

        if (Caret.Mode == EditingMode.Insert && nibble == 0 && document.CanInsert)
        {
            buffer[0] = (byte)(digit << 4);
            document.InsertBytes(index, buffer);
        }
        else
        {
            document.ReadBytes(index, buffer);
            buffer[0] = nibble == 0
                ? (byte)((digit << 4) | (buffer[0] & 0x0F))
                : (byte)((buffer[0] & 0xF0) | digit);
            document.WriteBytes(index, buffer);
        }

        if (nibble == 0)
            Caret.MoveTo(index, 1, extendSelection: false);
        else
            Caret.MoveTo(Math.Min(index + 1, document.Length - 1), index + 1 < document.Length ? 0 : 1, extendSelection: false);
    }
}
