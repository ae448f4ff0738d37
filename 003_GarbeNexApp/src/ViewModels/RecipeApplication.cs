/*
 * Three plain carriers for the recipe popup. One bundles the values a chosen recipe sets: the
 * search text, an optional substitution, the tags to switch off and on, and an optional CRLF flag
 * and grep mode. The other two pair a recipe definition or a category id with the text shown for
 * it.
 */
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels;

/// <summary>選択中レシピを各フィールドに反映するための DTO。</summary>
public sealed class RecipeApplication
{
    public required string Search { get; init; }
    public string? Subst { get; init; }
    /// <summary>
    /// The required properties must be set in the object initializer, while the nullable ones may
    /// be left out and stay null.
    /// </summary>
    public required IReadOnlyList<string> OptionTagsOff { get; init; }
    public required IReadOnlyList<string> OptionTagsOn { get; init; }
    public bool? SubstAutoCrlf { get; init; }
    public GrepOutputMode? GrepMode { get; init; }
}

/// <summary>RecipePopup 内のリスト表示アイテム。</summary>
public sealed class RecipeItemViewModel
{
    public RecipeItemViewModel(Services.RegexRecipeDefinition def, string displayText)
    {
        Def = def;
        DisplayText = displayText;
    }

    public Services.RegexRecipeDefinition Def { get; }
    public string DisplayText { get; }
}

/// <summary>RecipePopup のカテゴリ左ペイン用アイテム。</summary>
public sealed class RecipeCategoryItem
{
    public RecipeCategoryItem(string catId, string displayName)
    {
        CatId = catId;
        DisplayName = displayName;
    }

    public string CatId { get; }
    public string DisplayName { get; }
}
