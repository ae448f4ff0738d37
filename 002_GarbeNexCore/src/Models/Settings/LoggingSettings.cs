/*
 * Default encoding setting: code page 65001 (UTF-8), without a BOM unless DefaultCodePageWithBom
 * is set.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class LoggingSettings
{
    public bool DefaultCodePageWithBom { get; set; }

    public int DefaultCodePage { get; set; } = 65001;
}
