/*
 * Source and target extensions for extension conversion, both given with a leading dot.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class SpecialOperationSettings
{
    /// <summary>拡張子変換の変換元拡張子。</summary>
    public string ExtensionSrc { get; set; } = ".htm";

    /// <summary>拡張子変換の変換先拡張子。</summary>
    public string ExtensionSub { get; set; } = ".html";
}
