/*
 * Declares an internal three-value outcome enum, visible only inside its own assembly.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using GarbeNex.App.ViewModels;
using TextMateSharp.Grammars;
using TextMateSharp.Registry;
using GarbeNex.Core;

namespace GarbeNex.App.Services;

internal enum SyntaxAttachResult
{
    /// <summary>
    /// NotApplicable is zero, so an unassigned result defaults to it.
    /// </summary>
    NotApplicable,
    Applied,
    AutoDisabledByLineCount
}
