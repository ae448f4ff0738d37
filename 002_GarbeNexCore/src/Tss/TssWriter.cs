/*
 * Serializes a UserStringList into the flat XML layout that TssReader parses, as UTF-8 without a
 * BOM with two-space indentation and LF line endings. Fixed header elements come first, then the
 * list's folder, option and test fields, then eight sibling elements per pattern. Each pattern
 * opens with No_Ver500 so the reader can split entries again. Type tags and option strings are
 * written in English or Japanese according to the current UI locale.
 */
using System.Xml;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Tss;

public static class TssWriter
{
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);

    public static void WriteUserStringList(string path, UserStringList list)
    {
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = Utf8NoBom,
            NewLineChars = "\n"
        };

        // File.Create truncates any existing file, and disposing the writer before the stream
        // flushes the buffered XML.
        using var fs = File.Create(path);
        using var writer = XmlWriter.Create(fs, settings);

        writer.WriteStartDocument();
        writer.WriteStartElement("GarbeNex.net_UserStringList");

        writer.WriteElementString("Warning", "このファイルは直接編集しないでください。壊れてしまう場合があります。");
        writer.WriteElementString("Warning", "xml形式ですが、完全な互換性はありません。GarbeNex6専用です。");
        writer.WriteElementString("Application", "GarbeNex6");
        // Version is a fixed constant, and list.AppVersion is not written.
        writer.WriteElementString("Version", "6");
        writer.WriteElementString("Copyright", "Copyright 1998-2026 By Sample Author");
        writer.WriteElementString("FolderPosition_SrcFolder_Ver500", list.SrcFolder);
        writer.WriteElementString("FolderPosition_SubFolder_Ver500", list.SubFolder);
        writer.WriteElementString("FolderPosition_TesFolder_Ver500", list.TestFolder);
        writer.WriteElementString("BeginningOption1_Ver500", list.BeginningOption1.ToString());
        writer.WriteElementString("BeginningOption2_Ver500", list.BeginningOption2.ToString());
        writer.WriteElementString("BeginningOption3_Ver500", list.BeginningOption3.ToString());
        writer.WriteElementString("TestString_Ver500", list.TestString);
        writer.WriteElementString("TestAnsCodePage_Ver502", list.TestAnsCodePage.ToString());

        bool toEnglish = !UiLocaleHelper.IsJapaneseUiLocale();
        // Entries are written in list order, and No values are written as stored, without
        // renumbering.
        foreach (var entry in list.Patterns)
        {
            writer.WriteElementString("No_Ver500", entry.No.ToString());
            writer.WriteElementString("Run_Ver500", entry.Run ? "True" : "False");
            writer.WriteElementString("Type_Ver500", MapTypeToTag(entry.Type, toEnglish));
            writer.WriteElementString("Comment_Ver500", entry.Comment);
            writer.WriteElementString("Search_Ver500", entry.Search);
            writer.WriteElementString("Substitution_Ver500", entry.Subst);
            writer.WriteElementString("SearchOptiont_Ver500",
                GarbeNex.Core.Constants.OptionTagMapping.Normalize(entry.SearchOpt, toEnglish));
            writer.WriteElementString("SubstitutionOptiont_Ver500",
                GarbeNex.Core.Constants.OptionTagMapping.Normalize(entry.SubstOpt, toEnglish));
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    /// <summary>
    /// Grep maps to "Grep" in both languages, and unknown enum values fall back to the Normal tag;
    /// TssReader.MapType accepts every string produced here.
    /// </summary>
    private static string MapTypeToTag(PatternType type, bool toEnglish) => toEnglish
        ? type switch
        {
            PatternType.Normal => "Normal",
            PatternType.Wildcard => "Wildcard",
            PatternType.Regex => "Regex",
            PatternType.Enhance => "Enhance",
            PatternType.Binary => "Binary",
            PatternType.Grep => "Grep",
            _ => "Normal"
        }
        : type switch
        {
            PatternType.Normal => "通常置換",
            PatternType.Wildcard => "ﾜｲﾙﾄﾞｶｰﾄﾞ",
            PatternType.Regex => "正規表現",
            PatternType.Enhance => "特殊変換",
            PatternType.Binary => "ﾊﾞｲﾅﾘｰ",
            PatternType.Grep => "Grep",
            _ => "通常置換"
        };
}
