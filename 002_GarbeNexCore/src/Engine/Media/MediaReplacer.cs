/*
 * Applies text replace patterns to media metadata fields and writes the changed fields back
 * through a temporary file that then takes the original's place. Replace probes the file, gathers
 * the text of each field that the format settings enable and the file allows, runs every text
 * pattern over every value, and builds a patch holding only the fields whose text changed.
 * WriteWithVbCompat can also be called on its own; it checks editability again, writes through the
 * container's provider and commits. RunSerialized makes these writes run one at a time. Replace
 * never throws; failures become a result carrying a user message.
 */
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.IO;
using GarbeNex.Core.Localization;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// メディアファイルのメタデータ置換 (ReplaceCoordinator のメディア枠) と、メタデータ書込の唯一の入口。
/// 実行するテキストパターンを形式別設定で有効な各項目の値に順に適用し、変わった項目だけを書き戻す。
/// 書込は同じフォルダの一時ファイルへ Provider で書き出してから原本と入れ替える (タイムスタンプ保持・
/// ごみ箱送りは ReplaceOptions に従う)。
/// </summary>
public sealed class MediaReplacer : IDocumentReplacer
{
    /// <summary>Batch writes, interactive saves and hex-edit saves run one at a time.</summary>
    private static readonly Lock WriteLock = new();

    /// <summary>
    /// Supplied by the caller and used for every field value.
    /// </summary>
    private readonly ReplaceEngine _engine;
    /// <summary>
    /// Used by Replace for probing, editability checks and reading; WriteWithVbCompat is static, so
    /// it creates its own instance.
    /// </summary>
    private readonly MediaMetadataService _service = new();

    public MediaReplacer(ReplaceEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public static string MpegUnsupportedMessage => UiLocaleHelper.Pick(
        "MPEG (.mpg / .ts) 形式のメタデータ編集には対応していません。",
        "Editing metadata in MPEG files (.mpg / .ts) is not supported.");

    public static void RunSerialized(Action action)
    {
        // The lock is static, so serialization covers every MediaReplacer instance in the process.
        lock (WriteLock) action();
    }

    /// <summary>
    /// メタデータの差分 (null の項目は現状維持) をファイルへ書く。編集できないファイル (保護・RAW・対応外) は
    /// 例外で拒否し、原本には触れない。
    /// </summary>
    public static void WriteWithVbCompat(string path, MediaContainerType container, MediaMetadata metadata, ReplaceOptions options)
    {
        var service = new MediaMetadataService();
        var probe = service.Probe(path);
        // The file is probed here too because this method can be called directly, not only from
        // Replace.
        if (!probe.IsEditable) throw NotEditable(probe);
        // A null provider for the requested container means that format is unsupported; the
        // requested container replaces the probed one in the error message.
        var provider = service.TryGetProvider(container) ?? throw NotEditable(probe with { Container = container });

        // This runs before any temporary file exists, so if it throws there is nothing to discard.
        ReplaceCoordinator.ThrowIfReadOnlyBeforeTrash(path);
        var full = Path.GetFullPath(path);
        // The temporary file sits beside the original, named after it with a random GUID and the
        // same extension; for example, a.jpg becomes a.tss-tmp-<32 hex digits>.jpg. CreateNew
        // below fails rather than reuse an existing file.
        string? tempPath = Path.Combine(Path.GetDirectoryName(full) ?? Directory.GetCurrentDirectory(),
            $"{Path.GetFileNameWithoutExtension(full)}.tss-tmp-{Guid.NewGuid():N}{Path.GetExtension(full)}");
        try
        {
            // The output is opened read-write: the video provider reads its result back to verify it.
            using (var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                provider.Write(input, output, metadata, container, new MediaWriteOptions());
            }
            // Commit replaces the original with the finished temporary file. Clearing tempPath
            // afterwards means the finally block discards it only if writing or committing failed.
            OfficeAtomicWriter.Commit(tempPath, full, options);
            tempPath = null;
        }
        finally
        {
            if (tempPath is not null) OfficeAtomicWriter.Discard(tempPath);
        }
    }

    /// <summary>利用者向けの 1 行文言。保護・破損は種別から作り、その他のメディア例外はコードの文言を使う。</summary>
    public static string ToUserMessage(Exception ex) => ex switch
    {
        ProtectedMediaException => UiLocaleHelper.Pick(
            "このファイルは DRM・暗号化などで保護されているため、メタデータを編集できません。",
            "This file is protected (DRM or encryption), so its metadata cannot be edited."),
        CorruptMediaContainerException => UiLocaleHelper.Pick(
            "ファイルの構造が壊れているため、メタデータを読み書きできません。",
            "The file's structure is damaged, so its metadata cannot be read or written."),
        MediaEditException => ex.Message,
        _ => BackupService.ToFriendlyMessage(ex),
    };

    private static MediaEditException NotEditable(MediaProbeResult probe)
    {
        // The checks run in a fixed order: MPEG first, then camera RAW, then protection (None and
        // Signed do not count as protected), and otherwise a generic unsupported-format message.
        if (probe.Container == MediaContainerType.Mpeg) return new UnsupportedMediaContainerException(MpegUnsupportedMessage);
        if (probe.IsCameraRaw)
            return new UnsupportedMediaContainerException(UiLocaleHelper.Pick(
                "カメラ RAW (TIFF 形式) のため編集しません。",
                "Not edited: this is a camera RAW file in TIFF form."));
        if (probe.Protection is not (MediaProtectionStatus.None or MediaProtectionStatus.Signed))
            return new ProtectedMediaException(UiLocaleHelper.Pick(
                $"保護されたメディアです ({probe.Protection})", $"Protected media ({probe.Protection})."));
        return new UnsupportedMediaContainerException(UiLocaleHelper.Pick(
            $"この形式のメタデータ編集には対応していません ({probe.Container})",
            $"Editing metadata is not supported for this format ({probe.Container})."));
    }

    public FileReplaceResult Replace(string path, IReadOnlyList<PatternEntry> textPatterns, IReadOnlyList<PatternEntry> binaryPatterns, ReplaceOptions options)
    {
        // Sized for every text and binary pattern: the text counts are added first, then a zero
        // for each binary pattern.
        var perPatternCounts = new List<int>(textPatterns.Count + binaryPatterns.Count);
        var perPatternChanged = new List<bool>(textPatterns.Count + binaryPatterns.Count);
        try
        {
            var probe = _service.Probe(path);
            if (!probe.IsEditable) throw NotEditable(probe);
            var container = probe.Container;
            // Missing media settings fall back to a default settings object before the per-format
            // settings are picked.
            var format = MediaFieldMap.GetFormatSettings(options.Media ?? new MediaReplaceSettings(), container);
            var editability = _service.InspectEditability(path, container);
            // The file-level check can refuse the whole file; its reason, or the container name
            // when no reason is given, becomes the error.
            if (!editability.CanEditFile) throw new MediaEditException(editability.FileReason ?? container.ToString());
            var current = _service.Read(path);

            // The fields this run may touch, with their current text (Keywords one entry per keyword).
            var values = new Dictionary<MediaField, List<string>>();
            if (format is { Enabled: true })
            {
                foreach (var field in MediaFieldMap.AllFields)
                {
                    // A field is gathered only if the container has it, the format enables it and
                    // the file allows editing it. Fields that are null or have no keywords are
                    // left out, so patterns never create a value.
                    if (!MediaFieldMap.IsAvailable(container, field) || !MediaFieldMap.IsEnabled(format, field) || !editability.IsFieldEditable(field)) continue;
                    var texts = GetTexts(current, field);
                    if (texts.Count > 0) values[field] = texts;
                }
            }
            // Each list is copied, because the loop below rewrites the lists in values in place
            // and the later comparison needs the originals.
            var original = values.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());

            int total = 0;
            foreach (var pattern in textPatterns)
            {
                int count = 0;
                bool changed = false;
                // Patterns chain, because texts[i] is overwritten: each pattern sees the output of
                // the earlier ones. For example, a→b followed by b→c turns "a" into "c".
                foreach (var texts in values.Values)
                {
                    for (int i = 0; i < texts.Count; i++)
                    {
                        var ctx = ReplaceContextFactory.Build(texts[i], pattern, LineEndingHelper.LineEndingKind.Lf, options.RegexCompiled)
                            with { MatchTimeout = options.ResolveTextMatchTimeout() };
                        var result = _engine.ReplaceText(ctx, pattern.Type);
                        // An engine error aborts the whole file; the catch below turns it into an
                        // error result and nothing is written.
                        if (result.HasError) throw new MediaEditException(result.ErrorMessage!);
                        count += result.ReplaceCount;
                        if (!result.Changed) continue;
                        changed = true;
                        texts[i] = result.Output;
                    }
                }
                perPatternCounts.Add(count);
                perPatternChanged.Add(changed);
                total += count;
            }
            // Binary patterns never apply to metadata, so each one gets a zero count and no
            // change.
            for (int i = 0; i < binaryPatterns.Count; i++)
            {
                perPatternCounts.Add(0);
                perPatternChanged.Add(false);
            }

            // Only the fields whose text changed go into the patch; every other field stays null (kept).
            var patch = new MediaMetadata();
            bool anyChange = false;
            foreach (var (field, texts) in values)
            {
                // The comparison is ordinal and order-sensitive. A value changed by one pattern
                // and changed back by another stays out of the patch.
                if (texts.SequenceEqual(original[field], StringComparer.Ordinal)) continue;
                SetTexts(patch, field, texts);
                anyChange = true;
            }

            // With SaveOutputFiles off, the counts are still reported, but nothing is written and
            // Changed stays false.
            bool write = anyChange && options.SaveOutputFiles;
            if (write) RunSerialized(() => WriteWithVbCompat(path, container, patch, options));
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = total,
                Changed = write,
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
        catch (Exception ex)
        {
            // After logging, the per-pattern lists are padded to the full pattern count, so a
            // failure partway still yields one entry per pattern, with a total count of 0.
            ErrorLogger.SaveDebugOnly(ex, "MediaReplace", path);
            while (perPatternCounts.Count < textPatterns.Count + binaryPatterns.Count) perPatternCounts.Add(0);
            while (perPatternChanged.Count < textPatterns.Count + binaryPatterns.Count) perPatternChanged.Add(false);
            return new FileReplaceResult
            {
                FilePath = path,
                ReplaceCount = 0,
                Changed = false,
                ErrorMessage = ToUserMessage(ex),
                PerPatternCounts = perPatternCounts,
                PerPatternChanged = perPatternChanged,
                BinaryPatternCount = binaryPatterns.Count,
            };
        }
    }

    private static List<string> GetTexts(MediaMetadata m, MediaField field)
    {
        // Keywords are copied into a new list, one entry per keyword, so edits leave the read
        // metadata untouched.
        if (field == MediaField.Keywords) return [.. m.Keywords];
        // Date and location are rendered to their display text so patterns can match them; a null
        // value yields an empty list and the field is skipped.
        string? text = field switch
        {
            MediaField.DateTaken => MediaDateFormat.ToText(m.DateTaken),
            MediaField.Location => MediaGeoFormat.ToText(m.Location),
            MediaField.Title => m.Title,
            MediaField.Comment => m.Comment,
            MediaField.Author => m.Author,
            MediaField.Copyright => m.Copyright,
            MediaField.Description => m.Description,
            MediaField.Album => m.Album,
            MediaField.AlbumArtist => m.AlbumArtist,
            MediaField.Genre => m.Genre,
            MediaField.Composer => m.Composer,
            MediaField.Track => m.Track,
            MediaField.Disc => m.Disc,
            MediaField.CameraMake => m.CameraMake,
            MediaField.CameraModel => m.CameraModel,
            MediaField.CameraSerial => m.CameraSerial,
            MediaField.Software => m.Software,
            MediaField.PlaceCity => m.PlaceCity,
            MediaField.PlaceCountry => m.PlaceCountry,
            _ => null,
        };
        return text is null ? [] : [text];
    }

    /// <summary>置換後の値を差分へ入れる。空文字は消去。日時・位置は表示形式から読み直し、読めなければ例外。</summary>
    private static void SetTexts(MediaMetadata patch, MediaField field, List<string> texts)
    {
        if (field == MediaField.Keywords)
        {
            // Keywords emptied by replacement are dropped, and if none remain the patch asks for
            // all keywords to be removed. For example, ["a",""] keeps "a", while [""] sets
            // RemoveKeywords.
            patch.Keywords.AddRange(texts.Where(k => k.Length > 0));
            patch.RemoveKeywords = patch.Keywords.Count == 0;
            return;
        }
        string text = texts[0];
        switch (field)
        {
            case MediaField.DateTaken:
                // A date that the display format cannot read throws, which fails the whole file
                // before any write.
                if (!MediaDateFormat.TryParse(text, out var date))
                    throw new MediaEditException(UiLocaleHelper.Pick($"置換後の日時を解釈できません: \"{text}\"", $"The replaced date could not be read: \"{text}\""));
                patch.DateTaken = date;
                break;
            case MediaField.Location:
                // Empty location text removes the location instead of being parsed.
                if (text.Length == 0) { patch.RemoveLocation = true; break; }
                if (!MediaGeoFormat.TryParse(text, out var location))
                    throw new MediaEditException(UiLocaleHelper.Pick($"置換後の位置情報を解釈できません: \"{text}\"", $"The replaced location could not be read: \"{text}\""));
                patch.Location = location;
                break;
            case MediaField.Title: patch.Title = text; break;
            case MediaField.Comment: patch.Comment = text; break;
            case MediaField.Author: patch.Author = text; break;
            case MediaField.Copyright: patch.Copyright = text; break;
            case MediaField.Description: patch.Description = text; break;
            case MediaField.Album: patch.Album = text; break;
            case MediaField.AlbumArtist: patch.AlbumArtist = text; break;
            case MediaField.Genre: patch.Genre = text; break;
            case MediaField.Composer: patch.Composer = text; break;
            case MediaField.Track: patch.Track = text; break;
            case MediaField.Disc: patch.Disc = text; break;
            case MediaField.CameraMake: patch.CameraMake = text; break;
            case MediaField.CameraModel: patch.CameraModel = text; break;
            case MediaField.CameraSerial: patch.CameraSerial = text; break;
            case MediaField.Software: patch.Software = text; break;
            case MediaField.PlaceCity: patch.PlaceCity = text; break;
            case MediaField.PlaceCountry: patch.PlaceCountry = text; break;
        }
    }
}
