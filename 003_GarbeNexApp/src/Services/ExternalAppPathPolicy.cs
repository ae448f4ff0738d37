using System.IO;

namespace GarbeNex.App.Services;

/// <summary>
/// Decides whether a configured external-app path is "specified by absolute or
/// relative path" yet missing on disk. An empty path is never "specified", and
/// a bare name is not a path at all (resolved on PATH at launch), so neither
/// counts as missing.
/// </summary>
public static class ExternalAppPathPolicy
{
    public static bool IsMissingSpecifiedPath(string path)
    {
        // Only names containing a separator or rooted paths are checked on disk. For example,
        // "nkf" is not checked, while "bin/nkf" is.
        if (string.IsNullOrEmpty(path)) return false;
        bool specified = path.Contains('\\') || path.Contains('/') || Path.IsPathRooted(path);
        return specified && !File.Exists(path);
    }
}
