/*
 * Applies a fixed set of width, kana, symbol, space, Kangxi, Chinese script and newline
 * conversions, choosing each one whose Tag appears in an option string. All chosen transforms edit
 * one shared StringBuilder in array order, so each one sees the output of the ones before it.
 */
using System.Text;
using GarbeNex.Core.Engine.Transforms;
using GarbeNex.Core.Models;

namespace GarbeNex.Core.Engine;

public sealed class EnhancedTransform
{
    private readonly IReadOnlyList<IEnhancedTransform> _transforms;

    public EnhancedTransform()
    {
        // This order decides which conversion runs last when chosen tags conflict, so reordering
        // the array can change the output.
        _transforms = new IEnhancedTransform[]
        {
            new NarrowAlphaUpper(), new NarrowAlphaLower(), new NarrowAlphaToWide(),
            new WideAlphaUpper(),  new WideAlphaLower(),  new WideAlphaToNarrow(),
            new NarrowNumberToWide(), new WideNumberToNarrow(),
            new NarrowKanaToWideKatakana(), new NarrowKanaToHiragana(),
            new WideKatakanaToNarrowKana(), new WideKatakanaToHiragana(),
            new HiraganaToNarrowKana(), new HiraganaToKatakana(),
            new AsciiSymbolNarrowToWide(), new AsciiSymbolWideToNarrow(),
            new JapaneseSymbolNarrowToWide(), new JapaneseSymbolWideToNarrow(),
            new SpaceNarrowToWide(), new SpaceWideToNarrow(),
            new KangxiToNormal(), new NormalToKangxi(),
            new ChineseTraditionalToSimplified(), new ChineseSimplifiedToTraditional(),
            new NewlineToCrlf(), new NewlineToCr(), new NewlineToLf(),
        };
    }

    public InteractiveReplaceResult Replace(ReplaceContext context)
    {
        if (string.IsNullOrEmpty(context.SearchString))
            return new InteractiveReplaceResult { Output = context.LoadText, ReplaceCount = 0, Changed = false };

        var sb = new StringBuilder(context.LoadText);
        // count is the number of transforms chosen, not the number of characters changed; Changed
        // comes from an ordinal comparison with the input.
        int count = 0;
        foreach (var t in _transforms)
        {
            if (context.SearchString.Contains(t.Tag))
            {
                t.Apply(sb);
                count++;
            }
        }
        string output = sb.ToString();
        return new InteractiveReplaceResult
        {
            Output = output,
            ReplaceCount = count,
            Changed = !output.Equals(context.LoadText, StringComparison.Ordinal),
        };
    }

    public string Apply(string input, string? substOpt)
    {
        if (string.IsNullOrEmpty(substOpt) || string.IsNullOrEmpty(input))
            return input;
        var sb = new StringBuilder(input);
        foreach (var t in _transforms)
            if (substOpt.Contains(t.Tag))
                t.Apply(sb);
        return sb.ToString();
    }
}
