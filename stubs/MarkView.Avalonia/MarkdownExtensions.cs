// Replacement for the MarkView.Avalonia package (not served here), written from GarbeNex's callers
// (Markdown/MarkdownPreviewSetup): the Markdig extensions the viewer knows how to draw.
using Markdig;

namespace MarkView.Avalonia;

/// <summary>
/// Plain static calls (not extension methods), so they never clash with Markdig's own Use* methods.
/// </summary>
public static class MarkdownExtensions
{
    /// <summary>Pipe tables, task lists, strikethrough and friends, and bare URLs as links.</summary>
    public static MarkdownPipelineBuilder UseSupportedExtensions(MarkdownPipelineBuilder builder) =>
        builder.UsePipeTables().UseTaskLists().UseEmphasisExtras().UseAutoLinks();

    /// <summary>GitHub alerts: "&gt; [!NOTE]" quotes.</summary>
    public static MarkdownPipelineBuilder UseAlertBlocks(MarkdownPipelineBuilder builder) =>
        builder.UseAlertBlocks();

    public static MarkdownPipelineBuilder UseFootnotes(MarkdownPipelineBuilder builder) =>
        builder.UseFootnotes();
}
