/*
 * Converts option tags inside pattern option strings between their canonical Japanese spelling and
 * their English spelling, using one fixed pair table. Normalize rewrites every known tag in a
 * whole string in one direction; ToEnglish maps a single tag. Tags not in the table pass through
 * unchanged.
 */
namespace GarbeNex.Core.Constants;

/// <summary>
/// パターンのオプションタグ (SearchOpt / SubstOpt) の和文表記と英語表記の対応。
/// 正規形は和文表記で、エンジン・検証はすべて和文タグで判定する。
/// 英語 UI で保存したオプションも読み込み時にここで和文へ戻す。
/// [CP_n]・[ECMAScript]・特殊変換タグ (⇒ を含むもの) は両言語共通のため対応表に載せない。
/// </summary>
public static class OptionTagMapping
{
    /// <summary>
    /// Each pair is replaced in table order with ordinal comparison, so matching is exact and
    /// case-sensitive.
    /// </summary>
    private static readonly (string Japanese, string English)[] Pairs =
    [
        ("[横ｽｸﾛｰﾙ]", "[H-Scroll]"),
        ("[英字大小区別無]", "[IgnoreCase]"),
        ("[ﾋﾟﾘｵﾄﾞ変更]", "[Singleline]"),
        ("[複数行ﾓｰﾄﾞ]", "[Multiline]"),
        ("[改行合せ]", "[MatchLineEnding]"),
        ("[WC最長ﾏｯﾁ]", "[WCLongest]"),
        ("[WC単一行]", "[WCSingleLine]"),
        ("[WCゼロ長除外]", "[WCNoEmptyMatch]"),
        ("[二重置換防止]", "[NoDoubleReplace]"),
        ("[16進数入力]", "[HexInput]"),
        ("[BOM有]", "[WithBOM]"),
        ("[BOM無]", "[NoBOM]"),
    ];

    /// <summary>
    /// オプション文字列中のタグをすべて一方の表記にそろえる。
    /// toEnglish=false で和文 (正規形)、true で英語表記。null は空文字を返す。
    /// </summary>
    public static string Normalize(string? opt, bool toEnglish)
    {
        if (string.IsNullOrEmpty(opt)) return string.Empty;
        foreach (var (ja, en) in Pairs)
        {
            opt = toEnglish
                ? opt.Replace(ja, en, StringComparison.Ordinal)
                : opt.Replace(en, ja, StringComparison.Ordinal);
        }
        return opt;
    }

    /// <summary>和文タグ 1 個の英語表記。対応の無いタグはそのまま返す。</summary>
    public static string ToEnglish(string tag)
    {
        foreach (var (ja, en) in Pairs)
        {
            // The match is exact and ordinal, so an English tag, or a tag with extra text, comes
            // back as given.
            if (string.Equals(tag, ja, StringComparison.Ordinal)) return en;
        }
        return tag;
    }
}
