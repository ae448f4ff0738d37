/*
 * Checks the JSON settings repository, the folder walk with include patterns and exclusions, and
 * byte-based encoding detection, each against data made fresh for the test. A stub platform
 * service points the repository at a temporary folder, so saves, loads and the broken-file case
 * never touch the real user configuration. Detection runs on in-memory byte arrays only.
 */
using Xunit;
using GarbeNex.Core.IO;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Platform;
using GarbeNex.Core.Settings;
using GarbeNex.Core.Validation;

namespace GarbeNex.Tests.Core;

public class SettingsAndFilesTests
{
    /// <summary>
    /// This stub supplies only the config folder. Every other member returns an empty string or
    /// throws, so any call to one of them fails the test.
    /// </summary>
    private sealed class ConfigFolderPlatform(string folder) : IPlatformService
    {
        public string GetUserConfigFolder() => folder;
        public void RevealInFileManager(string path) => throw new NotSupportedException();
        public Task MoveToTrashAsync(string path) => throw new NotSupportedException();
        public string DefaultUiFontFamily => "";
        public string DefaultMonoFontFamily => "";
        public string DefaultDiffToolLabel => "";
        public void OpenUrl(string url) => throw new NotSupportedException();
        public void LaunchExternalProcess(string exePath, params string[] args) => throw new NotSupportedException();
        public void OpenWithDefaultApp(string filePath) => throw new NotSupportedException();
        public void OpenWithNotepad(string filePath) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Settings_saved_load_back_and_a_missing_or_broken_file_gives_defaults()
    {
        using var dir = new TempDir();
        var repo = new JsonSettingsRepository(new ConfigFolderPlatform(dir.Path));
        // No settings file exists yet, so this load yields the defaults.
        var defaults = await repo.LoadAsync();
        Assert.Equal(65001, defaults.Encoding.ManualCodePage);

        // A fresh load is changed and saved, and a second load must then see both edits, one in
        // the encoding section and one nested under media.
        var settings = await repo.LoadAsync();
        settings.Encoding.ManualCodePage = 932;
        settings.Media.Png.Enabled = false;
        await repo.SaveAsync(settings);
        var loaded = await repo.LoadAsync();
        Assert.Equal(932, loaded.Encoding.ManualCodePage);
        Assert.False(loaded.Media.Png.Enabled);

        await File.WriteAllTextAsync(repo.SettingsFilePath, "{ not json");
        // A file that is not JSON loads as defaults rather than throwing.
        Assert.Equal(65001, (await repo.LoadAsync()).Encoding.ManualCodePage);
        // An update cannot read the file, so it fails instead of writing defaults over it.
        await Assert.ThrowsAnyAsync<Exception>(() => repo.UpdateAsync(s => s.Encoding.ManualCodePage = 1252));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(repo.SettingsFilePath));
    }

    [Fact]
    public void Enumerates_included_patterns_skipping_excluded_folders_and_work_files()
    {
        using var dir = new TempDir();
        dir.File("a.txt", []);
        dir.File("b.LOG", []);
        dir.File("c.bin", []);
        dir.File("sub/d.txt", []);
        dir.File("skip/e.txt", []);
        // This name is a.txt plus the temporary-file marker and a GUID, and the expected list
        // leaves it out.
        dir.File("a.txt.tss-tmp-" + Guid.NewGuid().ToString("N"), []);

        // The include list is split on the full-width semicolon. The *.log match on b.LOG and the
        // SKIP exclusion of the skip folder show that names compare without regard to case, and
        // c.bin matches no pattern.
        var found = FileEnumerator.Enumerate(dir.Path, FilePatternParser.Parse("*.txt；*.log"),
                new FileEnumerator.EnumOptions { ExcludedFolderNames = ["SKIP"] })
            .Select(p => Path.GetRelativePath(dir.Path, p).Replace('\\', '/'))
            .Order(StringComparer.Ordinal);

        Assert.Equal(["a.txt", "b.LOG", "sub/d.txt"], found);
        // 除外ファイルのバックアップ (.bak) も保護対象になる。
        var excluded = ExclusionFilePatternMatcher.Normalize([" " + Path.Combine(dir.Path, "a.txt") + " ", ""]);
        Assert.True(ExclusionFilePatternMatcher.IsBakProtectedByExcludeFiles(Path.Combine(dir.Path, "a.txt.bak"), excluded));
        // b.LOG itself is not in the exclusion list, so its backup is not protected.
        Assert.False(ExclusionFilePatternMatcher.IsBakProtectedByExcludeFiles(Path.Combine(dir.Path, "b.LOG.bak"), excluded));
    }

    /// <summary>
    /// The default engine on a non-Japanese system: short UTF-8 is UTF-8, bytes with NUL are binary
    /// (0) unless UTF-16, and ASCII is UTF-8; the Japanese engine tells Shift_JIS.
    /// </summary>
    [Fact]
    public void Detection_engines_tell_utf8_binary_and_shift_jis()
    {
        var utfUnknown = new EncodingSettings { DetectionEngine = DetectionEngineKind.UtfUnknown, MetaTagEnabled = false };
        int Detect(byte[] bytes, EncodingSettings s) => DetectionEngineFactory.DetectFromBytesWithSettings(bytes, s).CodePage;

        Assert.Equal(65001, Detect(System.Text.Encoding.UTF8.GetBytes("café crlf line1\r\nline2"), utfUnknown));
        Assert.Equal(0, Detect([0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0x3E, 0], utfUnknown));
        // Encoding.Unicode.GetBytes writes no byte order mark, so this UTF-16 result is told from
        // the bytes alone.
        Assert.Equal(1200, Detect(System.Text.Encoding.Unicode.GetBytes("plain text in UTF-16"), utfUnknown));
        Assert.Equal(65001, Detect("ascii only"u8.ToArray(), utfUnknown));
        Assert.Equal(932, Detect(System.Text.Encoding.GetEncoding(932).GetBytes("日本語の文章です。"),
            new EncodingSettings { DetectionEngine = DetectionEngineKind.DobonExtended, MetaTagEnabled = false }));
    }
}
