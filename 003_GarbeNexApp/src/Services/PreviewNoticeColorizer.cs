using System;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace GarbeNex.App.Services;

// Colors the leading notice lines of a preview: Warning in orange, Error
// in red. One colorizer per editor, reused across Apply calls.
public sealed class PreviewNoticeColorizer : DocumentColorizingTransformer
{
    public PreviewNoticeLevel Level { get; set; }

    // Leading lines carrying the notice; colorized only within this range so
    // the same text later in the document stays Normal.
    public int NoticeLineCount { get; set; }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (line is null || CurrentContext is null)
            return;
        // Level None or a non-positive count disables coloring without removing the transformer.
        if (Level == PreviewNoticeLevel.None || NoticeLineCount <= 0)
            return;
        // LineNumber is 1-based, so a count of 2 colors lines 1 and 2 only.
        if (line.LineNumber > NoticeLineCount)
            return;
        // Empty lines are skipped because there is no text range to recolor.
        if (line.Length == 0)
            return;

        // The brush is resolved per colored line, so a theme resource change shows up on the next
        // redraw.
        var brush = ResolveBrush(Level);
        ChangeLinePart(line.Offset, line.EndOffset, el =>
            el.TextRunProperties.SetForegroundBrush(brush));
    }

    // Semantic resource key for the level, exposed for assertions.
    internal static string ResolveKey(PreviewNoticeLevel level) => level switch
    {
        PreviewNoticeLevel.Error => "ModernColorStateError",
        _ => "ModernColorStateWarning",
    };

    // Resolves the semantic state brush; falls back to fixed colors when
    // the resource is not available.
    internal static IBrush ResolveBrush(PreviewNoticeLevel level)
    {
        var key = ResolveKey(level);
        if (Application.Current?.Resources is { } resources &&
            resources.TryGetResource(key, null, out var resource) &&
            resource is IBrush brush)
        {
            return brush;
        }

        // Fixed fallback colors keep notices visible when no application resources are loaded, as
        // in tests.
        return new SolidColorBrush(Color.Parse(level == PreviewNoticeLevel.Error ? "#D13438" : "#FFB900"));
    }

    // Installs or refreshes the transformer on the editor's LineTransformers
    // (a single instance per editor, found by type, then redrawn).
    public static void Apply(TextEditor editor, PreviewNoticeLevel level, int noticeLineCount)
    {
        // A missing editor or view makes Apply a no-op rather than an error.
        var transformers = editor?.TextArea?.TextView?.LineTransformers;
        if (transformers is null)
            return;

        PreviewNoticeColorizer? existing = null;
        foreach (var transformer in transformers)
        {
            if (transformer is PreviewNoticeColorizer candidate)
            {
                existing = candidate;
                break;
            }
        }

        // Reusing the single instance keeps repeated Apply calls from stacking colorizers on one
        // editor.
        if (existing is null)
        {
            existing = new PreviewNoticeColorizer();
            transformers.Add(existing);
        }

        existing.Level = level;
        // A negative count becomes 0, and level None always forces 0.
        existing.NoticeLineCount = level == PreviewNoticeLevel.None ? 0 : Math.Max(0, noticeLineCount);
        // Redraw is needed because changing properties alone does not repaint lines already
        // rendered.
        editor!.TextArea?.TextView?.Redraw();
    }
}
