/*
 * Parses a flat XML settings file into an immutable UserStringList. Header elements fill list-wide
 * fields, and the last occurrence wins. Each No_Ver500 element opens a new pattern builder, and
 * the pattern elements that follow fill it until the next No_Ver500 or the end of the root. Type
 * tags pass through NormalizeLegacyTypeTag and MapType. Both option strings pass through
 * ConvertLegacyTags, which rewrites older option spellings into bracketed tags before locale
 * normalization.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Tss;

public static class TssReader
{
    /// <summary>
    /// Throws FileNotFoundException with a UiLocaleHelper.Pick message when the path is missing;
    /// defaultCodePage is only forwarded to ConvertLegacyTags for the two option fields of each
    /// pattern.
    /// </summary>
    public static UserStringList ReadUserStringList(string path, int defaultCodePage = 0)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(UiLocaleHelper.Pick("TSS ファイルが見つかりません", "TSS file not found"), path);

        // With DTDs prohibited, any DOCTYPE makes XmlReader throw instead of expanding entities,
        // and a null resolver stops external resources from being fetched.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        XDocument doc;
        using (var reader = XmlReader.Create(path, settings))
            doc = XDocument.Load(reader);

        var root = doc.Root;
        if (root == null)
            return new UserStringList();

        string appVersion = "";
        string srcFolder = "";
        string subFolder = "";
        string testFolder = "";
        int beginningOption1 = 0;
        int beginningOption2 = 0;
        int beginningOption3 = 0;
        string testString = "";
        int testAnsCodePage = 0;

        var patterns = new List<PatternEntry>();
        PatternEntryBuilder? current = null;

        // Document order matters, because a pattern element belongs to whichever No_Ver500 came
        // last before it.
        foreach (var elem in root.Elements())
        {
            var name = elem.Name.LocalName;
            // Value joins all descendant text, so an element with child nodes yields their
            // concatenated text.
            var value = elem.Value;

            switch (name)
            {
                case "Version":
                    appVersion = value;
                    break;
                case "FolderPosition_SrcFolder_Ver500":
                    srcFolder = value;
                    break;
                case "FolderPosition_SubFolder_Ver500":
                    subFolder = value;
                    break;
                case "FolderPosition_TesFolder_Ver500":
                    testFolder = value;
                    break;
                case "BeginningOption1_Ver500":
                    // TryParse writes 0 on failure, so a non-numeric value resets the field to 0
                    // rather than keeping an earlier value.
                    int.TryParse(value, out beginningOption1);
                    break;
                case "BeginningOption2_Ver500":
                    int.TryParse(value, out beginningOption2);
                    break;
                case "BeginningOption3_Ver500":
                    int.TryParse(value, out beginningOption3);
                    break;
                case "TestString_Ver500":
                    testString = value;
                    break;
                case "TestAnsCodePage_Ver502":
                    int.TryParse(value, out testAnsCodePage);
                    break;
                // The pending entry is flushed before a new one starts; "abc" gives No = 0, and
                // duplicate numbers are kept as separate entries.
                case "No_Ver500":
                    if (current != null)
                        patterns.Add(current.Build());
                    current = new PatternEntryBuilder();
                    int.TryParse(value, out var no);
                    current.No = no;
                    break;
                default:
                    // Pattern elements that appear before the first No_Ver500 are dropped, unknown
                    // names are ignored, and a repeated element inside one entry overwrites the
                    // earlier value.
                    if (current != null)
                    {
                        switch (name)
                        {
                            case "Run_Ver500":
                                current.Run = ParseBool(value);
                                break;
                            case "Type_Ver500":
                                current.Type = MapType(value);
                                break;
                            case "Comment_Ver500":
                                current.Comment = value;
                                break;
                            case "Search_Ver500":
                                current.Search = value;
                                break;
                            case "Substitution_Ver500":
                                current.Subst = value;
                                break;
                            case "SearchOptiont_Ver500":
                                current.SearchOpt = ConvertLegacyTags(value, defaultCodePage);
                                break;
                            case "SubstitutionOptiont_Ver500":
                                current.SubstOpt = ConvertLegacyTags(value, defaultCodePage);
                                break;
                        }
                    }
                    break;
            }
        }

        // Flushes the last entry, which no following No_Ver500 would otherwise close.
        if (current != null)
            patterns.Add(current.Build());

        return new UserStringList
        {
            AppVersion = appVersion,
            SrcFolder = srcFolder,
            SubFolder = subFolder,
            TestFolder = testFolder,
            BeginningOption1 = beginningOption1,
            BeginningOption2 = beginningOption2,
            BeginningOption3 = beginningOption3,
            TestString = testString,
            TestAnsCodePage = testAnsCodePage,
            Patterns = patterns
        };
    }

    /// <summary>
    /// Only the exact, case-sensitive "True" counts, so "true" or "1" yields false; an entry with
    /// no Run element keeps the builder default of true.
    /// </summary>
    private static bool ParseBool(string s) => s == "True";

    /// <summary>
    /// Accepts both the Japanese and the English tag sets, so files written under either UI locale
    /// read back; empty or unrecognized tags fall back to Normal.
    /// </summary>
    private static PatternType MapType(string typeTag)
    {
        typeTag = NormalizeLegacyTypeTag(typeTag);
        return typeTag switch
        {
            "通常置換" => PatternType.Normal,
            "ﾜｲﾙﾄﾞｶｰﾄﾞ" => PatternType.Wildcard,
            "正規表現" => PatternType.Regex,
            "特殊変換" => PatternType.Enhance,
            "ﾊﾞｲﾅﾘｰ" => PatternType.Binary,
            "Grep" => PatternType.Grep,
            "Normal" => PatternType.Normal,
            "Wildcard" => PatternType.Wildcard,
            "Regex" => PatternType.Regex,
            "Enhance" => PatternType.Enhance,
            "Binary" => PatternType.Binary,
            _ => PatternType.Normal
        };
    }

    /// <summary>
    /// These are substring replacements applied in sequence. "正規表現1" becomes "旧正規表現" and then
    /// "正規表現", so both numbered variants end at the same tag. Null is treated as empty.
    /// </summary>
    internal static string NormalizeLegacyTypeTag(string typeTag)
        => (typeTag ?? string.Empty)
            .Replace("高速置換", "通常置換")
            .Replace("ﾜｲﾙﾄﾞ拡張", "ﾜｲﾙﾄﾞｶｰﾄﾞ")
            .Replace("正規表現2", "正規表現")
            .Replace("正規表現1", "旧正規表現")
            .Replace("旧正規表現", "正規表現");

    /// <summary>
    /// The pattern is anchored and needs leading digits, so an option starting with "[CP_" fails to
    /// match and goes on to the later replacements unchanged.
    /// </summary>
    private static readonly Regex _legacyEnhancePattern = new(
        @"^\s*(\d+)\s*(BOM(?:有|無)?)?\s*(\[CP_\d+\])?",
        RegexOptions.Compiled);

    internal static string ConvertLegacyTags(string opt, int defaultCodePage = 0)
    {
        // These are case-sensitive ordinal replacements, and several old spellings collapse onto
        // one tag, for example both "[Singleline]" and "[. が \n を含む]".
        opt = opt
            .Replace("[IgnoreCase]", "[英字大小区別無]")
            .Replace("[Singleline]", "[ﾋﾟﾘｵﾄﾞ変更]")
            .Replace("[Multiline]", "[複数行ﾓｰﾄﾞ]")
            .Replace("[改行コード自動]", "[改行合せ]")
            .Replace("[ワイルドカード最長マッチ]", "[WC最長ﾏｯﾁ]")
            .Replace("[ワイルドカード単一行のみ]", "[WC単一行]")
            .Replace("[. が \n を含む]", "[ﾋﾟﾘｵﾄﾞ変更]")
            .Replace("[^ と $ を行単位]", "[複数行ﾓｰﾄﾞ]")
            .Replace("[16進数1ﾊｲﾄ]", "[16進数入力]");

        // legacy 特殊変換オプション先頭の「コードページ + BOM」prefixを塊でスキャンし、
        // [CP_xxx] / [BOM有] / [BOM無] の3タグ表記に書き換える。
        // 先頭が [CP_xxx] のものは配置先移動の表記(配置先移動：[CP_xxx] ...)なので
        // このパスでは処理せず、後続の明示変換にそのまま流す。
        var legacyEnhanceMatch = _legacyEnhancePattern.Match(opt);
        // Success already implies a start at index 0 and a non-empty match, because the pattern is
        // anchored and needs at least one digit.
        if (legacyEnhanceMatch.Success && legacyEnhanceMatch.Index == 0 && legacyEnhanceMatch.Length > 0)
        {
            var cpDigits = legacyEnhanceMatch.Groups[1].Value;
            var bomKeyword = legacyEnhanceMatch.Groups[2].Value;
            var explicitCpTag = legacyEnhanceMatch.Groups[3].Value;
            var restAfterPrefix = opt.Substring(legacyEnhanceMatch.Length);

            // BOM の判定: 「BOM無」のみ [BOM無]、それ以外の BOM 指定は [BOM有] とする。
            string bomTag;
            // A bare "BOM" keyword with no suffix also becomes [BOM有]; with no keyword at all, no
            // BOM tag is emitted.
            if (bomKeyword == "BOM無") bomTag = "[BOM無]";
            else if (bomKeyword.Length > 0) bomTag = "[BOM有]";
            else bomTag = "";

            // An explicit [CP_n] in the prefix wins and the leading digits are dropped: "12
            // BOM無[CP_7]x" becomes "[CP_7][BOM無]x".
            if (!string.IsNullOrEmpty(explicitCpTag))
            {
                opt = explicitCpTag + bomTag + restAfterPrefix;
            }
            else if (cpDigits == "0")
            {
                // A leading 0 emits no code-page tag: "0 BOM有x" becomes "[BOM有]x".
                opt = bomTag + restAfterPrefix;
            }
            else
            {
                // For example, "12BOM有abc" becomes "[CP_12][BOM有]abc".
                opt = $"[CP_{cpDigits}]" + bomTag + restAfterPrefix;
            }
        }

        // 既存TSSが持つCP_0は[CP_65001]に置換して以降の解析に回さない。
        opt = opt.Replace("[CP_0]", "[CP_65001]");

        // GarbeNex6.9 以前のオプションは半角か全角スペースで連結されている。
        // GarbeNex6.10 からは [タグ] で囲むため、ここでタグ付き文字列へ変換する。
        opt = opt
            .Replace(" BOM有", "[BOM有]")
            .Replace("\u3000BOM有", "[BOM有]")
            .Replace(" BOM無", "[BOM無]")
            .Replace("\u3000BOM無", "[BOM無]");

        // The same locale test as TssWriter, so tags are normalized into the language the current
        // UI uses.
        bool isEnglish = !UiLocaleHelper.IsJapaneseUiLocale();
        opt = Core.Constants.OptionTagMapping.Normalize(opt, isEnglish);
        return opt;
    }

    /// <summary>
    /// A mutable accumulator for one pattern between No_Ver500 markers; Run starts true, and Type
    /// stays default(PatternType) when no Type_Ver500 element appears.
    /// </summary>
    private sealed class PatternEntryBuilder
    {
        public int No;
        public bool Run = true;
        public PatternType Type;
        public string Comment = "";
        public string Search = "";
        public string Subst = "";
        public string SearchOpt = "";
        public string SubstOpt = "";

        public PatternEntry Build() => new()
        {
            No = No,
            Run = Run,
            Type = Type,
            Comment = Comment,
            Search = Search,
            Subst = Subst,
            SearchOpt = SearchOpt,
            SubstOpt = SubstOpt
        };
    }
}
