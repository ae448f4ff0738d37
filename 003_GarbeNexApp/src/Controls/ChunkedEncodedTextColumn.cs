using System.Text;
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;
using GarbeNex.App.Services;

namespace GarbeNex.App.Controls;

/// <summary>
/// ロード済みチャンクだけのセル文字キャッシュを持つ
/// テキストエンコードカラム。<see cref="EncodedTextColumn"/> はコードプロパティ変更時に
/// 巨大文書で O(N×駆動言語数) の Char 配列を確保でき、ナビゲーションが UI スレッドを
/// 詰まらせる問題があった。本実装は可視行保守のセルのみを <see cref="ChunkedTextMapCache"/>
/// へ読み、共有定数コードを適用する。
/// </summary>
public sealed class ChunkedEncodedTextColumn : EncodedTextColumn
{
    private readonly ChunkedTextMapCache _cache = new();

    /// <summary>
    /// 文書先頭からコードデータを読み飛ばすバイト数。
    /// ロード済みチャンク用の仮想キャッシュ前提を保ったまま、その手前に固定バイト数を
    /// 挟む用途（チェックサム／CRC などのヘッダセグメント）に使う。AvaloniaHex の
    /// BytesPerLine は 1〜16 の範囲に制限されており、32〜127 B のヘッダを programmatic に
    /// 吸収できないため、レシピに新パラメータを足すのではなく本プロパティで固定する
    /// 運用とする。0 はスキップなし（従来挙動）。既存キャッシュは値が変わると無効化する。
    /// </summary>
    public int LeadingSkip
    {
        set
        {
            if (_cache.LeadingSkip == value) return;
            // The skip is stored before clearing, so cells cached under the old skip are not
            // reused.
            _cache.LeadingSkip = value;
            _cache.Clear();
            HexView?.InvalidateVisualLines();
        }
    }

    /// <summary>エンコードコードの切替。コードが変われば使用コード集合・マップが変わるため常にクリアし再描画。</summary>
    public void SetCodePage(int codePage)
    {
        // An unchanged code page keeps the cache and skips the redraw.
        if (_cache.CodePage == codePage) return;
        _cache.SetCodePage(codePage);
        HexView?.InvalidateVisualLines();
    }

    /// <summary>別文書を開き直すとき呼ぶ（例外経路でクリア済みでも念のため露出）。</summary>
    public void ResetForNewDocument()
    {
        _cache.Clear();
        HexView?.InvalidateVisualLines();
    }

    /// <inheritdoc />
    public override Avalonia.Media.TextFormatting.TextLine? CreateTextLine(VisualBytesLine line)
    {
        // Not attached to a hex view yet, so there is no line to build.
        if (HexView == null)
            return null;

        IBinaryDocument doc = HexView.Document;
        long lineStart = (long)line.Range.Start.ByteIndex;
        // One cell lookup per byte in this line, by absolute document index.
        int count = line.Data.Length; // BytesPerLine は 1〜16(病理でも可視行分のみ)
        var sb = new StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            string? cell = _cache.GetCell(doc, lineStart + i);
            // A null cell adds nothing, so the text can be shorter than the byte count.
            if (cell != null) sb.Append(cell);
        }
        return CreateTextLineFromStringPublic(sb.ToString());
    }
}
