/*
 * Round-trips a fixed pair of pattern entries through the .tss writer and reader and through the
 * CSV serializer, and compares each result with the originals in one shared helper. A third test
 * checks that validation before a run reports the row of a broken regex. The only shared state is
 * the read-only pattern array.
 */
using Xunit;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;
using GarbeNex.Core.Tss;
using GarbeNex.Core.Validation;

namespace GarbeNex.Tests.Core;

public class PatternFileTests
{
    /// <summary>
    /// The two entries differ in every compared field: an enabled regex with search option tags,
    /// and a disabled binary pattern with a wildcard byte and option tags on both sides. No and
    /// Comment are set, but the helper never compares them.
    /// </summary>
    private static readonly PatternEntry[] Patterns =
    [
        new() { No = 1, Type = PatternType.Regex, Comment = "swap", Search = @"(\w+) (\w+)", Subst = "$2 $1", SearchOpt = "[英字大小区別無][改行合せ]" },
        new() { No = 2, Run = false, Type = PatternType.Binary, Search = "AA ?? BB", Subst = "CC", SearchOpt = "[16進数入力]", SubstOpt = "[16進数入力]" },
    ];

    private static void AssertSamePatterns(IReadOnlyList<PatternEntry> actual)
    {
        Assert.Equal(Patterns.Length, actual.Count);
        for (var i = 0; i < Patterns.Length; i++)
        {
            Assert.Equal(Patterns[i].Run, actual[i].Run);
            Assert.Equal(Patterns[i].Type, actual[i].Type);
            Assert.Equal(Patterns[i].Search, actual[i].Search);
            Assert.Equal(Patterns[i].Subst, actual[i].Subst);
            // 読み込み側は UI 言語の表記にそろえるので、和文の正規形で比べる。
            Assert.Equal(Patterns[i].SearchOpt, OptionTagMapping.Normalize(actual[i].SearchOpt, toEnglish: false));
            Assert.Equal(Patterns[i].SubstOpt, OptionTagMapping.Normalize(actual[i].SubstOpt, toEnglish: false));
        }
    }

    [Fact]
    public void Tss_file_written_by_TssWriter_reads_back_with_TssReader()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "set.tss");

        TssWriter.WriteUserStringList(path, new UserStringList { TestString = "hello", Patterns = Patterns });
        // The reader takes a code page, and 65001 is UTF-8.
        var read = TssReader.ReadUserStringList(path, 65001);

        Assert.Equal("hello", read.TestString);
        AssertSamePatterns(read.Patterns);
    }

    [Fact]
    public void Pattern_csv_serialized_parses_back()
    {
        var csv = PatternCsvSerializer.Serialize(Patterns, "\r\n", includeHeader: true);

        AssertSamePatterns(PatternCsvSerializer.Parse(csv, 65001));
        // Blank lines, before the header too, are no patterns.
        AssertSamePatterns(PatternCsvSerializer.Parse("\r\n" + csv.Replace("\r\n", "\r\n\r\n") + "\r\n\r\n", 65001));
    }

    [Fact]
    public void Validator_rejects_an_invalid_regex_on_its_row()
    {
        // The unclosed group makes this search an invalid regex.
        var bad = new PatternEntry { Type = PatternType.Regex, Search = "(abc", Subst = "x" };

        // The second argument gives each entry its row number, so the failure reports 2, the
        // number paired with the bad entry, and not its zero-based index 1.
        var result = PatternValidator.ValidatePatternsForRun([Patterns[0], bad], [1, 2]);

        Assert.False(result.Success);
        Assert.Equal(2, result.RowNumber);
    }
}
