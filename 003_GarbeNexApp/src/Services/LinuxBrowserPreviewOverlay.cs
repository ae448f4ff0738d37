/*
 * Declares an internal overlay type whose single method, Sync, throws NotSupportedException every
 * time it is called.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarbeNex.App.Services;

/// <summary>
/// Linux版専用：ソース編集とブラウザプレビューの表示を切り替えるオーバーレイ。
/// このビルドでは機能が取り除かれている。
/// </summary>
internal sealed class LinuxBrowserPreviewOverlay
{
    /// <summary>
    /// 表示を同期する（このビルドでは未対応）。
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Sync()
    {
        throw new NotSupportedException("Linked away");
    }
}
