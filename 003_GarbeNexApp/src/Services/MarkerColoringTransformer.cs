/*
 * Colors marker characters in each rendered line: for every ↵, ↓, ←, full-width space or □ in the
 * line's text, that one-character span gets a bold typeface and a brush built from AppServices'
 * marker colors.
 */
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Document;

namespace GarbeNex.App.Services;

/// <summary>
/// 改行記号(↵↓←) と全角スペース(　・□) を色付きの太字で表示する着色器。
/// </summary>
public sealed class MarkerColoringTransformer : DocumentColorizingTransformer
{
    protected override void ColorizeLine(DocumentLine line)
    {
        if (line is null || CurrentContext is null)
        {
            return;
        }

        // Brushes are rebuilt on every line from the current AppServices colors, so changed colors
        // take effect the next time a line is colorized.
        var brushCrLf        = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(AppServices.MarkerColorCrLf, opacity: 1.0);
        var brushCr          = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(AppServices.MarkerColorCr, opacity: 1.0);
        var brushLf          = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(AppServices.MarkerColorLf, opacity: 1.0);
        var brushFullWidth   = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(AppServices.MarkerColorFullWidthSpace, opacity: 1.0);

        int lineStart = line.Offset;
        var lineText = CurrentContext.Document.GetText(line);

        for (int i = 0; i < lineText.Length; i++)
        {
            char c = lineText[i];

            if (c == '↵' || c == '↓' || c == '←' || c == '　' || c == '□')
            {
                // Line offset plus index gives the document offset, e.g. a line at 100 with the
                // marker at index 4 gives the span 104 to 105.
                int offsetInDoc = lineStart + i;
                // ↵ uses the CRLF color, ↓ the LF color, ← the CR color; full-width space and □
                // share the full-width-space color.
                var brush = c == '↵' ? brushCrLf
                    : c == '↓' ? brushLf
                    : c == '←' ? brushCr
                    : brushFullWidth;

                ChangeLinePart(offsetInDoc, offsetInDoc + 1, element =>
                {
                    // 文字色を置き換え、太字にする
                    element.TextRunProperties.SetForegroundBrush(brush);
                    // Family, style and stretch are kept from the existing typeface; only the
                    // weight changes.
                    var typeface = element.TextRunProperties.Typeface;
                    element.TextRunProperties.SetTypeface(new Avalonia.Media.Typeface(
                        typeface.FontFamily, typeface.Style,
                        Avalonia.Media.FontWeight.Bold, typeface.Stretch));
                });
            }
        }
    }
}
