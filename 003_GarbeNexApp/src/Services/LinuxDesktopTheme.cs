using System;

namespace GarbeNex.App.Services;

/// <summary>
/// Linux で OS のダーク／ライトテーマへ追従するためのヘルパー。
/// </summary>
public static class LinuxDesktopTheme
{
    /// <summary>
    /// システムのテーマ変更の監視を開始する（現在は何もしない）。
    /// </summary>
    public static void StartWatching(Action onChanged)
    {
    }
}
