/*
 * Pairs one edited field with its backup value for the compare dialog; the diff flags stay false
 * until Recompute is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// 差異對話框左右兩欄的列包裝；高亮旗標一次算好，前端不重複比較。
/// </summary>
public sealed partial class MediaCompareRow : ObservableObject
{
    private readonly bool _bakHasField;

    public required MediaEditFieldRow Current { get; init; }
    public required string BakValue { get; init; }
    public required bool BakHasField { init => _bakHasField = value; }

    [ObservableProperty] private bool _isDifferent;
    [ObservableProperty] private bool _isModifiedDiff;
    [ObservableProperty] private bool _isInsertedDiff;
    [ObservableProperty] private bool _isDeletedDiff;

    public void Recompute()
    {
        // A null value on either side counts as empty, so null versus "" is not a difference.
        string v = Current.Value ?? string.Empty;
        string b = BakValue ?? string.Empty;
        IsDifferent = !string.Equals(v, b, StringComparison.Ordinal);
        // When the values differ, exactly one kind is set: current "a" against backup "" gives
        // inserted.
        IsModifiedDiff = IsDifferent && v.Length > 0 && b.Length > 0;
        IsInsertedDiff = IsDifferent && v.Length > 0 && b.Length == 0;
        IsDeletedDiff = IsDifferent && v.Length == 0 && b.Length > 0;
    }
}
