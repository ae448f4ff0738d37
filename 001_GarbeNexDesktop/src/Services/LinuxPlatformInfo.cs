using System.Runtime.Versioning;
using GarbeNex.App.Services;

namespace GarbeNex.Desktop.Services;

/// <summary>
/// Linux 実装の <see cref="IPlatformInfo"/>。
/// </summary>
public sealed class LinuxPlatformInfo : IPlatformInfo
{
}
