using System;
using System.Collections.Generic;
using GarbeNex.Core.Models;

namespace GarbeNex.App.Services;

// Catalog entry for a regex recipe; its display texts are looked up by Id.
public sealed class RegexRecipeDefinition
{
    /// <summary>
    /// SrcNo and CautionFlags are init-only with no getter; their values are held only in these
    /// fields.
    /// </summary>
    private readonly int _srcNo;
    private readonly IReadOnlyList<string> _cautionFlags = Array.Empty<string>();

    public required string Id { get; init; }
    public required int SrcNo { init => _srcNo = value; }
    public required string Category { get; init; }
    public required string Search { get; init; }
    public string Subst { get; init; } = "";

    // Optional raw pattern for grep; null uses Search.
    public string? GrepSearchOverride { get; init; }

    // The raw pattern grep matches against: the override if set, else
    // Search.
    public string GrepSearch => GrepSearchOverride ?? Search;

    // Output mode used when the recipe runs as grep.
    public GrepOutputMode GrepMode { get; init; }

    // Grep-side substitution for this recipe.
    public string GrepSubst { get; init; } = "";

    public bool RequiresMultiline { get; init; }
    public bool RequiresIgnoreCase { get; init; }
    /// <summary>
    /// Getter-only with no initializer, so it is always false.
    /// </summary>
    public bool RequiresSingleline { get; }

    public bool RequiresAutoCrlf { get; init; }

    // Whether the recipe is offered in regex mode and in grep mode.
    public bool HasRegexMode { get; init; }
    public bool HasGrepMode { get; init; }

    public RecipeLineScope LineScope { get; init; }

    /// <summary>
    /// Defaults to an empty list when not set, never null.
    /// </summary>
    public IReadOnlyList<string> CautionFlags { init => _cautionFlags = value; }
    public bool HasNote { get; init; }

    /// <summary>
    /// Localization keys are built from Id, so Id must stay stable across catalog edits.
    /// </summary>
    public string NameKey => "Assist.Recipe." + Id + ".Name";
    public string DescKey => "Assist.Recipe." + Id + ".Desc";
    public string NoteKey => "Assist.Recipe." + Id + ".Note";
}
