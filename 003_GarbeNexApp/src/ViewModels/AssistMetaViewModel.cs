/*
 * Backs the meta-character reference window for wildcard, regex and grep input. Create picks the
 * title, help text and list heading by mode, and for RegexSearch and GrepSearch it also fills the
 * recipe tab through InitRecipes. Choosing a category rebuilds the recipe list, and choosing a
 * recipe rebuilds the detail text. ApplyRecipe turns the selected recipe into a RecipeApplication,
 * raises RecipeApplyRequested and then CloseRequested. Filtering, option tags and detail text all
 * branch on IsGrepRecipeMode, so grep and regex read different fields of the same recipe
 * definition.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Services;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

/// <summary>ワイルドカード／正規表現／grep メタリスト一覧 のビューモデル</summary>
public sealed partial class AssistMetaViewModel : ObservableObject
{
    /// <summary>
    /// Only RegexSearch and GrepSearch get recipes; the other four modes show the meta list alone.
    /// </summary>
    public enum MetaMode
    {
        WildcardSearch,
        WildcardReplace,
        RegexSearch,
        RegexReplace,
        GrepSearch,
        GrepReplace,
    }

    /// <summary>
    /// Set through the object initializer in Create before InitRecipes runs, which matters because
    /// every recipe step reads it through IsGrepRecipeMode.
    /// </summary>
    public MetaMode Mode { get; init; }

    [ObservableProperty]
    private string _windowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.Default.Text"];

    [ObservableProperty]
    private string _helpText = string.Empty;

    [ObservableProperty]
    private string _metaListTitle = string.Empty;

    /// <summary>メタ一覧パネルの等幅フォント名</summary>
    [ObservableProperty]
    private string _monoFontFamily = AppServices.CurrentMonoFontFamily;

    /// <summary>ウィンドウを閉じる要求</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Only raises HelpRequested; the subscriber decides how help is shown.
    /// </summary>
    [RelayCommand]
    private void Help()
    {
        HelpRequested?.Invoke();
    }

    /// <summary>ヘルプ表示の要求</summary>
    public event Action? HelpRequested;

    /// <summary>
    /// Carries the chosen recipe's search text, replacement and option tags, and is raised just
    /// before CloseRequested.
    /// </summary>
    public event Action<RecipeApplication>? RecipeApplyRequested;

    // ---- レシピ（正規表現／grep 検索の「レシピ」タブ） ----

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Filled by InitRecipes with an all-categories entry (null id) first, then the catalog
    /// categories that have at least one recipe for this mode.
    /// </summary>
    public List<RecipeCategoryItem> RecipeCategories { get; } = new();

    [ObservableProperty]
    private RecipeCategoryItem? _selectedRecipeCategory;

    /// <summary>
    /// Cleared and refilled by RebuildRecipeList on each category change.
    /// </summary>
    public ObservableCollection<RecipeItemViewModel> Recipes { get; } = new();

    [ObservableProperty]
    private RecipeItemViewModel? _selectedRecipe;

    [ObservableProperty]
    private string _recipeDetailText = string.Empty;

    /// <summary>
    /// Matches the two modes for which Create calls InitRecipes.
    /// </summary>
    public bool ShowRecipesTab =>
        Mode is MetaMode.RegexSearch or MetaMode.GrepSearch;

    /// <summary>grep 検索置換モードか（レシピの検索語それ自体が grep 構文であるモード） — 単一の判定点</summary>
    public bool IsGrepRecipeMode => Mode == MetaMode.GrepSearch;

    /// <summary>
    /// Does nothing without a selection. Otherwise it hands the recipe built for the current mode
    /// to subscribers before asking the window to close, so the receiver gets the recipe before the
    /// window goes.
    /// </summary>
    [RelayCommand]
    private void ApplyRecipe()
    {
        if (SelectedRecipe == null) return;
        RecipeApplyRequested?.Invoke(BuildApplication(SelectedRecipe.Def));
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Every category change, including the first one made in InitRecipes, rebuilds the list and
    /// clears the recipe selection.
    /// </summary>
    partial void OnSelectedRecipeCategoryChanged(RecipeCategoryItem? value)
    {
        RebuildRecipeList();
    }

    /// <summary>
    /// A null selection, as after each rebuild, shows the no-selection text instead of recipe
    /// details.
    /// </summary>
    partial void OnSelectedRecipeChanged(RecipeItemViewModel? value)
    {
        RecipeDetailText = value == null
            ? Localization.Loc.Instance["AssistMetaWindow.RecipeNoSelection.Text"]
            : BuildRecipeDetailText(value.Def);
    }

    /// <summary>
    /// Returns this so Create can chain it after the object initializer, once Mode is already set.
    /// For example, if this mode's recipes use two catalog categories, the combo holds three items.
    /// </summary>
    private AssistMetaViewModel InitRecipes()
    {
        var loc = Localization.Loc.Instance;
        var modeDefs = ModeRecipes().ToList();
        RecipeCategories.Add(new RecipeCategoryItem(null, loc["AssistMetaWindow.RecipeCategoryAll.Text"]));
        foreach (var cat in RegexRecipeCatalog.CategoryIds)
        {
            // Skips categories with no recipe usable in this mode, so choosing any listed category
            // never yields an empty list.
            if (modeDefs.Any(r => r.Category == cat))
                RecipeCategories.Add(new RecipeCategoryItem(cat, loc["Assist.RecipeCategory." + cat]));
        }
        // Selecting the all entry triggers the first RebuildRecipeList through
        // OnSelectedRecipeCategoryChanged.
        SelectedRecipeCategory = RecipeCategories[0];
        // SelectedRecipe starts null, so the rebuild's null assignment changes nothing and
        // OnSelectedRecipeChanged does not fire; the placeholder must be set here.
        RecipeDetailText = loc["AssistMetaWindow.RecipeNoSelection.Text"];
        return this;
    }

    /// <summary>
    /// Grep mode keeps recipes that have a grep form, and every other mode keeps those with a regex
    /// form; the query is re-evaluated on each enumeration.
    /// </summary>
    private IEnumerable<RegexRecipeDefinition> ModeRecipes()
    {
        return RegexRecipeCatalog.All.Where(r =>
            IsGrepRecipeMode ? r.HasGrepMode : r.HasRegexMode);
    }

    private void RebuildRecipeList()
    {
        var loc = Localization.Loc.Instance;
        string badge = loc["AssistMetaWindow.RecipeNewlineBadge.Text"];
        Recipes.Clear();
        foreach (var def in ModeRecipes())
        {
            // A null category id (the all entry) or no selected category lets every mode recipe
            // through.
            if (SelectedRecipeCategory?.CatId != null && def.Category != SelectedRecipeCategory.CatId) continue;
            // Recipes scoped per line or per text, or needing line-ending matching, get the
            // newline badge appended after two spaces.
            bool badged = def.LineScope != RecipeLineScope.None || def.RequiresAutoCrlf;
            string disp = loc[def.NameKey];
            Recipes.Add(new RecipeItemViewModel(def, badged ? disp + "  " + badge : disp));
        }
        // Drops the selection because the previous recipe may not be in the new list.
        SelectedRecipe = null;
    }

    /// <summary>
    /// Sorts each option tag into an on list or an off list, so the receiver can set every listed
    /// option explicitly. The tags are literal strings that the receiver must recognise.
    /// </summary>
    private RecipeApplication BuildApplication(RegexRecipeDefinition def)
    {
        var on = new List<string>();
        var off = new List<string>();
        void Set(string tag, bool isOn) { if (isOn) on.Add(tag); else off.Add(tag); }

        if (IsGrepRecipeMode)
        {
            // grep 検索モードでは [ECMAScript]／[二重置換防止] は常にオフ、[改行合せ] は扱わない。
            // 行一致／非一致の行出力モードでは複数行モードをオンにしない。
            bool isGrepLineMode = def.GrepMode is GrepOutputMode.MatchedLines or GrepOutputMode.NonMatchedLines;
            Set("[英字大小区別無]", def.RequiresIgnoreCase);
            Set("[ﾋﾟﾘｵﾄﾞ変更]", def.RequiresSingleline);
            Set("[複数行ﾓｰﾄﾞ]", def.RequiresMultiline && !isGrepLineMode);
            Set("[ECMAScript]", false);
            Set("[二重置換防止]", false);
            // Replacement text is passed only for ReplaceMatchedParts; the other grep modes get
            // null.
            return new RecipeApplication
            {
                Search = def.GrepSearch,
                Subst = def.GrepMode == GrepOutputMode.ReplaceMatchedParts ? def.GrepSubst : null,
                OptionTagsOff = off,
                OptionTagsOn = on,
                SubstAutoCrlf = false,
                GrepMode = def.GrepMode
            };
        }

        // The regex branch uses the same tags plus line-ending matching, which also drives
        // SubstAutoCrlf; GrepMode is left at its default.
        Set("[英字大小区別無]", def.RequiresIgnoreCase);
        Set("[ﾋﾟﾘｵﾄﾞ変更]", def.RequiresSingleline);
        Set("[複数行ﾓｰﾄﾞ]", def.RequiresMultiline);
        Set("[ECMAScript]", false);
        Set("[二重置換防止]", false);
        Set("[改行合せ]", def.RequiresAutoCrlf);
        return new RecipeApplication
        {
            Search = def.Search,
            Subst = def.Subst,
            OptionTagsOff = off,
            OptionTagsOn = on,
            SubstAutoCrlf = def.RequiresAutoCrlf
        };
    }

    /// <summary>
    /// Builds the description, scope, search, optional replacement, grep output mode, option list
    /// and notes, with blank lines between sections.
    /// </summary>
    private string BuildRecipeDetailText(RegexRecipeDefinition def)
    {
        var loc = Localization.Loc.Instance;
        var sb = new StringBuilder();
        bool grepMode = IsGrepRecipeMode;
        // grep 検索置換モードでは複数行モードも実際の効く／効かないと一致させる（適用式と同じ）
        bool isGrepLineMode = grepMode && def.GrepMode is GrepOutputMode.MatchedLines or GrepOutputMode.NonMatchedLines;
        // The replacement line appears for every regex recipe, but in grep only for
        // ReplaceMatchedParts.
        bool hasReplace = !grepMode || def.GrepMode == GrepOutputMode.ReplaceMatchedParts;

        sb.Append(loc["AssistMetaWindow.RecipeDetail.Desc.Text"])
            .Append(": ").AppendLine(loc[def.DescKey]);
        sb.AppendLine();

        // Line scope gets different wording in the grep line-output modes; any scope other than
        // Line or Text uses the none text.
        string scope = def.LineScope switch
        {
            RecipeLineScope.Line => isGrepLineMode
                ? loc["AssistMetaWindow.RecipeScope.GrepLine.Text"]
                : loc["AssistMetaWindow.RecipeScope.Line.Text"],
            RecipeLineScope.Text => loc["AssistMetaWindow.RecipeScope.Text.Text"],
            _ => loc["AssistMetaWindow.RecipeScope.None.Text"]
        };
        sb.Append(loc["AssistMetaWindow.RecipeDetail.Behavior.Text"]).Append(": ").AppendLine(scope);
        sb.AppendLine();

        sb.Append(loc["AssistMetaWindow.RecipeDetail.Search.Text"]).Append(": ")
            .AppendLine(grepMode ? def.GrepSearch : def.Search);

        // 置換語はリテラル値を見せる（改行・タブは可視化） — grep モード（置換なし）は出さない
        if (hasReplace)
        {
            string subst = grepMode ? def.GrepSubst : def.Subst;
            // An empty replacement shows a placeholder; otherwise line breaks and tabs are shown
            // as escapes.
            sb.Append(loc["AssistMetaWindow.RecipeDetail.Subst.Text"]).Append(": ")
              .AppendLine(subst.Length == 0 ? loc["AssistMetaWindow.RecipeDetail.EmptySubst.Text"] : VisualizeWhitespace(subst));
        }

        // grep モードでは検索モード（行一致／非一致／抜き出し／置換）も明示する
        if (grepMode)
            sb.Append(loc["AssistMetaWindow.RecipeDetail.GrepMode.Text"]).Append(": ")
                .AppendLine(loc[GrepModeLocKey(def.GrepMode)]);
        sb.AppendLine();

        // 入力補助側で設定するオプション。改行合せは正規表現モードのみ
        var flagged = new List<string>();
        if (def.RequiresIgnoreCase) flagged.Add(Quote(loc["StringSetOption.CaseInsensitive.Content"]));
        if (def.RequiresSingleline) flagged.Add(Quote(loc["StringSetOption.RegexDotAll.Content"]));
        if (def.RequiresMultiline && !isGrepLineMode) flagged.Add(Quote(loc["StringSetOption.RegexMultiline.Content"]));  // grep 行モードはスキップ（効かないため）
        // Line-ending matching is listed only outside grep, because the grep branch of
        // BuildApplication never sends that tag.
        if (!grepMode && def.RequiresAutoCrlf) flagged.Add(Quote(loc["StringSetOption.MatchLineEnding.Content"]) + loc["AssistMetaWindow.RecipeOptions.BothSuffix.Text"]);
        // For example, ignore case plus multiline gives the two quoted labels joined by " / "
        // inside the options format, and nothing flagged gives the all-off text.
        string opts = flagged.Count == 0
            ? loc["AssistMetaWindow.RecipeOptions.AllOff.Text"]
            : string.Format(loc["AssistMetaWindow.RecipeOptions.Format"], string.Join(" / ", flagged));
        sb.Append(loc["AssistMetaWindow.RecipeDetail.Options.Text"]).Append(": ").AppendLine(opts);
        sb.AppendLine();

        sb.Append(loc["AssistMetaWindow.RecipeDetail.Note.Text"]).Append(": ");
        // The closing notice depends on the mode: one for regex, one for grep replace and one for
        // the other grep outputs.
        sb.AppendLine(!grepMode
            ? loc["AssistMetaWindow.RecipeFixedNotice.Regex.Text"]
            : (def.GrepMode == GrepOutputMode.ReplaceMatchedParts
                ? loc["AssistMetaWindow.RecipeFixedNotice.GrepReplace.Text"]
                : loc["AssistMetaWindow.RecipeFixedNotice.Grep.Text"]));
        if (!grepMode && def.RequiresAutoCrlf) sb.AppendLine(loc["AssistMetaWindow.RecipeAutoCrlfNote.Text"]);
        if (def.HasNote) sb.AppendLine(loc[def.NoteKey]);

        // Trims the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Any value not listed, including MatchedLines, maps to the matched-lines key.
    /// </summary>
    private static string GrepModeLocKey(GrepOutputMode mode) => mode switch
    {
        GrepOutputMode.MatchedParts => "StringSetWindow.GrepMode.MatchedParts.Text",
        GrepOutputMode.NonMatchedLines => "StringSetWindow.GrepMode.NonMatchedLines.Text",
        GrepOutputMode.NonMatchedParts => "StringSetWindow.GrepMode.NonMatchedParts.Text",
        GrepOutputMode.ReplaceMatchedParts => "StringSetWindow.GrepMode.ReplaceMatchedParts.Text",
        _ => "StringSetWindow.GrepMode.MatchedLines.Text",
    };

    /// <summary>
    /// Every line-break style becomes a visible backslash-n, and CRLF is replaced first so it
    /// yields one escape rather than two. For example, "a", CRLF, "b", tab, "c" becomes a\nb\tc.
    /// </summary>
    private static string VisualizeWhitespace(string s)
    {
        return s.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n").Replace("\t", "\\t");
    }

    /// <summary>
    /// Wraps an option label in the localized quote format before it joins the options list.
    /// </summary>
    private static string Quote(string label) =>
        string.Format(Localization.Loc.Instance["AssistMetaWindow.RecipeOptions.QuoteFormat"], label);

    /// <summary>
    /// Only RegexSearch and GrepSearch call InitRecipes. An unlisted value gets a bare instance
    /// whose Mode stays at its default, WildcardSearch, with the default title and empty texts.
    /// </summary>
    public static AssistMetaViewModel Create(MetaMode mode)
    {
        return mode switch
        {
            MetaMode.WildcardSearch => new AssistMetaViewModel
            {
                Mode = MetaMode.WildcardSearch,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.WildcardSearch.Text"],
                HelpText = AssistViewModel.GetWildcardSearchMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Wildcard.Text"]
            },
            MetaMode.WildcardReplace => new AssistMetaViewModel
            {
                Mode = MetaMode.WildcardReplace,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.WildcardReplace.Text"],
                HelpText = AssistViewModel.GetWildcardReplaceMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Wildcard.Text"]
            },
            MetaMode.RegexSearch => new AssistMetaViewModel
            {
                Mode = MetaMode.RegexSearch,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.RegexSearch.Text"],
                HelpText = AssistViewModel.GetRegexSearchMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Regex.Text"]
            }.InitRecipes(),
            MetaMode.RegexReplace => new AssistMetaViewModel
            {
                Mode = MetaMode.RegexReplace,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.RegexReplace.Text"],
                HelpText = AssistViewModel.GetRegexReplaceMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Regex.Text"]
            },
            MetaMode.GrepSearch => new AssistMetaViewModel
            {
                Mode = MetaMode.GrepSearch,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.GrepSearch.Text"],
                HelpText = AssistViewModel.GetGrepSearchMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Grep.Text"]
            }.InitRecipes(),
            MetaMode.GrepReplace => new AssistMetaViewModel
            {
                Mode = MetaMode.GrepReplace,
                WindowTitle = Localization.Loc.Instance["AssistMetaWindow.WindowTitle.GrepReplace.Text"],
                HelpText = AssistViewModel.GetRegexReplaceMetaText(),
                MetaListTitle = Localization.Loc.Instance["AssistMetaWindow.MetaListTitle.Grep.Text"]
            },
            _ => new AssistMetaViewModel()
        };
    }
}
