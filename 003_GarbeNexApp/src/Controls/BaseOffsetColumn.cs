/*
 * Hex offset column that adds BaseOffset to each displayed line address and omits lines that start
 * at or beyond the document's end.
 */
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;

namespace GarbeNex.App.Controls;

/// <summary>
/// AvaloniaHex の <see cref="OffsetColumn"/> は行頭アドレスを 0 起点で描くため、
/// 部分ロード時は <see cref="BaseOffset"/> を加えた実ファイル上のオフセットを表示する。
/// また HexView.Document の終端以降から始まる行は生成しない。
/// </summary>
public class BaseOffsetColumn : OffsetColumn
{
    public ulong BaseOffset { get; set; }

    /// <summary>
    /// With offset 0x10 and BaseOffset 0x1000 this prints "00001010:".
    /// </summary>
    protected override string FormatOffset(ulong offset)
    {
        return IsUppercase
            ? $"{offset + BaseOffset:X8}:"
            : $"{offset + BaseOffset:x8}:";
    }

    public override Avalonia.Media.TextFormatting.TextLine? CreateTextLine(VisualBytesLine line)
    {
        IBinaryDocument? doc = HexView?.Document;
        if (doc != null && line.Range.Start.ByteIndex >= doc.Length)
            return null;
        return base.CreateTextLine(line);
    }
}
