/*
 * Plays background music on Windows by sending MCI command strings to winmm, with at most one
 * device open under a fixed alias. Play closes any open device, opens the file and then starts
 * playback; Stop and Dispose close it. The _open flag, guarded by _lock, records whether the alias
 * is open, so close is sent at most once per open.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using GarbeNex.Core.Platform;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Windows の BGM プレイヤー。winmm の MCI（mciSendString）で .wav / .mp3 を再生する。
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsBgmPlayer : IBgmPlayer
{
    /// <summary>
    /// Every command in this class addresses this one alias, so the device must be closed before
    /// another file can be opened under it.
    /// </summary>
    private const string Alias = "garbenex_bgm";

    private readonly object _lock = new();
    private bool _open;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(string command, StringBuilder? returnString, int returnLength, IntPtr callback);

    /// <summary>
    /// 空・存在しないパスは何もしない。再生中の曲があれば先に閉じてから次を始める。
    /// </summary>
    public void Play(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        lock (_lock)
        {
            CloseCore();
            // mpegvideo は MCI の DirectShow デバイスで、.wav と .mp3 のどちらも開ける。
            int error = mciSendStringW($"open \"{path}\" type mpegvideo alias {Alias}", null, 0, IntPtr.Zero);
            if (error != 0)
            {
                throw new IOException($"MCI open failed ({error}): {path}");
            }
            _open = true;
            error = mciSendStringW($"play {Alias}", null, 0, IntPtr.Zero);
            if (error != 0)
            {
                // Closing before the throw leaves no device open under the alias, so the next Play
                // can reuse it.
                CloseCore();
                throw new IOException($"MCI play failed ({error}): {path}");
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            CloseCore();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void CloseCore()
    {
        if (!_open)
        {
            return;
        }
        _open = false;
        // close は再生中でも止めて閉じる。
        mciSendStringW($"close {Alias}", null, 0, IntPtr.Zero);
    }
}
