/*
 * A view model for one editable pattern row: it copies the eight stored fields of a PatternEntry
 * in and out, and exposes display flags and labels that are computed on every read. Those computed
 * properties have no storage, so the NotifyPropertyChangedFor lists on the generated fields (Type,
 * SearchOpt, SubstOpt, Run and the result-mark flags) are what tell the UI to re-read them. The
 * grep output mode and the syntax-color language have no fields of their own: they are read from
 * and written back into tags inside SearchOpt. Culture changes reach the row through a
 * subscription to the shared Loc instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using GarbeNex.App.Localization;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels
{
    public sealed partial class PatternEntryViewModel : ObservableObject
    {
        public PatternEntryViewModel()
        {
            // Each row subscribes to the shared localization object, so the localized titles and
            // type names refresh when the culture changes.
            Loc.Instance.PropertyChanged += OnLocPropertyChanged;
        }

        // カルチャ変更時、ローカライズ文字列を使うカード見出しと種別名を再通知する。
        private void OnLocPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other Loc property changes are ignored; only a culture switch changes the localized
            // text.
            if (e.PropertyName == nameof(Loc.CurrentCulture))
            {
                // These four properties read Loc.Instance strings, so only they need
                // re-announcing; the flags do not depend on culture.
                OnPropertyChanged(nameof(SearchCardTitle));
                OnPropertyChanged(nameof(SubstCardTitle));
                OnPropertyChanged(nameof(TypeDisplayName));
                OnPropertyChanged(nameof(TypeShortName));
            }
        }

        // ─ リプレース結果マーク ─
        // 直前の結果が保存なら 💾、それ以外は 🧪 を返す。
        public string MarkIcon => LastReplaceWasSaved ? "💾" : "🧪";

        // 結果マーク (MarkIcon) を出すべきかどうか。Run OFF の行は LastReplaceHit が残っていても隠す
        public bool ShowHeart => Run && LastReplaceHit;

        // 検索条件列 (検索語句 + 置換種別 + 検索語句オプション) の合成キー。
        internal string ComputeMatchSignature() => $"{Search}\u0001{Type}\u0001{SearchOpt}";

        // 見出し等の動的部分はカルチャ変更時に再バインド (上の OnLocPropertyChanged)

        // 入力方式の判定は PatternOptionTagHelper に集約。
        public bool IsSearch16HexInput => PatternOptionTagHelper.ContainsTag(SearchOpt, "[16進数入力]");
        /// <summary>
        /// This checks SubstOpt rather than SearchOpt, so the search and substitution sides each
        /// choose hex input on their own.
        /// </summary>
        public bool IsSubst16HexInput => PatternOptionTagHelper.ContainsTag(SubstOpt, "[16進数入力]");

        // Binary 型で 16進数入力でないときだけ、検索語句 / 置換語句の文字コード選択を出す。
        public bool ShowBinarySearchEncoding => IsBinary && !IsSearch16HexInput;
        /// <summary>
        /// Example: Type is Binary and SubstOpt contains the hex-input tag, so this is false and
        /// only the substitution encoding picker hides.
        /// </summary>
        public bool ShowBinarySubstEncoding => IsBinary && !IsSubst16HexInput;

        // 検索 / 置換カードの見出し。Binary 型かどうかで切り替える。
        public string SearchCardTitle =>
            IsBinary ? Loc.Instance["PatternEntry.SearchCardTitleBinary.Text"] : Loc.Instance["PatternEntry.SearchCardTitleText.Text"];
        public string SubstCardTitle =>
            IsBinary ? Loc.Instance["PatternEntry.SubstCardTitleBinary.Text"] : Loc.Instance["PatternEntry.SubstCardTitleText.Text"];

        /// <summary>
        /// These compare Type on each read, so every one of them must appear in the notify list on
        /// _type to refresh.
        /// </summary>
        public bool IsNormal => Type == PatternType.Normal;
        public bool IsWildcard => Type == PatternType.Wildcard;
        public bool IsRegex => Type == PatternType.Regex;
        public bool IsEnhance => Type == PatternType.Enhance;
        public bool IsBinary => Type == PatternType.Binary;
        public bool IsNotEnhance => Type != PatternType.Enhance;
        public bool IsGrep => Type == PatternType.Grep;

        // 置換語句カードの表示制御。Enhance では出さず、Grep は出力モード 4 のときだけ出す。
        public bool ShowSubstCard =>
            Type != PatternType.Enhance &&
            (Type != PatternType.Grep || GrepOutputModeIndex == 4);

        // ワイルドカード/正規表現/2進入力ヘルパーパレットの共通条件
        public bool IsWildcardOrRegexOrBinary =>
            Type is PatternType.Wildcard or PatternType.Regex or PatternType.Binary;

        // 検索語句カードの入力ヘルパー
        public bool IsSearchAssistVisible =>
            Type is PatternType.Wildcard or PatternType.Regex or PatternType.Binary or PatternType.Grep;

        // 置換語句カードの入力ヘルパー
        public bool IsSubstAssistVisible =>
            IsWildcardOrRegexOrBinary || (IsGrep && GrepOutputModeIndex == 4);

        // grep 出力モードの ComboBox と SearchOpt のタグを取り持つバインディング。
        // Get: タグを index に変換
        // Set: index をタグに書き戻す (負の index は無視する)
        public int GrepOutputModeIndex
        {
            // The parsed enum is cast straight to an int, so the ComboBox item order must follow
            // the GrepOutputMode values; ShowSubstCard and IsSubstAssistVisible test for 4 against
            // this same number.
            get => (int)Core.Constants.GrepOutputModeTags.Parse(SearchOpt);
            set
            {
                // A negative index, which a combo box reports when nothing is selected, leaves
                // SearchOpt untouched instead of rewriting the tag.
                if (value < 0) return;
                var mode = (GrepOutputMode)value;
                var newOpt = Core.Constants.GrepOutputModeTags.SetMode(SearchOpt, mode);
                // Assigning SearchOpt re-notifies every dependent listed on _searchOpt, so the
                // write happens only when the tag rewrite actually changed the text.
                if (!string.Equals(newOpt, SearchOpt, System.StringComparison.Ordinal)) SearchOpt = newOpt;
            }
        }

        // 構文色付けの言語と SearchOpt の言語タグを取り持つバインディング。
        // Get: SearchOpt から言語タグを読む
        // Set: SearchOpt に言語タグを書き戻す (変化したときだけ)
        public string SyntaxColorLanguage
        {
            get => Core.Constants.SyntaxColorTags.Parse(SearchOpt);
            set
            {
                var newOpt = Core.Constants.SyntaxColorTags.SetLanguage(SearchOpt, value);
                // This uses the same compare-before-write as GrepOutputModeIndex, so an unchanged
                // language does not fire a SearchOpt change.
                if (!string.Equals(newOpt, SearchOpt, System.StringComparison.Ordinal)) SearchOpt = newOpt;
            }
        }

        // 置換種別の短い名前
        public string TypeDisplayName => Type switch
        {
            PatternType.Normal => Loc.Instance["PatternEntry.TypeDisplayName.Normal.Text"],
            PatternType.Wildcard => Loc.Instance["PatternEntry.TypeDisplayName.Wildcard.Text"],
            PatternType.Regex => Loc.Instance["PatternEntry.TypeDisplayName.Regex.Text"],
            PatternType.Enhance => Loc.Instance["PatternEntry.TypeDisplayName.Enhance.Text"],
            PatternType.Binary => Loc.Instance["PatternEntry.TypeDisplayName.Binary.Text"],
            PatternType.Grep => Loc.Instance["PatternEntry.TypeDisplayName.Grep.Text"],
            _ => "",
        };

        /// <summary>
        /// Any PatternType value not listed here yields an empty label, as TypeDisplayName does.
        /// </summary>
        public string TypeShortName => Type switch
        {
            PatternType.Normal => Loc.Instance["PatternEntry.TypeShortName.Normal.Text"],
            PatternType.Wildcard => Loc.Instance["PatternEntry.TypeShortName.Wildcard.Text"],
            PatternType.Regex => Loc.Instance["PatternEntry.TypeShortName.Regex.Text"],
            PatternType.Enhance => Loc.Instance["PatternEntry.TypeShortName.Enhance.Text"],
            PatternType.Binary => Loc.Instance["PatternEntry.TypeShortName.Binary.Text"],
            PatternType.Grep => Loc.Instance["PatternEntry.TypeShortName.Grep.Text"],
            _ => "",
        };

        /// <summary>
        /// Only the persisted fields are copied. LastReplaceHit and LastReplaceWasSaved start
        /// false, and the computed properties need no copying.
        /// </summary>
        public static PatternEntryViewModel FromEntry(PatternEntry e) => new()
        {
            No = e.No,
            Run = e.Run,
            Type = e.Type,
            Comment = e.Comment,
            Search = e.Search,
            Subst = e.Subst,
            SearchOpt = e.SearchOpt,
            SubstOpt = e.SubstOpt,
        };

        /// <summary>
        /// The result-mark flags are not part of the entry, so a save and reload round trip clears
        /// them.
        /// </summary>
        public PatternEntry ToEntry() => new()
        {
            No = No,
            Run = Run,
            Type = Type,
            Comment = Comment,
            Search = Search,
            Subst = Subst,
            SearchOpt = SearchOpt,
            SubstOpt = SubstOpt,
        };

        [ObservableProperty]
        private int _no;

        /// <summary>
        /// New rows start enabled. ShowHeart depends on this flag, so turning it off hides the mark
        /// without clearing LastReplaceHit.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowHeart))]
        private bool _run = true;

        // ─ リプレース結果マーク ─
        // LastReplaceHit: 直前のリプレースでこの行に結果マークが立ったか
        // LastReplaceWasSaved: 直前の結果が保存か
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowHeart))]
        [NotifyPropertyChangedFor(nameof(MarkIcon))]
        private bool _lastReplaceHit;

        /// <summary>
        /// Only MarkIcon reads this flag. ShowHeart does not, so it is not listed here.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MarkIcon))]
        private bool _lastReplaceWasSaved;

        /// <summary>
        /// Any new property that reads Type must be added to this list, or its binding will show a
        /// stale value after the type changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNormal), nameof(IsWildcard), nameof(IsRegex),
            nameof(IsEnhance), nameof(IsBinary), nameof(IsNotEnhance),
            nameof(IsWildcardOrRegexOrBinary), nameof(TypeDisplayName),
            nameof(TypeShortName), nameof(ShowBinarySearchEncoding),
            nameof(ShowBinarySubstEncoding), nameof(SearchCardTitle), nameof(SubstCardTitle),
            nameof(IsGrep), nameof(ShowSubstCard), nameof(GrepOutputModeIndex),
            nameof(IsSearchAssistVisible), nameof(IsSubstAssistVisible))]
        private PatternType _type = PatternType.Normal;

        [ObservableProperty]
        private string _comment = "";

        /// <summary>
        /// SearchOpt carries the hex-input, grep-mode and language tags. ShowSubstCard and
        /// IsSubstAssistVisible are listed because they read GrepOutputModeIndex, which is parsed
        /// from this string.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSearch16HexInput),
            nameof(ShowBinarySearchEncoding), nameof(GrepOutputModeIndex),
            nameof(ShowSubstCard), nameof(IsSubstAssistVisible), nameof(SyntaxColorLanguage))]
        private string _searchOpt = "";

        /// <summary>
        /// This is listed only for the substitution-side flags, because SubstOpt holds just the
        /// substitution input-mode tag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSubst16HexInput),
            nameof(ShowBinarySubstEncoding))]
        private string _substOpt = "";

        /// <summary>
        /// No dependents are notified, although ComputeMatchSignature reads this value together
        /// with Type and SearchOpt.
        /// </summary>
        [ObservableProperty]
        private string _search = "";

        [ObservableProperty]
        private string _subst = "";
    }
}
