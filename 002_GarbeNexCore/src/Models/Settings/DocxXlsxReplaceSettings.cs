/*
 * Switches for which parts of Word, Excel and PowerPoint documents a replace may touch, one per
 * region such as body, headers, comments, sheet names or slide masters. Every switch defaults to
 * true, so a new instance, or one deserialized with missing keys, covers every listed part until a
 * switch is turned off.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class DocxXlsxReplaceSettings
{
    public bool ReplaceWordBody { get; set; } = true;

    public bool ReplaceWordHeaders { get; set; } = true;

    public bool ReplaceWordFooters { get; set; } = true;

    public bool ReplaceWordFootnotes { get; set; } = true;

    public bool ReplaceWordEndnotes { get; set; } = true;

    public bool ReplaceWordComments { get; set; } = true;

    public bool ReplaceWordTextBoxes { get; set; } = true;

    public bool ReplaceWordFields { get; set; } = true;

    public bool ReplaceWordHyperlinkText { get; set; } = true;

    public bool ReplaceWordContentControls { get; set; } = true;

    public bool ReplaceExcelCellText { get; set; } = true;

    public bool ReplaceExcelRichText { get; set; } = true;

    public bool ReplaceExcelSheetNames { get; set; } = true;

    public bool ReplaceExcelDefinedNames { get; set; } = true;

    public bool ReplaceExcelComments { get; set; } = true;

    public bool ReplaceExcelHeaderFooter { get; set; } = true;

    /// <summary>
    /// The PowerPoint switches live in this same type next to the Word and Excel ones.
    /// </summary>
    public bool ReplacePowerPointSlides { get; set; } = true;

    public bool ReplacePowerPointNotes { get; set; } = true;

    public bool ReplacePowerPointMasters { get; set; } = true;

    public bool ReplacePowerPointLayouts { get; set; } = true;

    public bool ReplacePowerPointComments { get; set; } = true;
}
