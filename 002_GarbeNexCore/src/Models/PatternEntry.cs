/*
 * Immutable record for one search/substitute pattern and its options; grep output mode and syntax
 * color language are not stored but re-parsed from SearchOpt on every read.
 */
using GarbeNex.Core.Constants;

namespace GarbeNex.Core.Models;

public sealed record PatternEntry
{
    public int No { get; init; }

    /// <summary>
    /// Defaults to true, so a new entry is enabled unless set otherwise.
    /// </summary>
    public bool Run { get; init; } = true;

    public PatternType Type { get; init; }

    public string Comment { get; init; } = "";

    public string Search { get; init; } = "";

    public string Subst { get; init; } = "";

    /// <summary>
    /// The only input to the two computed properties below, so any change here changes both.
    /// </summary>
    public string SearchOpt { get; init; } = "";

    public string SubstOpt { get; init; } = "";

    /// <summary>Grep 表示モード。SearchOpt のタグから解析する。</summary>
    public GrepOutputMode GrepOutputMode => GrepOutputModeTags.Parse(SearchOpt);

    /// <summary>シンタックスカラー言語タグ。SearchOpt のタグから解析する。</summary>
    public string? SyntaxColorLanguage => SyntaxColorTags.Parse(SearchOpt);
}
