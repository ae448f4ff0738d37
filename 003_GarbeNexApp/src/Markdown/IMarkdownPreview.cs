using System;

namespace GarbeNex.App.Markdown;

/// <summary>
/// A Markdown preview the loader fills: the text to render and the folder that relative image
/// paths resolve against.
/// </summary>
public interface IMarkdownPreview
{
    string? Markdown { set; }

    Uri? BaseUri { set; }
}
