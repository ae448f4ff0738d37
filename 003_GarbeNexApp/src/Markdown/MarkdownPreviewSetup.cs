using MarkView.Avalonia;

namespace GarbeNex.App.Markdown;

public static class MarkdownPreviewSetup
{
    /// <summary>
    /// Sets the shared viewer pipeline to the supported extensions plus
    /// footnotes and alert blocks.
    /// </summary>
    public static void ConfigureDefaults()
    {
        // Each Use call wraps the builder returned by the one inside it, so supported extensions
        // are added first and alert blocks last.
        MarkdownViewerDefaults.Pipeline =
            MarkView.Avalonia.MarkdownExtensions.UseAlertBlocks(
            MarkView.Avalonia.MarkdownExtensions.UseFootnotes(
            MarkView.Avalonia.MarkdownExtensions.UseSupportedExtensions(
                new Markdig.MarkdownPipelineBuilder()))).Build();
    }
}
