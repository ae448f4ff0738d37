using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using GarbeNex.Core.Settings;

namespace GarbeNex.App.Localization;

/// <summary>
/// UI 文字列ローカリゼーションの Singleton。
/// リソースの埋め込みは `src/App/Localization/lang/*.json`（<c>EmbeddedResource</c>）。
/// 起動時に <see cref="DetectCulture"/> で OS 言語を判定し、ja-JP / en-US をロードする。
/// フォールバックは ja-JP（全キー完備を保証できるため）。
/// 詳細は `specs/25-i18n-localization.md` を参照。
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>サポート済み CultureInfo.Name のリスト。</summary>
    public static readonly IReadOnlyList<string> SupportedCultures = ["ja-JP", "en-US"];

    /// <summary>シングルトンアクセサ。</summary>
    public static Loc Instance { get; } = new();

    private string _currentCulture;
    private Dictionary<string, string> _strings = new();
    private Dictionary<string, string> _fallbackStrings = new();

    /// <summary>
    /// 言語キャッシュ付き <see cref="ReadInCulture{T}"/> 用。<see cref="_strings"/> を別言語へ
    /// 差し替えて派生メッセージを読むたびに再構築しないよう、<see cref="BuildStrings(string)"/>
    /// の結果をここにメモ化する（<see cref="SetCulture"/> でも dispose しない）。
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _otherCultureStrings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback strings load before the chosen culture, so the indexer can already fall back to
    /// ja-JP once construction ends.
    /// </summary>
    private Loc()
    {
        LoadFallbackStrings();
        // 起動時に OS 言語を判定して既定言語を確定。
        string detected = DetectCulture(CultureInfo.CurrentUICulture);
        LoadCulture(detected);
        // Assigns the field rather than CurrentCulture, so no change events fire while the
        // singleton is still being built.
        _currentCulture = detected;
        // 注: コードと XAML の双方から Loc.Instance に触れるため、ここで CurrentUICulture を
        // 書き換えるとべき等であっても CultureInfo.ToString() 等に着地するコードが多い。
        // 起動時に書き換えたいのは OS 既定値を上書きしたいケースだけなので、現状は何もしない。
    }

    private void LoadFallbackStrings()
    {
        // フォールバックは ja-JP を基準とする（全キー存在を保証できる言語）。
        _fallbackStrings = BuildStrings("ja-JP");
    }

    /// <summary>現在の言語コード（例: "ja-JP"）。</summary>
    public string CurrentCulture
    {
        get => _currentCulture;
        private set
        {
            // Setting the same culture raises nothing, so bindings are not refreshed needlessly.
            if (_currentCulture == value) return;
            _currentCulture = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
            // Raised after the culture name; _strings has already been replaced by the caller, so
            // listeners re-reading the indexer get the new language.
            RaiseIndexerChanged();
        }
    }

    private void RaiseIndexerChanged()
    {
        // indexer Item[] は StringIndicesToGetter により内部的に Item という名前で評価され、
        // Item[key] で取られるため、通知キーは "Item" + "Item[]" の双方を発火する。
        PropertyChangedEventHandler? handler = PropertyChanged;
        // Without subscribers there is nothing to notify.
        if (handler == null) return;
        handler(this, new PropertyChangedEventArgs("Item"));
        handler(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>インデクサ: キーで翻訳文字列を取得。なければ key を返す。</summary>
    public string this[string key]
    {
        get
        {
            // Lookup order is current culture, then ja-JP, then the key itself, so a missing key
            // shows as its own name rather than blank. Null or empty keys give an empty string.
            if (string.IsNullOrEmpty(key)) return string.Empty;
            if (_strings.TryGetValue(key, out string? value)) return value;
            if (_fallbackStrings.TryGetValue(key, out string? fb)) return fb;
            return key;
        }
    }

    /// <summary>言語を明示的に切り替える（端折り後に再ロードする）。</summary>
    public void SetCulture(string cultureCode)
    {
        // Normalises the request to a supported culture, e.g. "en-GB" becomes "en-US". A name
        // CultureInfo cannot resolve throws here, before any state changes.
        string detected = DetectCulture(new CultureInfo(cultureCode));
        if (detected == _currentCulture) return;
        // Strings are replaced before CurrentCulture is set, so the events raised there already
        // read the new language.
        LoadCulture(detected);
        try
        {
            CultureInfo resolved = new(detected);
            CultureInfo.CurrentUICulture = resolved;
            CultureInfo.DefaultThreadCurrentUICulture = resolved;
        }
        catch
        {
            // 言語名が解決できない環境（ICU なし等）では無視する。
        }
        CurrentCulture = detected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // -----------------------------------------------------------------
    // 内部実装
    // -----------------------------------------------------------------

    private static string DetectCulture(CultureInfo culture)
    {
        // A null culture goes to English, not to the ja-JP lookup fallback.
        if (culture == null) return "en-US";
        string name = culture.Name; // 例: "ja-JP" / "en-US" / "en"

        // 完全一致（ja-JP / en-US）を最優先する。
        if (SupportedCultures.Contains(name, StringComparer.OrdinalIgnoreCase))
            return SupportedCultures.First(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));

        // 2 文字 ISO 言語コードで一致（ja / en など）。
        string parent = culture.TwoLetterISOLanguageName; // "ja" / "en"
        // Matches on the language part alone: "en-GB" has "en" and maps to "en-US". Any other
        // language reaches the en-US default below.
        string? match = SupportedCultures.FirstOrDefault(
            c => c.StartsWith(parent + "-", StringComparison.OrdinalIgnoreCase));
        if (match != null) return match;

        // 該当しなければ en-US にフォールバック（OS が別言語を使っていても英語で表示）。
        return "en-US";
    }

    private void LoadCulture(string cultureCode)
    {
        _strings = BuildStrings(cultureCode);
    }

    private static Dictionary<string, string> BuildStrings(string cultureCode)
    {
        // Files merge in this order and a later file overwrites an earlier one's key, so
        // .recipes.json wins over .ui.json and so on. A missing file adds nothing.
        var dict = new Dictionary<string, string>();
        // 旧ファイル
        LoadResourceInto($"{cultureCode}.json", dict);
        // 切り出されたファイル群。
        LoadResourceInto($"{cultureCode}.tooltips.json", dict);
        LoadResourceInto($"{cultureCode}.ui.json", dict);
        LoadResourceInto($"{cultureCode}.recipes.json", dict);

        // ショートカット表記は全プラットフォームで Ctrl のまま表示する。
        ApplyPlatformShortcutLabels(dict, false);
        return dict;
    }

    /// <summary>
    /// mac 用のショートカット表記置換。<c>Ctrl+F</c> → <c>⌘F</c>、<c>Ctrl+S</c> → <c>⌘S</c>。
    /// 左の修飾記号以外（<c>Shift+⌘Z</c> 等）は対象外。テスト容易性のため <paramref name="isMacOs"/>
    /// を引数で受ける。
    /// </summary>
    internal static void ApplyPlatformShortcutLabels(Dictionary<string, string> dict, bool isMacOs)
    {
        // Returns without change unless isMacOs is true; BuildStrings always passes false.
        if (!isMacOs) return;
        // The keys are copied so entries can be rewritten inside the loop.
        var keys = dict.Keys.ToList();
        foreach (var key in keys)
        {
            string value = dict[key];
            string replaced = value;
            if (replaced.Contains("Ctrl+F", StringComparison.Ordinal))
                replaced = replaced.Replace("Ctrl+F", "⌘F", StringComparison.Ordinal);
            // "Ctrl+S" は単語境界を挟まない前方参照で確認し、"Shift+S" の一部に反応しないようにチェックする。
            if (replaced.Contains("Ctrl+S", StringComparison.Ordinal))
            {
                // The lookahead leaves "Ctrl+Shift+Z" unchanged, since S is followed by a letter,
                // while "Ctrl+S" becomes "⌘S".
                replaced = System.Text.RegularExpressions.Regex.Replace(
                    replaced, @"Ctrl\+S(?![A-Za-z])", "⌘S");
            }
            // Only changed values are written back.
            if (replaced != value) dict[key] = replaced;
        }
    }

    /// <summary>
    /// <paramref name="cultureCode"/> のリソースで <paramref name="read"/> を一時的に評価し、
    /// 呼出し元の言語を変えずに別言語ノードを生成する。
    ///
    /// Localization は唯一の言語切替点として <see cref="SetCulture"/> の内部で <c>_strings</c> を
    /// 書き換える単一キャッシュを持つ。保存時に <c>Toast.Success(Loc[...])</c> を解決して通知に求める
    /// 他言語メッセージを通常 <c>Loc[...]</c> だと変えてしまう（UI が閉じて同時言語
    /// バインディングが使えない）ため、本メソッドで単発評価する。要求言語が現在言語と同じなら
    /// <c>_strings</c> に触れず直接評価する（再構築・代入を避ける最速経路）。再入可能。
    ///
    /// 言語ごとの <see cref="BuildStrings"/> の結果は <see cref="_otherCultureStrings"/> に
    /// メモ化される（トースト通知のたびに 4 本の埋め込み JSON を再パースしない）。
    /// キャッシュは <see cref="SetCulture"/> でも dispose しない。
    /// </summary>
    public T ReadInCulture<T>(string cultureCode, Func<T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        string target;
        // An unresolvable code falls through to read() in the current language instead of
        // throwing.
        try { target = DetectCulture(new CultureInfo(cultureCode)); }
        catch
        {
            // 解決不能な言語コードは現在言語のまま評価する（このヘルパの契約どおり）。
            return read();
        }
        // Same language: _strings is left untouched and nothing is built or cached.
        if (string.Equals(target, _currentCulture, StringComparison.OrdinalIgnoreCase)) return read();

        // DetectCulture only returns supported cultures, so this cache holds at most one entry per
        // supported culture and is never evicted.
        if (!_otherCultureStrings.TryGetValue(target, out Dictionary<string, string>? cached))
        {
            cached = BuildStrings(target);
            _otherCultureStrings[target] = cached;
        }

        // During read the indexer sees the target culture, with ja-JP still as fallback; no change
        // event is raised, so bound UI keeps its text. The finally restores the previous table
        // even if read throws, and nested calls restore in order.
        Dictionary<string, string> saved = _strings;
        try
        {
            _strings = cached;
            return read();
        }
        finally
        {
            _strings = saved;
        }
    }

    private static void LoadResourceInto(string fileName, Dictionary<string, string> target)
    {
        // Example: "en-US.ui.json" is read as "GarbeNex.App.Localization.lang.en-US.ui.json".
        string resourceName = $"GarbeNex.App.Localization.lang.{fileName}";
        Assembly asm = typeof(Loc).Assembly;
        try
        {
            using Stream? stream = asm.GetManifestResourceStream(resourceName);
            // An absent resource is skipped silently.
            if (stream == null) return;
            using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);
            string json = sr.ReadToEnd();
            Dictionary<string, string>? flat = JsonSerializer.Deserialize(json, AppJsonSerializerContext.Default.DictionaryStringString);
            if (flat == null) return;
            // Keys merge only after the whole file has parsed, so a malformed file contributes
            // nothing while earlier files stay merged.
            foreach (var kv in flat)
            {
                target[kv.Key] = kv.Value;
            }
        }
        catch
        {
            // リソース読込失敗時は読めた分だけで動作を続ける
        }
    }
}
