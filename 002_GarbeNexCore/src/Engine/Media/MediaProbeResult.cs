namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// Outcome of probing a media container. It tells editable audio, output-only
/// video and encrypted DRM files apart, so a file can be recognised yet reported
/// as unable to edit.
/// </summary>
public sealed record MediaProbeResult(
    MediaContainerType Container,
    MediaKind Kind,
    MediaProtectionStatus Protection,
    bool IsEditable,
    string Reason,
    bool IsCameraRaw = false);
