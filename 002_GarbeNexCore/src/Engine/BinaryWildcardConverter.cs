/*
 * Turns a hex byte pattern language into .NET regex text for searching, and into substitution
 * templates for replacing. The regex expects each byte written as two uppercase hex digits
 * followed by a dash. ConvertSearch walks the input once and numbers each byte token as a slot.
 * ConvertReplace walks a replacement the same way, turning '?' or '#' nibbles into ${h<slot>} or
 * ${l<slot>}; passing those slots to ConvertSearch as captureSlots makes it emit the matching
 * named groups. Errors carry the 1-based slot where parsing stopped.
 */
using System.Text;

namespace GarbeNex.Core.Engine;

public static class BinaryWildcardConverter
{
    public static bool ContainsWildcard(string input) => ContainsAny(input, false);
    public static bool ContainsTemplate(string input) => ContainsAny(input, true);

    /// <summary>
    /// Looks outside ';' comments, which run to the end of the line, for a character plain hex
    /// never uses: '$', '?' or '#' for a replacement, and '#', '?', '*', brackets or parentheses
    /// for a search. Plain "4A 00" is false in both modes, and so is null or empty input.
    /// </summary>
    private static bool ContainsAny(string input, bool isReplace)
    {
        if (string.IsNullOrEmpty(input)) return false;
        bool inComment = false;
        foreach (char c in input)
        {
            if (c == '\r' || c == '\n') { inComment = false; continue; }
            if (inComment) continue;
            if (c == ';') { inComment = true; continue; }
            if (isReplace)
            {
                if (c == '$' || c == '?' || c == '#') return true;
            }
            else
            {
                if (c == '#' || c == '?' || c == '*' || c == '(' || c == ')' || c == '[' || c == ']')
                    return true;
            }
        }
        return false;
    }

    // ==== Search ====

    private enum SlotKind { Simple, Complex }

    /// <summary>
    /// SlotCount counts byte tokens and classes only, since a '*' gap is not a slot; GroupCount
    /// counts the '(' groups copied into the regex.
    /// </summary>
    public readonly record struct SearchConversion(string Pattern, int SlotCount, int GroupCount);

    /// <summary>
    /// Spaces, commas and line breaks only separate tokens. For example "4? * [!00]" with longest
    /// false gives "4[0-9A-F]-(?:[0-9A-F]{2}-)*?(?!00-)[0-9A-F]{2}-" with SlotCount 2.
    /// </summary>
    public static SearchConversion ConvertSearch(string input, bool longest,
                                                 IReadOnlySet<int>? captureSlots = null)
    {
        var sb = new StringBuilder(input.Length * 4);
        int slot = 0;
        int groupCount = 0;
        int depth = 0;
        // Matches a gap of any number of whole bytes, zero included; the lazy form takes as few
        // bytes as it can.
        string wild = longest ? "(?:[0-9A-F]{2}-)*" : "(?:[0-9A-F]{2}-)*?";
        int i = 0;
        int n = input.Length;

        while (i < n)
        {
            char c = input[i];
            if (c is ' ' or ',' or '\r' or '\n') { i++; continue; }
            if (c == ';') { i++; while (i < n && input[i] is not ('\r' or '\n')) i++; continue; }

            // depth tracks nesting, so a stray ')' fails at once and an unclosed '(' fails after
            // the loop.
            if (c == '(') { sb.Append('('); groupCount++; depth++; i++; continue; }
            if (c == ')')
            {
                if (depth == 0) throw new BinaryWildcardException(BinaryWildcardError.UnexpectedCloseParen);
                sb.Append(')'); depth--; i++; continue;
            }
            if (c == '*') { sb.Append(wild); i++; continue; }
            if (c == '[')
            {
                // ParseCharClass returns the index just past ']' and reports whether the class is
                // a single byte or a range or negation.
                i = ParseCharClass(input, i, sb, slot, captureSlots, out var slotKind);
                ThrowIfCapturedSlotIsComplex(slot, captureSlots, slotKind);
                slot++;
                continue;
            }
            if (IsNibbleChar(c))
            {
                // The two nibbles must be adjacent, since separators are not skipped between them;
                // a lone "4" or "4 1" is rejected.
                if (i + 1 >= n || !IsNibbleChar(input[i + 1]))
                    throw new BinaryWildcardException(BinaryWildcardError.IsolatedNibble, slot + 1);
                AppendByteSlot(sb, c, input[i + 1], slot, captureSlots);
                slot++;
                i += 2;
                continue;
            }
            throw new BinaryWildcardException(BinaryWildcardError.InvalidChar, slot + 1);
        }

        if (depth > 0) throw new BinaryWildcardException(BinaryWildcardError.UnclosedGroup);
        // A pattern made only of gaps, groups or comments has no slot, so "*" alone fails.
        if (slot == 0) throw new BinaryWildcardException(BinaryWildcardError.EmptySearchPattern);
        // Each requested capture slot must exist; with three slots (0 to 2), captureSlots {3}
        // fails with index 4.
        if (captureSlots is not null)
        {
            foreach (var x in captureSlots)
                if (x >= slot) throw new BinaryWildcardException(BinaryWildcardError.NibbleRefToMissingSlot, x + 1);
        }
        return new SearchConversion(sb.ToString(), slot, groupCount);
    }

    /// <summary>
    /// Only a plain byte can be split into h and l nibble groups, so capturing a range or negation
    /// is refused.
    /// </summary>
    private static void ThrowIfCapturedSlotIsComplex(int slot, IReadOnlySet<int>? captureSlots, SlotKind slotKind)
    {
        if (captureSlots is null || !captureSlots.Contains(slot)) return;
        if (slotKind == SlotKind.Complex)
            throw new BinaryWildcardException(BinaryWildcardError.NibbleRefToComplexSlot, slot + 1);
    }

    /// <summary>
    /// A captured slot becomes two named one-nibble groups, h&lt;slot&gt; and l&lt;slot&gt;.
    /// Otherwise "??" collapses to "[0-9A-F]{2}-", and "4?" becomes "4[0-9A-F]-".
    /// </summary>
    private static void AppendByteSlot(StringBuilder sb, char hi, char lo, int slot,
                                       IReadOnlySet<int>? captureSlots)
    {
        string h = NibblePart(hi);
        string l = NibblePart(lo);
        if (captureSlots is not null && captureSlots.Contains(slot))
        {
            sb.Append("(?<h").Append(slot).Append('>').Append(h).Append(')');
            sb.Append("(?<l").Append(slot).Append('>').Append(l).Append(')');
            sb.Append('-');
        }
        else if (h == "[0-9A-F]" && l == "[0-9A-F]")
        {
            sb.Append("[0-9A-F]").Append("{2}-");
        }
        else
        {
            sb.Append(h).Append(l).Append('-');
        }
    }

    private static string NibblePart(char c)
    {
        if (c == '?' || c == '#') return "[0-9A-F]";
        return char.ToUpperInvariant(c).ToString();
    }

    private static int ParseCharClass(string input, int i, StringBuilder sb,
                                      int slot, IReadOnlySet<int>? captureSlots,
                                      out SlotKind slotKind)
    {
        // The class ends at the first ']' after '[', and separators inside it are dropped, so "[
        // 10 - 2F ]" reads as "10-2F".
        int close = input.IndexOf(']', i + 1);
        if (close < 0) throw new BinaryWildcardException(BinaryWildcardError.UnclosedClass, slot + 1);
        string body = StripSeparators(input, i + 1, close);
        if (body.Length == 0) throw new BinaryWildcardException(BinaryWildcardError.EmptyClass, slot + 1);

        // "[!XX]" excludes exactly one byte: the lookahead rejects XX- and then any one byte is
        // consumed.
        if (body[0] == '!')
        {
            string inner = body.Substring(1);
            if (inner.Length == 0) throw new BinaryWildcardException(BinaryWildcardError.EmptyNegation, slot + 1);
            if (inner.Length != 2) throw new BinaryWildcardException(BinaryWildcardError.MultiByteNegation, slot + 1);
            if (!IsHex(inner[0]) || !IsHex(inner[1]))
                throw new BinaryWildcardException(BinaryWildcardError.InvalidChar, slot + 1);
            sb.Append("(?!").Append(char.ToUpperInvariant(inner[0])).Append(char.ToUpperInvariant(inner[1])).Append("-)");
            sb.Append("[0-9A-F]{2}-");
            slotKind = SlotKind.Complex;
            return close + 1;
        }

        // A range takes two-digit hex ends with lo not above hi; a second '-' leaves hi longer
        // than two characters and fails.
        int dash = body.IndexOf('-');
        if (dash >= 0)
        {
            string lo = body.Substring(0, dash);
            string hi = body.Substring(dash + 1);
            if (lo.Length != 2 || hi.Length != 2 ||
                !IsHex(lo[0]) || !IsHex(lo[1]) || !IsHex(hi[0]) || !IsHex(hi[1]))
                throw new BinaryWildcardException(BinaryWildcardError.InvalidRange, slot + 1);
            int loVal = Convert.ToInt32(lo, 16);
            int hiVal = Convert.ToInt32(hi, 16);
            if (loVal > hiVal) throw new BinaryWildcardException(BinaryWildcardError.InvalidRange, slot + 1);

            sb.Append(RangeToRegex(loVal, hiVal));
            slotKind = SlotKind.Complex;
            return close + 1;
        }

        // A class with no '!' or '-' must hold exactly one hex byte, and it may be captured like a
        // plain token; '?' and '#' are rejected here.
        if (body.Length != 2 || !IsHex(body[0]) || !IsHex(body[1]))
            throw new BinaryWildcardException(BinaryWildcardError.InvalidChar, slot + 1);

        char h = char.ToUpperInvariant(body[0]);
        char l = char.ToUpperInvariant(body[1]);
        if (captureSlots is not null && captureSlots.Contains(slot))
        {
            sb.Append("(?<h").Append(slot).Append('>').Append(h).Append(')');
            sb.Append("(?<l").Append(slot).Append('>').Append(l).Append(')');
            sb.Append('-');
        }
        else
        {
            sb.Append(h).Append(l).Append('-');
        }
        slotKind = SlotKind.Simple;
        return close + 1;
    }

    private static string StripSeparators(string s, int start, int end)
    {
        var sb = new StringBuilder(end - start);
        for (int i = start; i < end; i++)
        {
            char c = s[i];
            if (c is ' ' or ',' or '\r' or '\n') continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits the range by high nibble into a partial first row, full middle rows and a partial
    /// last row. For 05-3A this gives "(?:0[5-9A-F]|[1-2][0-9A-F]|3[0-9A])-", and for 41-4F, where
    /// both ends share a high nibble, it gives "(?:4[1-9A-F])-".
    /// </summary>
    public static string RangeToRegex(int lo, int hi)
    {
        int loHi = lo >> 4, loLo = lo & 0xF;
        int hiHi = hi >> 4, hiLo = hi & 0xF;
        var alts = new System.Collections.Generic.List<string>(3);
        if (loHi == hiHi)
        {
            alts.Add($"{"0123456789ABCDEF"[loHi]}{NibbleClass(loLo, hiLo)}");
        }
        else
        {
            alts.Add($"{"0123456789ABCDEF"[loHi]}{NibbleClass(loLo, 0xF)}");
            if (hiHi - loHi >= 2) alts.Add(NibbleClass(loHi + 1, hiHi - 1) + "[0-9A-F]");
            alts.Add($"{"0123456789ABCDEF"[hiHi]}{NibbleClass(0x0, hiLo)}");
        }
        return "(?:" + string.Join("|", alts) + ")-";
    }

    /// <summary>
    /// Builds a class for nibble values a through b, with 0 &lt;= a &lt;= b &lt;= 15, as separate
    /// digit and letter parts because '9' and 'A' are not adjacent characters. For example (3, 12)
    /// gives "[3-9A-C]" and (11, 11) gives "[B]".
    /// </summary>
    public static string NibbleClass(int a, int b)
    {
        var sb = new StringBuilder(8);
        sb.Append('[');
        if (a <= 9)
        {
            int s0 = a, s1 = Math.Min(b, 9);
            if (s0 == s1) sb.Append("0123456789ABCDEF"[s0]);
            else sb.Append("0123456789ABCDEF"[s0]).Append('-').Append("0123456789ABCDEF"[s1]);
        }
        if (b >= 10)
        {
            int s0 = Math.Max(a, 0xA), s1 = b;
            if (s0 == s1) sb.Append("0123456789ABCDEF"[s0]);
            else sb.Append("0123456789ABCDEF"[s0]).Append('-').Append("0123456789ABCDEF"[s1]);
        }
        sb.Append(']');
        return sb.ToString();
    }

    // ==== Replace ====

    public readonly record struct ReplaceConversion(
        string Template,
        IReadOnlySet<int> NibbleSlots,
        int MaxBackref,
        bool UsesNibble,
        bool UsesBackref);

    /// <summary>
    /// Uses .NET substitution syntax: "$n" becomes "${n}", and each two-nibble byte is followed by
    /// '-'. A wildcard nibble copies that nibble from the same slot of the match, so "4? 00" gives
    /// "4${l0}-00-" with NibbleSlots {0}.
    /// </summary>
    public static ReplaceConversion ConvertReplace(string input)
    {
        var sb = new StringBuilder(input.Length * 2);
        var nibbleSlots = new HashSet<int>();
        int slot = 0;
        int maxBackref = 0;
        bool usesNibble = false;
        bool usesBackref = false;
        int i = 0;
        int n = input.Length;

        while (i < n)
        {
            char c = input[i];
            if (c is ' ' or ',' or '\r' or '\n') { i++; continue; }
            if (c == ';') { i++; while (i < n && input[i] is not ('\r' or '\n')) i++; continue; }

            if (c == '$')
            {
                int j = i + 1;
                int start = j;
                while (j < n && input[j] >= '0' && input[j] <= '9') j++;
                if (j == start) throw new BinaryWildcardException(BinaryWildcardError.InvalidDollar);
                if (!int.TryParse(input.Substring(start, j - start), out int bref))
                    throw new BinaryWildcardException(BinaryWildcardError.InvalidDollar);
                // MaxBackref keeps the highest group referenced, e.g. 2 for "$1 $2"; '$'
                // references do not advance slot.
                usesBackref = true;
                if (bref > maxBackref) maxBackref = bref;
                sb.Append("${").Append(bref).Append('}');
                i = j;
                continue;
            }
            if (IsNibbleChar(c))
            {
                if (i + 1 >= n || !IsNibbleChar(input[i + 1]))
                    throw new BinaryWildcardException(BinaryWildcardError.IsolatedNibble, slot + 1);
                char hi = c, lo = input[i + 1];
                AppendReplaceNibble(sb, hi, slot, true, nibbleSlots, ref usesNibble);
                AppendReplaceNibble(sb, lo, slot, false, nibbleSlots, ref usesNibble);
                sb.Append('-');
                slot++;
                i += 2;
                continue;
            }
            throw new BinaryWildcardException(BinaryWildcardError.InvalidChar, slot + 1);
        }

        if (usesBackref && usesNibble)
            throw new BinaryWildcardException(BinaryWildcardError.MixBackrefAndNibble);

        return new ReplaceConversion(sb.ToString(), nibbleSlots, maxBackref, usesNibble, usesBackref);
    }

    /// <summary>
    /// nibbleSlots collects the slots that the search pattern must capture; a hex nibble is written
    /// in uppercase.
    /// </summary>
    private static void AppendReplaceNibble(StringBuilder sb, char c, int slot, bool isHigh,
                                            HashSet<int> nibbleSlots, ref bool usesNibble)
    {
        if (c == '?' || c == '#')
        {
            usesNibble = true;
            nibbleSlots.Add(slot);
            sb.Append("${").Append(isHigh ? 'h' : 'l').Append(slot).Append('}');
            return;
        }
        sb.Append(char.ToUpperInvariant(c));
    }

    private static bool IsNibbleChar(char c) => IsHex(c) || c == '?' || c == '#';
    private static bool IsHex(char c)
        => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
}

/// <summary>
/// TokenIndex is the 1-based slot where parsing stopped, or 0 for whole-pattern errors such as an
/// unclosed group or a mixed replacement.
/// </summary>
public sealed class BinaryWildcardException : ArgumentException
{
    public BinaryWildcardError Reason { get; }
    public int TokenIndex { get; }

    public BinaryWildcardException(BinaryWildcardError reason, int tokenIndex = 0)
        : base($"バイナリワイルドカード文法エラー: {reason} (位置 {tokenIndex})")
    {
        Reason = reason;
        TokenIndex = tokenIndex;
    }
}
