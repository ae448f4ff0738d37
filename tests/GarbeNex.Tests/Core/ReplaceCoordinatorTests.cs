/*
 * Runs ReplaceCoordinator with ReplaceEngine over files in a TempDir and checks the bytes written
 * back. It covers UTF-8 and code page 932 text under each detection engine, regex and grep
 * patterns, a hex pattern with a wildcard, and cancelling a paused run.
 */
using Xunit;
using System.Text;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Tests.Core;

public class ReplaceCoordinatorTests
{
    /// <summary>
    /// Contains 晴れ twice, so each file gets two replacements. The CRLF endings must survive the
    /// rewrite for the exact comparisons below.
    /// </summary>
    private const string Japanese = "東京都の天気は晴れです。\r\n明日も晴れでしょう。ひらがなとカタカナ、漢字を含む文章です。\r\n";

    private static PatternEntry Pattern(PatternType type, string search, string subst, string searchOpt = "", string substOpt = "")
        => new() { No = 1, Type = type, Search = search, Subst = subst, SearchOpt = searchOpt, SubstOpt = substOpt };

    [Theory]
    [InlineData(DetectionEngineKind.DobonExtended)]
    [InlineData(DetectionEngineKind.NkfManaged)]
    [InlineData(DetectionEngineKind.UtfUnknown)]
    public async Task Replaces_in_utf8_and_shift_jis_files_writing_each_back_in_its_own_code_page(DetectionEngineKind engine)
    {
        using var dir = new TempDir();
        // Code page 932 is available only because the TempDir created just above has registered
        // the code-pages provider in its static constructor.
        var sjis = Encoding.GetEncoding(932);
        // UTF-8 without a BOM, so the two files differ only in their content. The x-1 and x-2
        // tails keep each file's expected text distinct.
        var utf8File = dir.File("u.txt", new UTF8Encoding(false).GetBytes(Japanese + "x-1\r\n"));
        var sjisFile = dir.File("s.txt", sjis.GetBytes(Japanese + "x-2\r\n"));
        var options = new ReplaceOptions
        {
            CreateBackup = true,
            EncodingSettings = new EncodingSettings { DetectionEngine = engine },
        };

        var result = await new ReplaceCoordinator(new ReplaceEngine()).RunAsync(
            [utf8File, sjisFile], [Pattern(PatternType.Normal, "晴れ", "雨")], options);

        Assert.Equal(2, result.ChangedFileCount);
        // Two matches in each of the two files: 2 + 2 = 4.
        Assert.Equal(4, result.TotalReplaceCount);
        var expected = Japanese.Replace("晴れ", "雨");
        Assert.Equal(expected + "x-1\r\n", new UTF8Encoding(false).GetString(File.ReadAllBytes(utf8File)));
        Assert.Equal(expected + "x-2\r\n", sjis.GetString(File.ReadAllBytes(sjisFile)));
        Assert.Equal(932, result.FileResults.Single(r => r.FilePath == sjisFile).OutputCodePage);
        // バックアップは置換前の内容のまま残る。
        Assert.Equal(sjis.GetBytes(Japanese + "x-2\r\n"), File.ReadAllBytes(sjisFile + ".bak"));
    }

    [Fact]
    public async Task Regex_pattern_rewrites_with_groups_and_grep_pattern_keeps_matched_lines()
    {
        using var dir = new TempDir();
        var regexFile = dir.File("r.txt", Encoding.UTF8.GetBytes("date 2024-05\r\nDATE 2023-01\r\n"));
        var grepFile = dir.File("g.txt", Encoding.UTF8.GetBytes("keep ERROR one\r\ndrop info\r\nkeep error two\r\n"));
        var coordinator = new ReplaceCoordinator(new ReplaceEngine());

        await coordinator.RunAsync([regexFile],
            [Pattern(PatternType.Regex, @"date (\d{4})-(\d{2})", "$2/$1", searchOpt: "[IgnoreCase]")], ReplaceOptions.Default);
        await coordinator.RunAsync([grepFile],
            [Pattern(PatternType.Grep, "error", "", searchOpt: "[英字大小区別無]")], ReplaceOptions.Default);

        Assert.Equal("05/2024\r\n01/2023\r\n", File.ReadAllText(regexFile));
        Assert.Equal("keep ERROR one\r\nkeep error two\r\n", File.ReadAllText(grepFile));
    }

    [Fact]
    public async Task Binary_hex_pattern_with_wildcard_replaces_every_match()
    {
        using var dir = new TempDir();
        var file = dir.File("b.bin", [0x00, 0x41, 0xAA, 0x10, 0xBB, 0xAA, 0x20, 0xBB, 0x01]);

        var result = await new ReplaceCoordinator(new ReplaceEngine()).RunAsync([file],
            [Pattern(PatternType.Binary, "AA ?? BB", "CC DD", searchOpt: "[16進数入力]", substOpt: "[16進数入力]")],
            ReplaceOptions.Default);

        // AA 10 BB and AA 20 BB both match, and each three bytes become two, so the nine-byte file
        // ends at seven bytes.
        Assert.Equal(2, result.TotalReplaceCount);
        Assert.Equal(new byte[] { 0x00, 0x41, 0xCC, 0xDD, 0xCC, 0xDD, 0x01 }, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task Cancelling_a_paused_run_stops_it_without_touching_files()
    {
        using var dir = new TempDir();
        var file = dir.File("c.txt", Encoding.UTF8.GetBytes("abc"));
        var pause = new PauseToken();
        // Pausing before the run starts keeps it from reaching the file, which the 200 ms check
        // below relies on.
        pause.Pause();
        using var cts = new CancellationTokenSource();

        var run = new ReplaceCoordinator(new ReplaceEngine()).RunAsync(
            [file], [Pattern(PatternType.Normal, "abc", "xyz")], ReplaceOptions.Default, null, cts.Token, pause);
        await Task.Delay(200);
        Assert.False(run.IsCompleted);
        cts.Cancel();
        // WaitAsync bounds the wait, so a run that ignores cancellation fails the test instead of
        // hanging it.
        var result = await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Empty(result.FileResults);
        Assert.Equal("abc", File.ReadAllText(file));
    }
}
