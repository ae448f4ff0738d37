/*
 * Holds encoding-detection options, a manual code page with its BOM flag, and the last code page
 * used by several operations, each nullable until first set.
 */
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Models.Settings;

public sealed class EncodingSettings
{
    /// <summary>
    /// The default engine is chosen when each instance is created: DobonExtended when the OS
    /// language is Japanese, UtfUnknown otherwise. If no startup snapshot has been captured yet,
    /// the check falls back to InstalledUICulture.
    /// </summary>
    public DetectionEngineKind DetectionEngine { get; set; } =
        UiLocaleHelper.IsJapaneseOsLocale() ? DetectionEngineKind.DobonExtended : DetectionEngineKind.UtfUnknown;

    public DetectionMode DetectionMode { get; set; }

    public MetaConflictResolution MetaConflictResolution { get; set; }

    public bool MetaTagEnabled { get; set; } = true;

    public int MetaTagSearchByteLimit { get; set; } = 1024;

    public bool ManualCodePageWithBom { get; set; }

    /// <summary>
    /// 65001 is the UTF-8 code page, so the manual default is UTF-8, written without a BOM because
    /// ManualCodePageWithBom defaults to false.
    /// </summary>
    public int ManualCodePage { get; set; } = 65001;

    public int? LastEnhanceCodePage { get; set; }

    public bool? LastEnhanceWithBom { get; set; }

    public int? LastBinarySearchCodePage { get; set; }

    public int? LastBinarySubstCodePage { get; set; }

    public int? LastBinaryTestCodePage { get; set; }
}
