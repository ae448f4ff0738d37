using System.Runtime.Versioning;
using GarbeNex.App.Services;

namespace GarbeNex.Desktop.Services;

/// <summary>
/// Windows 実装の <see cref="IPlatformInfo"/>。
/// </summary>
public sealed class WindowsPlatformInfo : IPlatformInfo
{
}
