/*
 * Hosts the Markdown viewer and keeps its base URI in step with the local image loader it
 * registers.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GarbeNex.App.Markdown;

public partial class MarkViewPreview : UserControl, IMarkdownPreview
{
    public MarkViewPreview()
    {
        InitializeComponent();
        // Field initializers run before the constructor body, so _imageLoader is already set here.
        Viewer.Extensions.Add(new LocalImageExtension(_imageLoader));
    }

    private readonly LocalImageLoader _imageLoader = new();

    public string? Markdown
    {
        set => Viewer.Markdown = value;
    }

    public Uri? BaseUri
    {
        set
        {
            _imageLoader.SetBaseUri(value);
            Viewer.BaseUri = value;
        }
    }
}
