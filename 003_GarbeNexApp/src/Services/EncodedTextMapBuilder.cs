using System;
using System.Text;

namespace GarbeNex.App.Services;

/// <summary>
/// Assigns a display character to every byte of a text window decoded in a
/// specific encoding (used by the encoded-text character ruler).
/// </summary>
public static class EncodedTextMapBuilder
{
    /// <summary>
    /// Marks a byte that continues the cell started by an earlier lead byte, so the ruler draws
    /// nothing there.
    /// </summary>
    private const string? CONT = null;

    /// <summary>
    /// The result has one entry per input byte. Code pages 932, 51932 and 65001 use explicit
    /// lead-byte rules; any other code page uses the decoder-driven path.
    /// </summary>
    public static string?[] Build(byte[] window, int codePage)
    {
        var map = new string?[window.Length];
        switch (codePage)
        {
            case 932:   BuildSjis(window, map); break;
            case 51932: BuildEucJp(window, map); break;
            case 65001: BuildUtf8(window, map); break;
            default:    BuildGeneric(window, map, codePage); break;
        }
        return map;
    }

    /// <summary>
    /// Generic decode-based ruler for encodings without a dedicated lead-byte
    /// rule (Unicode variants, KS X 1001, Shift_JIS-2004, etc.). Feeds the
    /// decoder one byte at a time; the bytes consumed until it emits chars
    /// form one cell. If nothing is emitted within 8 bytes, the run is marked
    /// '.' and the decoder is reset.
    ///
    /// Malformed sequences decode to U+FFFD and render as '.'.
    /// </summary>
    private static void BuildGeneric(byte[] w, string?[] map, int codePage)
    {
        Encoding enc;
        try
        {
            // An unknown or unsupported code page throws, and then every byte is shown as '.'.
            enc = Encoding.GetEncoding(
                codePage,
                EncoderFallback.ReplacementFallback,
                new DecoderReplacementFallback("�"));
        }
        catch
        {
            for (int n = 0; n < w.Length; n++) map[n] = ".";
            return;
        }

        var dec = enc.GetDecoder();
        // Room for at least 16 chars, since one byte can flush several pending chars from a
        // stateful decoder.
        var scratch = new char[Math.Max(16, enc.GetMaxCharCount(1))];

        int i = 0;
        int runStart = 0;   // beginning of the current undecoded run
        while (i < w.Length)
        {
            int charCount;
            try
            {
                charCount = dec.GetChars(w, i, 1, scratch, 0, flush: false);
            }
            catch
            {
                charCount = 0;
            }

            if (charCount == 0)
            {
                // Nothing emittable from this byte — extend run, slip past
                // invalid leaders one byte at a time. Escape sequences and
                // other unstable leaders need several bytes to resolve, so we
                // give them up to 8 continuation bytes before falling back
                // to per-byte '.'.
                int continuable = i - runStart + 1;
                // Once a run reaches 8 bytes with no output, all its bytes become '.' and the
                // decoder restarts at the next byte.
                if (continuable >= 8)
                {
                    for (int k = runStart; k <= i; k++) map[k] = ".";
                    dec.Reset();
                    runStart = i + 1;
                }
                i++;
                continue;
            }

            // Decoder committed to a codepoint starting at runStart.
            string decoded = new string(scratch, 0, charCount);
            // The whole run from runStart through i becomes one cell, with the lead byte holding
            // the text and the rest holding CONT.
            PutDecodedGeneric(map, runStart, i - runStart + 1, decoded);
            runStart = i + 1;
            i++;
        }

        // Any trailing dangling bytes (tail of an incomplete sequence) get '.'.
        for (int k = runStart; k < w.Length; k++) map[k] = ".";
    }

    // Generic variant: reuses the same first-segment '.' rule (does not reject
    // the replacement-fallback "?" that may have been substituted — for the
    // generic path "?" is a legitimate glyph for several dual-byte encodings).
    private static void PutDecodedGeneric(string?[] map, int lead, int byteCount, string decoded)
    {
        map[lead] = decoded.Length >= 1 && IsDisplayable(decoded[0]) ? decoded : ".";
        for (int k = 1; k < byteCount; k++) map[lead + k] = CONT;
    }

    // Control chars (incl. the FFFD replacement char) render as '.' so that
    // malformed sequences read uniformly as noise in the ruler.
    private static bool IsDisplayable(char c) => !char.IsControl(c) && c != '\uFFFD';

    // First-segment gets the decoded char (or '.' if that char is a control
    // or U+FFFD run); remaining segment bytes become CONT.
    private static void PutDecoded(string?[] map, int lead, int byteCount, string decoded)
    {
        // A lone "?" here comes from the replacement fallback, not the data, so it is shown as
        // '.'.
        if (decoded.Length >= 1 && IsDisplayable(decoded[0]) && decoded != "?")
            map[lead] = decoded;
        else
            map[lead] = ".";
        for (int k = 1; k < byteCount; k++) map[lead + k] = CONT;
    }

    private static void BuildUtf8(byte[] w, string?[] map)
    {
        int i = 0;
        while (i < w.Length)
        {
            byte b = w[i];
            if (b < 0x80)
            {
                // Only printable ASCII from 0x20 to 0x7E is shown; controls and DEL become '.'.
                map[i] = (b >= 0x20 && b <= 0x7E) ? ((char)b).ToString() : ".";
                i++;
                continue;
            }
            // The lead byte sets the sequence length. 0xC0, 0xC1 and bytes from 0xF5 up are not
            // valid leads and give 0.
            int seq = b >= 0xC2 && b <= 0xDF ? 2
                    : b >= 0xE0 && b <= 0xEF ? 3
                    : b >= 0xF0 && b <= 0xF4 ? 4
                    : 0;
            // A bad lead, a sequence cut off by the window end, or a non-10xxxxxx continuation
            // marks only this byte as '.', and scanning resumes at the next byte.
            if (seq == 0 || i + seq > w.Length || !AreUtf8Continuations(w, i + 1, seq - 1))
            {
                map[i] = ".";
                i++;
                continue;
            }
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(w, i, seq);
            }
            catch
            {
                decoded = ".";
            }
            PutDecoded(map, i, seq, decoded);
            i += seq;
        }
    }

    private static bool AreUtf8Continuations(byte[] w, int start, int count)
    {
        for (int k = 0; k < count; k++)
            if ((w[start + k] & 0xC0) != 0x80) return false;
        return true;
    }

    private static void BuildSjis(byte[] w, string?[] map)
    {
        var enc = Encoding.GetEncoding(932,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ReplacementFallback);
        int i = 0;
        while (i < w.Length)
        {
            byte b = w[i];
            if (b >= 0x20 && b <= 0x7E) { map[i] = ((char)b).ToString(); i++; continue; }          // ASCII-range, one char
            if (b >= 0xA1 && b <= 0xDF) { PutDecoded(map, i, 1, enc.GetString(w, i, 1)); i++; continue; } // JIS X 0201 katakana
            if ((b >= 0x81 && b <= 0x9F) || (b >= 0xE0 && b <= 0xFC))                              // double-byte lead
            {
                // A lead byte as the last byte of the window has no tail to pair with and is shown
                // as '.'.
                if (i + 1 >= w.Length) { map[i] = "."; i++; continue; }
                byte tail = w[i + 1];
                if (tail >= 0x40 && tail <= 0xFC && tail != 0x7F)
                {
                    PutDecoded(map, i, 2, enc.GetString(w, i, 2));
                    i += 2;
                    continue;
                }
                // Only the lead byte is consumed, so the tail is examined again as a possible
                // start of its own.
                map[i] = "."; i++; continue;                                                       // invalid tail
            }
            map[i] = "."; i++;                                                                     // stray byte (incl. SO/SI 0x0E/0x0F)
        }
    }

    private static void BuildEucJp(byte[] w, string?[] map)
    {
        var enc = Encoding.GetEncoding(51932,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ReplacementFallback);
        int i = 0;
        while (i < w.Length)
        {
            byte b = w[i];
            if (b >= 0x20 && b <= 0x7E) { map[i] = ((char)b).ToString(); i++; continue; }
            // An SS2 prefix followed by a tail from 0xA1 to 0xDF forms a single two-byte cell.
            if (b == 0x8E)                                                                          // SS2: two-byte JIS X 0201 kana
            {
                if (i + 1 >= w.Length) { map[i] = "."; i++; continue; }
                byte tail = w[i + 1];
                if (tail >= 0xA1 && tail <= 0xDF)
                {
                    PutDecoded(map, i, 2, enc.GetString(w, i, 2));
                    i += 2;
                    continue;
                }
                map[i] = "."; i++; continue;
            }
            if (b >= 0xA1 && b <= 0xFE)                                                             // two-byte JIS X 0208
            {
                if (i + 1 >= w.Length) { map[i] = "."; i++; continue; }
                byte tail = w[i + 1];
                if (tail >= 0xA1 && tail <= 0xFE)
                {
                    PutDecoded(map, i, 2, enc.GetString(w, i, 2));
                    i += 2;
                    continue;
                }
                map[i] = "."; i++; continue;
            }
            map[i] = "."; i++;
        }
    }
}
