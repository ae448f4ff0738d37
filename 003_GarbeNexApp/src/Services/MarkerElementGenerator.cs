/*
 * Replaces each full-width space with a one-character □ element when ShowFullWidthSpaces is on:
 * GetFirstInterestedOffset scans forward to the next such space, and ConstructElement builds the
 * element at that offset. GetOrAdd reuses an editor's existing instance or registers a new one.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace GarbeNex.App.Services;

/// <summary>
/// 全角スペースを枠文字「□」に置き換えて表示する要素生成器。
/// </summary>
public sealed class MarkerElementGenerator : VisualLineElementGenerator
{
    bool shouldShowLineEndings;

    public bool ShowFullWidthSpaces { get; set; }

    public bool ShowLineEndings
    {
        set { shouldShowLineEndings = value; }
    }

    public override int GetFirstInterestedOffset(int startOffset)
    {
        // Scanning stops at the end of the visual line's last document line.
        int documentEnd = CurrentContext.VisualLine.LastDocumentLine.EndOffset;

        if (ShowFullWidthSpaces && documentEnd > startOffset)
        {
            // The text comes back as a segment, so characters are read at Offset + i rather than
            // at i.
            var text = CurrentContext.GetText(startOffset, documentEnd - startOffset);
            for (int i = 0; i < text.Count; i++)
            {
                if (text.Text[text.Offset + i] == '　')
                {
                    return startOffset + i;
                }
            }
        }

        // -1 tells the view this generator wants no element in the rest of the range.
        return -1;
    }

    public override VisualLineElement? ConstructElement(int offset)
    {
        var doc = CurrentContext.Document;
        var lastLine = CurrentContext.VisualLine.LastDocumentLine;

        if (ShowFullWidthSpaces && offset < lastLine.EndOffset
            && doc.GetCharAt(offset) == '　')
        {
            // 全角スペース1文字を枠文字で表示する。
            return new FormattedTextElement("□", 1);
        }

        return null;
    }

    public static MarkerElementGenerator GetOrAdd(AvaloniaEdit.TextEditor editor)
    {
        var generators = editor.TextArea.TextView.ElementGenerators;
        var existing = generators.OfType<MarkerElementGenerator>().FirstOrDefault();
        if (existing is not null)
        {
            return existing;
        }

        var generator = new MarkerElementGenerator();
        generators.Add(generator);
        return generator;
    }
}
