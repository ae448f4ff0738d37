/*
 * Builds the text shown in a diff editor from raw text and a list of aligned lines, and maps
 * offsets and edited text back to raw form. Build copies each real line with its original line
 * ending, optionally preceded by a visible marker. It also emits empty padding lines and records
 * their indexes. The mapping methods and ToRawText re-split the display text and skip padding
 * lines, marker characters and the line ending that exists only because padding follows the last
 * real line. They rely on padding indexes that match the display text they are given.
 */
namespace GarbeNex.App.Services;

/// <summary>TextEditor に渡す Diff 表示テキストと余白行のレイアウトメタ。</summary>
internal sealed record CompareDisplayResult(string Text, IReadOnlyList<int> PaddingLineIndexes);

/// <summary>Diff 表示用の文字列生成と、表示オフセット⇔生オフセット変換。</summary>
internal static class CompareDisplayBuilder
{
    /// <summary>テキストを行内容と改行文字列の組に分割する。</summary>
    public static IReadOnlyList<(string Content, string Eol)> SplitLinesKeepEol(string raw)
    {
        var result = new List<(string Content, string Eol)>();
        raw ??= string.Empty;

        var start = 0;
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c == '\r')
            {
                // A CR followed by LF is one CRLF ending and a lone CR is its own ending; the
                // extra increment skips the LF so it does not start another line.
                var isCrLf = i + 1 < raw.Length && raw[i + 1] == '\n';
                result.Add((raw[start..i], isCrLf ? "\r\n" : "\r"));
                i += isCrLf ? 1 : 0;
                start = i + 1;
                continue;
            }
            if (c == '\n')
            {
                result.Add((raw[start..i], "\n"));
                start = i + 1;
                continue;
            }
        }

        // A final part is always added, even if empty, so the part count is the number of breaks
        // plus one. For example, "a\r\nb" gives ("a","\r\n"),("b",""), "a\n" gives
        // ("a","\n"),("",""), and a null or empty string gives one empty part.
        result.Add((raw[start..], string.Empty));
        return result;
    }

    private static char MarkerFor(string eol) => eol switch
    {
        "\r\n" => '↵',
        "\n" => '↓',
        _ => '←'
    };

    /// <summary>Diff 結果から表示用文字列と余白行インデックスを生成する。</summary>
    public static CompareDisplayResult Build(string raw, IReadOnlyList<CompareLine> lines, bool annotateMarkers)
    {
        var rawParts = SplitLinesKeepEol(raw);
        var sb = new System.Text.StringBuilder(raw.Length + lines.Count * 2 + 16);
        var paddingLineIndexes = new List<int>();

        for (var displayLineIndex = 0; displayLineIndex < lines.Count; displayLineIndex++)
        {
            var isLastDisplayLine = displayLineIndex == lines.Count - 1;
            var line = lines[displayLineIndex];
            if (line.IsPadding)
            {
                paddingLineIndexes.Add(displayLineIndex);
                // The last display line gets no break, so no trailing break adds an extra line
                // when the text is re-split.
                if (!isLastDisplayLine)
                    AppendSyntheticNewline(sb);
                continue;
            }

            // RealLineNo is 1-based into the raw parts and must not exceed their count; a missing
            // number falls back to the first raw line.
            var realLineNo = line.RealLineNo ?? 1;
            var (content, eol) = rawParts[realLineNo - 1];
            sb.Append(content);
            // Only the last raw part has an empty ending, so a break is synthesized here when more
            // display lines follow it.
            if (eol.Length > 0)
            {
                // The marker goes before the real ending, so it shows at the end of the visible
                // line: "ab" with CRLF becomes "ab↵\r\n".
                if (annotateMarkers)
                    sb.Append(MarkerFor(eol));
                sb.Append(eol);
            }
            else if (!isLastDisplayLine)
            {
                AppendSyntheticNewline(sb);
            }
        }

        return new CompareDisplayResult(sb.ToString(), paddingLineIndexes);
    }

    private static void AppendSyntheticNewline(System.Text.StringBuilder sb)
    {
        var last = sb.Length > 0 ? sb[^1] : '\0';
        // After a lone CR, an LF would fuse into one CRLF break and the re-split would lose a
        // line, so a CR is appended instead; otherwise LF is used.
        sb.Append(last == '\r' ? '\r' : '\n');
    }

    /// <summary>
    /// The last non-padding line when padding lines end the display, since its line ending exists
    /// only in the display; -1 otherwise.
    /// </summary>
    private static int SyntheticEolLine(int lineCount, Func<int, bool> isPadding)
    {
        // Example: flags real, real, padding, padding give 1; a display that ends in a real line,
        // or one made only of padding, gives -1.
        if (lineCount == 0 || !isPadding(lineCount - 1)) return -1;
        for (var j = lineCount - 1; j >= 0; j--)
            if (!isPadding(j)) return j;
        return -1;
    }

    public static int MapDisplayOffsetToRaw(string displayText, IReadOnlyCollection<int> paddingLineIndexes, int displayOffset)
    {
        var displayParts = SplitLinesKeepEol(displayText);
        var paddingSet = new HashSet<int>(paddingLineIndexes);

        var displayPos = 0;
        var rawLen = 0;
        // Offsets outside the text are clamped, so a negative offset maps to 0.
        var targetPos = Math.Clamp(displayOffset, 0, displayText.Length);
        // 末尾が余白行なら、最後の非余白行の改行は表示用に合成されたものなので数えない。
        var syntheticEolLine = SyntheticEolLine(displayParts.Count, paddingSet.Contains);
        for (var displayIndex = 0; displayIndex < displayParts.Count && displayPos < targetPos; displayIndex++)
        {
            var (content, eol) = displayParts[displayIndex];
            var lineLen = content.Length + eol.Length;
            // Padding lines advance the display position but add nothing to the raw count.
            if (paddingSet.Contains(displayIndex))
            {
                displayPos += lineLen;
                continue;
            }

            for (var i = 0; i < lineLen && displayPos < targetPos; i++, displayPos++)
            {
                var c = i < content.Length ? content[i] : eol[i - content.Length];
                var isSyntheticEol = displayIndex == syntheticEolLine && i >= content.Length;
                // Example: display "ab↵\r\n" at offset 5 counts a, b, CR and LF but not the
                // marker, giving 4.
                if (!isSyntheticEol && c != '↵' && c != '↓' && c != '←')
                    rawLen++;
            }
        }
        return rawLen;
    }

    public static int MapRawOffsetToDisplay(CompareDisplayResult display, int rawOffset)
    {
        var displayParts = SplitLinesKeepEol(display.Text);
        var paddingSet = new HashSet<int>(display.PaddingLineIndexes);
        var displayPos = 0;
        var rawLen = 0;
        for (var displayIndex = 0; displayIndex < displayParts.Count; displayIndex++)
        {
            var (content, eol) = displayParts[displayIndex];
            var lineLen = content.Length + eol.Length;
            if (paddingSet.Contains(displayIndex))
            {
                displayPos += lineLen;
                continue;
            }

            for (var i = 0; i < lineLen; i++)
            {
                var c = i < content.Length ? content[i] : eol[i - content.Length];
                if (c != '↵' && c != '↓' && c != '←')
                {
                    // Returns the display position of the character with this raw index, so
                    // markers before it are passed over: in "ab↵\r\n", raw offset 2 maps to
                    // display offset 3, just after the marker.
                    if (rawLen >= rawOffset)
                        return displayPos;
                    rawLen++;
                }
                displayPos++;
            }
        }
        // A raw offset at or past the end maps to the end of the display text.
        return Math.Min(displayPos, display.Text.Length);
    }

    public static string ToRawText(string displayText, IReadOnlyCollection<int> paddingLineIndexes)
    {
        var parts = SplitLinesKeepEol(displayText);
        var drop = new bool[parts.Count];
        // Padding indexes outside the split text are ignored.
        foreach (var idx in paddingLineIndexes)
            if (idx >= 0 && idx < parts.Count)
                drop[idx] = true;

        // 末尾が余白行なら、最後の非余白行の改行は表示用に合成されたものなので付けない。
        var syntheticEolLine = SyntheticEolLine(parts.Count, i => drop[i]);

        var sb = new System.Text.StringBuilder(displayText.Length);

        for (var i = 0; i < parts.Count; i++)
        {
            if (drop[i]) continue;
            sb.Append(parts[i].Content);
            if (i != syntheticEolLine)
                sb.Append(parts[i].Eol);
        }
        // Marker characters are left in by the loop above; the joined text is passed to
        // TextViewModel.StripNewlineMarkers.
        return ViewModels.TextViewModel.StripNewlineMarkers(sb.ToString());
    }
}
