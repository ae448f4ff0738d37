/*
 * Declares two enums: an internal four-value comparison mode and a public five-level status kind.
 */
using Avalonia;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using GarbeNex.App.Controls;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core;

namespace GarbeNex.App.ViewModels;

internal enum CompareMode
{
    /// <summary>
    /// Text is zero, the default CompareMode.
    /// </summary>
    Text,
    Hex,
    Office,
    Media
}

public enum StatusLevel
{
    /// <summary>
    /// Normal is zero and so the default for an unset StatusLevel.
    /// </summary>
    Normal,
    Warning,
    Error,
    Info,
    Success
}
