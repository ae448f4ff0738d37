/*
 * Tests modifier sets for the command modifier, with the platform passed in or detected at run
 * time.
 */
using System;
using Avalonia.Input;

namespace GarbeNex.App.Services;

// Command-key test: Control everywhere, plus Meta on macOS.
internal static class PlatformKeys
{
    internal static bool HasCommandModifier(KeyModifiers modifiers, bool isMacOs) =>
        modifiers.HasFlag(KeyModifiers.Control) ||
        (isMacOs && modifiers.HasFlag(KeyModifiers.Meta));

    /// <summary>
    /// Delegates with the running OS detected.
    /// </summary>
    internal static bool HasCommandModifier(KeyModifiers modifiers) =>
        HasCommandModifier(modifiers, OperatingSystem.IsMacOS());
}
