using System.Diagnostics.CodeAnalysis;

namespace GarbeNex.Desktop.Platform;

/// <summary>
/// Linux の BGM プレイヤー。<c>paplay</c>（PulseAudio）で再生する。
/// </summary>
internal sealed class LinuxBgmPlayer : UnixBgmPlayer
{
    /// <summary>
    /// Sound is played through the paplay command.
    /// </summary>
    protected override string ExecutableName => "paplay";
}
