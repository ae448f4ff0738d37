namespace GarbeNex.App.ViewModels;

/// <summary>Path arithmetic of the bulk extension rename (special operations).</summary>
public static class ExtensionReplacer
{
    /// <summary>
    /// The path with its trailing <paramref name="src"/> replaced by <paramref name="dst"/>, e.g.
    /// "a.htm" with ".htm" → ".html" gives "a.html". A path not ending in src is returned as it is.
    /// </summary>
    public static string ComputeRenamedPath(string path, string src, string dst, bool caseSensitive)
    {
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (string.IsNullOrEmpty(src) || !path.EndsWith(src, comparison))
            return path;
        return path[..^src.Length] + dst;
    }
}
