/*
 * An empty player for platforms without an audio command; every call, including Dispose, returns
 * immediately.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// BGM 未対応プラットフォーム用の何もしない実装。
/// </summary>
internal sealed class NoopBgmPlayer : Core.Platform.IBgmPlayer, IDisposable
{
    public void Play(string path)
    {
    }

    public void Stop()
    {
    }

    public void Dispose()
    {
    }
}
