using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using Xunit;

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
    /// Each container gets the fields it can hold written through the save path the media editor
    /// uses, read back through MediaMetadataService.Read, and keeps its media data unchanged.
    /// </summary>
    [Theory]
    [InlineData("jpg", MediaContainerType.Jpeg, true, true, true, true)]
    [InlineData("png", MediaContainerType.Png, true, true, true, false)]
    [InlineData("tif", MediaContainerType.Tiff, true, true, true, true)]
    [InlineData("gif", MediaContainerType.Gif, false, false, false, false)]
    [InlineData("mp3", MediaContainerType.Mp3, true, true, true, false)]
    [InlineData("wav", MediaContainerType.Wav, true, true, true, false)]
    [InlineData("mp4", MediaContainerType.Mp4, true, true, true, true)]
    [InlineData("mov", MediaContainerType.Mov, true, true, true, true)]
    [InlineData("avi", MediaContainerType.Avi, true, true, true, false)]
    [InlineData("mkv", MediaContainerType.Mkv, true, true, true, false)]
    [InlineData("webm", MediaContainerType.Webm, true, true, true, false)]
    public void Write_then_Read_round_trips_fields_and_keeps_media_data(string ext, MediaContainerType container, bool title, bool author, bool date, bool gps)
    {
        var (bytes, data) = MediaSamples.Build(ext);
        var path = WriteSample(ext, bytes);
        var when = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        var patch = new MediaMetadata
        {
            Comment = "Comment é 夕日",
            Title = title ? "Title é 夕日" : null,
            Author = author ? "Author Name" : null,
            DateTaken = date ? when : null,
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
}
