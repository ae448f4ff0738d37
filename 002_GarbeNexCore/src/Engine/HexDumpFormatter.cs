using System.Text;

namespace GarbeNex.Core.Engine;

/// <summary>
/// 先頭バイト列を 16 バイト単位の 16 進数ダンプとして整形する静的ヘルパー。
/// フォーマット例:
/// <code>
/// 00000000  4D 5A 90 00 03 00 00 00  |MZ......|
/// </code>
/// 戻り値は <see cref="string.Empty"/> または LF (\n) 区切りの複数行文字列。
/// </summary>
public static class HexDumpFormatter
{
    /// <summary>
    /// 指定バイト列を 16 進ダンプに整形する。
    /// </summary>
    /// <param name="bytes">先頭から抜き出したバイト列（空も可）。</param>
    /// <param name="baseOffset">オフセット欄のベース値。inline 用途では常に 0 を渡す。</param>
    /// <param name="leadingPad">整形対象の「先頭に何バイト前置するか」。
    /// 16 進数欄・ASCII 欄は <paramref name="leadingPad"/> 個ぶん空白でパディングする。
    /// オフセット欄は <paramref name="baseOffset"/> から始まる。
    /// 先頭16バイト inline の呼び元はデフォルト値（0）を渡す。</param>
    /// <returns>整形済み文字列（末尾改行なし）。</returns>
    public static string Format(byte[] bytes, long baseOffset, int leadingPad = 0)
    {
        // An empty input yields an empty string even when leadingPad is set, so no offset-only row
        // is ever emitted.
        if (bytes.Length == 0) return string.Empty;
        if (leadingPad < 0) leadingPad = 0;

        // 整形対象の総バイト数 = leadingPad + bytes.Length。行数 = ceil(totalBytes / 16)。
        int totalBytes = leadingPad + bytes.Length;
        // Example: leadingPad 3 and 20 bytes give 23 display slots, so (23 + 15) / 16 = 2 rows.
        int rows = (totalBytes + 15) / 16;
        // Capacity is only a hint; each full row takes about 78 characters, so the builder may
        // still grow.
        var sb = new StringBuilder(totalBytes * 4);

        for (int row = 0; row < rows; row++)
        {
            int rowStart = row * 16;

            // Rows are joined with LF only and the last row gets no trailing newline.
            if (row > 0) sb.Append('\n');

            // オフセット欄：baseOffset + row*16
            sb.Append((baseOffset + rowStart).ToString("X8")).Append("  ");

            // 16 進数欄：空白含め 16*3 = 48 文字。
            for (int col = 0; col < 16; col++)
            {
                // The extra space after column 7 makes the hex field 49 characters wide, so ASCII
                // bars line up across rows.
                if (col == 8) sb.Append(' '); // 8 バイトごとの区切り空白

                int displayIndex = rowStart + col;       // pad 位置を含む表示位置
                int dataIndex = displayIndex - leadingPad;
                // Pad slots and slots past the data both print three spaces so the hex field keeps
                // its width.
                if (displayIndex < totalBytes && dataIndex >= 0)
                {
                    sb.Append(bytes[dataIndex].ToString("X2")).Append(' ');
                }
                else
                {
                    sb.Append("   ");
                }
            }

            // ASCII 欄：'|' で囲む
            sb.Append(" |");
            for (int col = 0; col < 16; col++)
            {
                int displayIndex = rowStart + col;
                // The ASCII field stops at the data end instead of padding, so a short last row
                // ends with a shorter closing bar.
                if (displayIndex >= totalBytes) break;

                int dataIndex = displayIndex - leadingPad;
                if (dataIndex < 0)
                {
                    sb.Append(' ');
                }
                else
                {
                    byte b = bytes[dataIndex];
                    // Only printable ASCII 0x20 to 0x7E is shown; every other byte becomes '.'.
                    sb.Append(b is >= 0x20 and <= 0x7E ? (char)b : '.');
                }
            }
            sb.Append('|');
        }

        return sb.ToString();
    }
}
