/*
 * Turns each listed hiragana into the matching full-width katakana in place, one char-to-char
 * Replace pass per pair, so the buffer length never changes. Small kana map to small katakana,
 * keeping their size, and anything not listed, such as kanji, punctuation or katakana already
 * present, passes through. No target is also a source, so line order does not matter and running
 * it twice gives the same text as once.
 */
using System.Text;

namespace GarbeNex.Core.Engine.Transforms;

public sealed class HiraganaToKatakana : IEnhancedTransform
{
    public string Tag => "[あいう⇒アイウ]";

    /// <summary>
    /// Each line below is a separate scan of the whole buffer, one per listed pair.
    /// </summary>
    public void Apply(StringBuilder sb)
    {
        // Voiced and semi-voiced hiragana are single precomposed characters, so each maps directly
        // to its precomposed katakana; for example がっこう becomes ガッコウ.
        sb.Replace('が', 'ガ');
        sb.Replace('ぎ', 'ギ');
        sb.Replace('ぐ', 'グ');
        sb.Replace('げ', 'ゲ');
        sb.Replace('ご', 'ゴ');
        sb.Replace('ざ', 'ザ');
        sb.Replace('じ', 'ジ');
        sb.Replace('ず', 'ズ');
        sb.Replace('ぜ', 'ゼ');
        sb.Replace('ぞ', 'ゾ');
        sb.Replace('だ', 'ダ');
        sb.Replace('ぢ', 'ヂ');
        sb.Replace('づ', 'ヅ');
        sb.Replace('で', 'デ');
        sb.Replace('ど', 'ド');
        sb.Replace('ば', 'バ');
        sb.Replace('ぱ', 'パ');
        sb.Replace('び', 'ビ');
        sb.Replace('ぴ', 'ピ');
        sb.Replace('ぶ', 'ブ');
        sb.Replace('ぷ', 'プ');
        sb.Replace('べ', 'ベ');
        sb.Replace('ぺ', 'ペ');
        sb.Replace('ぼ', 'ボ');
        sb.Replace('ぽ', 'ポ');
        sb.Replace('ぁ', 'ァ');
        sb.Replace('あ', 'ア');
        sb.Replace('ぃ', 'ィ');
        sb.Replace('い', 'イ');
        sb.Replace('ぅ', 'ゥ');
        sb.Replace('う', 'ウ');
        sb.Replace('ぇ', 'ェ');
        sb.Replace('え', 'エ');
        sb.Replace('ぉ', 'ォ');
        sb.Replace('お', 'オ');
        sb.Replace('か', 'カ');
        sb.Replace('き', 'キ');
        sb.Replace('く', 'ク');
        sb.Replace('け', 'ケ');
        sb.Replace('こ', 'コ');
        sb.Replace('さ', 'サ');
        sb.Replace('し', 'シ');
        sb.Replace('す', 'ス');
        sb.Replace('せ', 'セ');
        sb.Replace('そ', 'ソ');
        sb.Replace('た', 'タ');
        sb.Replace('ち', 'チ');
        // The small っ maps to the small ッ, so a doubled-consonant mark keeps its size.
        sb.Replace('っ', 'ッ');
        sb.Replace('つ', 'ツ');
        sb.Replace('て', 'テ');
        sb.Replace('と', 'ト');
        sb.Replace('な', 'ナ');
        sb.Replace('に', 'ニ');
        sb.Replace('ぬ', 'ヌ');
        sb.Replace('ね', 'ネ');
        sb.Replace('の', 'ノ');
        sb.Replace('は', 'ハ');
        sb.Replace('ひ', 'ヒ');
        sb.Replace('ふ', 'フ');
        sb.Replace('へ', 'ヘ');
        sb.Replace('ほ', 'ホ');
        sb.Replace('ま', 'マ');
        sb.Replace('み', 'ミ');
        sb.Replace('む', 'ム');
        sb.Replace('め', 'メ');
        sb.Replace('も', 'モ');
        sb.Replace('ゃ', 'ャ');
        sb.Replace('や', 'ヤ');
        sb.Replace('ゅ', 'ュ');
        sb.Replace('ゆ', 'ユ');
        sb.Replace('ょ', 'ョ');
        sb.Replace('よ', 'ヨ');
        sb.Replace('ら', 'ラ');
        sb.Replace('り', 'リ');
        sb.Replace('る', 'ル');
        sb.Replace('れ', 'レ');
        sb.Replace('ろ', 'ロ');
        sb.Replace('わ', 'ワ');
        sb.Replace('を', 'ヲ');
        sb.Replace('ん', 'ン');
        sb.Replace('。', '。');
    }
}
