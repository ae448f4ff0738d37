/*
 * Attaches TextMate syntax colouring to AvaloniaEdit editors and keeps it in step with settings
 * and theme. Attach, AttachByLanguage and ApplySample each record what to colour by (a file path,
 * a language ID, or draft settings for a sample) in a per-editor Entry, then call Apply. Apply
 * resolves the language, checks the enable switches, the line limit and the grammar scope, then
 * installs TextMate once and sets the theme and grammar. ReapplyAll runs Apply again for every
 * editor still alive. The theme is a base TextMate theme picked from the colour theme and
 * background darkness, with category colours from the settings appended as extra rules. Two
 * helpers compute a category's default colour and raise a colour's contrast against a background
 * using the WCAG luminance formula.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using GarbeNex.App.Theming;
using GarbeNex.Core.Models.Settings;
using TextMateSharp.Grammars;
using TextMateSharp.Themes;

namespace GarbeNex.App.Services;

/// <summary>
/// AvaloniaEdit の TextEditor に TextMate の構文色付けを付け外しする。
/// 色は現在のテーマ (暗/明/ハイコントラスト) の TextMate テーマに、設定の分類別カスタム色を重ねたもの。
/// 付けたエディタは覚えておき、テーマや設定が変わったら <see cref="ReapplyAll"/> で付け直す。
/// </summary>
internal static class SyntaxHighlightService
{
    /// <summary>「大きいファイルも色付けする」がオフのとき、これを超える行数の文書には付けない。</summary>
    internal const int LargeFileLineCount = 20_000;

    /// <summary>
    /// One registry provides the grammars and themes for every installation; the actual theme is
    /// set per installation through SetTheme.
    /// </summary>
    private static readonly RegistryOptions Registry = new(ThemeName.DarkPlus);

    /// <summary>読み込んだ TextMate テーマ (テーマごとに 1 度だけ読む)。</summary>
    private static readonly ConcurrentDictionary<ThemeName, IRawTheme> _themes = new();

    /// <summary>付けた時の指定 (ファイル名か言語 ID、見本なら下書き設定)。付け直しに使う。</summary>
    private sealed class Entry
    {
        /// <summary>
        /// The editor is held weakly so a closed editor can be collected; ReapplyAll and
        /// GetOrAddEntry drop entries whose editor is gone.
        /// </summary>
        public required WeakReference<TextEditor> Editor { get; init; }
        /// <summary>
        /// This is null while no colouring is installed, and Uninstall disposes it and sets it back
        /// to null.
        /// </summary>
        public TextMate.Installation? Installation { get; set; }
        /// <summary>
        /// The grammar scope currently installed; Apply compares it with the new scope to skip an
        /// unneeded SetGrammar.
        /// </summary>
        public string? Scope { get; set; }
        /// <summary>
        /// When this is set, Apply uses it and ignores LanguageId.
        /// </summary>
        public string? Path { get; set; }
        public string? LanguageId { get; set; }
        /// <summary>
        /// When this is not null, the entry is a settings sample: Apply uses these settings instead
        /// of the saved ones and skips the line limit.
        /// </summary>
        public SyntaxHighlightSettings? Draft { get; set; }
    }

    /// <summary>
    /// Every editor that has been attached and not detached, shared by all the static methods.
    /// </summary>
    private static readonly List<Entry> _entries = new();

    /// <summary>ファイル名の拡張子から言語を決めて付ける。null/空のパスや対象外の言語は外す。</summary>
    public static SyntaxAttachResult Attach(TextEditor editor, string? path)
    {
        // A null editor is neither recorded nor changed.
        if (editor is null) return SyntaxAttachResult.NotApplicable;
        var entry = GetOrAddEntry(editor);
        entry.Path = path;
        // The other fields are cleared so that Apply resolves the language from the path alone,
        // even if the editor was earlier attached by language or as a sample.
        entry.LanguageId = null;
        entry.Draft = null;
        return Apply(editor, entry);
    }

    /// <summary>言語 ID (パターンの [SyntaxColor:ID]) で付ける。空なら外す。</summary>
    public static SyntaxAttachResult AttachByLanguage(TextEditor editor, string? languageId)
    {
        if (editor is null) return SyntaxAttachResult.NotApplicable;
        var entry = GetOrAddEntry(editor);
        entry.Path = null;
        entry.LanguageId = languageId;
        entry.Draft = null;
        return Apply(editor, entry);
    }

    /// <summary>設定画面の見本: 保存前の下書き設定で付ける。</summary>
    public static SyntaxAttachResult ApplySample(TextEditor editor, SyntaxHighlightSettings draft, string languageId)
    {
        if (editor is null) return SyntaxAttachResult.NotApplicable;
        var entry = GetOrAddEntry(editor);
        entry.Path = null;
        entry.LanguageId = languageId;
        // The draft stays on the entry, so a later ReapplyAll recolours the sample with the same
        // draft.
        entry.Draft = draft;
        return Apply(editor, entry);
    }

    /// <summary>色付けを外し、このエディタを覚えるのをやめる。</summary>
    public static void Detach(TextEditor editor)
    {
        if (editor is null) return;
        var entry = FindEntry(editor);
        if (entry is null) return;
        // The installation is disposed before the entry is removed, so the editor loses its
        // colouring as well as its record.
        Uninstall(entry);
        _entries.Remove(entry);
    }

    /// <summary>覚えている全エディタを今のテーマと設定で付け直す。閉じたエディタは捨てる。</summary>
    public static void ReapplyAll()
    {
        // Entries whose editor has been collected are dropped before anything is applied.
        _entries.RemoveAll(e => !e.Editor.TryGetTarget(out _));
        foreach (var entry in _entries.ToArray())
        {
            // The editor is fetched again because Apply needs a strong reference to it.
            if (entry.Editor.TryGetTarget(out var editor))
                Apply(editor, entry);
        }
    }

    /// <summary>カスタム色を保存する時のテーマのキー。</summary>
    public static string ThemeKey(ColorTheme theme) => theme.ToString();

    /// <summary>テーマの TextMate 配色での、分類の既定色 (#RRGGBB)。見つからなければ文字色。</summary>
    public static string GetDefaultCategoryColorHex(ColorTheme theme, bool isDark, string categoryId)
    {
        var raw = LoadTheme(BaseThemeName(theme, isDark));
        // The raw theme is compiled so its rules can be matched against scope names.
        var compiled = Theme.CreateFromRawTheme(raw, Registry);
        foreach (var scope in SyntaxHighlightCatalog.ScopesOf(categoryId))
        {
            // Scopes are tried in catalog order, and the first matching rule with a non-zero
            // foreground index gives the colour: for Comment, "comment" is tried before
            // "punctuation.definition.comment".
            foreach (var rule in compiled.Match(new[] { scope }))
            {
                if (rule.foreground > 0 && NormalizeHex(compiled.GetColor(rule.foreground)) is { } hex)
                    return hex;
            }
        }
        // When no scope has a colour, the theme's editor foreground colour is used.
        var gui = compiled.GetGuiColorDictionary();
        if (gui.TryGetValue("editor.foreground", out var fg) && NormalizeHex(fg) is { } fgHex)
            return fgHex;
        // This fixed value is used only when the theme defines neither a scope colour nor an
        // editor foreground.
        return isDark ? "#D4D4D4" : "#000000";
    }

    /// <summary>
    /// 背景 <paramref name="bgHex"/> の上で読めるよう、文字色 <paramref name="fgHex"/> を
    /// コントラスト比 4.5 以上になるまで白か黒へ寄せる。読める色や解釈できない値はそのまま返す。
    /// </summary>
    public static string EnsureReadable(string fgHex, string bgHex)
    {
        // If either value cannot be parsed, the foreground is returned unchanged.
        if (!Color.TryParse(fgHex, out var fg) || !Color.TryParse(bgHex, out var bg))
            return fgHex;
        if (ContrastRatio(fg, bg) >= 4.5)
            return fgHex;
        // 白と黒のうち背景との差が大きい方へ 10% ずつ寄せる。
        var target = ContrastRatio(Colors.White, bg) >= ContrastRatio(Colors.Black, bg) ? Colors.White : Colors.Black;
        // With #808080 on #FFFFFF the ratio is about 3.95, so the target is black. The first step
        // gives 115 per channel, a ratio of about 4.74, and the result is #737373.
        var c = fg;
        // At step 10 the colour equals the target, so the search ends at pure white or black at
        // the latest, even if 4.5 is never reached.
        for (int step = 1; step <= 10; step++)
        {
            double t = step / 10.0;
            c = Color.FromRgb(
                (byte)Math.Round(fg.R + (target.R - fg.R) * t),
                (byte)Math.Round(fg.G + (target.G - fg.G) * t),
                (byte)Math.Round(fg.B + (target.B - fg.B) * t));
            if (ContrastRatio(c, bg) >= 4.5) break;
        }
        // The result is always #RRGGBB, whatever form the input had.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private static SyntaxAttachResult Apply(TextEditor editor, Entry entry)
    {
        // Draft settings win over the saved snapshot, and defaults are used only when neither
        // exists.
        var settings = entry.Draft ?? AppServices.SyntaxHighlightSnapshot ?? new SyntaxHighlightSettings();
        // A path, when set, decides the language; otherwise the stored language ID is looked up.
        var language = entry.Path is not null ? LanguageForPath(entry.Path) : SyntaxHighlightCatalog.Find(entry.LanguageId);

        // Colouring is removed when the language is unknown, colouring is switched off, or this
        // language is disabled.
        if (language is null || !settings.Enabled || !IsLanguageEnabled(settings, language.CatalogId))
        {
            Uninstall(entry);
            return SyntaxAttachResult.NotApplicable;
        }

        // 見本には行数の制限を掛けない (短い固定文)。
        if (entry.Draft is null && !settings.HighlightLargeFiles
            && editor.Document is { } doc && doc.LineCount > LargeFileLineCount)
        {
            // The line count is read at each Apply, so a document that grows past 20,000 lines
            // loses its colouring on the next ReapplyAll while large-file colouring is off.
            Uninstall(entry);
            return SyntaxAttachResult.AutoDisabledByLineCount;
        }

        // An empty scope means the registry has no grammar for this ID, so nothing is installed.
        var scope = Registry.GetScopeByLanguageId(language.CatalogId);
        if (string.IsNullOrEmpty(scope))
        {
            Uninstall(entry);
            return SyntaxAttachResult.NotApplicable;
        }

        // TextMate is installed only once per entry; later calls reuse the same installation.
        entry.Installation ??= editor.InstallTextMate(Registry);
        // The theme is set on every call, so theme and custom-colour changes take effect through
        // ReapplyAll.
        entry.Installation.SetTheme(BuildTheme(settings));
        // The grammar is set only when its scope changed, so reapplying a theme does not reload
        // it.
        if (!string.Equals(entry.Scope, scope, StringComparison.Ordinal))
        {
            entry.Installation.SetGrammar(scope);
            entry.Scope = scope;
        }
        return SyntaxAttachResult.Applied;
    }

    private static SyntaxLanguage? LanguageForPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var ext = System.IO.Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return null;
        // The registry finds the grammar by the lower-cased extension, but the language must also
        // be in the catalog, so registry languages outside it are not coloured.
        var tm = Registry.GetLanguageByExtension(ext.ToLowerInvariant());
        return tm is null ? null : SyntaxHighlightCatalog.Find(tm.Id);
    }

    /// <summary>LanguageEnabled には無効にした言語だけが false で入る。無いものは有効。</summary>
    private static bool IsLanguageEnabled(SyntaxHighlightSettings settings, string catalogId)
        => !settings.LanguageEnabled.TryGetValue(catalogId, out var enabled) || enabled;

    private static IRawTheme BuildTheme(SyntaxHighlightSettings settings)
    {
        // The effective theme is read at build time, so each Apply uses the current theme.
        var theme = ColorThemeResolver.CurrentEffectiveTheme;
        var raw = LoadTheme(BaseThemeName(theme, ColorThemeResolver.CurrentBackgroundIsDark));
        var overrides = new List<IRawThemeSetting>();
        // Custom colours are stored per theme key and then per category. Values that cannot be
        // parsed are skipped, and unknown categories add no rules.
        if (settings.CustomColors.TryGetValue(ThemeKey(theme), out var byCategory))
        {
            foreach (var (categoryId, hex) in byCategory)
            {
                if (NormalizeHex(hex) is not { } color) continue;
                foreach (var scope in SyntaxHighlightCatalog.ScopesOf(categoryId))
                    overrides.Add(new ColorRule(scope, color));
            }
        }
        // With no overrides, the cached base theme is returned as it is.
        return overrides.Count == 0 ? raw : new OverlayTheme(raw, overrides);
    }

    /// <summary>
    /// Each theme is loaded on first use and reused from the cache afterwards.
    /// </summary>
    private static IRawTheme LoadTheme(ThemeName name) => _themes.GetOrAdd(name, Registry.LoadTheme);

    /// <summary>
    /// The high-contrast themes ignore darkness; any other theme picks Dark+ or Light+ from the
    /// background.
    /// </summary>
    private static ThemeName BaseThemeName(ColorTheme theme, bool isDark) => theme switch
    {
        ColorTheme.HcDark => ThemeName.HighContrastDark,
        ColorTheme.HcLight => ThemeName.HighContrastLight,
        _ => isDark ? ThemeName.DarkPlus : ThemeName.LightPlus,
    };

    private static Entry GetOrAddEntry(TextEditor editor)
    {
        var entry = FindEntry(editor);
        if (entry is not null) return entry;
        // Dead entries are removed before a new one is added, so the list does not grow with
        // collected editors.
        _entries.RemoveAll(e => !e.Editor.TryGetTarget(out _));
        entry = new Entry { Editor = new WeakReference<TextEditor>(editor) };
        _entries.Add(entry);
        return entry;
    }

    private static Entry? FindEntry(TextEditor editor)
        => _entries.FirstOrDefault(e => e.Editor.TryGetTarget(out var t) && ReferenceEquals(t, editor));

    private static void Uninstall(Entry entry)
    {
        entry.Installation?.Dispose();
        // Scope is cleared together with the installation, so the next Apply calls SetGrammar on
        // the new installation.
        entry.Installation = null;
        entry.Scope = null;
    }

    /// <summary>"#RGB"/"#RRGGBB"/"#AARRGGBB" を "#RRGGBB" に揃える。解釈できなければ null。</summary>
    private static string? NormalizeHex(string? hex)
    {
        // For example, "#F00" gives "#FF0000", and the alpha of "#80FF0000" is dropped.
        if (string.IsNullOrWhiteSpace(hex) || !Color.TryParse(hex.Trim(), out var c)) return null;
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    private static double RelativeLuminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // This is the sRGB channel linearisation from the WCAG relative-luminance definition.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static double ContrastRatio(Color a, Color b)
    {
        double la = RelativeLuminance(a), lb = RelativeLuminance(b);
        // The ratio runs from 1 to 21, and the argument order does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>元の TextMate テーマの後ろに分類別の色を足したテーマ (後の規則が勝つ)。</summary>
    private sealed class OverlayTheme : IRawTheme
    {
        private readonly IRawTheme _base;
        private readonly List<IRawThemeSetting> _overrides;

        public OverlayTheme(IRawTheme @base, List<IRawThemeSetting> overrides)
        {
            _base = @base;
            _overrides = overrides;
        }

        public string GetName() => _base.GetName();
        public string GetInclude() => _base.GetInclude();
        public ICollection<IRawThemeSetting> GetSettings() => _base.GetSettings();
        public ICollection<IRawThemeSetting> GetTokenColors()
            => (_base.GetTokenColors() ?? new List<IRawThemeSetting>()).Concat(_overrides).ToList();
        public ICollection<KeyValuePair<string, object>> GetGuiColors() => _base.GetGuiColors();
    }

    /// <summary>1 スコープの文字色だけを決める規則。</summary>
    private sealed class ColorRule : IRawThemeSetting, IThemeSetting
    {
        private readonly string _scope;
        private readonly string _foreground;

        public ColorRule(string scope, string foreground)
        {
            _scope = scope;
            _foreground = foreground;
        }

        public string GetName() => _scope;
        public object GetScope() => _scope;
        public IThemeSetting GetSetting() => this;
        /// <summary>
        /// Font style and background are returned as null, so a rule sets only the foreground
        /// colour.
        /// </summary>
        public object GetFontStyle() => null!;
        public string GetBackground() => null!;
        public string GetForeground() => _foreground;
    }
}
