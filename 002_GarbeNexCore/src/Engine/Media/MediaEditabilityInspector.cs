/*
 * Decides, before a save, whether a file and each of its fields may be edited. Inspect first
 * rejects any file whose protection status is neither None nor Signed, and any TIFF that is a
 * camera RAW. It then sends PNG to an eXIf chunk test and MP3 or WAV to an ATL parse, and reports
 * every other container as editable. A failure inside Inspect itself is logged and treated as
 * editable, while a failure to parse audio counts as corruption.
 */
using ATL;
using GarbeNex.Core.Engine.Media.Containers;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 保存側で保留された種別固有の可変性判定:
/// 音声は ATL 経由で音声形式を判定し、
/// PNG は eXIf チャンクの有無で限定編集の可否を決める。
/// </summary>
internal static class MediaEditabilityInspector
{
    /// <summary>
    /// Protected files and disguised RAW are not editable; beyond that only PNG, MP3 and WAV get a
    /// format-specific check, and every other container is reported editable here.
    /// </summary>
    public static MediaEditability Inspect(string path, MediaContainerType container)
    {
        // Any exception here, including one raised while InspectPng opens or reads the file, falls
        // to the catch below and yields Editable.
        try
        {
            // 保護 (DRM 等) と TIFF 偽装のカメラ RAW はファイル単位で編集不可。
            if (MediaProtectionDetector.Detect(path, container) is not (MediaProtectionStatus.None or MediaProtectionStatus.Signed))
                return new MediaEditability(false, Localization.UiLocaleHelper.Pick("このファイルは保護されている (または保護状態を確認できない) ため、メタデータを保存できません。", "This file is protected (or its protection could not be checked), so its metadata cannot be saved."), new Dictionary<MediaField, string>());
            // Only reached when protection is None or Signed; the RAW test runs solely for TIFF
            // containers.
            if (container == MediaContainerType.Tiff && CameraRawDetector.IsDisguisedRaw(path))
                return new MediaEditability(false, Localization.UiLocaleHelper.Pick("このファイルはカメラ RAW (TIFF 形式) のため、メタデータを保存できません。", "This file is a camera RAW file in TIFF form, so its metadata cannot be saved."), new Dictionary<MediaField, string>());
            // For example, a JPEG that passes both checks gets Editable without any further
            // reading.
            return container switch
            {
                MediaContainerType.Png => InspectPng(path),
                MediaContainerType.Mp3 or MediaContainerType.Wav => InspectAudio(path, container),
                _ => MediaEditability.Editable,
            };
        }
        catch (Exception ex)
        {
            // 判定不能時は編集可のままにする。
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "MediaEditabilityInspector.Inspect", path);
            return MediaEditability.Editable;
        }
    }

    private static MediaEditability InspectAudio(string path, MediaContainerType container)
    {
        bool corrupt;
        try
        {
            // FileShare.ReadWrite lets this read-only open coexist with other handles that read or
            // write the same file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The stream gives ATL no file name, so the extension string tells it which format to
            // parse.
            var track = new Track(stream, container == MediaContainerType.Mp3 ? ".mp3" : ".wav");
            // Corruption means ATL found no format or reported its unknown-format ID.
            corrupt = track.AudioFormat is null || track.AudioFormat.ID == Format.UNKNOWN_FORMAT.ID;
        }
        catch (Exception ex)
        {
            GarbeNex.Core.IO.ErrorLogger.SaveDebugOnly(ex, "MediaEditabilityInspector.InspectAudio", path);
            // Unlike Inspect, a parse failure here is not treated as editable: it blocks the whole
            // file.
            corrupt = true;
        }
        // The reason text is chosen by the kind that MediaContainerDetector reports for the
        // container.
        return corrupt
            ? new MediaEditability(false, NotSavableReason(MediaContainerDetector.GetKind(container)), new Dictionary<MediaField, string>())
            : MediaEditability.Editable;
    }

    /// <summary>音声・画像・動画ごとの不可理由文言 (種別非依存の汎用表現にしない)。</summary>
    private static string NotSavableReason(MediaKind kind) => kind switch
    {
        MediaKind.Audio => Localization.UiLocaleHelper.Pick("このファイルは音声データが壊れている (または含まれていない) ため、メタデータを保存できません。", "This file's audio data is corrupted or missing, so its metadata cannot be saved."),
        MediaKind.Image => Localization.UiLocaleHelper.Pick("このファイルは画像データが壊れている (または含まれていない) ため、メタデータを保存できません。", "This file's image data is corrupted or missing, so its metadata cannot be saved."),
        MediaKind.Video => Localization.UiLocaleHelper.Pick("このファイルは動画データが壊れている (または含まれていない) ため、メタデータを保存できません。", "This file's video data is corrupted or missing, so its metadata cannot be saved."),
        _ => Localization.UiLocaleHelper.Pick("このファイルはデータが壊れているため、メタデータを保存できません。", "This file's data is corrupted, so its metadata cannot be saved."),
    };

    /// <summary>
    /// PNG fields are limited rather than blocked. Without an existing eXIf chunk the file stays
    /// editable, but location and the three camera fields are disabled with one shared reason. For
    /// example, a PNG lacking eXIf still allows Title but not Location.
    /// </summary>
    private static MediaEditability InspectPng(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (PngChunkCodec.HasChunk(stream, "eXIf"))
            return MediaEditability.Editable;

        var reason = Localization.UiLocaleHelper.Pick(
            "PNG は eXIf チャンクがある場合のみ、位置情報・機材情報を編集できます (GarbeNex は eXIf を新規追加しません)。",
            "In PNG files, location and camera information can be edited only when an eXIf chunk already exists (GarbeNex never adds a new eXIf chunk).");
        return new MediaEditability(
            CanEditFile: true,
            FileReason: null,
            DisabledFields: new Dictionary<MediaField, string>
            {
                [MediaField.Location] = reason,
                [MediaField.CameraMake] = reason,
                [MediaField.CameraModel] = reason,
                [MediaField.CameraSerial] = reason,
            });
    }
}
