using System;
using System.Diagnostics;
using Avalonia.Threading;

namespace GarbeNex.App.Services;

/// <summary>
/// Linux で OS のダーク／ライトテーマへ追従するためのヘルパー。
/// </summary>
public static class LinuxDesktopTheme
{
    private static Process? _monitor;

    /// <summary>
    /// システムのテーマ変更の監視を開始する。<c>gsettings monitor</c> で GNOME 系デスクトップの
    /// color-scheme / gtk-theme の変更を受け、そのたびに UI スレッドで <paramref name="onChanged"/> を呼ぶ。
    /// Linux 以外、gsettings の無い環境、既に監視中の場合は何もしない。
    /// </summary>
    public static void StartWatching(Action onChanged)
    {
        if (!OperatingSystem.IsLinux() || _monitor != null)
            return;
        var psi = new ProcessStartInfo
        {
            FileName = "gsettings",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("monitor");
        psi.ArgumentList.Add("org.gnome.desktop.interface");
        try
        {
            _monitor = Process.Start(psi);
        }
        catch (Exception)
        {
            // gsettings が無い環境では監視しない。
            return;
        }
        if (_monitor == null)
            return;
        _monitor.OutputDataReceived += (_, e) =>
        {
            // One line per changed key, e.g. "color-scheme: 'prefer-dark'".
            if (e.Data != null && (e.Data.StartsWith("color-scheme", StringComparison.Ordinal)
                                   || e.Data.StartsWith("gtk-theme", StringComparison.Ordinal)))
                Dispatcher.UIThread.Post(onChanged);
        };
        _monitor.BeginOutputReadLine();
        _monitor.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { _monitor?.Kill(); } catch { }
        };
    }
}
