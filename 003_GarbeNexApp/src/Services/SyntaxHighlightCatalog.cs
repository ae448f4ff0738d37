/*
 * Fixed tables for syntax colouring: the selectable languages, and the colour categories, each
 * mapped to the TextMate scope names it recolours. Each language pairs a catalog ID with a
 * localisation key that Lang builds from a display name. ScopesOf looks up a category by exact
 * ordinal match, while Find looks up a language ignoring case. Both lookups return an empty or
 * null result for unknown input instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarbeNex.App.Services;

/// <summary>構文色付けの言語 1 件。CatalogId は TextMate の言語 ID と同じ。</summary>
internal sealed record SyntaxLanguage(string CatalogId, string LocKey);

/// <summary>
/// 構文色付けで選べる言語と、色を変えられる分類の一覧。
/// 言語は SearchOpt の [SyntaxColor:ID] タグと設定の LanguageEnabled のキー、
/// 分類は CustomColors の内側のキーになる。
/// </summary>
internal static class SyntaxHighlightCatalog
{
    /// <summary>
    /// Find scans this array in order and returns the first entry whose ID matches; the array holds
    /// 23 languages.
    /// </summary>
    public static IReadOnlyList<SyntaxLanguage> Languages { get; } = new[]
    {
        Lang("csharp", "CSharp"),
        Lang("vb", "VisualBasic"),
        Lang("c", "C"),
        Lang("cpp", "Cpp"),
        Lang("java", "Java"),
        Lang("javascript", "JavaScript"),
        Lang("typescript", "TypeScript"),
        Lang("python", "Python"),
        Lang("php", "Php"),
        Lang("ruby", "Ruby"),
        Lang("go", "Go"),
        Lang("rust", "Rust"),
        Lang("sql", "Sql"),
        Lang("html", "Html"),
        Lang("css", "Css"),
        Lang("xml", "Xml"),
        Lang("json", "Json"),
        Lang("yaml", "Yaml"),
        Lang("ini", "Ini"),
        Lang("markdown", "Markdown"),
        Lang("powershell", "PowerShell"),
        Lang("shellscript", "ShellScript"),
        Lang("bat", "Batch"),
    };

    /// <summary>分類 ID → その色を決める TextMate スコープ (先頭が既定色の基準)。</summary>
    private static readonly (string Id, string[] Scopes)[] Categories =
    {
        ("Comment", new[] { "comment", "punctuation.definition.comment" }),
        ("String", new[] { "string", "string.quoted", "punctuation.definition.string" }),
        ("Keyword", new[] { "keyword", "keyword.control", "keyword.operator.new", "storage.type", "storage.modifier" }),
        ("Number", new[] { "constant.numeric" }),
        ("Type", new[] { "entity.name.type", "entity.name.class", "support.type", "support.class" }),
        ("Function", new[] { "entity.name.function", "support.function" }),
        ("Variable", new[] { "variable", "variable.other", "variable.parameter" }),
        ("Tag", new[] { "entity.name.tag" }),
        ("Attribute", new[] { "entity.other.attribute-name" }),
        ("Heading", new[] { "markup.heading", "entity.name.section" }),
    };

    /// <summary>
    /// Static initialisers run in textual order, so Categories is already filled when this line
    /// runs; moving it above Categories would make the Select run on null.
    /// </summary>
    public static IReadOnlyList<string> CategoryIds { get; } = Categories.Select(c => c.Id).ToArray();

    /// <summary>分類のスコープ。未知の ID は空。</summary>
    internal static IReadOnlyList<string> ScopesOf(string categoryId)
    {
        // This is a linear search over the category table and, unlike Find, it is case-sensitive:
        // "comment" does not match "Comment".
        foreach (var (id, scopes) in Categories)
        {
            if (string.Equals(id, categoryId, StringComparison.Ordinal))
                return scopes;
        }
        // An unknown ID yields an empty list, so callers that loop over the scopes do nothing.
        return Array.Empty<string>();
    }

    /// <summary>ID (大文字小文字は区別しない) で言語を引く。無ければ null。</summary>
    internal static SyntaxLanguage? Find(string? catalogId)
    {
        // A null or empty ID returns null without scanning the list.
        if (string.IsNullOrEmpty(catalogId)) return null;
        // Case is ignored, so "CSharp" finds the "csharp" entry.
        return Languages.FirstOrDefault(l => string.Equals(l.CatalogId, catalogId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, Lang("vb", "VisualBasic") gives the key
    /// "SyntaxColor.Language.VisualBasic.Text".
    /// </summary>
    private static SyntaxLanguage Lang(string id, string name) => new(id, $"SyntaxColor.Language.{name}.Text");
}
