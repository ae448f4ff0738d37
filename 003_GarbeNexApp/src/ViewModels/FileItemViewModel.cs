/*
 * Holds one file's row in a list view: whether it is selected, its display metadata, and a
 * processing state that is shown as an icon, a localized label and a colour. The state, error
 * detail and warning detail are observable, and changing them also raises change notifications for
 * the icon and label properties built from them, so bound views refresh. Labels are looked up in
 * Loc.Instance each time they are read, not cached. A companion value converter puts each state
 * into one of five colour categories and finds the brush in application resources, with fixed
 * colours as a fallback.
 */
using System.Collections.ObjectModel;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace GarbeNex.App.ViewModels;

public sealed partial class FileItemViewModel : ObservableObject
{
    /// <summary>
    /// New rows start selected. Each [ObservableProperty] field becomes a generated property that
    /// raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
    [ObservableProperty] private bool _isUnviewableMedia;
    [ObservableProperty] private int _no;
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _extension = "";
    /// <summary>
    /// "--" is shown until a real size text is assigned.
    /// </summary>
    [ObservableProperty] private string _sizeText = "--";
    [ObservableProperty] private string _encoding = "UTF-8";
    [ObservableProperty] private bool _encodingWarning;
    [ObservableProperty] private string _backupTime = "";
    [ObservableProperty] private string _crLf = "";
    // The last backup of this file failed.
    [ObservableProperty] private bool _isFailed;

    /// <summary>
    /// These plain auto-properties raise no change notification, so bindings to them do not update
    /// when they are reassigned later.
    /// </summary>
    public EncodingLabelOrigin EncodingOrigin { get; set; }
    public bool IsBinary { get; set; }
    public EditTargetKind EditTarget { get; set; }
    public bool IsHiddenOrSystem { get; set; }
    private bool _isEmptyFile;
    public bool IsEmptyFile { set => _isEmptyFile = value; }

    /// <summary>
    /// Changing State also notifies StateIcon and StateLabel. The colour binding goes through
    /// FileItemStateToBrushConverter on State itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateIcon))]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private FileItemState _state = FileItemState.Before;

    /// <summary>
    /// An error detail is only used for the failure states whose labels have a "WithDetail" format,
    /// so it also notifies StateLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private string _stateErrorDetail = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateWarningLabel))]
    [NotifyPropertyChangedFor(nameof(HasStateWarning))]
    private string _stateWarningDetail = string.Empty;

    /// <summary>
    /// The collection is get-only, so views bind to it once and see only in-place changes to its
    /// contents.
    /// </summary>
    public ObservableCollection<ReplaceColumnResult> PerPatternResults { get; } = [];

    /// <summary>
    /// Several states share one icon. For example, both BackupSuccess variants and the saved
    /// replacement outcomes show 💾, while the "Unsaved" variants show 🧪. Any state not listed shows
    /// "?".
    /// </summary>
    public string StateIcon => State switch
    {
        FileItemState.Before => "⬜",
        FileItemState.Warn => "△",
        FileItemState.Error => "✗",
        FileItemState.BackupSuccess => "💾",
        FileItemState.BackupSuccessRun => "💾",
        FileItemState.BackupFailed => "✗",
        FileItemState.BackupMissing => "◇",
        FileItemState.DeleteFailed => "✗",
        FileItemState.RestoreSuccess => "↩",
        FileItemState.RestoreFailed => "✗",
        FileItemState.RestoreSkipped => "⊘",
        FileItemState.BackupSkipped => "⊘",
        FileItemState.NotExecuted => "─",
        FileItemState.ReplacementCompleted => "💾",
        FileItemState.ReplacementCompletedUnsaved => "🧪",
        FileItemState.ReplacementPartialSuccess => "💾",
        FileItemState.ReplacementPartialSuccessUnsaved => "🧪",
        FileItemState.ReplacementNoTarget => "─",
        FileItemState.ReplacementError => "✗",
        FileItemState.ReplacementCancelled => "⊘",
        FileItemState.ReplacementAllCancelled => "⊘",
        FileItemState.ReplacementIgnored => "⊘",
        FileItemState.ReplacementHiddenSkipped => "⊘",
        FileItemState.ReplacementBinaryCompleted => "💾",
        FileItemState.ReplacementBinaryCompletedUnsaved => "🧪",
        FileItemState.ReplacementBinaryPartialSuccess => "💾",
        FileItemState.ReplacementBinaryPartialSuccessUnsaved => "🧪",
        FileItemState.ReplacementBinaryNoTarget => "─",
        FileItemState.ReplacementBinaryError => "✗",
        FileItemState.ReplacementBinaryCancelled => "⊘",
        FileItemState.CodePageUnknown => "✗",
        _ => "?",
    };

    /// <summary>
    /// Forwards to BaseStateLabel. Because StateLabel is not stored, raising its change
    /// notification makes bindings read a fresh Loc lookup.
    /// </summary>
    public string StateLabel => BaseStateLabel;

    /// <summary>
    /// When the detail is "locked", the result is "△(locked)". When the detail is null or empty,
    /// the result is an empty string.
    /// </summary>
    public string StateWarningLabel =>
        string.IsNullOrEmpty(StateWarningDetail) ? string.Empty : "△(" + StateWarningDetail + ")";

    public bool HasStateWarning => !string.IsNullOrEmpty(StateWarningDetail);

    /// <summary>
    /// Appends the warning label after a space only when there is one, e.g. "&lt;label&gt;
    /// △(locked)". With no warning it is just StateLabel.
    /// </summary>
    public string StateTextWithWarning =>
        string.IsNullOrEmpty(StateWarningLabel)
            ? StateLabel
            : StateLabel + " " + StateWarningLabel;

    /// <summary>
    /// Five failure states (BackupFailed, RestoreFailed, Error, ReplacementError,
    /// ReplacementBinaryError) use a "{0}" format key when StateErrorDetail is non-empty and a
    /// plain text key otherwise. Unsaved variants reuse the label of their saved counterpart, so
    /// only the icon and colour tell them apart.
    /// </summary>
    private string BaseStateLabel => State switch
    {
        FileItemState.BackupFailed => string.IsNullOrEmpty(StateErrorDetail)
            ? Loc.Instance["FileItem.State.BackupFailed.Text"]
            : string.Format(Loc.Instance["FileItem.State.BackupFailedWithDetail.Format"], StateErrorDetail),
        FileItemState.RestoreFailed => string.IsNullOrEmpty(StateErrorDetail)
            ? Loc.Instance["FileItem.State.RestoreFailed.Text"]
            : string.Format(Loc.Instance["FileItem.State.RestoreFailedWithDetail.Format"], StateErrorDetail),
        FileItemState.Before => Loc.Instance["FileItem.State.Before.Text"],
        FileItemState.Warn => Loc.Instance["FileItem.State.Warn.Text"],
        FileItemState.Error => string.IsNullOrEmpty(StateErrorDetail)
            ? Loc.Instance["FileItem.State.Error.Text"]
            : string.Format(Loc.Instance["FileItem.State.ErrorWithDetail.Format"], StateErrorDetail),
        FileItemState.BackupSuccess => Loc.Instance["FileItem.State.BackupSuccess.Text"],
        FileItemState.BackupSuccessRun => Loc.Instance["FileItem.State.BackupSuccess.Text"],
        FileItemState.BackupMissing => Loc.Instance["FileItem.State.BackupMissing.Text"],
        FileItemState.DeleteFailed => Loc.Instance["FileItem.State.DeleteFailed.Text"],
        FileItemState.RestoreSuccess => Loc.Instance["FileItem.State.RestoreSuccess.Text"],
        FileItemState.RestoreSkipped => Loc.Instance["FileItem.State.RestoreSkipped.Text"],
        FileItemState.BackupSkipped => Loc.Instance["FileItem.State.BackupSkipped.Text"],
        FileItemState.NotExecuted => Loc.Instance["FileItem.State.NotExecuted.Text"],
        FileItemState.ReplacementCompleted => Loc.Instance["FileItem.State.ReplacementCompleted.Text"],
        FileItemState.ReplacementCompletedUnsaved => Loc.Instance["FileItem.State.ReplacementCompleted.Text"],
        FileItemState.ReplacementPartialSuccess => Loc.Instance["FileItem.State.ReplacementPartialSuccess.Text"],
        FileItemState.ReplacementPartialSuccessUnsaved => Loc.Instance["FileItem.State.ReplacementPartialSuccess.Text"],
        FileItemState.ReplacementNoTarget => Loc.Instance["FileItem.State.ReplacementNoTarget.Text"],
        FileItemState.ReplacementError => string.IsNullOrEmpty(StateErrorDetail)
            ? Loc.Instance["FileItem.State.ReplacementError.Text"]
            : string.Format(Loc.Instance["FileItem.State.ReplacementErrorWithDetail.Format"], StateErrorDetail),
        FileItemState.ReplacementCancelled => Loc.Instance["FileItem.State.ReplacementCancelled.Text"],
        FileItemState.ReplacementAllCancelled => Loc.Instance["FileItem.State.ReplacementAllCancelled.Text"],
        FileItemState.ReplacementIgnored => Loc.Instance["FileItem.State.ReplacementIgnored.Text"],
        FileItemState.ReplacementHiddenSkipped => Loc.Instance["FileItem.State.ReplacementHiddenSkipped.Text"],
        FileItemState.ReplacementBinaryCompleted => Loc.Instance["FileItem.State.ReplacementBinaryCompleted.Text"],
        FileItemState.ReplacementBinaryCompletedUnsaved => Loc.Instance["FileItem.State.ReplacementBinaryCompleted.Text"],
        FileItemState.ReplacementBinaryPartialSuccess => Loc.Instance["FileItem.State.ReplacementBinaryPartialSuccess.Text"],
        FileItemState.ReplacementBinaryPartialSuccessUnsaved => Loc.Instance["FileItem.State.ReplacementBinaryPartialSuccess.Text"],
        FileItemState.ReplacementBinaryNoTarget => Loc.Instance["FileItem.State.ReplacementBinaryNoTarget.Text"],
        FileItemState.ReplacementBinaryError => string.IsNullOrEmpty(StateErrorDetail)
            ? Loc.Instance["FileItem.State.ReplacementBinaryError.Text"]
            : string.Format(Loc.Instance["FileItem.State.ReplacementBinaryErrorWithDetail.Format"], StateErrorDetail),
        FileItemState.ReplacementBinaryCancelled => Loc.Instance["FileItem.State.ReplacementBinaryCancelled.Text"],
        FileItemState.CodePageUnknown => Loc.Instance["FileItem.State.CodePageUnknown.Text"],
        _ => "?",
    };
    /// <summary>
    /// Lets callers make bindings re-read the label, which is rebuilt from Loc on each get, without
    /// State or the detail having changed.
    /// </summary>
    public void RaiseStateLabelChanged() => OnPropertyChanged(nameof(StateLabel));
    /// <summary>
    /// Raising a change for State makes bindings run the brush converter again, so the colour is
    /// resolved from the current resources once more.
    /// </summary>
    public void RaiseStateColorRefresh() => OnPropertyChanged(nameof(State));
}

/// <summary>
/// A one-way converter from a FileItemState to an IBrush for state colouring in bindings.
/// </summary>
public sealed class FileItemStateToBrushConverter : IValueConverter
{
    /// <summary>
    /// A shared stateless instance, so bindings can reference it without creating one per binding.
    /// </summary>
    public static readonly FileItemStateToBrushConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or any value that is not a FileItemState falls back to the neutral category.
        var categoryKey = value is FileItemState state
            ? CategoryKey(state)
            : "ModernColorStateNeutral";

        return ResolveStateBrush(categoryKey);
    }

    /// <summary>
    /// Saved results map to "Saved". Unsaved replacement results and RestoreSuccess map to
    /// "Unsaved". Skipped or ignored states and Warn map to "Warning". Failures and BackupMissing
    /// map to "Error". Everything else, such as Before, NotExecuted, NoTarget and the cancelled
    /// states, maps to "Neutral".
    /// </summary>
    public static string CategoryKey(FileItemState value) => value switch
    {
        FileItemState.BackupSuccess
            or FileItemState.BackupSuccessRun
            or FileItemState.ReplacementCompleted
            or FileItemState.ReplacementPartialSuccess
            or FileItemState.ReplacementBinaryCompleted
            or FileItemState.ReplacementBinaryPartialSuccess
            => "ModernColorStateSaved",
        FileItemState.RestoreSuccess
            or FileItemState.ReplacementCompletedUnsaved
            or FileItemState.ReplacementPartialSuccessUnsaved
            or FileItemState.ReplacementBinaryCompletedUnsaved
            or FileItemState.ReplacementBinaryPartialSuccessUnsaved
            => "ModernColorStateUnsaved",
        FileItemState.Warn
            or FileItemState.RestoreSkipped
            or FileItemState.BackupSkipped
            or FileItemState.ReplacementIgnored
            or FileItemState.ReplacementHiddenSkipped
            => "ModernColorStateWarning",
        FileItemState.Error
            or FileItemState.BackupFailed
            or FileItemState.BackupMissing
            or FileItemState.DeleteFailed
            or FileItemState.RestoreFailed
            or FileItemState.ReplacementError
            or FileItemState.CodePageUnknown
            or FileItemState.ReplacementBinaryError
            => "ModernColorStateError",
        _ => "ModernColorStateNeutral",
    };

    /// <summary>
    /// Tries the application resource dictionary first, so themes can override each category
    /// colour. A hard-coded colour is used only when no application exists, the key is missing, or
    /// the resource is not a brush.
    /// </summary>
    private static IBrush ResolveStateBrush(string key)
    {
        // A null theme variant is passed to the resource lookup.
        if (Application.Current?.Resources is { } resources
            && resources.TryGetResource(key, null, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        // An unknown key gets the same grey as the neutral category.
        var fallback = key switch
        {
            "ModernColorStateSaved" => "#0078D4",
            "ModernColorStateUnsaved" => "#107C10",
            "ModernColorStateWarning" => "#D68A25",
            "ModernColorStateError" => "#D13438",
            _ => "#5F5F5F",
        };

        // A new brush is built on each fallback call. Color.Parse reads the "#RRGGBB" strings
        // listed above.
        return new SolidColorBrush(Color.Parse(fallback));
    }

    /// <summary>
    /// Converting back is not supported, so this converter works only in one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
