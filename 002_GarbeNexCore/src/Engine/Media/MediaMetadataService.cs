/*
 * Opens files read-only with shared access and detects the container from the stream content. It
 * then either summarises the file (Probe), judges editability through MediaEditabilityInspector,
 * or reads metadata through the first provider that lists the container. Probe, Read and the
 * path-only InspectEditability each open and dispose their own stream; the service keeps no state
 * beyond its fixed provider list.
 */
using GarbeNex.Core.Engine.Media.Providers;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// メタデータ編集機構の公開窓口 (UI またはハンドラーから参照する唯一の入口)。
/// プローブ・読み取り・可変性判定を提供する。
/// </summary>
public sealed class MediaMetadataService
{
    public MediaProbeResult Probe(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var container = MediaContainerDetector.Detect(stream);
        var kind = MediaContainerDetector.GetKind(container);
        var protection = MediaProtectionDetector.Detect(stream, container);
        // Unknown, Mpeg and Asf are never supported here. Read rejects only Unknown and Mpeg up
        // front and leaves Asf to the provider lookup.
        var formatSupported = container is not (MediaContainerType.Unknown or MediaContainerType.Mpeg or MediaContainerType.Asf);
        var protectionAllowed = protection is MediaProtectionStatus.None or MediaProtectionStatus.Signed;

        // TIFF 構造のカメラ RAW は TIFF ヘッダーの照合で 'TIFF' と判定されるため、
        // RAW と確定した場合は対応外とし、専用の理由を表示できるようフラグを立てる。
        var disguised = false;
        if (formatSupported && container == MediaContainerType.Tiff && CameraRawDetector.IsDisguisedRaw(stream))
        {
            formatSupported = false;
            disguised = true;
        }

        // The editable flag needs both a supported format and a protection status of None or
        // Signed. For example, a Signed JPEG yields true and a disguised RAW yields false.
        return new MediaProbeResult(container, kind, protection, formatSupported && protectionAllowed, null, disguised);
    }

    public MediaEditability InspectEditability(string path)
    {
        MediaContainerType container;
        // The using block closes this stream before the inspector reopens the file by path.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            container = MediaContainerDetector.Detect(stream);
        return InspectEditability(path, container);
    }

    /// <summary>可変性の問い合わせ。</summary>
    public MediaEditability InspectEditability(string path, MediaContainerType container)
        => MediaEditabilityInspector.Inspect(path, container);

    public MediaMetadata Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var container = MediaContainerDetector.Detect(stream);
        if (container is MediaContainerType.Unknown or MediaContainerType.Mpeg)
            throw new UnsupportedMediaContainerException(GarbeNex.Core.Localization.UiLocaleHelper.Pick($"メタデータ読み取りに対応していない形式です ({container})", $"This format is not supported for reading metadata ({container})."));

        var provider = ResolveProvider(container);
        // Rewinds after detection so the provider reads from the first byte.
        stream.Position = 0;
        return provider.Read(stream, container);
    }

    /// <summary>
    /// Order decides ownership: in both lookups below, the first provider whose Supported set
    /// contains the container wins.
    /// </summary>
    private readonly List<IMediaMetadataProvider> _providers =
        [new AudioMetadataProvider(), new ImageMetadataProvider(), new VideoMetadataProvider(), new MatroskaMetadataProvider()];

    /// <summary>
    /// Returns null in the case where ResolveProvider throws UnsupportedMediaContainerException.
    /// </summary>
    internal IMediaMetadataProvider? TryGetProvider(MediaContainerType container)
        => _providers.FirstOrDefault(p => p.Supported.Contains(container));

    private IMediaMetadataProvider ResolveProvider(MediaContainerType container)
        => _providers.FirstOrDefault(p => p.Supported.Contains(container))
           ?? throw new UnsupportedMediaContainerException(GarbeNex.Core.Localization.UiLocaleHelper.Pick($"この形式の Provider はありません ({container})", $"No metadata provider is available for this format ({container})."));
}
