/*
 * Loads preview thumbnails as a bitmap plus a caption resource key and placeholder text. Encrypted
 * or protected files return a lock result at once; JPEG, PNG and GIF are decoded directly, MP3,
 * WAV, MP4 and MOV use the first embedded picture read with ATL, and other containers, TIFF
 * included, get no image. Decoding scales to width 480. Errors in Load are reported and give an
 * error caption, while cover-art failures are only debug-logged and fall back to the no-art
 * caption.
 */
using ATL;
using Avalonia.Media.Imaging;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.IO;

namespace GarbeNex.App.Services;

/// <summary>
/// メディアファイルのサムネイル読み込み結果。
/// コアは Avalonia 非依存のため、結果型は App 層に置く。
/// </summary>
public sealed record MediaThumbnailResult(Bitmap? Image, string CaptionKey, string PlaceholderText)
{
    /// <summary>
    /// ローカライズされたキャプション。
    /// </summary>
    public string Caption => Localization.Loc.Instance[CaptionKey];
}

/// <summary>
/// メディアファイルのサムネイル（画像そのもの、または埋め込みカバーアート）を読み込む。
/// </summary>
public static class MediaThumbnailHelper
{
    /// <summary>
    /// サムネイルを読み込む。読めない場合は画像なしの結果を返す。
    /// </summary>
    public static MediaThumbnailResult Load(string path, MediaProbeResult probe)
    {
        string container = MediaMetadataFormatter.GetContainerShortName(probe.Container);
        // Protection is checked before opening the file, so protected files are never read here.
        if (probe.Protection is MediaProtectionStatus.Encrypted or MediaProtectionStatus.Protected)
        {
            return new MediaThumbnailResult(null, "Media.Thumb.CaptionProtected.Text", "🔒");
        }

        try
        {
            switch (probe.Container)
            {
                case MediaContainerType.Jpeg:
                case MediaContainerType.Png:
                case MediaContainerType.Gif:
                    {
                        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // DecodeToWidth scales to 480 pixels wide while keeping the aspect ratio.
                        var bmp = Bitmap.DecodeToWidth(fs, 480);

                        string captionKey = probe.Container == MediaContainerType.Gif
                            ? "Media.Thumb.CaptionImageGif.Text"
                            : "Media.Thumb.CaptionImage.Text";

                        // The container short name, e.g. "PNG", serves as the placeholder text.
                        return new MediaThumbnailResult(bmp, captionKey, container);
                    }

                case MediaContainerType.Tiff:
                    return new MediaThumbnailResult(null, "Media.Thumb.CaptionTiff.Text", container);

                case MediaContainerType.Mp3:
                case MediaContainerType.Wav:
                case MediaContainerType.Mp4:
                case MediaContainerType.Mov:
                    {
                        var bmp = TryLoadCoverArt(path, probe.Container);
                        return bmp is not null
                            ? new MediaThumbnailResult(bmp, "Media.Thumb.CaptionCoverArt.Text", container)
                            : new MediaThumbnailResult(null, "Media.Thumb.CaptionNoArt.Text", container);
                    }

                default:
                    return new MediaThumbnailResult(null, "Media.Thumb.CaptionNoArt.Text", container);
            }
        }
        catch (Exception ex)
        {
            // Any exception outside cover-art handling, such as a missing file or an undecodable
            // image, is reported and yields the error caption with no image.
            ErrorReporter.Report(ex, "MediaThumbnail", path);
            return new MediaThumbnailResult(null, "Media.Thumb.CaptionError.Text", container);
        }
    }

    /// <summary>
    /// 音声・動画ファイルに埋め込まれた最初の画像を読み込む。なければ null。
    /// </summary>
    private static Bitmap? TryLoadCoverArt(string path, MediaContainerType container)
    {
        // ATL gets an extension hint; MP4 and MOV both fall to ".mp4".
        string extension = container switch
        {
            MediaContainerType.Mp3 => ".mp3",
            MediaContainerType.Wav => ".wav",
            _ => ".mp4"
        };

        // Reading and decoding use separate try blocks so each failure is logged under its own
        // tag.
        byte[]? pictureData = null;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var pictures = new Track(fs, extension).EmbeddedPictures;
            // Only the first picture is used, and empty picture data counts as none.
            if (pictures is not null && pictures.Count > 0)
            {
                var data = pictures[0].PictureData;
                if (data is not null && data.Length > 0)
                {
                    pictureData = data;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here returns null instead of throwing, so Load shows the no-art caption
            // rather than the error caption.
            ErrorLogger.SaveDebugOnly(ex, "MediaThumbnail-CoverArt", path);
            return null;
        }

        if (pictureData is null)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(pictureData);
            return Bitmap.DecodeToWidth(ms, 480);
        }
        catch (Exception ex)
        {
            ErrorLogger.SaveDebugOnly(ex, "MediaThumbnail-CoverArtDecode", path);
            return null;
        }
    }
}
