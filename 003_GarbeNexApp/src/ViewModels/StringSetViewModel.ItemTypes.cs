/*
 * Defines the bindable items for the menu and combos of the text-set view model, plus a static
 * check for horizontal-scroll markers in an open-option string. Each of the three localized item
 * classes keeps a key into the shared Loc.Instance table. It subscribes to that table's
 * PropertyChanged event in its constructor, so a culture switch raises a DisplayName change and
 * bound labels re-read their text. TextCodePageItem holds a fixed display name instead.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Views;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels
{
    /// <summary>
    /// 「テキスト集合を閲覧」メインウィンドウのViewModel。
    /// </summary>
    public sealed partial class StringSetViewModel : ObservableObject
    {
        /// <summary>オープンオプションに横スクロール指定が含まれるか。</summary>
        internal static bool HasHScrollOption(string opt)
            => !string.IsNullOrEmpty(opt)
               && (opt.Contains("[横ｽｸﾛｰﾙ]", StringComparison.Ordinal) || opt.Contains("[H-Scroll]", StringComparison.Ordinal));
    }

    /// <summary>「他アプリで開く」メニューの 1 項目（表示名は言語切替に追随する）。</summary>
    public sealed class OpenAppItem : INotifyPropertyChanged
    {
        public OpenAppKind Kind { get; }
        public string LocKey { get; }

        /// <summary>
        /// Looked up on every read rather than cached, so after a culture change the same key
        /// returns the new language's text.
        /// </summary>
        public string DisplayName => Loc.Instance[LocKey];

        public OpenAppItem(OpenAppKind kind, string locKey)
        {
            Kind = kind;
            LocKey = locKey;
            // The subscription is made per item, so every constructed item relays culture changes
            // independently.
            Loc.Instance.PropertyChanged += (_, e) =>
            {
                // Notifications for other Loc properties are ignored, so only a CurrentCulture
                // change makes bindings refresh DisplayName.
                if (e.PropertyName == nameof(Loc.CurrentCulture))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Grep 対象モードコンボの 1 項目（表示名は言語切替に追随する）。</summary>
    public sealed class GrepOutputModeItem : INotifyPropertyChanged
    {
        public string LocKey { get; }
        public string DisplayName => Loc.Instance[LocKey];

        public GrepOutputModeItem(string locKey)
        {
            LocKey = locKey;
            Loc.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Loc.CurrentCulture))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>色付けコンボの 1 項目（表示名は言語切替に追随する）。</summary>
    public sealed class SyntaxColorItem : INotifyPropertyChanged
    {
        /// <summary>
        /// CatalogId is only stored and plays no part in DisplayName, which comes from LocKey
        /// alone.
        /// </summary>
        public string CatalogId { get; }
        public string LocKey { get; }
        public string DisplayName => Loc.Instance[LocKey];

        public SyntaxColorItem(string catalogId, string locKey)
        {
            CatalogId = catalogId;
            LocKey = locKey;
            Loc.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Loc.CurrentCulture))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>文字コード選択コンボの 1 項目（読み込み／保存の既定文字コードにも使う）。</summary>
    public sealed record class TextCodePageItem(int CodePage, bool WithBom, string DisplayName)
    {
        /// <summary>
        /// These get-only redeclarations replace the positional init accessors, so a
        /// with-expression can change DisplayName but not CodePage or WithBom.
        /// </summary>
        public int CodePage { get; } = CodePage;
        public bool WithBom { get; } = WithBom;
    }
}
