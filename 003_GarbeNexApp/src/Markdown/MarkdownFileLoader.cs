using System;
using System.IO;
using System.Text.RegularExpressions;
using GarbeNex.App.Views;

namespace GarbeNex.App.Markdown;

/// <summary>
/// Loads a Markdown file into the preview once, snapshotting its text and
/// deriving an <see cref="Uri"/> base so relative image references resolve
/// against the document's own folder rather than the process working dir.
/// </summary>
public static class MarkdownFileLoader
{
    // Scheme autolinks lose their angle brackets; remote inline images and
    // remote reference definitions are neutralised because only local
    // images are loaded.
    private static readonly Regex RemoteInlineImage = new(
        @"(!\[[^\]]*\]\()\s*<?\s*https?://[^)]*(\))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RemoteRefDefinition = new(
        @"(?m)^(\s*\[[^\]]+\]:\s*)<?\s*https?://\S*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SchemeAutolink = new(
        @"<([A-Za-z][A-Za-z0-9+.\-]*:[^>\s]+)>",
        RegexOptions.Compiled);

    public static void LoadOnce(
        IMarkdownPreview preview,
        string filePath,
        Func<string, string>? readText = null,
        Action<string>? onLoaded = null)
    {
        // The base is set before reading, so it is updated even when the read fails.
        preview.BaseUri = BuildBaseUri(filePath);
        try
        {
            string text;
            if (readText is not null)
            {
                // The injected reader replaces file access, and its exceptions are caught like IO
                // errors.
                text = readText(filePath);
            }
            else
            {
                using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                text = reader.ReadToEnd();
            }
            preview.Markdown = SanitizeMarkdownForRender(text);
            // The callback receives the raw text, not the sanitised copy.
            onLoaded?.Invoke(text);
        }
        catch (IOException)
        {
            // The document is gone or in use; leave the preview as it is.
        }
        catch (Exception)
        {
            // Access denied or invalid path; leave the preview as it is.
        }
    }

    internal static Uri? BuildBaseUri(string filePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrEmpty(dir))
                return null;
            // Without a trailing separator, new Uri(base, "a.png") would replace the last folder
            // name instead of going into that folder.
            if (!dir.EndsWith(Path.DirectorySeparatorChar))
                dir += Path.DirectorySeparatorChar;
            return new Uri(dir);
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static string SanitizeMarkdownForRender(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return markdown!;
        // Autolinks are unwrapped first so bracketed URLs in images are no longer wrapped in <...>
        // when the next two patterns run.
        var cleaned = SchemeAutolink.Replace(markdown, "$1");
        cleaned = RemoteInlineImage.Replace(cleaned, "$1$2");
        // Reference definitions keep their labels, so references to them still parse but point at
        // about:blank.
        cleaned = RemoteRefDefinition.Replace(cleaned, "$1about:blank");
        return cleaned;
    }
}
