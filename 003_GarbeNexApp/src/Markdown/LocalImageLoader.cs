/*
 * Resolves an image reference to an existing local file path and decodes it into a bitmap on a
 * worker thread, returning null instead of throwing on any failure. CanLoad and LoadAsync both go
 * through ResolveLocalPath, so a reference is claimed only while its file exists. Relative
 * references resolve only after SetBaseUri has been given a file URI.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using MarkView.Avalonia.Extensions;
using AvaloniaImage = Avalonia.Media.IImage;

namespace GarbeNex.App.Markdown;

/// <summary>
/// Loads images that exist on disk, whether the Markdown reference is an
/// absolute path, a file: URI or a path relative to the document BaseUri.
/// Remote URLs are rejected by CanLoad.
/// </summary>
internal sealed class LocalImageLoader : IImageLoader
{
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes; empty or larger files are skipped before the file is
    /// opened.
    /// </summary>
    private const long MaxBytes = 64L * 1024 * 1024;

    private Uri? _baseUri;

    internal void SetBaseUri(Uri? baseUri) => _baseUri = baseUri;

    public bool CanLoad(string url) => ResolveLocalPath(url) is not null;

    public async Task<AvaloniaImage?> LoadAsync(string url, CancellationToken cancellationToken)
    {
        // The path is resolved again here rather than relying on an earlier CanLoad answer.
        var path = ResolveLocalPath(url);
        if (path is null)
            return null;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0 || info.Length > MaxBytes)
                return null;
            return await Task.Run<AvaloniaImage?>(() =>
            {
                // FileShare.ReadWrite lets this read a file that another process still has open
                // for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new Bitmap(stream);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Decode errors, I/O errors and cancellation all end as null.
            return null;
        }
    }

    internal string? ResolveLocalPath(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
            {
                if (!absolute.IsFile || absolute.IsUnc)
                    return null;
                return File.Exists(absolute.LocalPath) ? absolute.LocalPath : null;
            }
            if (Path.IsPathRooted(url))
            {
                if (new Uri(Path.GetFullPath(url)).IsUnc)
                    return null;
                return File.Exists(url) ? url : null;
            }
            if (_baseUri is null || !_baseUri.IsFile)
                return null;
            var resolved = new Uri(_baseUri, url);
            if (!resolved.IsFile || resolved.IsUnc)
                return null;
            return File.Exists(resolved.LocalPath) ? resolved.LocalPath : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
