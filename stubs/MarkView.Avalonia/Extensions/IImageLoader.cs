// Replacement for the MarkView.Avalonia package (not served here), written from GarbeNex's callers
// (Markdown/LocalImageLoader): loads the picture behind an image reference.
using Avalonia.Media;

namespace MarkView.Avalonia.Extensions;

public interface IImageLoader
{
    /// <summary>Asked in list order; the first loader that answers true loads the image.</summary>
    bool CanLoad(string url);

    /// <summary>Null leaves the image out.</summary>
    Task<IImage?> LoadAsync(string url, CancellationToken cancellationToken);
}
