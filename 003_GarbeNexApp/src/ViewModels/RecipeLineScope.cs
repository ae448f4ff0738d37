namespace GarbeNex.App.Services;

/// <summary>
/// What a regex recipe works on: no particular scope, each line (multiline anchors), or the
/// whole text across line breaks.
/// </summary>
public enum RecipeLineScope
{
    None,
    Line,
    Text,
}
