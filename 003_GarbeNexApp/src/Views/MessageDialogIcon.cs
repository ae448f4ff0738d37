using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;
using GarbeNex.App.ViewModels;
using GarbeNex.Core;
using GarbeNex.App.Services;
using GarbeNex.App.Controls;

namespace GarbeNex.App.Views;

/// <summary>
/// Public six-value enum that picks a message dialog's icon, with None as the zero default; the
/// comma after Success is legal C# and adds no member.
/// </summary>
public enum MessageDialogIcon
{
    None,
    Information,
    Warning,
    Error,
    Question,
    Success,
}
