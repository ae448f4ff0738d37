/*
 * Declares a public enum of per-file states that covers warnings, errors, backup, delete, restore,
 * skip, and text and binary replacement outcomes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

namespace GarbeNex.App.ViewModels;

public enum FileItemState
{
    /// <summary>
    /// Before is zero, which makes it the default for any unassigned FileItemState field.
    /// </summary>
    Before,
    Warn,
    Error,
    BackupSuccess,
    BackupSuccessRun,
    BackupFailed,
    BackupMissing,
    DeleteFailed,
    RestoreSuccess,
    RestoreFailed,
    RestoreSkipped,
    BackupSkipped,
    NotExecuted,
    ReplacementCompleted,
    ReplacementCompletedUnsaved,
    ReplacementPartialSuccess,
    ReplacementPartialSuccessUnsaved,
    ReplacementNoTarget,
    ReplacementError,
    ReplacementCancelled,
    ReplacementAllCancelled,
    ReplacementIgnored,
    ReplacementHiddenSkipped,
    /// <summary>
    /// CodePageUnknown sits between the text and binary replacement members, so numeric order does
    /// not keep the two families together.
    /// </summary>
    CodePageUnknown,
    ReplacementBinaryCompleted,
    ReplacementBinaryCompletedUnsaved,
    ReplacementBinaryPartialSuccess,
    ReplacementBinaryPartialSuccessUnsaved,
    ReplacementBinaryNoTarget,
    ReplacementBinaryError,
    ReplacementBinaryCancelled
}
