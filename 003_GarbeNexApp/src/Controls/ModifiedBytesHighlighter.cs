using System;
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;

namespace GarbeNex.App.Controls;

/// <summary>
/// 変更されたバイトを強調するバイト強調器。どのバイトが変更済みかは
/// <see cref="IsModified"/> (文書先頭からのバイト位置 → 変更済みなら true) が答える。
/// 色は基底の Foreground / Background。
/// </summary>
public class ModifiedBytesHighlighter : ByteHighlighter
{
    /// <summary>バイト位置ごとの変更判定。未設定なら何も強調しない。</summary>
    public Func<ulong, bool>? IsModified { get; set; }

    protected override bool IsHighlighted(HexView hexView, VisualBytesLine line, BitLocation location)
        => IsModified?.Invoke(location.ByteIndex) == true;
}
