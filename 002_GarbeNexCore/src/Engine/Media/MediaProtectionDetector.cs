using GarbeNex.Core.Engine.Media.Containers;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// Fail-safe DRM / encryption detection. This does not try to defeat or inspect
/// encryption keys. ISOBMFF files are checked for a protection marker, and
/// Matroska / WebM files for encryption. Containers without a protection scheme
/// yield None. An unsupported container or an unreadable stream yields Unknown
/// rather than None.
/// </summary>
public static class MediaProtectionDetector
{
    public static MediaProtectionStatus Detect(Stream stream, MediaContainerType container)
    {
        try
        {
            // Only the ISOBMFF and Matroska / WebM families read the stream. The listed image and
            // legacy formats return None without reading, and any other container returns Unknown.
            return container switch
            {
                MediaContainerType.Mp4 or MediaContainerType.Mov =>
                    IsobmffBoxReader.IsProtected(stream) ? MediaProtectionStatus.Protected : MediaProtectionStatus.None,
                MediaContainerType.Mkv or MediaContainerType.Webm =>
                    EbmlReader.DetectEncryption(stream),
                MediaContainerType.Jpeg or MediaContainerType.Png or MediaContainerType.Gif
                    or MediaContainerType.Tiff or MediaContainerType.Mp3 or MediaContainerType.Wav
                    or MediaContainerType.Avi or MediaContainerType.Mpeg => MediaProtectionStatus.None,
                _ => MediaProtectionStatus.Unknown
            };
        }
        catch (Exception ex)
        {
            IO.ErrorLogger.SaveDebugOnly(ex, "MediaProtectionDetector.Detect", container.ToString());
            // Any read failure reports Unknown, never None, so a stream that cannot be read is not
            // treated as unprotected.
            return MediaProtectionStatus.Unknown;
        }
    }

    public static MediaProtectionStatus Detect(string path, MediaContainerType container)
    {
        try
        {
            // FileShare.ReadWrite lets a file that another process holds open for writing still be
            // probed instead of failing to open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Detect(fs, container);
        }
        catch (Exception ex)
        {
            // This catch covers open failures, such as a missing file or denied access, which the
            // stream overload never sees.
            IO.ErrorLogger.SaveDebugOnly(ex, "MediaProtectionDetector.Detect(path)", path);
            return MediaProtectionStatus.Unknown;
        }
    }
}
