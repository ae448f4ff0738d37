/*
 * Implements the platform service for macOS by running the open and osascript command-line tools
 * with UseShellExecute off and each argument added separately to ArgumentList. open reveals files
 * in Finder with -R, opens folders, URLs and files with their default apps, and opens text files
 * in TextEdit with -e. Moving to the trash sends a one-line AppleScript to Finder, with the path
 * escaped into a string literal and the exit code checked. Methods that act on a file or folder
 * check that it exists and throw a localized FileNotFoundException first.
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
/// macOS（Sonoma 14+）上のプラットフォームサービス実装。
/// Finder での表示、ゴミ箱への移動（osascript の Finder delete／非対応環境ではエラー）、
/// ユーザー設定フォルダ（~/Library/Application Support/GarbeNex）、既定フォント名を提供する。
/// </summary>
public sealed class MacPlatformService : IPlatformService
{
    /// <summary>ファイルは Finder 内で選択表示し、フォルダはそのものを Finder で開く。
    /// 注: パスは <see cref="ProcessStartInfo.ArgumentList"/> で個別に渡す（単一文字列の Arguments 結合はパスに
    /// ダブルクォート等があると引数を壊すため使わない）。</summary>
    public void RevealInFileManager(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        var psi = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
        };
        // Only files get -R. A directory is passed alone, and open shows it as a Finder window.
        if (File.Exists(path))
        {
            psi.ArgumentList.Add("-R"); // Finder 内でファイルを選択表示
        }
        psi.ArgumentList.Add(path);
        Process.Start(psi);
    }

    /// <summary>osascript で Finder にゴミ箱への移動を依頼する。失敗時は標準エラーの内容を含む IOException を投げる。</summary>
    public async Task MoveToTrashAsync(string path)
    {
        // Directories fail this check and throw, so only files can be moved to the trash here.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("対象が存在しません。", "The target does not exist."), path);
        }

        // osascript の AppleScript 文字列リテラルは \ と " をエスケープする必要がある。
        string escaped = path.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Example: the path /tmp/a"b becomes /tmp/a\"b, which gives tell application "Finder" to
        // delete POSIX file "/tmp/a\"b". Backslashes are doubled before quotes are escaped, so the
        // backslashes added for quotes are not doubled again.
        string script = "tell application \"Finder\" to delete POSIX file \"" + escaped + "\"";

        var psi = new ProcessStartInfo
        {
            FileName = "osascript",
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(script);

        using Process proc = Process.Start(psi) ?? throw new InvalidOperationException(Core.Localization.UiLocaleHelper.Pick("osascript コマンドを起動できませんでした。", "Failed to start the osascript command."));
        // Stderr is drained before waiting for exit, so osascript cannot block on a full pipe. The
        // outer Trim below removes the trailing space left when stderr is empty.
        string stderr = await proc.StandardError.ReadToEndAsync().ConfigureAwait(false);
        await proc.WaitForExitAsync().ConfigureAwait(false);
        if (proc.ExitCode != 0)
        {
            throw new IOException(Core.Localization.UiLocaleHelper.Pick(
                $"ごみ箱への移動に失敗しました (osascript 終了コード {proc.ExitCode})。{stderr.Trim()}",
                $"Failed to move to Trash (osascript exit code {proc.ExitCode}). {stderr.Trim()}").Trim());
        }
    }

    /// <summary>~/Library/Application Support/GarbeNex。</summary>
    public string GetUserConfigFolder()
    {
        // The folder is built from the home directory and created on every call; CreateDirectory
        // returns normally if it already exists.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string dir = Path.Combine(home, "Library", "Application Support", "GarbeNex");
        Directory.CreateDirectory(dir);
        return dir;
    }

    // macOS の UI フォント：ヒラギノ角ゴシック系。
    public string DefaultUiFontFamily => "Hiragino Sans";

    // macOS 等幅：SF Mono → Menlo → Monaco → monospace の順。
    public string DefaultMonoFontFamily => "SF Mono, Menlo, Monaco, monospace";

    // 比較ツールの既定表示名（固定文言）。
    public string DefaultDiffToolLabel => "ファイル比較カスタムアプリ";

    /// <summary>既定ブラウザでのリンクを開く。</summary>
    public void OpenUrl(string url)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "open",
        };
        psi.ArgumentList.Add(url);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>外部プログラムを起動する。パスで指定された場合は実行ファイルの存在を確認する。</summary>
    public void LaunchExternalProcess(string exePath, params string[] args)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが指定されていません。", "No executable was specified."), exePath);
        }
        // These are the same rules as in LinuxPlatformService: a value with a separator, or a
        // rooted value, must exist as a file, while a bare command name is left to Process.Start
        // to find on PATH.
        if ((exePath.Contains('\\') || exePath.Contains('/') || Path.IsPathRooted(exePath)) && !File.Exists(exePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("実行ファイルが存在しません。", "The executable does not exist."), exePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
        };
        // Null entries are dropped rather than passed as arguments, and a null array launches with
        // no arguments.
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

    /// <summary>既定アプリでファイルを開く。macOS は open でファイルを開く。</summary>
    public void OpenWithDefaultApp(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = "open",
        };
        psi.ArgumentList.Add(filePath);
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>外部アプリケーション呼出し（.txt → メモ帳相当）専用。open -e で TextEdit を起動する。</summary>
    public void OpenWithNotepad(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(Core.Localization.UiLocaleHelper.Pick("ファイルが存在しません。", "The file does not exist."), filePath);
        }
        var psi = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
        };
        // -e makes open use TextEdit whatever the file's default app is, unlike
        // OpenWithDefaultApp.
        psi.ArgumentList.Add("-e");
        psi.ArgumentList.Add(filePath);
        Process.Start(psi);
    }
}
