/*
 * Converts text in a StringBuilder between full-width and half-width letters, digits, spaces and
 * katakana, and from katakana or half-width kana to hiragana. Each class exposes a Tag label and
 * an Apply method that edits the builder in place. The code-point shifts keep the length
 * unchanged, while the kana classes that split or merge voiced sounds make it grow or shrink. The
 * classes share no state, so each one works on its own.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

/// <summary>全角英字を半角英字に。タグ: [Ａｂｃ⇒Abc]</summary>
public sealed class WideAlphaToNarrow : IEnhancedTransform
{
    /// <summary>
    /// Label for this transform, written as a before-and-after sample of the conversion.
    /// </summary>
    public string Tag => "[Ａｂｃ⇒Abc]";

    public void Apply(StringBuilder sb)
    {
        // Each char is written back at the same index, so the length never changes and the loop
        // bound stays valid.
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // Full-width A–Z is U+FF21–FF3A and a–z is U+FF41–FF5A, and subtracting 0xFEE0 lands
            // on ASCII: Ｂ U+FF22 − 0xFEE0 = 0x42 'B'. Every other character, including full-width
            // digits, is left alone.
            if ((c >= '\uFF21' && c <= '\uFF3A') || (c >= '\uFF41' && c <= '\uFF5A'))
                sb[i] = (char)(c - 0xFEE0);
        }

    }
}

/// <summary>全角英小文字を全角英大文字に。タグ: [ａｂｃ⇒ＡＢＣ]</summary>
public sealed class WideAlphaUpper : IEnhancedTransform
{
    public string Tag => "[ａｂｃ⇒ＡＢＣ]";

    public void Apply(StringBuilder sb)
    {
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // Full-width lower and upper case are 0x20 apart, so ａ U+FF41 becomes Ａ U+FF21;
            // half-width ASCII letters are not touched.
            if (c >= '\uFF41' && c <= '\uFF5A')
                sb[i] = (char)(c - 0x20);
        }

    }
}

/// <summary>全角英大文字を全角英小文字に。タグ: [ＡＢＣ⇒ａｂｃ]</summary>
public sealed class WideAlphaLower : IEnhancedTransform
{
    public string Tag => "[ＡＢＣ⇒ａｂｃ]";

    public void Apply(StringBuilder sb)
    {
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // The reverse shift: Ａ U+FF21 + 0x20 = ａ U+FF41; only the full-width range is checked.
            if (c >= '\uFF21' && c <= '\uFF3A')
                sb[i] = (char)(c + 0x20);
        }

    }
}

/// <summary>全角数字を半角数字に。タグ: [１２３⇒123]</summary>
public sealed class WideNumberToNarrow : IEnhancedTransform
{
    public string Tag => "[１２３⇒123]";

    public void Apply(StringBuilder sb)
    {
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // Full-width digits U+FF10–FF19 map to ASCII '0'–'9', so ７ U+FF17 − 0xFEE0 = 0x37 '7'.
            if (c >= '\uFF10' && c <= '\uFF19')
                sb[i] = (char)(c - 0xFEE0);
        }

    }
}

/// <summary>半角数字を全角数字に。タグ: [123⇒１２３]</summary>
public sealed class NarrowNumberToWide : IEnhancedTransform
{
    public string Tag => "[123⇒１２３]";

    public void Apply(StringBuilder sb)
    {
        for (int i = 0; i < sb.Length; i++)
        {
            char c = sb[i];
            // The same 0xFEE0 offset in the other direction: '5' 0x35 becomes U+FF15 ５.
            if (c >= '0' && c <= '9')
                sb[i] = (char)(c + 0xFEE0);
        }

    }
}

/// <summary>全角スペースを半角スペースに。タグ: [□□□⇒ﾛﾛﾛ]</summary>
public sealed class SpaceWideToNarrow : IEnhancedTransform
{
    public string Tag => "[□□□⇒ﾛﾛﾛ]";

    /// <summary>
    /// U+3000 is the ideographic space, and each one becomes a single ASCII space, so the length is
    /// kept.
    /// </summary>
    public void Apply(StringBuilder sb) => sb.Replace('\u3000', ' ');
}

/// <summary>半角スペースを全角スペースに。タグ: [ﾛﾛﾛ⇒□□□]</summary>
public sealed class SpaceNarrowToWide : IEnhancedTransform
{
    public string Tag => "[ﾛﾛﾛ⇒□□□]";

    /// <summary>
    /// Every ASCII space becomes U+3000, including leading spaces and runs; tabs and other
    /// whitespace stay as they are.
    /// </summary>
    public void Apply(StringBuilder sb) => sb.Replace(' ', '\u3000');
}

/// <summary>カタカナをひらがなに。タグ: [アイウ⇒あいう]</summary>
public sealed class WideKatakanaToHiragana : IEnhancedTransform
{
    public string Tag => "[アイウ⇒あいう]";

    public void Apply(StringBuilder sb)
    {
        // Char-for-char replacement makes one pass per pair, so voiced and small kana each need
        // their own entry. No target hiragana is also a source, so the order of the pairs does not
        // change the result. The long-vowel mark ー and half-width kana are not in the list and
        // stay as they are.
        sb
            .Replace('ガ', 'が').Replace('ギ', 'ぎ').Replace('グ', 'ぐ').Replace('ゲ', 'げ').Replace('ゴ', 'ご')
            .Replace('ザ', 'ざ').Replace('ジ', 'じ').Replace('ズ', 'ず').Replace('ゼ', 'ぜ').Replace('ゾ', 'ぞ')
            .Replace('ダ', 'だ').Replace('ヂ', 'ぢ').Replace('ヅ', 'づ').Replace('デ', 'で').Replace('ド', 'ど')
            .Replace('バ', 'ば').Replace('パ', 'ぱ').Replace('ビ', 'び').Replace('ピ', 'ぴ')
            .Replace('ブ', 'ぶ').Replace('プ', 'ぷ').Replace('ベ', 'べ').Replace('ペ', 'ぺ').Replace('ボ', 'ぼ').Replace('ポ', 'ぽ')
            .Replace('ヴ', 'ヴ')
            .Replace('ァ', 'ぁ').Replace('ア', 'あ').Replace('ィ', 'ぃ').Replace('イ', 'い')
            .Replace('ゥ', 'ぅ').Replace('ウ', 'う').Replace('ェ', 'ぇ').Replace('エ', 'え').Replace('ォ', 'ぉ').Replace('オ', 'お')
            .Replace('カ', 'か').Replace('キ', 'き').Replace('ク', 'く').Replace('ケ', 'け').Replace('コ', 'こ')
            .Replace('サ', 'さ').Replace('シ', 'し').Replace('ス', 'す').Replace('セ', 'せ').Replace('ソ', 'そ')
            .Replace('タ', 'た').Replace('チ', 'ち').Replace('ッ', 'っ').Replace('ツ', 'つ').Replace('テ', 'て').Replace('ト', 'と')
            .Replace('ナ', 'な').Replace('ニ', 'に').Replace('ヌ', 'ぬ').Replace('ネ', 'ね').Replace('ノ', 'の')
            .Replace('ハ', 'は').Replace('ヒ', 'ひ').Replace('フ', 'ふ').Replace('ヘ', 'へ').Replace('ホ', 'ほ')
            .Replace('マ', 'ま').Replace('ミ', 'み').Replace('ム', 'む').Replace('メ', 'め').Replace('モ', 'も')
            .Replace('ャ', 'ゃ').Replace('ヤ', 'や').Replace('ュ', 'ゅ').Replace('ユ', 'ゆ').Replace('ョ', 'ょ').Replace('ヨ', 'よ')
            .Replace('ラ', 'ら').Replace('リ', 'り').Replace('ル', 'る').Replace('レ', 'れ').Replace('ロ', 'ろ')
            .Replace('ワ', 'わ').Replace('ヲ', 'を').Replace('ン', 'ん');
    }
}

/// <summary>カタカナを全角カタカナから半角カタカナに。タグ: [アイウ⇒ｱｲｳ]</summary>
public sealed class WideKatakanaToNarrowKana : IEnhancedTransform
{
    public string Tag => "[アイウ⇒ｱｲｳ]";

    public void Apply(StringBuilder sb)
    {
        // Voiced and semi-voiced kana have no single half-width form, so string Replace turns each
        // into a base plus ﾞ or ﾟ, growing the buffer by one char each: ガ becomes ｶﾞ, and ヴ
        // becomes ｳﾞ.
        sb
            .Replace("ガ", "ｶﾞ").Replace("ギ", "ｷﾞ").Replace("グ", "ｸﾞ").Replace("ゲ", "ｹﾞ").Replace("ゴ", "ｺﾞ")
            .Replace("ザ", "ｻﾞ").Replace("ジ", "ｼﾞ").Replace("ズ", "ｽﾞ").Replace("ゼ", "ｾﾞ").Replace("ゾ", "ｿﾞ")
            .Replace("ダ", "ﾀﾞ").Replace("ヂ", "ﾁﾞ").Replace("ヅ", "ﾂﾞ").Replace("デ", "ﾃﾞ").Replace("ド", "ﾄﾞ")
            .Replace("バ", "ﾊﾞ").Replace("パ", "ﾊﾟ").Replace("ビ", "ﾋﾞ").Replace("ピ", "ﾋﾟ")
            .Replace("ブ", "ﾌﾞ").Replace("プ", "ﾌﾟ").Replace("ベ", "ﾍﾞ").Replace("ペ", "ﾍﾟ").Replace("ボ", "ﾎﾞ").Replace("ポ", "ﾎﾟ")
            .Replace("ヴ", "ｳﾞ");

        // The remaining plain and small katakana then map one to one. Japanese punctuation, the
        // long-vowel mark and the standalone sound marks ゛ ゜ are narrowed as well, and hiragana is
        // left unchanged.
        sb
            .Replace('ァ', 'ｧ').Replace('ア', 'ｱ').Replace('ィ', 'ｨ').Replace('イ', 'ｲ')
            .Replace('ゥ', 'ｩ').Replace('ウ', 'ｳ').Replace('ェ', 'ｪ').Replace('エ', 'ｴ').Replace('ォ', 'ｫ').Replace('オ', 'ｵ')
            .Replace('カ', 'ｶ').Replace('キ', 'ｷ').Replace('ク', 'ｸ').Replace('ケ', 'ｹ').Replace('コ', 'ｺ')
            .Replace('サ', 'ｻ').Replace('シ', 'ｼ').Replace('ス', 'ｽ').Replace('セ', 'ｾ').Replace('ソ', 'ｿ')
            .Replace('タ', 'ﾀ').Replace('チ', 'ﾁ').Replace('ッ', 'ｯ').Replace('ツ', 'ﾂ').Replace('テ', 'ﾃ').Replace('ト', 'ﾄ')
            .Replace('ナ', 'ﾅ').Replace('ニ', 'ﾆ').Replace('ヌ', 'ﾇ').Replace('ネ', 'ﾈ').Replace('ノ', 'ﾉ')
            .Replace('ハ', 'ﾊ').Replace('ヒ', 'ﾋ').Replace('フ', 'ﾌ').Replace('ヘ', 'ﾍ').Replace('ホ', 'ﾎ')
            .Replace('マ', 'ﾏ').Replace('ミ', 'ﾐ').Replace('ム', 'ﾑ').Replace('メ', 'ﾒ').Replace('モ', 'ﾓ')
            .Replace('ャ', 'ｬ').Replace('ヤ', 'ﾔ').Replace('ュ', 'ｭ').Replace('ユ', 'ﾕ').Replace('ョ', 'ｮ').Replace('ヨ', 'ﾖ')
            .Replace('ラ', 'ﾗ').Replace('リ', 'ﾘ').Replace('ル', 'ﾙ').Replace('レ', 'ﾚ').Replace('ロ', 'ﾛ')
            .Replace('ワ', 'ﾜ').Replace('ヲ', 'ｦ').Replace('ン', 'ﾝ')
            .Replace('。', '｡').Replace('「', '｢').Replace('」', '｣').Replace('、', '､')
            .Replace('・', '･').Replace('ー', 'ｰ').Replace('゛', 'ﾞ').Replace('゜', 'ﾟ');
    }
}

/// <summary>半角カタカナを全角カタカナに。タグ: [ｱｲｳ ⇒アイウ]</summary>
public sealed class NarrowKanaToWideKatakana : IEnhancedTransform
{
    public string Tag => "[ｱｲｳ ⇒アイウ]";

    public void Apply(StringBuilder sb)
    {
        // Two-char pairs must be merged first. If the single-char pass ran before this one, ｶ
        // would become カ and ﾞ would become ゛, leaving カ゛ instead of ガ. Each merge shrinks the
        // buffer by one.
        sb
            .Replace("ｶﾞ", "ガ").Replace("ｷﾞ", "ギ").Replace("ｸﾞ", "グ").Replace("ｹﾞ", "ゲ").Replace("ｺﾞ", "ゴ")
            .Replace("ｻﾞ", "ザ").Replace("ｼﾞ", "ジ").Replace("ｽﾞ", "ズ").Replace("ｾﾞ", "ゼ").Replace("ｿﾞ", "ゾ")
            .Replace("ﾀﾞ", "ダ").Replace("ﾁﾞ", "ヂ").Replace("ﾂﾞ", "ヅ").Replace("ﾃﾞ", "デ").Replace("ﾄﾞ", "ド")
            .Replace("ﾊﾞ", "バ").Replace("ﾊﾟ", "パ").Replace("ﾋﾞ", "ビ").Replace("ﾋﾟ", "ピ")
            .Replace("ﾌﾞ", "ブ").Replace("ﾌﾟ", "プ").Replace("ﾍﾞ", "ベ").Replace("ﾍﾟ", "ペ").Replace("ﾎﾞ", "ボ").Replace("ﾎﾟ", "ポ")
            .Replace("ｳﾞ", "ヴ");

        // What is left maps one to one, and a ﾞ or ﾟ that did not follow one of the listed bases
        // becomes a standalone full-width ゛ or ゜.
        sb
            .Replace('ｧ', 'ァ').Replace('ｱ', 'ア').Replace('ｨ', 'ィ').Replace('ｲ', 'イ')
            .Replace('ｩ', 'ゥ').Replace('ｳ', 'ウ').Replace('ｪ', 'ェ').Replace('ｴ', 'エ').Replace('ｫ', 'ォ').Replace('ｵ', 'オ')
            .Replace('ｶ', 'カ').Replace('ｷ', 'キ').Replace('ｸ', 'ク').Replace('ｹ', 'ケ').Replace('ｺ', 'コ')
            .Replace('ｻ', 'サ').Replace('ｼ', 'シ').Replace('ｽ', 'ス').Replace('ｾ', 'セ').Replace('ｿ', 'ソ')
            .Replace('ﾀ', 'タ').Replace('ﾁ', 'チ').Replace('ｯ', 'ッ').Replace('ﾂ', 'ツ').Replace('ﾃ', 'テ').Replace('ﾄ', 'ト')
            .Replace('ﾅ', 'ナ').Replace('ﾆ', 'ニ').Replace('ﾇ', 'ヌ').Replace('ﾈ', 'ネ').Replace('ﾉ', 'ノ')
            .Replace('ﾊ', 'ハ').Replace('ﾋ', 'ヒ').Replace('ﾌ', 'フ').Replace('ﾍ', 'ヘ').Replace('ﾎ', 'ホ')
            .Replace('ﾏ', 'マ').Replace('ﾐ', 'ミ').Replace('ﾑ', 'ム').Replace('ﾒ', 'メ').Replace('ﾓ', 'モ')
            .Replace('ｬ', 'ャ').Replace('ﾔ', 'ヤ').Replace('ｭ', 'ュ').Replace('ﾕ', 'ユ').Replace('ｮ', 'ョ').Replace('ﾖ', 'ヨ')
            .Replace('ﾗ', 'ラ').Replace('ﾘ', 'リ').Replace('ﾙ', 'ル').Replace('ﾚ', 'レ').Replace('ﾛ', 'ロ')
            .Replace('ﾜ', 'ワ').Replace('ｦ', 'ヲ').Replace('ﾝ', 'ン')
            .Replace('｡', '。').Replace('｢', '「').Replace('｣', '」').Replace('､', '、')
            .Replace('･', '・').Replace('ｰ', 'ー').Replace('ﾞ', '゛').Replace('ﾟ', '゜');
    }
}

/// <summary>半角カタカナをひらがなに。タグ: [ｱｲｳ ⇒あいう]</summary>
public sealed class NarrowKanaToHiragana : IEnhancedTransform
{
    public string Tag => "[ｱｲｳ ⇒あいう]";

    public void Apply(StringBuilder sb)
    {
        // The pairs are merged before single chars, as in the katakana version, so ﾞ and ﾟ are not
        // split off. ｳﾞ maps to katakana ヴ, while every other pair here gives hiragana.
        sb
            .Replace("ｶﾞ", "が").Replace("ｷﾞ", "ぎ").Replace("ｸﾞ", "ぐ").Replace("ｹﾞ", "げ").Replace("ｺﾞ", "ご")
            .Replace("ｻﾞ", "ざ").Replace("ｼﾞ", "じ").Replace("ｽﾞ", "ず").Replace("ｾﾞ", "ぜ").Replace("ｿﾞ", "ぞ")
            .Replace("ﾀﾞ", "だ").Replace("ﾁﾞ", "ぢ").Replace("ﾂﾞ", "づ").Replace("ﾃﾞ", "で").Replace("ﾄﾞ", "ど")
            .Replace("ﾊﾞ", "ば").Replace("ﾊﾟ", "ぱ").Replace("ﾋﾞ", "び").Replace("ﾋﾟ", "ぴ")
            .Replace("ﾌﾞ", "ぶ").Replace("ﾌﾟ", "ぷ").Replace("ﾍﾞ", "べ").Replace("ﾍﾟ", "ぺ").Replace("ﾎﾞ", "ぼ").Replace("ﾎﾟ", "ぽ")
            .Replace("ｳﾞ", "ヴ");

        // Single half-width kana become hiragana, while punctuation, the long-vowel mark and the
        // sound marks become their full-width forms.
        sb
            .Replace('ｧ', 'ぁ').Replace('ｱ', 'あ').Replace('ｨ', 'ぃ').Replace('ｲ', 'い')
            .Replace('ｩ', 'ぅ').Replace('ｳ', 'う').Replace('ｪ', 'ぇ').Replace('ｴ', 'え').Replace('ｫ', 'ぉ').Replace('ｵ', 'お')
            .Replace('ｶ', 'か').Replace('ｷ', 'き').Replace('ｸ', 'く').Replace('ｹ', 'け').Replace('ｺ', 'こ')
            .Replace('ｻ', 'さ').Replace('ｼ', 'し').Replace('ｽ', 'す').Replace('ｾ', 'せ').Replace('ｿ', 'そ')
            .Replace('ﾀ', 'た').Replace('ﾁ', 'ち').Replace('ｯ', 'っ').Replace('ﾂ', 'つ').Replace('ﾃ', 'て').Replace('ﾄ', 'と')
            .Replace('ﾅ', 'な').Replace('ﾆ', 'に').Replace('ﾇ', 'ぬ').Replace('ﾈ', 'ね').Replace('ﾉ', 'の')
            .Replace('ﾊ', 'は').Replace('ﾋ', 'ひ').Replace('ﾌ', 'ふ').Replace('ﾍ', 'へ').Replace('ﾎ', 'ほ')
            .Replace('ﾏ', 'ま').Replace('ﾐ', 'み').Replace('ﾑ', 'む').Replace('ﾒ', 'め').Replace('ﾓ', 'も')
            .Replace('ｬ', 'ゃ').Replace('ﾔ', 'や').Replace('ｭ', 'ゅ').Replace('ﾕ', 'ゆ').Replace('ｮ', 'ょ').Replace('ﾖ', 'よ')
            .Replace('ﾗ', 'ら').Replace('ﾘ', 'り').Replace('ﾙ', 'る').Replace('ﾚ', 'れ').Replace('ﾛ', 'ろ')
            .Replace('ﾜ', 'わ').Replace('ｦ', 'を').Replace('ﾝ', 'ん')
            .Replace('｡', '。').Replace('｢', '「').Replace('｣', '」').Replace('､', '、')
            .Replace('･', '・').Replace('ｰ', 'ー').Replace('ﾞ', '゛').Replace('ﾟ', '゜');
    }
}
