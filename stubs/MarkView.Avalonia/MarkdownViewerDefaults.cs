// Replacement for the MarkView.Avalonia package (not served here), written from GarbeNex's callers
// (Markdown/MarkdownPreviewSetup): the pipeline every MarkdownViewer parses with.
using Markdig;

namespace MarkView.Avalonia;

public static class MarkdownViewerDefaults
{
    /// <summary>Shared by all viewers; the program replaces it once at start.</summary>
    public static MarkdownPipeline Pipeline { get; set; } =
        MarkdownExtensions.UseSupportedExtensions(new MarkdownPipelineBuilder()).Build();
}
