/*
 * Turns hiragana and Japanese punctuation into half-width forms. Half-width kana have no voiced
 * letters, so each voiced or semi-voiced hiragana is replaced by a two-character string, the base
 * kana plus a separate ﾞ or ﾟ, and the buffer grows by one per such character; the remaining pairs
 * are single-character swaps. No output is a later source, so the order of lines does not change
 * the result.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class HiraganaToNarrowKana : IEnhancedTransform
{
    public string Tag => "[あいう⇒ｱｲｳ]";

    public void Apply(StringBuilder sb)
    {
        // Example: がっこう, four characters, becomes ｶﾞｯｺｳ, five, since が turns into ｶ followed by ﾞ.
        sb.Replace("が", "ｶﾞ");
        sb.Replace("ぎ", "ｷﾞ");
        sb.Replace("ぐ", "ｸﾞ");
        sb.Replace("げ", "ｹﾞ");
        sb.Replace("ご", "ｺﾞ");
        sb.Replace("ざ", "ｻﾞ");
        sb.Replace("じ", "ｼﾞ");
        sb.Replace("ず", "ｽﾞ");
        sb.Replace("ぜ", "ｾﾞ");
        sb.Replace("ぞ", "ｿﾞ");
        sb.Replace("だ", "ﾀﾞ");
        sb.Replace("ぢ", "ﾁﾞ");
        sb.Replace("づ", "ﾂﾞ");
        sb.Replace("で", "ﾃﾞ");
        sb.Replace("ど", "ﾄﾞ");
        sb.Replace("ば", "ﾊﾞ");
        // Semi-voiced characters of the ぱ row take the ﾟ mark instead of ﾞ.
        sb.Replace("ぱ", "ﾊﾟ");
        sb.Replace("び", "ﾋﾞ");
        sb.Replace("ぴ", "ﾋﾟ");
        sb.Replace("ぶ", "ﾌﾞ");
        sb.Replace("ぷ", "ﾌﾟ");
        sb.Replace("べ", "ﾍﾞ");
        sb.Replace("ぺ", "ﾍﾟ");
        sb.Replace("ぼ", "ﾎﾞ");
        sb.Replace("ぽ", "ﾎﾟ");
        // From here every pair is char to char, so these lines do not change the buffer length.
        sb.Replace('ぁ', 'ｧ');
        sb.Replace('あ', 'ｱ');
        sb.Replace('ぃ', 'ｨ');
        sb.Replace('い', 'ｲ');
        sb.Replace('ぅ', 'ｩ');
        sb.Replace('う', 'ｳ');
        sb.Replace('ぇ', 'ｪ');
        sb.Replace('え', 'ｴ');
        sb.Replace('ぉ', 'ｫ');
        sb.Replace('お', 'ｵ');
        sb.Replace('か', 'ｶ');
        sb.Replace('き', 'ｷ');
        sb.Replace('く', 'ｸ');
        sb.Replace('け', 'ｹ');
        sb.Replace('こ', 'ｺ');
        sb.Replace('さ', 'ｻ');
        sb.Replace('し', 'ｼ');
        sb.Replace('す', 'ｽ');
        sb.Replace('せ', 'ｾ');
        sb.Replace('そ', 'ｿ');
        sb.Replace('た', 'ﾀ');
        sb.Replace('ち', 'ﾁ');
        sb.Replace('っ', 'ｯ');
        sb.Replace('つ', 'ﾂ');
        sb.Replace('て', 'ﾃ');
        sb.Replace('と', 'ﾄ');
        sb.Replace('な', 'ﾅ');
        sb.Replace('に', 'ﾆ');
        sb.Replace('ぬ', 'ﾇ');
        sb.Replace('ね', 'ﾈ');
        sb.Replace('の', 'ﾉ');
        sb.Replace('は', 'ﾊ');
        sb.Replace('ひ', 'ﾋ');
        sb.Replace('ふ', 'ﾌ');
        sb.Replace('へ', 'ﾍ');
        sb.Replace('ほ', 'ﾎ');
        sb.Replace('ま', 'ﾏ');
        sb.Replace('み', 'ﾐ');
        sb.Replace('む', 'ﾑ');
        sb.Replace('め', 'ﾒ');
        sb.Replace('も', 'ﾓ');
        sb.Replace('ゃ', 'ｬ');
        sb.Replace('や', 'ﾔ');
        sb.Replace('ゅ', 'ｭ');
        sb.Replace('ゆ', 'ﾕ');
        sb.Replace('ょ', 'ｮ');
        sb.Replace('よ', 'ﾖ');
        sb.Replace('ら', 'ﾗ');
        sb.Replace('り', 'ﾘ');
        sb.Replace('る', 'ﾙ');
        sb.Replace('れ', 'ﾚ');
        sb.Replace('ろ', 'ﾛ');
        sb.Replace('わ', 'ﾜ');
        sb.Replace('を', 'ｦ');
        sb.Replace('ん', 'ﾝ');
        // Punctuation, the long-vowel mark and the standalone voicing marks are narrowed too,
        // unlike in the katakana transform, which leaves them as they are.
        sb.Replace('。', '｡');
        sb.Replace('「', '｢');
        sb.Replace('」', '｣');
        sb.Replace('、', '､');
        sb.Replace('・', '･');
        sb.Replace('ー', 'ｰ');
        sb.Replace('゛', 'ﾞ');
        sb.Replace('゜', 'ﾟ');
    }
}
