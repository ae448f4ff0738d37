using Avalonia.Media;
using Avalonia.Media.Imaging;
using MarkView.Avalonia.Extensions;
using MarkView.Avalonia.Rendering;

namespace GarbeNex.App.Markdown;

/// <summary>
/// Registers <see cref="LocalImageLoader"/> ahead of the built-in image
/// loaders so local inline images render.
/// </summary>
internal sealed class LocalImageExtension : IMarkViewExtension
{
    private LocalImageLoader _loader;

    public LocalImageExtension(LocalImageLoader loader)
    {
        _loader = loader;
    }

    public void Register(AvaloniaRenderer renderer)
    {
        // Index 0 makes this loader run before the built-in ones, so local paths are tried first.
        renderer.ImageLoaders.Insert(0, _loader);
    }
}
