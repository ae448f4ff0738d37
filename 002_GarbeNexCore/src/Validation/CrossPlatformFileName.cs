namespace GarbeNex.Core.Validation;

/// <summary>
/// Builds its table once at type load; consumers receive the same array instance, so writing into
/// InvalidChars changes every later check.
/// </summary>
public static class CrossPlatformFileName
{
    private static char[] Build()
    {
        var list = new System.Collections.Generic.List<char>();

        // 0x00–0x1F: NUL and C0 controls
        for (int i = 0; i <= 0x1F; i++)
            list.Add((char)i);

        // The nine printable ASCII chars forbidden in file names: " < > | : * ? \ /
        list.AddRange(new[] { '"', '<', '>', '|', ':', '*', '?', '\\', '/' });

        // Result holds 41 chars: 32 controls plus the nine printable ones, controls first.
        return list.ToArray();
    }

    /// <summary>
    /// ASCII control characters (0x00-0x1F) plus the nine printable ASCII characters
    /// that are forbidden in file names on at least one OS.
    /// </summary>
    public static readonly char[] InvalidChars = Build();
}
