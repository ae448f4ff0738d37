// Replacement for the MarkView.Avalonia package (not served here), written from GarbeNex's callers
// (Markdown/LocalImageExtension): a plug-in that adds to the renderer before each render.
using MarkView.Avalonia.Rendering;

namespace MarkView.Avalonia.Extensions;

public interface IMarkViewExtension
{
    void Register(AvaloniaRenderer renderer);
}
