/*
 * Text view options: an integer encoding choice for hex text that defaults to 0, and horizontal
 * scrolling, which is on by default.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class TextSettings
{
    public int HexTextEncoding { get; set; }

    public bool IsHorizontalScrollEnabled { get; set; } = true;
}
