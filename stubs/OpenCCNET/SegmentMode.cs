// Replacement for the OpenCCNET package (not served by any registry here): only what GarbeNex calls.
namespace OpenCCNET;

/// <summary>
/// Word segmentation mode passed to <see cref="ZhConverter.Initialize"/>. GarbeNex passes only the
/// default value; this replacement leaves phrase segmentation to OpenCC's own dictionaries.
/// </summary>
public enum SegmentMode
{
    Default = 0,
}
