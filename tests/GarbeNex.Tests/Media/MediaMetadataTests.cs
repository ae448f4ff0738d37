using Xunit;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Tests.Media;

public sealed class MediaMetadataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gnx-media-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string WriteSample(string ext, byte[] bytes)
    {
        var path = Path.Combine(_dir, "sample." + ext);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static bool Contains(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle) >= 0;

    /// <summary>
    /// Each container gets the fields it can hold (GIF: the comment only) written through the save
    /// path the media editor uses, read back through MediaMetadataService.Read, and keeps its media data unchanged.
    /// </summary>
    [Theory]
    [InlineData("jpg", MediaContainerType.Jpeg, true, true)]
    [InlineData("png", MediaContainerType.Png, true, false)]
    [InlineData("tif", MediaContainerType.Tiff, true, true)]
    [InlineData("gif", MediaContainerType.Gif, false, false)]
    [InlineData("mp3", MediaContainerType.Mp3, true, false)]
    [InlineData("wav", MediaContainerType.Wav, true, false)]
    [InlineData("mp4", MediaContainerType.Mp4, true, true)]
    [InlineData("mov", MediaContainerType.Mov, true, true)]
    [InlineData("avi", MediaContainerType.Avi, true, false)]
    [InlineData("mkv", MediaContainerType.Mkv, true, false)]
    [InlineData("webm", MediaContainerType.Webm, true, false)]
    public void Write_then_Read_round_trips_fields_and_keeps_media_data(string ext, MediaContainerType container, bool allText, bool gps)
    {
        var (bytes, data) = MediaSamples.Build(ext);
        var path = WriteSample(ext, bytes);
        var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        var patch = new MediaMetadata
        {
            Comment = "Comment é 夕日",
            Title = allText ? "Title é 夕日" : null,
            Author = allText ? "Author Name" : null,
            DateTaken = allText ? when : null,
            Location = gps ? new MediaGeoLocation(35.6895, -139.6917) : null,
        };

        MediaReplacer.RunSerialized(() => MediaReplacer.WriteWithVbCompat(path, container, patch, ReplaceOptions.Default));

        var read = new MediaMetadataService().Read(path);
        Assert.Equal(patch.Comment, read.Comment);
        Assert.Equal(patch.Title, read.Title);
        Assert.Equal(patch.Author, read.Author);
        Assert.Equal(patch.DateTaken, read.DateTaken);
        if (gps)
        {
            Assert.NotNull(read.Location);
            Assert.Equal(35.6895, read.Location.Latitude, 1e-4);
            Assert.Equal(-139.6917, read.Location.Longitude, 1e-4);
        }
        Assert.True(Contains(File.ReadAllBytes(path), data), "media data changed");
        Assert.Single(Directory.GetFiles(_dir));
    }

    /// <summary>
    /// Matroska tags are rewritten at the end of the Segment; the SeekHead entry that players use
    /// to find them is pointed at the new Tags element.
    /// </summary>
    [Fact]
    public void Matroska_seek_head_points_at_the_rewritten_tags()
    {
        var (bytes, data) = MediaSamples.Build("seek.mkv");
        var path = WriteSample("mkv", bytes);

        MediaReplacer.WriteWithVbCompat(path, MediaContainerType.Mkv, new MediaMetadata { Title = "a new and longer title" }, ReplaceOptions.Default);

        var output = File.ReadAllBytes(path);
        int dataStart = output.AsSpan().IndexOf(new byte[] { 0x18, 0x53, 0x80, 0x67 }) + 12;
        int seekPosition = output.AsSpan().IndexOf(new byte[] { 0x53, 0xAC, 1, 0, 0, 0, 0, 0, 0, 4 }) + 10;
        int tagsAt = dataStart + (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(output.AsSpan(seekPosition));
        Assert.Equal(new byte[] { 0x12, 0x54, 0xC3, 0x67 }, output.AsSpan(tagsAt, 4).ToArray());
        Assert.Equal("a new and longer title", new MediaMetadataService().Read(path).Title);
        Assert.True(Contains(output, data), "media data changed");
    }

    /// <summary>
    /// A batch run with media handling on, wired as the start screen wires it, replaces a word in
    /// the metadata of a JPEG and an MP3 and leaves their media data alone.
    /// </summary>
    [Fact]
    public async Task Replace_run_changes_a_word_in_jpeg_and_mp3_metadata()
    {
        var files = new List<string>();
        var data = new List<byte[]>();
        foreach (var (ext, container) in new[] { ("jpg", MediaContainerType.Jpeg), ("mp3", MediaContainerType.Mp3) })
        {
            var (bytes, payload) = MediaSamples.Build(ext);
            var path = WriteSample(ext, bytes);
            MediaReplacer.WriteWithVbCompat(path, container, new MediaMetadata { Title = "old title", Comment = "an old note" }, ReplaceOptions.Default);
            files.Add(path);
            data.Add(payload);
        }
        var engine = new ReplaceEngine();
        var coordinator = new ReplaceCoordinator(engine, new DocxReplacer(engine), new XlsxReplacer(engine), new MediaReplacer(engine));
        var options = ReplaceOptions.Default with { Media = new MediaReplaceSettings() };

        var result = await coordinator.RunAsync(files, [new PatternEntry { Type = PatternType.Normal, Search = "old", Subst = "new" }], options);

        Assert.All(result.FileResults, r => { Assert.Null(r.ErrorMessage); Assert.True(r.Changed); Assert.Equal(2, r.ReplaceCount); });
        for (int i = 0; i < files.Count; i++)
        {
            var read = new MediaMetadataService().Read(files[i]);
            Assert.Equal("new title", read.Title);
            Assert.Equal("an new note", read.Comment);
            Assert.True(Contains(File.ReadAllBytes(files[i]), data[i]), "media data changed");
        }
    }

    /// <summary>
    /// Protected media and camera RAW disguised as TIFF are reported not editable, and a save
    /// attempt is refused with the file untouched.
    /// </summary>
    [Theory]
    [InlineData("drm.mp4", MediaContainerType.Mp4)]
    [InlineData("dng.tif", MediaContainerType.Tiff)]
    public void Protected_and_disguised_raw_files_are_not_editable(string ext, MediaContainerType container)
    {
        var (bytes, _) = MediaSamples.Build(ext);
        var path = WriteSample(ext, bytes);

        var editability = new MediaMetadataService().InspectEditability(path);

        Assert.False(editability.CanEditFile);
        Assert.False(string.IsNullOrEmpty(editability.FileReason));
        var ex = Assert.ThrowsAny<MediaEditException>(() => MediaReplacer.WriteWithVbCompat(path, container, new MediaMetadata { Comment = "x" }, ReplaceOptions.Default));
        Assert.False(string.IsNullOrEmpty(MediaReplacer.ToUserMessage(ex)));
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    /// <summary>
    /// MPEG is recognised but has no metadata support: reading reports it as unsupported, and a
    /// replace run skips it with the MPEG message.
    /// </summary>
    [Fact]
    public void Unsupported_container_is_refused_with_its_message()
    {
        var (bytes, _) = MediaSamples.Build("mpg");
        var path = WriteSample("mpg", bytes);

        Assert.Throws<UnsupportedMediaContainerException>(() => new MediaMetadataService().Read(path));
        var result = new MediaReplacer(new ReplaceEngine()).Replace(path, [new PatternEntry { Search = "a", Subst = "b" }], [],
            ReplaceOptions.Default with { Media = new MediaReplaceSettings() });
        Assert.Equal(MediaReplacer.MpegUnsupportedMessage, result.ErrorMessage);
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }
}
