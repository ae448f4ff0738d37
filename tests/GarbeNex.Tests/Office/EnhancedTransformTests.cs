/*
 * Checks Enhance transforms by building a replace context with LF line endings and comparing the
 * engine output for Chinese conversion both ways and kana conversion.
 */
using Xunit;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;

namespace GarbeNex.Tests.Office;

/// <summary>Enhanced transforms run as an Enhance pattern runs them: the pattern's Search holds the tags.</summary>
public sealed class EnhancedTransformTests
{
    private static string RunEnhance(string text, string tags)
    {
        // The tags go in Search, so each test changes only the input text and the tag string.
        var pattern = new PatternEntry { Type = PatternType.Enhance, Search = tags };
        var ctx = ReplaceContextFactory.Build(text, pattern, LineEndingHelper.LineEndingKind.Lf, false);
        return new ReplaceEngine().ReplaceText(ctx, PatternType.Enhance).Output;
    }

    [Fact]
    public void Chinese_simplified_to_traditional_and_back()
    {
        Assert.Equal("漢字轉換", RunEnhance("汉字转换", "[言词⇒言詞]"));
        // The reversed tag turns the first assertion's output back into its input.
        Assert.Equal("汉字转换", RunEnhance("漢字轉換", "[言詞⇒言词]"));
    }

    [Fact]
    public void Hiragana_to_katakana()
    {
        Assert.Equal("カタカナ", RunEnhance("かたかな", "[あいう⇒アイウ]"));
    }
}
