namespace GarbeNex.App.Services;

/// <summary>
/// A contiguous byte run to be shown in the hex inquiry view. The composer
/// guarantees `AlignedBase % 16 == 0`, i.e. the first displayed byte lands in
/// column 0 of its row — the HxD-style presentation.
/// </summary>
public readonly record struct AlignedHexPreview(
    byte[] Bytes,
    long AlignedBase,
    int LeadingPad);

/// <summary>
/// Pure byte-assembly logic for the hex inquiry window: pads a byte run so
/// that its first displayed byte falls on a 16-byte row boundary. Kept free
/// of any hex-view type so it is unit-testable without UI.
/// </summary>
public static class HexInquiryPreviewComposer {
    /// <summary>
    /// Aligns a forward byte run (starting at the hit) to a 16-byte boundary.
    /// The aligned base precedes the data start; the leading pad is zero-filled.
    /// </summary>
    public static AlignedHexPreview ComposeForward(byte[] forward, long baseOffset) {
        // For example, a baseOffset of 35 gives a pad of 3 and an aligned base of 32, so the hit
        // appears in column 3.
        int pad = (int)(baseOffset % 16);
        if (pad == 0) {
            // With no pad, the caller's array is returned as is, not copied.
            return new AlignedHexPreview(forward, baseOffset, 0);
        }
        byte[] bytes = new byte[pad + forward.Length];
        // The new array is zero-initialised, so the first `pad` slots are the zero fill.
        forward.CopyTo(bytes, pad);
        return new AlignedHexPreview(bytes, baseOffset - pad, pad);
    }

    /// <summary>
    /// Aligns a backward byte run (starting at the back-lookup pivot): the
    /// bytes that precede it are the tail of `[forward ++ search]`, which
    /// supplies the missing leading bytes.
    /// </summary>
    public static AlignedHexPreview ComposeBack(
        byte[] forward,
        byte[] search,
        byte[] back,
        long backDataStart) {
        // The same rule as ComposeForward applies: the pad is the column of backDataStart within
        // its 16-byte row.
        int pad = (int)(backDataStart % 16);
        if (pad == 0) {
            return new AlignedHexPreview(back, backDataStart, 0);
        }
        byte[] bytes = new byte[pad + back.Length];
        back.CopyTo(bytes, pad);
        // Walk the preceding bytes newest→oldest (search from its end, then
        // forward from its end) to fill the pad slots right-to-left: pad slot
        // pad-1 takes the last byte of `search`.
        int filled = 0;
        // If search and forward together hold fewer than `pad` bytes, the remaining leftmost slots
        // stay zero.
        for (int i = search.Length - 1; i >= 0 && filled < pad; i--, filled++) {
            bytes[pad - 1 - filled] = search[i];
        }
        for (int i = forward.Length - 1; i >= 0 && filled < pad; i--, filled++) {
            bytes[pad - 1 - filled] = forward[i];
        }
        // LeadingPad counts the real preceding bytes shown here, not zero fill.
        return new AlignedHexPreview(bytes, backDataStart - pad, pad);
    }
}
