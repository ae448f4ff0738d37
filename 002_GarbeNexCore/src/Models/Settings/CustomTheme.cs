/*
 * A complete custom palette in which every entry is a "#RRGGBB" color string. It covers window
 * surfaces, text, borders, accent, status colors, the status bar, text boxes, buttons, the data
 * grid, check boxes and diff highlighting. Every property has a light-palette default, so a new
 * instance is complete. An instance read by System.Text.Json from data that lacks some keys keeps
 * these defaults for the missing ones.
 */
namespace GarbeNex.Core.Models.Settings;

public sealed class CustomTheme
{
    public string Background { get; set; } = "#F3F3F3";
    public string Panel { get; set; } = "#FFFFFF";
    public string TextUi { get; set; } = "#1F1F1F";
    public string TextMono { get; set; } = "#1F1F1F";
    public string TextSearchReplace { get; set; } = "#1F1F1F";
    public string TextSecondary { get; set; } = "#5F5F5F";
    public string Border { get; set; } = "#E5E5E5";
    public string BorderEmphasis { get; set; } = "#BDBDBD";
    public string Accent { get; set; } = "#0078D4";
    public string SelectionBackground { get; set; } = "#CCE6F7";
    public string Link { get; set; } = "#0078D4";
    /// <summary>
    /// Saved shares the accent blue, while Unsaved uses green, so the two states stay
    /// distinguishable with the defaults.
    /// </summary>
    public string Saved { get; set; } = "#0078D4";
    public string Unsaved { get; set; } = "#107C10";
    public string Warning { get; set; } = "#D68A25";
    public string Error { get; set; } = "#D13438";
    public string Neutral { get; set; } = "#5F5F5F";
    public string StatusBarBg { get; set; } = "#0078D4";
    public string StatusBarBtnFg { get; set; } = "#0078D4";
    public string TextBoxBg { get; set; } = "#FFFFFF";
    public string TextBoxFg { get; set; } = "#1F1F1F";
    public string ButtonBg { get; set; } = "#FFFFFF";
    public string ButtonFg { get; set; } = "#1F1F1F";
    public string ButtonColoredFg { get; set; } = "#FFFFFF";
    public string GridHeaderBg { get; set; } = "#FAFAFA";
    public string GridHeaderFg { get; set; } = "#5F5F5F";
    public string GridDataBg { get; set; } = "#FFFFFF";
    public string GridSelBg { get; set; } = "#CCE6F7";
    public string GridSelFg { get; set; } = "#1F1F1F";
    public string GridLine { get; set; } = "#E5E5E5";
    public string CheckMark { get; set; } = "#0078D4";
    public string CheckBorder { get; set; } = "#BDBDBD";
    /// <summary>
    /// Diff colors come in whole-line and piece variants, and the selected line and selected piece
    /// use progressively darker reds.
    /// </summary>
    public string DiffModifiedBg { get; set; } = "#FBF0A8";
    public string DiffPieceBg { get; set; } = "#F2CE4A";
    public string DiffInsertedBg { get; set; } = "#D8F0D8";
    public string DiffDeletedBg { get; set; } = "#F5DADA";
    public string DiffSelectedBg { get; set; } = "#F2928C";
    public string DiffSelectedPieceBg { get; set; } = "#E05C52";
}
