/*
 * Outcome of resolving a shortcut file: a kind plus a target path. The factories set the path only
 * for resolved files or directories and leave it null otherwise.
 */
namespace GarbeNex.Core.Platform;

/// <summary>
/// ショートカットファイル解決結果。
/// </summary>
public readonly record struct ShortcutResolveResult(
    ShortcutResolveKind Kind,
    string? TargetPath)
{
    public static ShortcutResolveResult NotShortcut => new(ShortcutResolveKind.NotAShortcut, null);
    public static ShortcutResolveResult Broken => new(ShortcutResolveKind.Broken, null);
    public static ShortcutResolveResult File(string path) => new(ShortcutResolveKind.ResolvedFile, path);
    public static ShortcutResolveResult Directory(string path) => new(ShortcutResolveKind.ResolvedDirectory, path);
}
