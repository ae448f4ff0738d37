using System;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaHex.Document;
using AvaloniaHex.Rendering;

namespace GarbeNex.App.Controls;

/// <summary>
/// 부호화 모드용 열 — 리터럴 문자 대신 바이트 위치별 시각 문자열을 그린다.
/// 줄 높이는 숫자 행과 동아시아 문자 행 중 높은 쪽으로 모든 줄에 고정하고,
/// 워드랩은 <see cref="TextWrapping.NoWrap"/>으로 차단한다.
/// </summary>
public class EncodedTextColumn : Column
{
    /// <summary>
    /// 바이트 위치 → 그 위치에서 시작하는 부호화값의 시각 문자열.
    /// 부호화 결과에 속하지만 기점을 갖지 않는 연속 바이트는 null 항목으로 표시된다.
    /// </summary>
    public string?[]? Map { get; set; }

    private Size _minimumSize;
    /// <summary>모든 줄이 공유하는 고정 줄 높이</summary>
    private double _uniformLineHeight;

    public override Size MinimumSize => _minimumSize;

    public override void Measure()
    {
        if (HexView is null)
        {
            _minimumSize = default;
            _uniformLineHeight = 0;
            return;
        }
        // X 폭 = 표준 행(숫자 ByteCount 바이트) 기준. 줄 높이는 동아시아 문자 행과 비교해 큰 쪽.
        var assumedLength = Math.Max(1, HexView.ActualBytesPerLine);
        // Width comes from one row of zeros, one per byte per line, at least 1: with 16 bytes per
        // line, "0000000000000000".
        var digits = FormatLine(new string('0', assumedLength), 0);
        // East Asian glyphs can be taller than digits; taking the larger height keeps rows of
        // either script the same height.
        var caps = FormatLine("あ한漢", 0);
        _uniformLineHeight = Math.Max(digits?.Height ?? 0, caps?.Height ?? 0);
        _minimumSize = digits is null ? default : new Size(digits.Width, _uniformLineHeight);
    }

    public override TextLine? CreateTextLine(VisualBytesLine line)
    {
        if (HexView is null) return null;
        var map = Map;
        var start = (int)line.Range.Start.ByteIndex;
        var byteCount = line.Data.Length;
        var sb = new StringBuilder(byteCount);
        for (int i = 0; i < byteCount; i++)
        {
            // The map is indexed from document start. Without a map each byte shows '.', past its
            // end a space, and a null entry appends nothing.
            int index = start + i;
            if (map is null)
                sb.Append('.');
            else if (index < 0 || index >= map.Length)
                sb.Append(' ');
            else
                sb.Append(map[index]);
        }
        return CreateTextLineFromString(sb.ToString());
    }

    protected TextLine? CreateTextLineFromStringPublic(string text) => CreateTextLineFromString(text);

    /// <summary>그릴 줄을 고정 줄 높이로 만든다.</summary>
    private TextLine? CreateTextLineFromString(string text)
    {
        return FormatLine(text, _uniformLineHeight);
    }

    /// <summary>
    /// 한 줄 생성기 — <paramref name="lineHeight"/>가 양수이면 그 높이를 쓰고,
    /// 그렇지 않으면 자체 높이를 쓴다.
    /// </summary>
    private TextLine? FormatLine(string text, double lineHeight)
    {
        if (HexView is null) return null;
        var props = GetTextRunProperties();
        var paragraphProperties = new GenericTextParagraphProperties(
            props,
            TextAlignment.Left,
            TextWrapping.NoWrap,
            lineHeight > 0 ? lineHeight : 0.0,
            0.0
        );
        return TextFormatter.Current.FormatLine(
            new SingleRunTextSource(text, props),
            0,
            double.MaxValue,
            paragraphProperties
        );
    }

    /// <summary>단일 문자열을 단일 run으로 노출하는 텍스트 소스 — surrogate pair 분할 방지</summary>
    private sealed class SingleRunTextSource : ITextSource
    {
        private readonly string _text;
        private readonly TextRunProperties _properties;

        public SingleRunTextSource(string text, TextRunProperties properties)
        {
            _text = text;
            _properties = properties;
        }

        public TextRun? GetTextRun(int textSourceIndex)
        {
            // Returns everything from the index as one run; null marks the end of the text.
            return textSourceIndex < _text.Length
                ? new TextCharacters(_text.AsMemory(textSourceIndex), _properties)
                : null;
        }
    }
}

/// <summary>
/// 문서 앞 <see cref="PadCount"/>바이트를 강조 대상으로 표시하는 바이트 강조기.
/// </summary>
public class LeadingPadHider : ByteHighlighter
{
    public int PadCount { get; set; }

    protected override bool IsHighlighted(HexView hexView, VisualBytesLine line, BitLocation location)
    {
        // With PadCount 3, bytes 0, 1 and 2 are highlighted.
        return location.ByteIndex < (ulong)PadCount;
    }
}
