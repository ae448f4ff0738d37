using System.Diagnostics.CodeAnalysis;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// macOS の BGM プレイヤー。<c>afplay</c> で再生する。
/// </summary>
internal sealed class MacBgmPlayer : UnixBgmPlayer
{
    /// <summary>
    /// Sound is played through the afplay command.
    /// </summary>
    protected override string ExecutableName => "afplay";
}
