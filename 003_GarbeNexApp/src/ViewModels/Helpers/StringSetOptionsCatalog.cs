/*
 * Builds the checkbox definitions for a string-set dialog from hard-coded Japanese display text,
 * localisation keys, tooltip keys and short bracketed tags, and holds no state of its own.
 * SearchOptionsFor and SubstOptionsFor choose a list by PatternType for the search and replace
 * sides. EnhanceOptions returns the numbered conversion set alone. Calls can come in any order,
 * and repeated calls yield equal but separate instances. Because nothing is shared between the
 * lists, the text, keys and tags of an item that appears in several lists stay consistent only as
 * long as every literal copy is edited together.
 */
using System.Collections.Generic;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels.Helpers;

/// <summary>StringSetDialog のチェックボックス定義。</summary>
public static class StringSetOptionsCatalog
{
    /// <summary>
    /// Returns the search-side checkboxes for one pattern kind, as a new array on every call, so
    /// each caller gets its own option instances. Horizontal scroll is always the first item. The
    /// lists differ by kind. Only the regular expression kind has the double-replace prevention
    /// item. Grep has the same regex flags (dot-all, multiline, ECMAScript) but no line-ending
    /// item. The binary kind has no case option and offers hex-per-byte input instead.
    /// Items shared between kinds use the same localisation key, tooltip key and tag in every list,
    /// so an edit to one copy has to be repeated in the others. Any other pattern type gives an
    /// empty list rather than null.
    /// </summary>
    public static IReadOnlyList<OptionItemViewModel> SearchOptionsFor(PatternType type) => type switch
    {
        PatternType.Normal => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "大文字小文字を区別せずに照合を行う",
                LocKey = "StringSetOption.CaseInsensitive.Content",
                ToolTipKey = "ToolTip.StringSetOption.CaseInsensitive", Tag = "[英字大小区別無]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
        },
        PatternType.Wildcard => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "大文字小文字を区別せずに照合を行う",
                LocKey = "StringSetOption.CaseInsensitive.Content",
                ToolTipKey = "ToolTip.StringSetOption.CaseInsensitive", Tag = "[英字大小区別無]" },
            new OptionItemViewModel { DisplayName = "ワイルドカードの * を最長マッチにする",
                LocKey = "StringSetOption.WildcardLongestMatch.Content",
                ToolTipKey = "ToolTip.StringSetOption.WildcardLongestMatch", Tag = "[WC最長ﾏｯﾁ]" },
            new OptionItemViewModel { DisplayName = "ワイルドカードの * を単一行のみとする",
                LocKey = "StringSetOption.WildcardSingleLine.Content",
                ToolTipKey = "ToolTip.StringSetOption.WildcardSingleLine", Tag = "[WC単一行]" },
            new OptionItemViewModel { DisplayName = "ゼロ長マッチを除外する",
                LocKey = "StringSetOption.WildcardNoEmptyMatch.Content",
                ToolTipKey = "ToolTip.StringSetOption.WildcardNoEmptyMatch", Tag = "[WCゼロ長除外]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
        },
        PatternType.Regex => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "大文字小文字を区別せずに照合を行う",
                LocKey = "StringSetOption.CaseInsensitive.Content",
                ToolTipKey = "ToolTip.StringSetOption.CaseInsensitive", Tag = "[英字大小区別無]" },
            new OptionItemViewModel { DisplayName = ". の意味を変更し、\n を含めて一致させる",
                LocKey = "StringSetOption.RegexDotAll.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexDotAll", Tag = "[ﾋﾟﾘｵﾄﾞ変更]" },
            new OptionItemViewModel { DisplayName = "^ と $ を行単位処理する",
                LocKey = "StringSetOption.RegexMultiline.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexMultiline", Tag = "[複数行ﾓｰﾄﾞ]" },
            new OptionItemViewModel { DisplayName = "ECMAScript 準拠の動作とする",
                LocKey = "StringSetOption.RegexEcmaScript.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexEcmaScript", Tag = "[ECMAScript]" },
            new OptionItemViewModel { DisplayName = "余分な置換を防ぐ(OFFは従来動作)",
                LocKey = "StringSetOption.RegexNoDoubleReplace.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexNoDoubleReplace", Tag = "[二重置換防止]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
        },
        PatternType.Grep => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "大文字小文字を区別せずに照合を行う",
                LocKey = "StringSetOption.CaseInsensitive.Content",
                ToolTipKey = "ToolTip.StringSetOption.CaseInsensitive", Tag = "[英字大小区別無]" },
            new OptionItemViewModel { DisplayName = ". の意味を変更し、\n を含めて一致させる",
                LocKey = "StringSetOption.RegexDotAll.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexDotAll", Tag = "[ﾋﾟﾘｵﾄﾞ変更]" },
            new OptionItemViewModel { DisplayName = "^ と $ を行単位処理する",
                LocKey = "StringSetOption.RegexMultiline.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexMultiline", Tag = "[複数行ﾓｰﾄﾞ]" },
            new OptionItemViewModel { DisplayName = "ECMAScript 準拠の動作とする",
                LocKey = "StringSetOption.RegexEcmaScript.Content",
                ToolTipKey = "ToolTip.StringSetOption.RegexEcmaScript", Tag = "[ECMAScript]" },
        },
        PatternType.Binary => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "16進数を1バイト毎に入力する",
                LocKey = "StringSetOption.HexInputPerByte.Content",
                ToolTipKey = "ToolTip.StringSetOption.HexInputPerByte", Tag = "[16進数入力]" },
        },
        _ => System.Array.Empty<OptionItemViewModel>(),
    };

    /// <summary>
    /// Returns the replace-side checkboxes for one pattern kind, as a new array on every call, so
    /// each caller gets its own option instances. Wildcard and regular expression patterns share
    /// one list: the horizontal-scroll and line-ending items first, then a header item (IsHeader
    /// set, with no tooltip key), then the 27 numbered conversion items. Those numbered items
    /// repeat the EnhanceOptions entries field for field, with the same display text, localisation
    /// key and tag, so a change to one list must be made in the other too. After the header at
    /// index 2, each item's number prefix is its index minus 2. For example, "01" is at index 3 and
    /// "27" is at index 29. The binary kind offers hex-per-byte input in place of
    /// line-ending matching. Grep gets only the scroll and line-ending items and none of the
    /// conversions. Any other pattern type gives an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<OptionItemViewModel> SubstOptionsFor(PatternType type) => type switch
    {
        PatternType.Normal => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
        },
        PatternType.Wildcard or PatternType.Regex => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
            new OptionItemViewModel { DisplayName = "―― 以下の特殊変換を検索ヒット部に適用 ――",
                LocKey = "StringSetOption.EnhanceHeader.Content", Tag = "[*]", IsHeader = true },
            new OptionItemViewModel { DisplayName = "01 半角英字の小文字を大文字 ab⇒AB",
                LocKey = "StringSetOption.Enhance01.Content", Tag = "[abc⇒ABC]" },
            new OptionItemViewModel { DisplayName = "02 半角英字の大文字を小文字 AB⇒ab",
                LocKey = "StringSetOption.Enhance02.Content", Tag = "[ABC⇒abc]" },
            new OptionItemViewModel { DisplayName = "03 半角英字を全角英字 ab⇒ａｂ",
                LocKey = "StringSetOption.Enhance03.Content", Tag = "[Abc⇒Ａｂｃ]" },
            new OptionItemViewModel { DisplayName = "04 全角英字の小文字を大文字 ａｂ⇒ＡＢ",
                LocKey = "StringSetOption.Enhance04.Content", Tag = "[ａｂｃ⇒ＡＢＣ]" },
            new OptionItemViewModel { DisplayName = "05 全角英字の大文字を小文字 ＡＢ⇒ａｂ",
                LocKey = "StringSetOption.Enhance05.Content", Tag = "[ＡＢＣ⇒ａｂｃ]" },
            new OptionItemViewModel { DisplayName = "06 全角英字を半角英字 ａｂ⇒ab",
                LocKey = "StringSetOption.Enhance06.Content", Tag = "[Ａｂｃ⇒Abc]" },
            new OptionItemViewModel { DisplayName = "07 半角数字を全角数字 12⇒１２",
                LocKey = "StringSetOption.Enhance07.Content", Tag = "[123⇒１２３]" },
            new OptionItemViewModel { DisplayName = "08 全角数字を半角数字 １２⇒12",
                LocKey = "StringSetOption.Enhance08.Content", Tag = "[１２３⇒123]" },
            new OptionItemViewModel { DisplayName = "09 半角カナを全角カタカナ ｱ⇒ア",
                LocKey = "StringSetOption.Enhance09.Content", Tag = "[ｱｲｳ ⇒アイウ]" },
            new OptionItemViewModel { DisplayName = "10 半角カナをひらがな ｱ⇒あ",
                LocKey = "StringSetOption.Enhance10.Content", Tag = "[ｱｲｳ ⇒あいう]" },
            new OptionItemViewModel { DisplayName = "11 全角カタカナを半角カナ ア⇒ｱ",
                LocKey = "StringSetOption.Enhance11.Content", Tag = "[アイウ⇒ｱｲｳ]" },
            new OptionItemViewModel { DisplayName = "12 全角カタカナをひらがな ア⇒あ",
                LocKey = "StringSetOption.Enhance12.Content", Tag = "[アイウ⇒あいう]" },
            new OptionItemViewModel { DisplayName = "13 ひらがなを半角カナ あ⇒ｱ",
                LocKey = "StringSetOption.Enhance13.Content", Tag = "[あいう⇒ｱｲｳ]" },
            new OptionItemViewModel { DisplayName = "14 ひらがなを全角カタカナ あ⇒ア",
                LocKey = "StringSetOption.Enhance14.Content", Tag = "[あいう⇒アイウ]" },
            new OptionItemViewModel { DisplayName = "15 半角ASCII記号を全角記号 !⇒！",
                LocKey = "StringSetOption.Enhance15.Content", Tag = "[#$%⇒＃＄％]" },
            new OptionItemViewModel { DisplayName = "16 全角記号を半角ASCII記号 ！⇒!",
                LocKey = "StringSetOption.Enhance16.Content", Tag = "[＃＄％⇒#$%]" },
            new OptionItemViewModel { DisplayName = "17 半角記号を全角記号 ﾞﾟ⇒゛゜",
                LocKey = "StringSetOption.Enhance17.Content", Tag = "[ﾞﾟ･⇒゛゜・]" },
            new OptionItemViewModel { DisplayName = "18 全角記号を半角記号 ゛゜⇒ﾞﾟ",
                LocKey = "StringSetOption.Enhance18.Content", Tag = "[゛゜・⇒ﾞﾟ･]" },
            new OptionItemViewModel { DisplayName = "19 半角スペースを全角スペース",
                LocKey = "StringSetOption.Enhance19.Content", Tag = "[ﾛﾛﾛ⇒□□□]" },
            new OptionItemViewModel { DisplayName = "20 全角スペースを半角スペース",
                LocKey = "StringSetOption.Enhance20.Content", Tag = "[□□□⇒ﾛﾛﾛ]" },
            new OptionItemViewModel { DisplayName = "21 康煕部首を正規化文字に変換",
                LocKey = "StringSetOption.Enhance21.Content", Tag = "[康煕⇒一般]" },
            new OptionItemViewModel { DisplayName = "22 正規化文字を康煕部首に変換",
                LocKey = "StringSetOption.Enhance22.Content", Tag = "[一般⇒康煕]" },
            new OptionItemViewModel { DisplayName = "23 繁体字(中国語)を簡体字に変換",
                LocKey = "StringSetOption.Enhance23.Content", Tag = "[言詞⇒言词]" },
            new OptionItemViewModel { DisplayName = "24 簡体字(中国語)を繁体字に変換",
                LocKey = "StringSetOption.Enhance24.Content", Tag = "[言词⇒言詞]" },
            new OptionItemViewModel { DisplayName = "25 改行コードをCR+LFに変換",
                LocKey = "StringSetOption.Enhance25.Content", Tag = "[CrLf]" },
            new OptionItemViewModel { DisplayName = "26 改行コードをCRのみに変換",
                LocKey = "StringSetOption.Enhance26.Content", Tag = "[Cr]" },
            new OptionItemViewModel { DisplayName = "27 改行コードをLFのみに変換",
                LocKey = "StringSetOption.Enhance27.Content", Tag = "[Lf]" },
        },
        PatternType.Binary => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "16進数を1バイト毎に入力する",
                LocKey = "StringSetOption.HexInputPerByte.Content",
                ToolTipKey = "ToolTip.StringSetOption.HexInputPerByte", Tag = "[16進数入力]" },
        },
        PatternType.Grep => new[]
        {
            new OptionItemViewModel { DisplayName = "テキストボックスの横スクロールを行う",
                LocKey = "StringSetOption.HorizontalScroll.Content",
                ToolTipKey = "ToolTip.StringSetOption.HorizontalScroll", Tag = "[横ｽｸﾛｰﾙ]" },
            new OptionItemViewModel { DisplayName = "改行コードを置換するファイルに合わせる",
                LocKey = "StringSetOption.MatchLineEnding.Content",
                ToolTipKey = "ToolTip.StringSetOption.MatchLineEnding", Tag = "[改行合せ]" },
        },
        _ => System.Array.Empty<OptionItemViewModel>(),
    };

    /// <summary>
    /// Returns only the 27 numbered conversion items, built fresh on each call. It leaves out the
    /// header and the scroll and line-ending items that SubstOptionsFor puts in front of the same
    /// entries. It takes no PatternType, so every caller gets the same list. Like their copies in
    /// SubstOptionsFor, these items set no ToolTipKey and leave IsHeader unset. Index i holds
    /// number i + 1, so "01" is at index 0 and "27" at index 26. Each item therefore sits three
    /// places earlier than its copy in the wildcard and regex replace list, where "01" is at index
    /// 3.
    /// </summary>
    public static IReadOnlyList<OptionItemViewModel> EnhanceOptions() => new[]
    {
        new OptionItemViewModel { DisplayName = "01 半角英字の小文字を大文字 ab⇒AB",
            LocKey = "StringSetOption.Enhance01.Content", Tag = "[abc⇒ABC]" },
        new OptionItemViewModel { DisplayName = "02 半角英字の大文字を小文字 AB⇒ab",
            LocKey = "StringSetOption.Enhance02.Content", Tag = "[ABC⇒abc]" },
        new OptionItemViewModel { DisplayName = "03 半角英字を全角英字 ab⇒ａｂ",
            LocKey = "StringSetOption.Enhance03.Content", Tag = "[Abc⇒Ａｂｃ]" },
        new OptionItemViewModel { DisplayName = "04 全角英字の小文字を大文字 ａｂ⇒ＡＢ",
            LocKey = "StringSetOption.Enhance04.Content", Tag = "[ａｂｃ⇒ＡＢＣ]" },
        new OptionItemViewModel { DisplayName = "05 全角英字の大文字を小文字 ＡＢ⇒ａｂ",
            LocKey = "StringSetOption.Enhance05.Content", Tag = "[ＡＢＣ⇒ａｂｃ]" },
        new OptionItemViewModel { DisplayName = "06 全角英字を半角英字 ａｂ⇒ab",
            LocKey = "StringSetOption.Enhance06.Content", Tag = "[Ａｂｃ⇒Abc]" },
        new OptionItemViewModel { DisplayName = "07 半角数字を全角数字 12⇒１２",
            LocKey = "StringSetOption.Enhance07.Content", Tag = "[123⇒１２３]" },
        new OptionItemViewModel { DisplayName = "08 全角数字を半角数字 １２⇒12",
            LocKey = "StringSetOption.Enhance08.Content", Tag = "[１２３⇒123]" },
        new OptionItemViewModel { DisplayName = "09 半角カナを全角カタカナ ｱ⇒ア",
            LocKey = "StringSetOption.Enhance09.Content", Tag = "[ｱｲｳ ⇒アイウ]" },
        new OptionItemViewModel { DisplayName = "10 半角カナをひらがな ｱ⇒あ",
            LocKey = "StringSetOption.Enhance10.Content", Tag = "[ｱｲｳ ⇒あいう]" },
        new OptionItemViewModel { DisplayName = "11 全角カタカナを半角カナ ア⇒ｱ",
            LocKey = "StringSetOption.Enhance11.Content", Tag = "[アイウ⇒ｱｲｳ]" },
        new OptionItemViewModel { DisplayName = "12 全角カタカナをひらがな ア⇒あ",
            LocKey = "StringSetOption.Enhance12.Content", Tag = "[アイウ⇒あいう]" },
        new OptionItemViewModel { DisplayName = "13 ひらがなを半角カナ あ⇒ｱ",
            LocKey = "StringSetOption.Enhance13.Content", Tag = "[あいう⇒ｱｲｳ]" },
        new OptionItemViewModel { DisplayName = "14 ひらがなを全角カタカナ あ⇒ア",
            LocKey = "StringSetOption.Enhance14.Content", Tag = "[あいう⇒アイウ]" },
        new OptionItemViewModel { DisplayName = "15 半角ASCII記号を全角記号 !⇒！",
            LocKey = "StringSetOption.Enhance15.Content", Tag = "[#$%⇒＃＄％]" },
        new OptionItemViewModel { DisplayName = "16 全角記号を半角ASCII記号 ！⇒!",
            LocKey = "StringSetOption.Enhance16.Content", Tag = "[＃＄％⇒#$%]" },
        new OptionItemViewModel { DisplayName = "17 半角記号を全角記号 ﾞﾟ⇒゛゜",
            LocKey = "StringSetOption.Enhance17.Content", Tag = "[ﾞﾟ･⇒゛゜・]" },
        new OptionItemViewModel { DisplayName = "18 全角記号を半角記号 ゛゜⇒ﾞﾟ",
            LocKey = "StringSetOption.Enhance18.Content", Tag = "[゛゜・⇒ﾞﾟ･]" },
        new OptionItemViewModel { DisplayName = "19 半角スペースを全角スペース",
            LocKey = "StringSetOption.Enhance19.Content", Tag = "[ﾛﾛﾛ⇒□□□]" },
        new OptionItemViewModel { DisplayName = "20 全角スペースを半角スペース",
            LocKey = "StringSetOption.Enhance20.Content", Tag = "[□□□⇒ﾛﾛﾛ]" },
        new OptionItemViewModel { DisplayName = "21 康煕部首を正規化文字に変換",
            LocKey = "StringSetOption.Enhance21.Content", Tag = "[康煕⇒一般]" },
        new OptionItemViewModel { DisplayName = "22 正規化文字を康煕部首に変換",
            LocKey = "StringSetOption.Enhance22.Content", Tag = "[一般⇒康煕]" },
        new OptionItemViewModel { DisplayName = "23 繁体字(中国語)を簡体字に変換",
            LocKey = "StringSetOption.Enhance23.Content", Tag = "[言詞⇒言词]" },
        new OptionItemViewModel { DisplayName = "24 簡体字(中国語)を繁体字に変換",
            LocKey = "StringSetOption.Enhance24.Content", Tag = "[言词⇒言詞]" },
        new OptionItemViewModel { DisplayName = "25 改行コードをCR+LFに変換",
            LocKey = "StringSetOption.Enhance25.Content", Tag = "[CrLf]" },
        new OptionItemViewModel { DisplayName = "26 改行コードをCRのみに変換",
            LocKey = "StringSetOption.Enhance26.Content", Tag = "[Cr]" },
        new OptionItemViewModel { DisplayName = "27 改行コードをLFのみに変換",
            LocKey = "StringSetOption.Enhance27.Content", Tag = "[Lf]" },
    };
}
