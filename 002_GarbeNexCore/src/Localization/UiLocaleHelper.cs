/*
 * Decides Japanese versus English in two separate senses. The first is the UI text language, read
 * from the current UI culture on every call and used by Pick to choose between two literal
 * strings. The second is the OS language, taken from a test override, then a startup snapshot,
 * then InstalledUICulture, in that order. An environment switch, read once at type initialization,
 * can flip the UI decision; it has no effect on the OS decision.
 */
using System;
using System.Globalization;

namespace GarbeNex.Core.Localization;

public static class UiLocaleHelper
{
    /// <summary>
    /// UI に表示するテキスト言語を決定します。
    /// <para>検出エンジンの「言語」ではなく、この値は表示文言の切り替えにのみ使います。</para>
    /// </summary>
    /// <param name="cultureCode">省略時は <see cref="CultureInfo.CurrentUICulture"/>。</param>
    public static bool IsJapaneseUiLocale(string? cultureCode = null)
    {
        var code = cultureCode ?? CultureInfo.CurrentUICulture.Name;
        // The test is a case-insensitive prefix match on the culture name, so "ja-JP" and "ja"
        // count as Japanese and "en-US" does not. A null or empty code counts as not Japanese.
        var isJapanese = !string.IsNullOrEmpty(code) && code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        // When inversion is on, every Pick call returns the other language, including the
        // IOException messages thrown by BackupService.
        return InvertForTesting ? !isJapanese : isJapanese;
    }

    /// <summary>
    /// The caller always supplies both strings; only the choice depends on the locale, which is
    /// read again on every call.
    /// </summary>
    public static string Pick(string ja, string en) => IsJapaneseUiLocale() ? ja : en;

    // ============================================================
    // OS ロケール(UI 言語ではない)での判定
    // ============================================================
    // 「UI でどの国の言語で表示するか」を決めたい時は IsJapaneseUiLocale() を使う。
    // この IsJapaneseOsLocale() は検出エンジンの既定値など OS の言語に依存する用途向け。
    private static string? _osUiCultureSnapshot;

    /// <summary>
    /// When this is non-empty, it takes precedence over the startup snapshot in IsJapaneseOsLocale.
    /// </summary>
    private static string? _osLocaleOverrideForTesting;

    public static string? OsLocaleOverrideForTesting => _osLocaleOverrideForTesting;

    /// <summary>
    /// 起動時に OS の UI カルチャを記録します。
    /// </summary>
    public static void CaptureOsUiCulture(string? cultureName = null)
    {
        // Calling this again overwrites the earlier snapshot. Passing a name records that culture
        // instead of the current one.
        _osUiCultureSnapshot = cultureName ?? CultureInfo.CurrentUICulture.Name;
    }

    /// <summary>
    /// OS の UI 言語が日本語かどうかを返します。
    /// <para>起動時スナップショットが無ければ .NET 標準の InstalledUICulture にフォールバックします。</para>
    /// </summary>
    public static bool IsJapaneseOsLocale()
    {
        string isoLanguage;
        // Names are reduced to a two-letter ISO language code, so "ja-JP" becomes "ja". A name
        // that CultureInfo rejects is compared as given, so only the literal "ja" would still
        // match.
        if (!string.IsNullOrEmpty(OsLocaleOverrideForTesting))
        {
            try { isoLanguage = new CultureInfo(OsLocaleOverrideForTesting).TwoLetterISOLanguageName; }
            catch { isoLanguage = OsLocaleOverrideForTesting; }
        }
        else if (!string.IsNullOrEmpty(_osUiCultureSnapshot))
        {
            try { isoLanguage = new CultureInfo(_osUiCultureSnapshot).TwoLetterISOLanguageName; }
            catch { isoLanguage = _osUiCultureSnapshot; }
        }
        else
        {
            // With no override and no snapshot, InstalledUICulture is used rather than
            // CurrentUICulture, which the process itself may have changed.
            isoLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        }
        return string.Equals(isoLanguage, "ja", StringComparison.OrdinalIgnoreCase);
    }

    // 検証用スイッチ: 日英判定を逆転させる。初期値は環境変数から取る。
    private static readonly bool _envInvertInitial = string.Equals(
        Environment.GetEnvironmentVariable("GARBENEX_INVERT_JAPANESE_LOCALE"), "1", StringComparison.Ordinal);
    /// <summary>
    /// Read once from GARBENEX_INVERT_JAPANESE_LOCALE; only "1" turns inversion on.
    /// </summary>
    private static bool _invertForTesting = _envInvertInitial;

    public static bool InvertForTesting => _invertForTesting;
}
