/*
 * Implements the platform service for Linux by starting desktop command-line tools: xdg-open for
 * folders, URLs and files, gio for the trash and for launching apps, and xdg-mime to find the
 * default text editor. Every process is built with UseShellExecute off, and each argument is added
 * separately to ArgumentList, so paths are passed as they are. Methods that act on a file or
 * folder check that it exists first and throw a localized FileNotFoundException. OpenWithNotepad
 * first tries the editor lookup and falls back to xdg-open only when that helper returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Linux（Linux Mint Xfce）上のプラットフォームサービス実装。
/// ファイルマネージャでの表示（xdg-open）、ゴミ箱への移動（gio trash／無ければエラー）、
/// ユーザー設定フォルダ（~/.config/GarbeNex）、既定フォント名を提供する。
/// </summary>
public sealed class LinuxPlatformService : IPlatformService
{
    /// <summary>ファイルは親フォルダを、フォルダはそのものをファイルマネージャで開く。
    /// 注: パスは <see cref="ProcessStartInfo.ArgumentList"/> で個別に渡す（単一文字列の Arguments 結合はパスに
    /// ダブルクォート等があると引数を壊すため使わない）。</summary>
    public void RevealInFileManager(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        // A file opens its containing folder, and a folder opens itself. Path.GetDirectoryName
        // returns an empty string for a bare name such as "notes.txt", and the check below then
        // falls back to the original path.
        string targetDir = File.Exists(path) ? Path.GetDirectoryName(path) : path;
        if (string.IsNullOrEmpty(targetDir))
        {
            targetDir = path;
        }

        var psi = new ProcessStartInfo
        {
            FileName = "xdg-open",
        };
        psi.ArgumentList.Add(targetDir);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>gio trash で XDG ごみ箱へ移動する。失敗時は標準エラーの内容を含む IOException を投げる。</summary>
    public async Task MoveToTrashAsync(string path)
    {
        // Only files pass this check; a directory path throws here, unlike RevealInFileManager,
        // which accepts both.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        var psi = new ProcessStartInfo
        {
            FileName = "gio",
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("trash");
        psi.ArgumentList.Add(path);

        using Process proc = Process.Start(psi) ?? throw new InvalidOperationException(Core.Localization.UiLocaleHelper.Pick("gio コマンドを起動できませんでした。", "Failed to start the gio command."));
        // Standard error is read to the end before waiting for exit, so gio cannot block on a full
        // pipe while this method waits for it.
        string stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
        await proc.WaitForExitAsync().ConfigureAwait(false);
        // A non-zero exit code becomes an IOException that carries gio's message. The outer Trim
        // removes the trailing space when stderr is empty, so "... exit code 1). " becomes "...
        // exit code 1).".
        if (proc.ExitCode != 0)
        {
            throw new IOException(Core.Localization.UiLocaleHelper.Pick(
                $"ごみ箱への移動に失敗しました (gio trash 終了コード {proc.ExitCode})。{stderr.Trim()}",
                $"Failed to move to Trash (gio trash exit code {proc.ExitCode}). {stderr.Trim()}").Trim());
        }
    }

    /// <summary>$XDG_CONFIG_HOME/GarbeNex（未設定時は ~/.config/GarbeNex）。</summary>
    public string GetUserConfigFolder()
    {
        // On Linux, .NET maps ApplicationData to $XDG_CONFIG_HOME, or to ~/.config when that is
        // unset. CreateDirectory does nothing if the folder already exists, so every call returns
        // an existing folder.
        string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GarbeNex");
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Linux の UI フォント。
    public string DefaultUiFontFamily => "Noto Sans Mono CJK JP";

    // Linux 等幅：DejaVu Sans Mono → Liberation Mono → monospace の順。
    public string DefaultMonoFontFamily => "DejaVu Sans Mono, Liberation Mono, monospace";

    // 比較ツールの既定表示名（固定文言）。
    public string DefaultDiffToolLabel => "ファイル比較カスタムアプリ";

    /// <summary>既定ブラウザでのリンクを開く。</summary>
    public void OpenUrl(string url)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "xdg-open",
        };
        psi.ArgumentList.Add(url);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>外部プログラムを起動する。パスで指定された場合は実行ファイルの存在を確認する。</summary>
    public void LaunchExternalProcess(string exePath, params string[] args)
    {
        // An empty name is rejected first. A value that contains a slash or a backslash, or is
        // rooted, is treated as a path and must exist. A bare command name skips that check and is
        // left to Process.Start, which searches PATH.
        if (string.IsNullOrEmpty(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが指定されていません。", "No executable was specified."), exePath);
        }
        if ((exePath.Contains('\\') || exePath.Contains('/') || Path.IsPathRooted(exePath)) && !File.Exists(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが存在しません。", "The executable does not exist."), exePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
        };
        // A null array and null elements are skipped rather than passed, so a launch with no
        // arguments works.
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

    /// <summary>既定アプリでファイルを開く。Linux は xdg-open でファイルを開く。</summary>
    public void OpenWithDefaultApp(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = "xdg-open",
        };
        psi.ArgumentList.Add(filePath);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>外部アプリケーション呼出し（.txt → メモ帳相当）専用。
    /// xdg-mime で既定テキストエディタの .desktop を解決して gio launch で起動する。
    /// 解決できない場合のみ xdg-open にフォールバックする。</summary>
    public void OpenWithNotepad(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        // The editor lookup returns false instead of throwing, so any failure there ends in the
        // xdg-open call below.
        if (LinuxPlatformService.TryOpenWithDefaultTextEditor(filePath))
        {
            return;
        }
        var psi = new ProcessStartInfo
        {
            FileName = "xdg-open",
        };
        psi.ArgumentList.Add(filePath);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>既定テキストエディタでファイルを開く。xdg-mime 経由で取得した .desktop を gio launch で起動する。
    /// xdg-mime または gio が無い環境では false を返し、呼び出し側のフォールバック（xdg-open）へゆだねる。</summary>
    private static bool TryOpenWithDefaultTextEditor(string filePath)
    {
        // Any exception lands in the catch and returns false, including the one Process.Start
        // raises when xdg-mime or gio is not installed.
        try
        {
            var psiMime = new ProcessStartInfo
            {
                FileName = "xdg-mime",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psiMime.ArgumentList.Add("query");
            psiMime.ArgumentList.Add("default");
            psiMime.ArgumentList.Add("text/plain");
            using Process? mimeProc = Process.Start(psiMime);
            if (mimeProc == null)
            {
                return false;
            }
            // Stdout is read fully before WaitForExit, so the child cannot stall on a full pipe.
            // The result is a desktop entry file name such as "editor.desktop", not a full path.
            string desktopName = mimeProc.StandardOutput.ReadToEnd().Trim();
            // Short-circuiting matters here: ExitCode is read only after WaitForExit(2000) reports
            // that the process ended, because reading it on a running process throws.
            if (!mimeProc.WaitForExit(2000) || mimeProc.ExitCode != 0 || string.IsNullOrEmpty(desktopName))
            {
                return false;
            }

            string? full = LinuxPlatformService.ResolveDesktopFilePath(desktopName);
            if (full == null)
            {
                return false;
            }

            var psiLaunch = new ProcessStartInfo
            {
                FileName = "gio",
                UseShellExecute = false,
            };
            // gio launch takes the desktop entry path followed by the file, so the application
            // named in that entry receives the file.
            psiLaunch.ArgumentList.Add("launch");
            psiLaunch.ArgumentList.Add(full);
            psiLaunch.ArgumentList.Add(filePath);
            using Process? launchProc = Process.Start(psiLaunch);
            if (launchProc == null)
            {
                return false;
            }
            // gio launch は .desktop が本物ならほぼ即終了するため短い猶予で待つ。
            if (!launchProc.WaitForExit(2000))
            {
                // 時間切れは成功扱い。
                return true;
            }
            return launchProc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    // .desktop の検索ディレクトリ。ユーザー側を優先してシステム側を見る。
    private static string? ResolveDesktopFilePath(string desktopName)
    {
        // Candidates are checked in order and the first existing file wins. A copy under
        // ~/.local/share/applications therefore overrides /usr/local, which in turn overrides
        // /usr/share. Null means no directory has the entry, and the caller then returns false.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates =
        [
            Path.Combine(home, ".local", "share", "applications", desktopName),
            Path.Combine("/usr/local/share/applications", desktopName),
            Path.Combine("/usr/share/applications", desktopName),
        ];
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
