/*
 * Decides from the file extension alone whether a file goes to the media metadata path. The
 * extension is looked up in a fixed table of container types, and MediaReplaceSettings then
 * decides: media handling must be on, and that container's format entry must be enabled or absent.
 */
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// 置換対象ファイルをメディア (メタデータ置換) 経路へ回すかの判定。
/// 拡張子でコンテナ種別を引き、メディア扱いが ON かつその形式が置換対象のときだけ true。
/// 内容の検査はしない (中身の判定はプローブ側)。
/// </summary>
public static class MediaRouteGate
{
    /// <summary>
    /// Keys include the leading dot because Path.GetExtension returns it. The lookup ignores case,
    /// so ".JPG" matches ".jpg". Several extensions share one container: for example, ".m4a" and
    /// ".m4v" both map to Mp4, and ".mka" maps to Mkv.
    /// </summary>
    private static readonly Dictionary<string, MediaContainerType> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = MediaContainerType.Jpeg,
        [".jpeg"] = MediaContainerType.Jpeg,
        [".jpe"] = MediaContainerType.Jpeg,
        [".jfif"] = MediaContainerType.Jpeg,
        [".png"] = MediaContainerType.Png,
        [".gif"] = MediaContainerType.Gif,
        [".tif"] = MediaContainerType.Tiff,
        [".tiff"] = MediaContainerType.Tiff,
        [".mp3"] = MediaContainerType.Mp3,
        [".wav"] = MediaContainerType.Wav,
        [".mp4"] = MediaContainerType.Mp4,
        [".m4a"] = MediaContainerType.Mp4,
        [".m4v"] = MediaContainerType.Mp4,
        [".mov"] = MediaContainerType.Mov,
        [".avi"] = MediaContainerType.Avi,
        [".mkv"] = MediaContainerType.Mkv,
        [".mka"] = MediaContainerType.Mkv,
        [".webm"] = MediaContainerType.Webm,
        [".mpg"] = MediaContainerType.Mpeg,
        [".mpeg"] = MediaContainerType.Mpeg,
        [".wmv"] = MediaContainerType.Asf,
        [".wma"] = MediaContainerType.Asf,
        [".asf"] = MediaContainerType.Asf,
    };

    public static bool IsMediaTarget(string path, MediaReplaceSettings? settings)
    {
        if (settings is null || !settings.TreatAsMedia || string.IsNullOrEmpty(path)) return false;
        // A path with no extension, or with one missing from the table, finds no entry and is kept
        // off the media path.
        if (!ByExtension.TryGetValue(Path.GetExtension(path), out var container)) return false;

        // Webm has no settings entry of its own and reuses the Mkv entry, so one switch controls
        // both.
        var format = container switch
        {
            MediaContainerType.Jpeg => settings.Jpeg,
            MediaContainerType.Png => settings.Png,
            MediaContainerType.Tiff => settings.Tiff,
            MediaContainerType.Gif => settings.Gif,
            MediaContainerType.Mp3 => settings.Mp3,
            MediaContainerType.Wav => settings.Wav,
            MediaContainerType.Mp4 => settings.Mp4,
            MediaContainerType.Mov => settings.Mov,
            MediaContainerType.Avi => settings.Avi,
            MediaContainerType.Mkv or MediaContainerType.Webm => settings.Mkv,
            // MPEG / ASF は形式別の設定を持たない (編集非対応の理由を出すためメディア経路へ回す)。
            _ => null,
        };
        // Mpeg and Asf yield a null format and so return true whenever TreatAsMedia is on. For
        // example, "clip.wmv" maps to Asf, then null, then true. Every other listed container
        // follows its own Enabled flag.
        return format?.Enabled ?? true;
    }
}
