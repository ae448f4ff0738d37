/*
 * Builds every online manual link at compile time from one site constant, so changing the site
 * root moves all pages together. ReplaceMethod picks the page for a replace method; any pattern
 * type without its own page falls back to the normal-method page.
 */
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Constants;

/// <summary>各画面の「ヘルプ」ボタンが開くオンラインマニュアルの URL。</summary>
public static class HelpUrls
{
    /// <summary>
    /// The host without a scheme, for display to the user; OfficialSite adds the scheme and a
    /// trailing slash.
    /// </summary>
    public const string OfficialSiteForDisplay = "garbenex.example";

    public const string OfficialSite = "https://" + OfficialSiteForDisplay + "/";

    private const string ManualBase = OfficialSite + "manual/";

    public const string Beginning = ManualBase + "beginning.html";
    public const string Files = ManualBase + "files.html";
    public const string Option = ManualBase + "option.html";
    public const string Text = ManualBase + "text.html";
    public const string TextEdit = ManualBase + "textedit.html";
    public const string FileCompare = ManualBase + "filecompare.html";
    public const string RegexRecipes = ManualBase + "regex-recipes.html";
    public const string SpecialOperationExtension = ManualBase + "special-extension.html";
    public const string SpecialOperationBackup = ManualBase + "special-backup.html";

    /// <summary>置換方式ごとの説明ページ。</summary>
    public static string ReplaceMethod(PatternType type) => type switch
    {
        PatternType.Wildcard => ManualBase + "method-wildcard.html",
        PatternType.Regex => ManualBase + "method-regex.html",
        PatternType.Enhance => ManualBase + "method-enhance.html",
        PatternType.Binary => ManualBase + "method-binary.html",
        PatternType.Grep => ManualBase + "method-grep.html",
        _ => ManualBase + "method-normal.html",
    };
}
