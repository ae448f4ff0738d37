/*
 * Holds a media metadata service shared by every main view model and two immutable value records:
 * a preview result carrying text, a notice level and a WholeText flag, and a snapshot of what has
 * been judged about a file, including its path, binary status, edit target, media, hidden/system
 * and empty flags, and encoding label with origin and warning.
 */
using System.Buffers;
using System.Text;
using Avalonia;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiffPlex;
using DiffPlex.Model;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Static, so it is created once for the type and every instance reuses it.
    /// </summary>
    private static readonly MediaMetadataService MediaService = new();

    /// <summary>
    /// Redeclaring each positional property as get-only replaces the generated init accessor, so a
    /// with expression cannot reassign these members.
    /// </summary>
    private readonly record struct OfficePreviewResult(string Text, PreviewNoticeLevel Level, bool WholeText)
    {
        public string Text { get; } = Text;
        public PreviewNoticeLevel Level { get; } = Level;
        public bool WholeText { get; } = WholeText;
    }

    /// <summary>
    /// Internal so other types in the assembly can take it; IsEmptyFile is nullable, giving it a
    /// third state besides true and false.
    /// </summary>
    internal readonly record struct FileJudgementSnapshot(
        bool HasPath,
        bool IsBinary,
        EditTargetKind EditTarget,
        bool IsUnviewableMedia,
        bool IsHiddenOrSystem,
        bool? IsEmptyFile,
        string Encoding,
        EncodingLabelOrigin EncodingOrigin,
        bool EncodingWarning)
    {
        public bool HasPath { get; } = HasPath;
        public bool IsBinary { get; } = IsBinary;
        public EditTargetKind EditTarget { get; } = EditTarget;
        public bool IsUnviewableMedia { get; } = IsUnviewableMedia;
        public bool IsHiddenOrSystem { get; } = IsHiddenOrSystem;
        public bool? IsEmptyFile { get; } = IsEmptyFile;
        public string Encoding { get; } = Encoding;
        public EncodingLabelOrigin EncodingOrigin { get; } = EncodingOrigin;
        public bool EncodingWarning { get; } = EncodingWarning;
    }
}
