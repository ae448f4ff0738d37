/*
 * Implements the Windows side of the platform service: showing a path in the file manager, moving
 * a file to the Recycle Bin through the shell file operation, locating the per-user settings
 * folder, and launching URLs, files and programs. Each launcher checks its input, builds a
 * ProcessStartInfo and starts the process without waiting for it. Missing targets surface as
 * FileNotFoundException, with a message chosen for the UI language.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Windows 11 上のプラットフォームサービス実装。
/// エクスプローラーでの表示（explorer /select）、ごみ箱への移動（SHFileOperationW + FOF_ALLOWUNDO）、
/// ユーザー設定フォルダ（%APPDATA%\GarbeNex）、既定フォント名を提供する。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatformService : IPlatformService
{
    /// <summary>
    /// Shell file-operation codes used by MoveToTrashAsync: the delete operation plus the four
    /// flags combined there.
    /// </summary>
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// Mirrors the native shell structure field by field; the sequential Unicode layout marshals
    /// the strings as wide-character pointers in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW lpFileOp);

    /// <summary>ファイルはエクスプローラー内で選択表示し、フォルダはそのものを開く。</summary>
    public void RevealInFileManager(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        var psi = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = false,
        };
        // explorer は "/select," とパスを 1 つの引数として受け取るため、ここだけ Arguments で組み立てる。
        psi.Arguments = File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + path + "\"";
        // For C:\a\b.txt the argument is /select,"C:\a\b.txt" and the item is highlighted in its
        // folder; for C:\a the argument is just "C:\a" and that folder opens.
        Process.Start(psi);
    }

    /// <summary>SHFileOperationW（FOF_ALLOWUNDO）でごみ箱へ移動する。失敗時は IOException を投げる。</summary>
    public async Task MoveToTrashAsync(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        string fullPath = Path.GetFullPath(path);
        // The blocking shell call runs on the thread pool, so the caller's thread is not held
        // while the file is moved.
        int result = await Task.Run(() =>
        {
            // The flags request undo (the Recycle Bin), no confirmation, no error dialog and no
            // progress UI. The marshaller's own NUL after pFrom, together with the explicit one,
            // ends the list.
            var op = new SHFILEOPSTRUCTW
            {
                wFunc = FO_DELETE,
                // pFrom は二重 NUL 終端のリスト。
                pFrom = fullPath + "\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT,
            };
            int code = SHFileOperationW(ref op);
            // A zero return with fAnyOperationsAborted set still means the file was not moved, so
            // it is mapped to -1 and reported as a failure below.
            return code == 0 && op.fAnyOperationsAborted ? -1 : code;
        }).ConfigureAwait(false);
        if (result != 0)
        {
            throw new IOException(Core.Localization.UiLocaleHelper.Pick(
                $"ごみ箱への移動に失敗しました (SHFileOperation 戻り値 {result})。",
                $"Failed to move to the Recycle Bin (SHFileOperation result {result})."));
        }
    }

    /// <summary>%APPDATA%\GarbeNex。</summary>
    public string GetUserConfigFolder()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarbeNex");
        // The folder is created on every call (a no-op when it already exists), so callers can
        // write into the returned path at once.
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Windows の UI フォント。
    public string DefaultUiFontFamily => "Yu Gothic UI";

    // Windows 等幅：Cascadia Mono → Consolas の順。
    public string DefaultMonoFontFamily => "Cascadia Mono, Consolas";

    // 比較ツールの既定表示名（固定文言）。
    public string DefaultDiffToolLabel => "ファイル比較カスタムアプリ";

    /// <summary>既定ブラウザでリンクを開く。</summary>
    public void OpenUrl(string url)
    {
        // Shell execute hands the URL to whatever handler the system associates with its scheme.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    /// <summary>外部プログラムを起動する。パスで指定された場合は実行ファイルの存在を確認する。</summary>
    public void LaunchExternalProcess(string exePath, params string[] args)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが指定されていません。", "No executable was specified."), exePath);
        }
        // A bare name such as "tool.exe" skips the existence check and is left for process start
        // to find. Anything containing a separator, or a rooted path such as "C:\x\tool.exe", must
        // exist as a file.
        if ((exePath.Contains('\\') || exePath.Contains('/') || Path.IsPathRooted(exePath)) && !File.Exists(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが存在しません。", "The executable does not exist."), exePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
        };
        // ArgumentList quotes each element separately. A null array and null elements are skipped
        // rather than passed.
        if (args != null)
        {
            foreach (string a in args)
            {
                if (a != null)
                {
                    psi.ArgumentList.Add(a);
                }
            }
        }
        Process.Start(psi);
    }

    /// <summary>関連付けられた既定アプリでファイルを開く。</summary>
    public void OpenWithDefaultApp(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        Process.Start(new ProcessStartInfo
        {
            FileName = filePath,
            UseShellExecute = true,
        });
    }

    /// <summary>メモ帳でファイルを開く。</summary>
    public void OpenWithNotepad(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = "notepad.exe",
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(filePath);
        Process.Start(psi);
    }
}
