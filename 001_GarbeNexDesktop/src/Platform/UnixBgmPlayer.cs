/*
 * Plays background music on Unix-like systems by starting an external command, named by the
 * subclass, with the track path as its only argument, and stops it by killing that process. Play
 * and Stop share one process slot under a lock, so starting a track always ends the previous one
 * first.
 */
using System;
using System.Diagnostics;
using System.IO;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Unix 系（Linux / macOS）BGM プレイヤーの基底。<see cref="ExecutableName"/> のコマンドにファイルを渡して再生し、
/// そのプロセスを止めることで停止する。
/// </summary>
internal abstract class UnixBgmPlayer : IBgmPlayer
{
    private readonly object _lock = new();
    /// <summary>
    /// The running player process, or null when nothing is playing; it is only read or replaced
    /// while _lock is held.
    /// </summary>
    private Process? _process;

    /// <summary>再生に使うコマンド名（PATH から探す）。</summary>
    protected abstract string ExecutableName { get; }

    /// <summary>
    /// 空・存在しないパスは何もしない。再生中の曲があれば先に止めてから次を始める。
    /// </summary>
    public void Play(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        lock (_lock)
        {
            StopCore();
            var psi = new ProcessStartInfo
            {
                FileName = ExecutableName,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(path);
            _process = Process.Start(psi);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            StopCore();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Callers hold _lock. The slot is cleared before the kill, so the field no longer refers to
    /// the old process even if Kill throws.
    /// </summary>
    private void StopCore()
    {
        Process? process = _process;
        _process = null;
        if (process == null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch (InvalidOperationException)
        {
            // 既に終了している。
        }
        finally
        {
            process.Dispose();
        }
    }
}
