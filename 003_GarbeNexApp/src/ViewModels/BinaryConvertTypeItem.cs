/*
 * Wraps a conversion type together with localization keys for its display name and help. Both
 * texts are read from Loc on every get, and PropertyChanged is raised for both whenever the
 * current culture changes, so bound combo box items relabel after a language switch.
 */
using System.ComponentModel;
using GarbeNex.App.Localization;

namespace GarbeNex.App.ViewModels;

/// <summary>コンボボックス用の変換タイプ項目（表示名・ヘルプを表示言語の切り替えに追従させる）</summary>
public sealed class BinaryConvertTypeItem : INotifyPropertyChanged
{
    public BinaryConvertType Type { get; }
    public string DisplayLocKey { get; }
    public string HelpLocKey { get; }
    /// <summary>
    /// Resolved on each read, so the text always follows the current culture without caching.
    /// </summary>
    public string DisplayName => Loc.Instance[DisplayLocKey];
    public string HelpText => Loc.Instance[HelpLocKey];

    public BinaryConvertTypeItem(BinaryConvertType type, string displayLocKey, string helpLocKey)
    {
        Type = type;
        DisplayLocKey = displayLocKey;
        HelpLocKey = helpLocKey;

        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Loc.CurrentCulture))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HelpText)));
            }
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
