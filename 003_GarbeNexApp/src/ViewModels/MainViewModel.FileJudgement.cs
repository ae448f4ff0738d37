/*
 * Classifies each listed file as an Office document, media, PDF or other binary, or text with an
 * encoding label and line ending. It also turns per-file replacement results into column texts and
 * item states, and dispatches row double-click actions. DetectFileKindAndLabel tries the detectors
 * in a fixed order, ComputeFileJudgement packs the result into a FileJudgementSnapshot without
 * touching the item, and ApplyFileJudgement writes that snapshot onto a FileItemViewModel on the
 * UI thread. Labels are kept together with an EncodingLabelOrigin, and the last dynamic-column
 * request is kept in _lastDynamicColumns, so RefreshUiLanguageDependentLabels can rebuild the
 * visible text after a language switch.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.IO;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// メイン画面のViewModel。
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// パターン数・表示モードに応じた列の差分同期を要求する <see cref="DynamicColumnsRequested"/> の発火口。
    /// 直近値を保持し、言語切替時に <see cref="RefreshUiLanguageDependentLabels"/> で再発火する。
    /// </summary>
    private void RequestDynamicColumns(IReadOnlyList<PatternEntry> patterns, bool showDetails)
    {
        // The pair is recorded before the event is raised and even when no handler is attached, so
        // a later language switch can replay exactly this pattern list and detail flag.
        _lastDynamicColumns = (patterns, showDetails);
        DynamicColumnsRequested?.Invoke(patterns, showDetails);
    }

    /// <summary>
    /// ResX リロード後に、言語依存の文字列を保持しているプロパティ・エンコーディング表示・置換結果列を再評価する。
    /// </summary>
    internal void RefreshUiLanguageDependentLabels()
    {
        // Raised by hand because the label comes from the localized resources, so no backing field
        // changes when only the language changes.
        OnPropertyChanged(nameof(MarkdownToggleLabel));

        // ファイルごとに保持している Encoding 表示を再生成する。
        foreach (var item in Files)
        {
            // Items without an origin keep their current Encoding text because there is nothing to
            // rebuild it from; an item that was never labeled stays empty.
            if (item.EncodingOrigin.HasValue)
            {
                item.Encoding = ResolveEncodingLabel(item.EncodingOrigin);
            }

            // An index loop is used because each column is copied with `with` and written back
            // into its slot. The slot is only written when the localized text actually differs.
            for (var i = 0; i < item.PerPatternResults.Count; i++)
            {
                var column = item.PerPatternResults[i];
                var text = ResolveReplaceColumnText(column.Outcome, column.ReplaceCount);
                if (!string.Equals(text, column.DisplayText, StringComparison.Ordinal))
                {
                    item.PerPatternResults[i] = column with { DisplayText = text };
                }
            }
        }

        // Nothing is replayed until RequestDynamicColumns has been called at least once.
        if (_lastDynamicColumns is { } dynamicColumns)
        {
            DynamicColumnsRequested?.Invoke(dynamicColumns.patterns, dynamicColumns.showDetails);
        }
    }

    /// <summary>
    /// 現ファイルのエンコーディング表示と改行コードを再検出する。
    /// </summary>
    private static (string encoding, string lineEnding, bool warning, EncodingLabelOrigin origin) RedetectFileEncodingAndLineEnding(string path)
    {
        // The label is always requested here; the binary flag, edit target and unviewable flag
        // from the full detection are dropped.
        var (enc, lineEnding, warn, origin, _, _, _) = DetectFileKindAndLabel(path, needLabel: true);
        return (enc, lineEnding, warn, origin);
    }

    // ---- ファイル判定 ----
    // 判定は ComputeFileJudgement（UI 状態非参照）、反映は
    // ApplyFileJudgement（UI スレッド専用）に分離する。

    /// <summary>ファイルの種別・表示文言・改行コードを判定する。</summary>
    private static (string encoding, string lineEnding, bool warning, EncodingLabelOrigin origin, bool isBinary, EditTargetKind editTarget, bool isUnviewable) DetectFileKindAndLabel(string path, bool needLabel)
    {
        // Interlocked keeps the count correct when detection runs on several threads at once.
        _ = Interlocked.Increment(ref DetectLadderCallCountForTest);
        // The first detector that returns a label wins, in the order Office, media, PDF/binary,
        // text. A file recognized as Word, Excel or PowerPoint therefore never reaches media or
        // encoding detection.
        if (TryDetectOfficeKind(path, out var originOffice) is { } office)
        {
            return (office.displayText, office.newline, office.warning, originOffice, false, EditTargetKind.None, false);
        }

        if (TryDetectMediaKind(path, out var mediaEditable, out var originMedia) is { } mediaLabel)
        {
            // Media has no line ending. Warning and unviewable both follow !mediaEditable, so a
            // protected container gives warning true, EditTarget None and isUnviewable true. An
            // editable one gives EditTarget Media with no warning.
            return (mediaLabel, string.Empty, !mediaEditable, originMedia, false, mediaEditable ? EditTargetKind.Media : EditTargetKind.None, !mediaEditable);
        }

        // This branch covers PDF and files whose encoding detection returned code page 0; both are
        // reported with isBinary true.
        if (TryDetectBinaryKind(path, out var binDetection, out var originBin) is { } binaryLabel)
        {
            var editTarget = EditTargetKind.Binary;
            // Files the document detector reports as UnsupportedOffice keep the binary label and
            // flag but get no edit target.
            if (DocumentKindDetector.Detect(path) == DocumentKind.UnsupportedOffice)
            {
                editTarget = EditTargetKind.None;
            }

            return (binaryLabel, string.Empty, false, originBin, true, editTarget, false);
        }

        // A null detection here means encoding detection threw inside TryDetectBinaryKind. PDF
        // already returned a label above. The result is all empty, not binary, with EditTarget
        // None.
        if (binDetection is not { } det)
        {
            return (string.Empty, string.Empty, false, default, false, EditTargetKind.None, false);
        }

        // needLabel=false のときはエンコーディング表示ラベルと改行コードの生成を省略する。
        var label = string.Empty;
        var nl = string.Empty;
        var warn = false;
        var origin = default(EncodingLabelOrigin);
        // With needLabel false, the text edit target is still returned, with an empty label.
        // ComputeFileJudgementFromDetection then leaves the item's encoding fields unchanged.
        if (needLabel)
        {
            // Any exception stops label building but keeps the fields set before it. For example,
            // a failure in line-ending detection keeps the label, origin and warning and returns
            // an empty line ending.
            try
            {
                // The settings-driven label builder is tried first; an empty result falls back to
                // the display name of the detected code page.
                var raw = EncodingDetector.BuildVbCompatibleCodePageLabel(det, AppServices.EncodingSettingsSnapshot);
                if (string.IsNullOrEmpty(raw))
                {
                    raw = ResolveEncodingDisplayName(det.CodePage);
                }

                // The origin keeps the raw code-page text, not the localized text, so
                // ResolveEncodingLabel can localize it again after a language switch.
                origin = EncodingLabelOrigin.FromCodePageRaw(raw);
                label = LocalizeEncodingLabel(raw);

                warn = ComputeEncodingWarning(det);

                // The line ending is read from the file head only for a positive code page;
                // otherwise it stays empty.
                if (det.CodePage > 0)
                {
                    nl = DetectLineEndingFromHead(path, det.CodePage);
                }
            }
            catch { }
        }

        // Every file that reaches this point is treated as an editable text target, whether or not
        // a label was built.
        return (label, nl, warn, origin, false, EditTargetKind.Text, false);
    }

    /// <summary>Office 文書の判定。Office 文書でなければ null を返す。</summary>
    private static (string displayText, string newline, bool warning)? TryDetectOfficeKind(
        string path,
        out EncodingLabelOrigin origin)
    {
        origin = default;
        // Only Docx, Xlsx and Pptx map to a resource key; every other kind, including Pdf and
        // UnsupportedOffice, yields null and falls through to the later detectors.
        var locKey = DocumentKindDetector.Detect(path) switch
        {
            DocumentKind.Docx => "FileItem.CodePage.WordFormat.Text",
            DocumentKind.Xlsx => "FileItem.CodePage.ExcelFormat.Text",
            DocumentKind.Pptx => "FileItem.CodePage.PowerPointFormat.Text",
            _ => null,
        };

        if (locKey is null)
        {
            return null;
        }

        // The origin stores the key rather than the resolved text so the label can be regenerated
        // in another language.
        origin = EncodingLabelOrigin.FromLocKey(locKey);
        return (ResolveEncodingLabel(origin), string.Empty, false);
    }

    /// <summary>
    /// A localization key takes priority over raw code-page text. With a FormatArg, such as a media
    /// container name, the template is formatted with it. An origin with neither gives an empty
    /// string, which is how a default origin shows as blank.
    /// </summary>
    internal static string ResolveEncodingLabel(EncodingLabelOrigin origin)
    {
        if (!string.IsNullOrEmpty(origin.LocKey))
        {
            var template = Loc.Instance[origin.LocKey];
            return origin.FormatArg is null ? template : string.Format(template, origin.FormatArg);
        }

        return string.IsNullOrEmpty(origin.CodePageRaw)
            ? string.Empty
            : LocalizeEncodingLabel(origin.CodePageRaw);
    }

    /// <summary>
    /// メディア判定。プローブ結果の状態に応じて表示文言を切り替える。
    /// </summary>
    private static string? TryDetectMediaKind(string path, out bool editable, out EncodingLabelOrigin origin)
    {
        editable = false;
        origin = default;
        // Files rejected by the media gate under the current media settings return null so
        // detection continues with PDF, binary and text.
        if (!MediaRouteGate.IsMediaTarget(path, AppServices.MediaSettingsSnapshot))
        {
            return null;
        }

        try
        {
            var probe = MediaService.Probe(path);
            var containerName = MediaMetadataFormatter.GetContainerShortName(probe.Container);
            // The checks run in order: unknown container, then encryption or protection, then not
            // editable, then not savable. The first match picks the label, and editable is false
            // for each of these.
            if (probe.Container == MediaContainerType.Unknown)
            {
                origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.MediaUnsupported.Format", containerName);
                return ResolveEncodingLabel(origin);
            }

            if (probe.Protection
                is MediaProtectionStatus.Encrypted
                or MediaProtectionStatus.Protected)
            {
                origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.MediaProtected.Format", containerName);
                return ResolveEncodingLabel(origin);
            }

            if (!probe.IsEditable)
            {
                origin = EncodingLabelOrigin.FromLocKey(
                    probe.IsCameraRaw ? "FileItem.CodePage.MediaCameraRaw.Text" : "FileItem.CodePage.MediaUnrecognized.Text");
                return ResolveEncodingLabel(origin);
            }

            // Editable is set before the savability check and reset to false when the file cannot
            // be saved.
            editable = true;
            var editability = MediaService.InspectEditability(path, probe.Container);
            if (!editability.CanEditFile)
            {
                editable = false;
                origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.MediaNotSavable.Format", containerName);
                return ResolveEncodingLabel(origin);
            }

            origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.MediaFormat.Format", containerName);
            return ResolveEncodingLabel(origin);
        }
        catch (Exception ex)
        {
            // Probe failures are only logged in debug form. The label falls back to the
            // protected-format text built from the upper-cased extension, for example "clip.mov"
            // gives "MOV".
            ErrorLogger.SaveDebugOnly(ex, "MediaProbe-Register", path);
            var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.MediaProtected.Format", ext);
            return ResolveEncodingLabel(origin);
        }
    }

    /// <summary>
    /// 置換後の編集可能種別再算出用の窓口。判定は <see cref="ComputeFileJudgement(FileItemViewModel)"/>、
    /// 反映は <see cref="ApplyFileJudgement"/> が行う。
    /// </summary>
    internal static void RedetectEditTarget(FileItemViewModel item) => RefreshFileJudgement(item);

    /// <summary>ファイル判定を再計算してアイテムへ反映する。</summary>
    internal static void RefreshFileJudgement(FileItemViewModel item)
        => ApplyFileJudgement(item, ComputeFileJudgement(item));

    /// <summary>判定スナップショットの計算（UI 状態を参照しない）。</summary>
    internal static FileJudgementSnapshot ComputeFileJudgement(FileItemViewModel item)
        => ComputeFileJudgement(item.FilePath, !string.IsNullOrEmpty(item.Encoding) || item.EncodingOrigin.HasValue);

    /// <summary>判定スナップショットの計算（UI 状態を参照しない）。</summary>
    internal static FileJudgementSnapshot ComputeFileJudgement(string path, bool hadLabel)
    {
        // An empty path gives a snapshot with HasPath false, which ApplyFileJudgement turns into a
        // reset of only the edit target and the unviewable flag.
        if (string.IsNullOrEmpty(path))
        {
            return new FileJudgementSnapshot(HasPath: false, IsBinary: false, EditTarget: EditTargetKind.None,
                IsUnviewableMedia: false, IsHiddenOrSystem: false, IsEmptyFile: null, Encoding: null,
                EncodingOrigin: default, EncodingWarning: false);
        }

        // Detection is done first so the same result can also be fed to
        // ComputeFileJudgementFromDetection by callers that already hold one.
        var detected = DetectFileKindAndLabel(path, hadLabel);
        return ComputeFileJudgementFromDetection(path, hadLabel, detected);
    }

    /// <summary>
    /// 先行で済んだ <see cref="DetectFileKindAndLabel"/> 戻り値を再利用して判定スナップショットを作る。
    /// </summary>
    private static FileJudgementSnapshot ComputeFileJudgementFromDetection(string path, bool hadLabel, (string encoding, string lineEnding, bool warning, EncodingLabelOrigin origin, bool isBinary, EditTargetKind editTarget, bool isUnviewable) detected)
    {
        // Only the classification fields are taken here; the label fields are used below only when
        // a label was wanted.
        var (_, _, _, _, isBinary, editTarget, isUnviewable) = detected;

        // The hidden/system check and the size check read the file system directly, independent of
        // the detection result.
        var isHiddenOrSystem = ReplaceCoordinator.IsHiddenOrSystemFile(path);
        bool? isEmpty = null;
        // IsEmptyFile stays null when the size cannot be read, for example if the file was
        // deleted, so ApplyFileJudgement keeps the item's previous value.
        try { isEmpty = new System.IO.FileInfo(path).Length == 0; } catch { }

        string? encoding = null;
        var origin = default(EncodingLabelOrigin);
        var warning = false;
        // Encoding is filled only when a label was wanted and detection produced text. A detection
        // failure yields empty text, leaving Encoding null, so the existing label, origin and
        // warning are kept.
        if (hadLabel && !string.IsNullOrEmpty(detected.encoding))
        {
            encoding = detected.encoding;
            origin = detected.origin;
            warning = detected.warning;
        }

        return new FileJudgementSnapshot(HasPath: true, IsBinary: isBinary, EditTarget: editTarget,
            IsUnviewableMedia: isUnviewable, IsHiddenOrSystem: isHiddenOrSystem, IsEmptyFile: isEmpty,
            Encoding: encoding, EncodingOrigin: origin, EncodingWarning: warning);
    }

    /// <summary>判定スナップショットをアイテムへ反映する（UI スレッド専用ミューテーション）。</summary>
    internal static void ApplyFileJudgement(FileItemViewModel item, FileJudgementSnapshot snapshot)
    {
        // Only the edit target and the unviewable flag are reset; IsBinary, hidden/system, empty
        // and encoding fields keep their old values.
        if (!snapshot.HasPath)
        {
            item.EditTarget = EditTargetKind.None;
            item.IsUnviewableMedia = false;
            return;
        }

        item.IsBinary = snapshot.IsBinary;
        item.EditTarget = snapshot.EditTarget;
        item.IsUnviewableMedia = snapshot.IsUnviewableMedia;
        item.IsHiddenOrSystem = snapshot.IsHiddenOrSystem;
        // A null size result leaves the previous IsEmptyFile untouched.
        if (snapshot.IsEmptyFile is { } empty)
        {
            item.IsEmptyFile = empty;
        }

        // Encoding, origin and warning are written together so the origin always matches the text
        // shown, which the language refresh depends on.
        if (snapshot.Encoding is { } enc)
        {
            item.Encoding = enc;
            item.EncodingOrigin = snapshot.EncodingOrigin;
            item.EncodingWarning = snapshot.EncodingWarning;
        }
    }

    /// <summary>
    /// Returns a label only for PDF or a detected code page of 0. A null return with a non-null
    /// detection tells DetectFileKindAndLabel to treat the file as text.
    /// </summary>
    private static string? TryDetectBinaryKind(string path, out EncodingDetectionResult? detection, out EncodingLabelOrigin origin)
    {
        detection = null;
        origin = default;

        // PDF は文書種別判定で先に振り分ける。
        if (DocumentKindDetector.Detect(path) == DocumentKind.Pdf)
        {
            // PDF returns before encoding detection runs, leaving detection null.
            origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.PdfFormat.Text");
            return ResolveEncodingLabel(origin);
        }

        try
        {
            // Detection uses the current encoding settings snapshot; if it throws, null is
            // returned with detection still null.
            detection = DetectionEngineFactory.DetectFromFileWithSettings(path, AppServices.EncodingSettingsSnapshot);
        }
        catch
        {
            // 検出自体の失敗はバイナリ判定としては「未検出」相当。
            return null;
        }

        // CodePage == 0 はバイナリ/未検出
        if (detection.CodePage == 0)
        {
            // Code page 0 is shown with the binary format label.
            origin = EncodingLabelOrigin.FromLocKey("FileItem.CodePage.BinaryFormat.Text");
            return ResolveEncodingLabel(origin);
        }

        return null;
    }

    /// <summary>
    /// ファイル1件の置換結果から、単一パターン列の表示テキストと結果種別を算出する。
    /// </summary>
    private static (string text, ReplaceColumnOutcome outcome) BuildPatternColumnResult(
        int count, bool changed, FileReplaceResult fileResult, bool savedToDisk, bool hasPerPatternChanged = false)
    {
        // Precedence is: cancellation, then error, then zero hits, then hits without change, then
        // not saved, then success. The column text always comes from ResolveReplaceColumnText so
        // it matches what a language refresh would rebuild.
        if (fileResult.AllCancelTriggered || fileResult.FileCancelTriggered)
        {
            return (ResolveReplaceColumnText(ReplaceColumnOutcome.Cancelled, count), ReplaceColumnOutcome.Cancelled);
        }

        if (fileResult.HasError)
        {
            return (ResolveReplaceColumnText(ReplaceColumnOutcome.Error, count), ReplaceColumnOutcome.Error);
        }

        if (count == 0)
        {
            // With zero hits, the per-pattern changed flag is used only when the caller says it is
            // valid; otherwise the file-level Changed flag decides. For example, zero hits on a
            // changed and saved file gives Success with count 0.
            var isChanged = hasPerPatternChanged ? changed : fileResult.Changed;
            if (isChanged && savedToDisk)
            {
                return (ResolveReplaceColumnText(ReplaceColumnOutcome.Success, 0), ReplaceColumnOutcome.Success);
            }

            return (ResolveReplaceColumnText(ReplaceColumnOutcome.NoMatch, count), ReplaceColumnOutcome.NoMatch);
        }

        // Hits that did not change the content are shown as no match.
        if (!changed)
        {
            return (ResolveReplaceColumnText(ReplaceColumnOutcome.NoMatch, count), ReplaceColumnOutcome.NoMatch);
        }

        // Changed but not written to disk is shown with the search-only hit-count text.
        if (!savedToDisk)
        {
            return (ResolveReplaceColumnText(ReplaceColumnOutcome.UnsavedSuccess, count), ReplaceColumnOutcome.UnsavedSuccess);
        }

        return (ResolveReplaceColumnText(ReplaceColumnOutcome.Success, count), ReplaceColumnOutcome.Success);
    }

    /// <summary>
    /// 置換結果列の表示テキスト解決（言語依存）。言語切替時の再生成
    /// （<see cref="RefreshUiLanguageDependentLabels"/>）からも使う。
    /// </summary>
    internal static string ResolveReplaceColumnText(ReplaceColumnOutcome outcome, int count)
    {
        // Cancelled, Error, NoMatch and CodePageUnknown ignore the count. Success with count 0
        // uses the plain success text, while count 3 formats the hit-count template with 3.
        // Unlisted outcomes give an empty string.
        var loc = Loc.Instance;
        return outcome switch
        {
            ReplaceColumnOutcome.Cancelled => loc["MainWindow.Outcome.Cancelled.Text"],
            ReplaceColumnOutcome.Error => loc["MainWindow.Outcome.Error.Text"],
            ReplaceColumnOutcome.NoMatch => loc["MainWindow.Outcome.NoMatch.Text"],
            ReplaceColumnOutcome.CodePageUnknown => loc["FileItem.State.CodePageUnknown.Text"],
            ReplaceColumnOutcome.Success => count == 0
                ? loc["MainWindow.Outcome.Success.Text"]
                : string.Format(loc["MainWindow.Outcome.HitCount.Format"], count),
            ReplaceColumnOutcome.UnsavedSuccess => string.Format(loc["MainWindow.Outcome.HitCountSearchOnly.Format"], count),
            _ => string.Empty,
        };
    }

    private static FileItemState DetermineFileItemState(
        FileReplaceResult fileResult, bool savedToDisk,
        IReadOnlyList<ReplaceColumnResult> perPattern)
    {
        // An all-cancel is checked before the binary branch, so it wins for binary files too. A
        // file cancel and errors are handled inside the binary branch with binary-specific states.
        if (fileResult.AllCancelTriggered)
        {
            return FileItemState.ReplacementAllCancelled;
        }

        if (fileResult.IsBinaryReplacement)
        {
            return DetermineBinaryFileItemState(fileResult, savedToDisk, perPattern);
        }

        if (fileResult.FileCancelTriggered)
        {
            return FileItemState.ReplacementCancelled;
        }

        if (fileResult.HasError)
        {
            return FileItemState.ReplacementError;
        }

        var hasChanged = false;
        var hasUnchanged = false;
        var hasError = false;
        var hasCancelled = false;
        var hasCodePageUnknown = false;
        // Error, cancelled and unknown-code-page columns are only tallied; every other column
        // counts as changed or unchanged.
        for (var i = 0; i < perPattern.Count; i++)
        {
            var column = perPattern[i];
            switch (column.Outcome)
            {
                case ReplaceColumnOutcome.Error:
                    hasError = true;
                    break;

                case ReplaceColumnOutcome.Cancelled:
                    hasCancelled = true;
                    break;

                case ReplaceColumnOutcome.CodePageUnknown:
                    hasCodePageUnknown = true;
                    break;

                default:
                    // The file result's per-pattern flag is used when one exists for this index;
                    // otherwise the column's ReplaceCount decides. With three columns and two
                    // flags, the third column is judged by its count.
                    var isChanged = i < fileResult.PerPatternChanged.Count
                        ? fileResult.PerPatternChanged[i]
                        : column.ReplaceCount > 0;
                    if (isChanged)
                    {
                        hasChanged = true;
                    }
                    else
                    {
                        hasUnchanged = true;
                    }

                    break;
            }
        }

        // Precedence is: cancelled, error, all changed, partly changed, file-level change, unknown
        // code page, then no target.
        if (hasCancelled)
        {
            return FileItemState.ReplacementCancelled;
        }

        if (hasError)
        {
            return FileItemState.ReplacementError;
        }

        if (hasChanged && !hasUnchanged)
        {
            return savedToDisk ? FileItemState.ReplacementCompleted : FileItemState.ReplacementCompletedUnsaved;
        }

        if (hasChanged && hasUnchanged)
        {
            return savedToDisk ? FileItemState.ReplacementPartialSuccess : FileItemState.ReplacementPartialSuccessUnsaved;
        }

        // Reached when no column counted as changed yet the file content did change.
        if (fileResult.Changed)
        {
            // 変更はあるがパターンごとのカウントでは判定できないケース（フォールバック）
            return savedToDisk ? FileItemState.ReplacementCompleted : FileItemState.ReplacementCompletedUnsaved;
        }

        // An unknown code page becomes an error state only when nothing changed at all.
        if (hasCodePageUnknown)
        {
            return FileItemState.ReplacementError;
        }

        return FileItemState.ReplacementNoTarget;
    }

    private static FileItemState DetermineBinaryFileItemState(
        FileReplaceResult fileResult, bool savedToDisk,
        IReadOnlyList<ReplaceColumnResult> perPattern)
    {
        if (fileResult.FileCancelTriggered)
        {
            return FileItemState.ReplacementBinaryCancelled;
        }

        if (fileResult.HasError)
        {
            return FileItemState.ReplacementBinaryError;
        }

        // The binary columns are taken to be the last BinaryPatternCount entries. With five
        // columns and two binary patterns, indices 3 and 4 are examined. Math.Max gives a start of
        // 0 when the count exceeds the list.
        var binaryCount = fileResult.BinaryPatternCount;
        var binaryStart = Math.Max(0, perPattern.Count - binaryCount);
        var hasChanged = false;
        var hasUnchanged = false;
        // Binary columns are judged only by ReplaceCount, not by per-pattern changed flags.
        for (var i = binaryStart; i < perPattern.Count; i++)
        {
            if (perPattern[i].ReplaceCount > 0)
            {
                hasChanged = true;
            }
            else
            {
                hasUnchanged = true;
            }
        }

        if (hasChanged && !hasUnchanged)
        {
            return savedToDisk ? FileItemState.ReplacementBinaryCompleted : FileItemState.ReplacementBinaryCompletedUnsaved;
        }

        if (hasChanged && hasUnchanged)
        {
            return savedToDisk ? FileItemState.ReplacementBinaryPartialSuccess : FileItemState.ReplacementBinaryPartialSuccessUnsaved;
        }

        // Also the result when no binary column is examined, for example when BinaryPatternCount
        // is 0.
        return FileItemState.ReplacementBinaryNoTarget;
    }

    /// <summary>
    /// ファイル一覧の行ダブルクリックを受け、設定の <c>Files.DoubleClickAction</c> に従って動作を切り替える。
    /// </summary>
    public async Task HandleFileDoubleClickAsync(FileItemViewModel target)
    {
        // 対象不明はステータス通知して返す
        if (target == null || string.IsNullOrEmpty(target.FilePath))
        {
            // A missing target or empty path only updates the status bar; no action runs.
            SetStatusLoc("Status.Main.NoDoubleClickTarget.Text");
            return;
        }

        // Existence is checked before loading settings so a vanished file is reported without
        // further work.
        if (!File.Exists(target.FilePath))
        {
            SetStatusLoc("Status.Main.LabelNotFound.Format", Loc.Instance["MainWindow.Validate.FileLabel.Text"], target.FilePath);
            return;
        }

        // Settings are read on every double click, so the current DoubleClickAction is always
        // used; a failed load stops here with a status message.
        var settings = await LoadSettingsSafelyAsync();
        if (settings == null)
        {
            SetStatusLoc("Status.Main.LoadSettingsFailed.Text");
            return;
        }

        // Action and path are captured before dispatch so the catch block can log them.
        var action = settings.Files.DoubleClickAction;
        var filePath = target.FilePath;

        // 到達不能な導線はクリック時に塞ぐ
        if (!IsDoubleClickActionAllowed(action, target, out var blockReason))
        {
            // An empty reason leaves the status bar as it is; only the viewer/editor and in-app
            // compare actions produce a reason.
            if (!string.IsNullOrEmpty(blockReason))
            {
                StatusMessage = blockReason;
            }
            return;
        }

        try
        {
            switch (action)
            {
                // Opening in the app and editing binary/media share one handler.
                case DoubleClickAction.OpenInGarbeNex:
                // 内蔵ビューア／エディタ系は ContextOpenFileInGarbeNex に委ねる。
                case DoubleClickAction.EditBinaryMedia:
                    await ContextOpenFileInGarbeNex(target);
                    break;

                case DoubleClickAction.OpenWithAssociatedApp:
                    // Without a platform service the status is set and the switch exits without an
                    // exception.
                    if (AppServices.Platform is null)
                    { SetStatusLoc("Status.Common.PlatformUnavailable.Text"); break; }

                    AppServices.Platform.OpenWithDefaultApp(filePath);
                    SetStatusLoc("Status.Main.OpenedWithAssociated.Format", Path.GetFileName(filePath));
                    break;

                case DoubleClickAction.OpenWithNotepad:
                    if (AppServices.Platform is null)
                    { SetStatusLoc("Status.Common.PlatformUnavailable.Text"); break; }

                    AppServices.Platform.OpenWithNotepad(filePath);
                    SetStatusLoc("Status.Main.OpenedWithNotepad.Format", Path.GetFileName(filePath));
                    break;

                case DoubleClickAction.OpenWithCustomApp1:
                    await LaunchCustomAppAsync(settings.ExternalApps.CustomApp1Path, filePath, Loc.Instance["MainWindow.CustomApp.Label1.Text"]);
                    break;

                case DoubleClickAction.OpenWithCustomApp2:
                    await LaunchCustomAppAsync(settings.ExternalApps.CustomApp2Path, filePath, Loc.Instance["MainWindow.CustomApp.Label2.Text"]);
                    break;

                // Runs the context-menu command synchronously through Execute rather than awaiting
                // it.
                case DoubleClickAction.OpenContainingFolder:
                    // 「ダブルクリックしたファイルの場所を開く」= コンテキストメニューの「選択ファイルの場所を開く」と同等。
                    ContextOpenContainingFolderCommand.Execute(target);
                    break;

                case DoubleClickAction.OpenBackupInGarbeNex:
                    await ContextOpenBackupInGarbeNex(target);
                    break;

                case DoubleClickAction.OpenBackupWithNotepad:
                    await ContextOpenBackupWithNotepad(target);
                    break;

                case DoubleClickAction.OpenBackupWithAssociatedApp:
                    await ContextOpenBackupWithAssociated(target);
                    break;

                case DoubleClickAction.OpenBackupWithCustomApp1:
                    await ContextOpenBackupWithCustomApp1(target);
                    break;

                case DoubleClickAction.OpenBackupWithCustomApp2:
                    await ContextOpenBackupWithCustomApp2(target);
                    break;

                case DoubleClickAction.CompareWithBackupByWinMerge:
                    await CompareWithBackup(target);
                    break;

                case DoubleClickAction.CompareWithBackupInGarbeNex:
                    await CompareWithBackupInGarbeNex(target);
                    break;

                case DoubleClickAction.BackupSelectedFile:
                    // バックアップ作成
                    await ContextBackupSelected(target);
                    break;

                case DoubleClickAction.RestoreSelectedFile:
                    // 最新バックアップから復元
                    await ContextRestoreSelected(target);
                    break;

                case DoubleClickAction.RemoveSelectedFromList:
                    // 一覧からの除外（ファイル本体は不変）
                    ContextRemoveSelectedCommand.Execute(target);
                    break;

                // An unrecognized action does nothing.
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any handler are reported and shown in the status bar with their
            // message; none is rethrown to the caller.
            ErrorReporter.Report(ex, "HandleFileDoubleClick", $"action={action} path={filePath}");
            SetStatusLoc("Status.Main.DoubleClickFailed.Format", ex.Message);
        }
    }

    /// <summary>
    /// ダブルクリック導線が到達できるかを判定する。到達できない場合は理由文言をリソースから返す。
    /// </summary>
    internal bool IsDoubleClickActionAllowed(DoubleClickAction action, FileItemViewModel? target, out string reason)
    {
        reason = string.Empty;
        // Only the viewer/editor actions and the in-app backup compare are gated; every other
        // action is allowed here and checked in its own handler.
        switch (action)
        {
            case DoubleClickAction.OpenInGarbeNex:
            case DoubleClickAction.EditBinaryMedia:
                if (CanContextOpenFileInGarbeNex(target)) return true;
                reason = Loc.Instance["Status.Main.DoubleClickBlockedUnviewable.Text"];
                return false;

            case DoubleClickAction.CompareWithBackupInGarbeNex:
                // Falls back to the selected file when no target is given.
                var compareTarget = target ?? SelectedFile;
                if (CanCompareWithBackupCore(compareTarget)) return true;
                // The reason tells a missing or nonexistent file apart from a file that exists but
                // has no usable backup.
                var hasTarget = compareTarget is not null
                    && !string.IsNullOrEmpty(compareTarget.FilePath)
                    && File.Exists(compareTarget.FilePath);
                reason = Loc.Instance[hasTarget ? "MainWindow.Compare.MsgBox.NoBackup.Text" : "MainWindow.Compare.MsgBox.NoFileSelected.Text"];
                return false;

            default:
                return true;
        }
    }

    private async Task LaunchCustomAppAsync(string customAppPath, string filePath, string label)
    {
        // 外部アプリ未設定／パス欠落時はダイアログとステータスバーで通知する
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Checks run in order: path not set, path missing, no platform service. Each shows a
        // dialog only when a main window exists, always sets the status bar, and returns.
        if (string.IsNullOrEmpty(customAppPath))
        {
            var message = string.Format(Loc.Instance["MsgBox.Main.CustomAppPathNotSet.Format"], label);
            if (owner is not null)
            {
                await MessageDialog.ShowAsync(owner, message, label, MessageDialogIcon.Warning, false);
            }

            SetStatusLocLevel(StatusLevel.Warning, "MainWindow.CustomApp.Status.PathNotSet.Format", label);
            return;
        }

        // Whether a configured path counts as missing is decided by ExternalAppPathPolicy; this
        // branch reports it as an error rather than a warning.
        if (ExternalAppPathPolicy.IsMissingSpecifiedPath(customAppPath))
        {
            var message = string.Format(Loc.Instance["MsgBox.Main.CustomAppNotFound.Format"], label, customAppPath);
            if (owner is not null)
            {
                await MessageDialog.ShowAsync(owner, message, label, MessageDialogIcon.Error, false);
            }

            SetStatusLocLevel(StatusLevel.Error, "MainWindow.CustomApp.Status.NotFound.Format", label, customAppPath);
            return;
        }

        if (AppServices.Platform is null)
        {
            var message = Loc.Instance["Common.MsgBox.PlatformServiceUnavailable.Text"];
            if (owner is not null)
            {
                await MessageDialog.ShowAsync(owner, message, label, MessageDialogIcon.Error, false);
            }

            SetStatus(message, StatusLevel.Error);
            return;
        }

        try
        {
            // The file path is passed as the single argument to the configured program.
            AppServices.Platform.LaunchExternalProcess(customAppPath, new[] { filePath });
            SetStatusLoc("MainWindow.CustomApp.Status.Opened.Format", label, Path.GetFileName(filePath));
        }
        catch (Exception ex)
        {
            // Launch failures are reported, shown in a dialog when possible and written to the
            // status bar; they are not rethrown.
            ErrorReporter.Report(ex, "LaunchCustomApp", $"app={customAppPath} file={filePath}");
            var message = string.Format(Loc.Instance["MsgBox.Main.CustomAppLaunchFailed.Format"], label, ex.Message);
            if (owner is not null)
            {
                await MessageDialog.ShowAsync(owner, message, label, MessageDialogIcon.Error, false);
            }

            SetStatusLocLevel(StatusLevel.Error, "MainWindow.CustomApp.Status.LaunchFailed.Format", label, ex.Message);
        }
    }
}
