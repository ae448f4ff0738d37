/*
 * Saved splitter positions for the main, string-set, beginning and media views, plus pattern-list
 * column widths.
 */
using System.Collections.Generic;

namespace GarbeNex.Core.Models.Settings;

/// <summary>
/// スプリッター位置の保存値。-1.0 は未設定。
/// </summary>
public sealed class SplitterSettings
{
    /// <summary>
    /// Each position defaults to -1.0 individually, so a settings file that stores only some
    /// positions leaves the rest at that value.
    /// </summary>
    public double MainPreviewSplitter { get; set; } = -1.0;

    public double StringSet_LeftCol_SearchSubst { get; set; } = -1.0;

    public double StringSet_RightCol_TestResult { get; set; } = -1.0;

    public double StringSet_EditArea_LeftRight { get; set; } = -1.0;

    public double StringSet_MainContent_PatternList { get; set; } = -1.0;

    /// <summary>
    /// Unlike the positions, these column widths start as an empty list.
    /// </summary>
    public List<double> StringSet_PatternListColumnWidths { get; set; } = new();

    public double Beginning_TopPane_SearchForward { get; set; } = -1.0;

    public double Beginning_BottomPane_SubstBack { get; set; } = -1.0;

    public double Beginning_TopBottom { get; set; } = -1.0;

    public double MainPreview_MediaThumb { get; set; } = -1.0;

    public double TextWindow_MediaThumb { get; set; } = -1.0;

    public double MediaEdit_ThumbSplit { get; set; } = -1.0;
}
