/*
 * Turns one pattern-table row into a ReplaceContext by converting it with ToEntry and passing it,
 * with the optional test input, the line-ending kind and the app-wide regex-compilation setting,
 * to ReplaceContextFactory. It also reports whether the row carries the line-ending adjustment
 * tag.
 */
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.App.ViewModels.Helpers;

/// <summary>
/// 画面上のパターンテーブル 1 行(<see cref="PatternEntryViewModel"/>)から、置換エンジンが
/// 期待する <see cref="ReplaceContext"/> を組み立てる。
/// パターン単体テストと本置換実行のどちらからでも同じロジックを使えるよう
/// <see cref="ReplaceContextFactory"/> に委譲する。
/// </summary>
public static class ReplaceContextBuilder
{
    /// <summary>
    /// 検索/置換オプションのいずれかに [改行合せ] が含まれるかを返す。
    /// </summary>
    public static bool HasAutoCrlfOpt(PatternEntryViewModel entry)
    {
        // Both strings are normalized to Japanese spelling, so a single check for "[改行合せ]" finds
        // the tag however it was stored.
        string searchOpt = OptionTagMapping.Normalize(entry.SearchOpt, toEnglish: false);
        string substOpt = OptionTagMapping.Normalize(entry.SubstOpt, toEnglish: false);
        return searchOpt.Contains("[改行合せ]") || substOpt.Contains("[改行合せ]");
    }

    /// <summary>
    /// Mixed is the line-ending kind used when the caller passes none.
    /// </summary>
    public static ReplaceContext Build(PatternEntryViewModel entry, string? testInput, LineEndingHelper.LineEndingKind lineEnding = LineEndingHelper.LineEndingKind.Mixed)
    {
        return ReplaceContextFactory.Build(testInput, entry.ToEntry(), lineEnding, AppServices.RegexCompiledEnabled);
    }
}
