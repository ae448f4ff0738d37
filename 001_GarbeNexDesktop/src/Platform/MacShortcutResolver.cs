/*
 * Resolves macOS Finder alias files to their targets through CoreFoundation bookmark calls. The
 * path passes through a chain: UTF-8 C string, CFString, file CFURL, bookmark data read from the
 * alias file, a resolved CFURL, and finally a NUL-terminated file system path. ClassifyResolved
 * turns that path into a file, directory or Broken result. A failure before bookmark data exists
 * returns NotShortcut, and a failure after it returns Broken. Each CoreFoundation object created
 * on the way is held in a local handle and released in the finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// macOS のファイルシステムエイリアス（Finder の Alias）をリンク先へ解決する。
/// CoreFoundation.framework のブックマーク解決（CFURLCreateBookmarkDataFromFile / CFURLCreateByResolvingBookmarkData）経由。
/// Symlink は基底クラスの <see cref="File.ResolveLinkTarget"/> も併用する。
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacShortcutResolver : ShortcutResolverBase
{
    // kCFStringEncodingUTF8
    private const uint CFSTRING_ENCODING_UTF8 = 0x08000100;

    // kCFURLBookmarkResolutionWithoutUIMask | kCFURLBookmarkResolutionWithoutMountingMask（UI を表示せず、ボリュームもマウントしない）
    private const ulong CFURL_BOOKMARK_RESOLUTION_WITHOUT_UI_AND_MOUNTING = (1UL << 8) | (1UL << 9);

    // kCFURLPOSIXPathStyle
    private const long CFURL_POSIX_PATH_STYLE = 0;

    /// <summary>
    /// Every import binds to the CoreFoundation binary by its absolute path, so they load only on
    /// macOS; the class is marked macOS-only to match.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr alloc, byte[] cStr, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFURLCreateWithFileSystemPath(IntPtr alloc, IntPtr filePath, long pathStyle, [MarshalAs(UnmanagedType.I1)] bool isDir);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFURLCreateBookmarkDataFromFile(IntPtr alloc, IntPtr fileURL, out IntPtr errorRef);

    /// <summary>
    /// The caller discards isStale and uses only the returned URL and the error reference.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFURLCreateByResolvingBookmarkData(IntPtr alloc, IntPtr bookmark, ulong options, IntPtr relativeToURL, IntPtr props, out byte isStale, out IntPtr error);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFURLGetFileSystemRepresentation(IntPtr url, [MarshalAs(UnmanagedType.I1)] bool resolveAgainstBase, byte[] buffer, long maxBufLen);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr cf);

    protected override ShortcutResolveResult ResolvePlatformShortcut(string path)
    {
        // Directories and missing paths return NotShortcut before any native call, because
        // File.Exists is false for both.
        if (!File.Exists(path))
        {
            return ShortcutResolveResult.NotShortcut;
        }

        IntPtr filePathCFStr = IntPtr.Zero;
        IntPtr fileURL = IntPtr.Zero;
        IntPtr bookmarkData = IntPtr.Zero;
        IntPtr resolvedURL = IntPtr.Zero;
        IntPtr error = IntPtr.Zero;
        IntPtr bookmarkError = IntPtr.Zero;

        try
        {
            // A terminating NUL is appended because CFStringCreateWithCString reads a C string,
            // and the byte array is marshalled as a pointer to its first byte.
            byte[] bytes = Encoding.UTF8.GetBytes(path + "\0");
            filePathCFStr = CFStringCreateWithCString(IntPtr.Zero, bytes, CFSTRING_ENCODING_UTF8);
            if (filePathCFStr == IntPtr.Zero)
            {
                return ShortcutResolveResult.NotShortcut;
            }

            // false marks the URL as a file rather than a directory, which matches the File.Exists
            // check above.
            fileURL = CFURLCreateWithFileSystemPath(IntPtr.Zero, filePathCFStr, CFURL_POSIX_PATH_STYLE, false);
            if (fileURL == IntPtr.Zero)
            {
                return ShortcutResolveResult.NotShortcut;
            }

            // This call returns data only for files that carry alias bookmark data. For an
            // ordinary file it returns zero, which is the NotShortcut case.
            bookmarkData = CFURLCreateBookmarkDataFromFile(IntPtr.Zero, fileURL, out bookmarkError);
            if (bookmarkData == IntPtr.Zero)
            {
                return ShortcutResolveResult.NotShortcut;
            }

            // The flags equal (1 << 8) | (1 << 9) = 768, so resolution never shows UI or mounts
            // volumes, and fileURL is passed as the base URL. A zero result means the target could
            // not be resolved, which yields Broken.
            resolvedURL = CFURLCreateByResolvingBookmarkData(IntPtr.Zero, bookmarkData, CFURL_BOOKMARK_RESOLUTION_WITHOUT_UI_AND_MOUNTING, fileURL, IntPtr.Zero, out _, out error);
            if (resolvedURL == IntPtr.Zero)
            {
                return ShortcutResolveResult.Broken;
            }

            // The 1024-byte buffer caps the path length. A path that does not fit makes the call
            // return false, and the alias counts as Broken.
            byte[] buffer = new byte[1024];
            if (!CFURLGetFileSystemRepresentation(resolvedURL, true, buffer, buffer.Length))
            {
                return ShortcutResolveResult.Broken;
            }

            // The path ends at the first NUL; if no NUL is found, the whole buffer is decoded.
            int zeroIndex = Array.IndexOf(buffer, (byte)0);
            if (zeroIndex < 0)
            {
                zeroIndex = buffer.Length;
            }

            string targetPath = Encoding.UTF8.GetString(buffer, 0, zeroIndex);
            if (string.IsNullOrEmpty(targetPath))
            {
                return ShortcutResolveResult.Broken;
            }

            return ClassifyResolved(targetPath);
        }
        catch (Exception ex)
        {
            // サンドボックス制限等でネイティブ呼び出しが失敗しても、呼び出し元が処理を継続できるよう Broken を返す
            try { GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "MacShortcutResolver.ResolvePlatformShortcut", path); } catch { }
            return ShortcutResolveResult.Broken;
        }
        finally
        {
            // Only handles that were actually created are released. The main objects go in reverse
            // creation order, then the two error references, and each release is guarded so that
            // one failure does not skip the rest.
            if (resolvedURL != IntPtr.Zero)
            {
                try { CFRelease(resolvedURL); } catch { }
            }
            if (bookmarkData != IntPtr.Zero)
            {
                try { CFRelease(bookmarkData); } catch { }
            }
            if (fileURL != IntPtr.Zero)
            {
                try { CFRelease(fileURL); } catch { }
            }
            if (filePathCFStr != IntPtr.Zero)
            {
                try { CFRelease(filePathCFStr); } catch { }
            }
            if (bookmarkError != IntPtr.Zero)
            {
                try { CFRelease(bookmarkError); } catch { }
            }
            if (error != IntPtr.Zero)
            {
                try { CFRelease(error); } catch { }
            }
        }
    }
}
