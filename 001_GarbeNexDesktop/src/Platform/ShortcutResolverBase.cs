/*
 * Provides the shared resolution flow for shortcut resolvers. Resolve normalizes the path, handles
 * symlinks and junctions through the .NET link APIs, and otherwise hands the path to the
 * subclass's ResolvePlatformShortcut. ClassifyResolved turns any target path into a File,
 * Directory or Broken result, and subclasses use it too.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using GarbeNex.Core.IO;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// プラットフォーム共通のベース。symlink は <see cref="File.ResolveLinkTarget"/> で解決する。
/// プラットフォーム固有のショートカットは
/// <see cref="ResolvePlatformShortcut"/> で個別に解決する。
/// </summary>
internal abstract class ShortcutResolverBase : IShortcutResolver
{
    public ShortcutResolveResult Resolve(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return ShortcutResolveResult.NotShortcut;
        }

        // Trailing separators are removed, so "/data/link//" becomes "/data/link" and the
        // attribute lookup sees the entry name itself.
        path = TrimTrailingSeparators(path);

        // 1) symlink / junction はすべてのプラットフォームで共通処理。
        try
        {
            // SafeGetAttributes returns 0 for missing or unreadable paths, so those paths skip
            // this branch and go on to the platform step.
            FileAttributes attributes = SafeGetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Passing true for returnFinalTarget follows a chain of links to the last one; a
                // null result is classified as Broken.
                FileSystemInfo? resolved = (attributes & FileAttributes.Directory) != 0
                    ? Directory.ResolveLinkTarget(path, true)
                    : File.ResolveLinkTarget(path, true);
                return ClassifyResolved(resolved?.FullName);
            }
        }
        catch (IOException ioEx)
        {
            // symlink/junction のターゲットが削除されている等 ⇒ IOException。例外ログに残し、Broken を返す
            try { ErrorLogger.SaveDebugOnly(ioEx, "ShortcutResolverBase.Resolve-Symlink", path); } catch { /* 本線を止めない */ }
            return ShortcutResolveResult.Broken;
        }
        catch (Exception ex)
        {
            // その他の権限/属性取得失敗等は例外ログに残し、プラットフォーム別判定へ進む
            try { ErrorLogger.SaveDebugOnly(ex, "ShortcutResolverBase.Resolve-Symlink", path); } catch { }
        }

        // 2) プラットフォーム固有のショートカット
        try
        {
            return ResolvePlatformShortcut(path);
        }
        catch (Exception ex)
        {
            try { ErrorLogger.SaveDebugOnly(ex, "ShortcutResolverBase.ResolvePlatformShortcut", path); } catch { }
            // A subclass that throws is treated as no shortcut, so callers go on with their normal
            // lookup.
            return ShortcutResolveResult.NotShortcut;
        }
    }

    protected abstract ShortcutResolveResult ResolvePlatformShortcut(string path);

    protected static ShortcutResolveResult ClassifyResolved(string? targetPath)
    {
        if (string.IsNullOrEmpty(targetPath))
        {
            return ShortcutResolveResult.Broken;
        }

        // Directories are checked first. A target that is neither a directory nor a file, such as
        // a deleted one, is Broken.
        if (Directory.Exists(targetPath))
        {
            return ShortcutResolveResult.Directory(targetPath);
        }

        if (File.Exists(targetPath))
        {
            return ShortcutResolveResult.File(targetPath);
        }

        return ShortcutResolveResult.Broken;
    }

    private static FileAttributes SafeGetAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch
        {
            return 0;
        }
    }

    private static string TrimTrailingSeparators(string path)
    {
        while (true)
        {
            // TrimEndingDirectorySeparator removes one separator per call and leaves a root such
            // as "/" unchanged, so the loop ends once the length stops shrinking.
            string trimmed = Path.TrimEndingDirectorySeparator(path);
            if (trimmed.Length == path.Length)
            {
                break;
            }

            path = trimmed;
        }
        return path;
    }
}
