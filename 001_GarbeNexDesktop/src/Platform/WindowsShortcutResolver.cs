/*
 * Resolves Windows .lnk shortcuts for the shared resolver base. A file counts as a shortcut only
 * when its first bytes match the shell link header, and only then is the shell link COM object
 * loaded to read the target path. The base class classifies the target; files without the header
 * report NotShortcut.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Windows のショートカット（.lnk）をリンク先へ解決する。
/// 先頭が 0x4C ヘッダ + LinkCLSID のファイルだけをショートカットとみなし、Shell の IShellLinkW で
/// リンク先パスを取り出す。symlink / junction は基底クラスが解決する。
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsShortcutResolver : ShortcutResolverBase
{
    // ShellLinkHeader: HeaderSize (0x0000004C) に続く LinkCLSID {00021401-0000-0000-C000-000000000046}。
    private static readonly byte[] LinkHeader =
    [
        0x4C, 0x00, 0x00, 0x00,
        0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46,
    ];

    /// <summary>
    /// Capacity of the target buffer in characters, large enough for extended-length paths.
    /// </summary>
    private const int MaxPath = 32768;

    /// <summary>
    /// COM class identified by the CLSID in its Guid attribute. Creating it yields the shell's link
    /// object, which is then used through IPersistFile and IShellLinkW.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>IShellLinkW の先頭メソッド（GetPath）だけを宣言する。vtable の順序は宣言順。</summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
    }

    protected override ShortcutResolveResult ResolvePlatformShortcut(string path)
    {
        if (!File.Exists(path) || !HasLinkHeader(path))
        {
            return ShortcutResolveResult.NotShortcut;
        }

        object link = new ShellLink();
        try
        {
            ((IPersistFile)link).Load(path, 0); // STGM_READ
            var target = new StringBuilder(MaxPath);
            ((IShellLinkW)link).GetPath(target, target.Capacity, IntPtr.Zero, 0);
            // リンク先がファイルシステム上のパスでない（特殊フォルダ等）ときは空文字になり Broken。
            return ClassifyResolved(target.ToString());
        }
        finally
        {
            // The COM reference is released on every path, including a Load or GetPath that
            // throws.
            Marshal.ReleaseComObject(link);
        }
    }

    private static bool HasLinkHeader(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        Span<byte> head = stackalloc byte[LinkHeader.Length];
        // Only the header's length is read. A shorter file returns fewer bytes and is reported as
        // not a shortcut, without an exception.
        return stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length
            && head.SequenceEqual(LinkHeader);
    }
}
