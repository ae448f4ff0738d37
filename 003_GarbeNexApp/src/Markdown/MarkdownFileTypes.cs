/*
 * Tells whether a path names a Markdown file, judged only by its ending.
 */
using System;

namespace GarbeNex.App.Markdown;

/// <summary>
/// Recognised Markdown document extensions, matched case-insensitively.
/// </summary>
public static class MarkdownFileTypes
{
    public static bool IsMarkdownPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // Only the suffix is tested, so "notes.MD" matches while "README" or "a.md.bak" do not.
        return path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);
    }
}
