/*
 * Turns the outcome of a replace run into updates of the main file list and of the pattern rows in
 * the string-set window. GoNext validates the extension field, builds a StringSetViewModel whose
 * completion callbacks call ApplyReplaceResult or ApplyReplaceResultAsync and then
 * WriteBackLastReplaceMatched, and opens that window. Both apply paths look rows up by path
 * without regard to case, push each file result into its row through ApplyOneFileResult, and
 * finish in ApplyReplaceResultTail. That tail requests dynamic columns, may drop rows that had no
 * hit, and writes a status summary. Settings are read by blocking best-effort loaders that fall
 * back to fixed defaults when reading fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using Avalonia.Threading;
using GarbeNex.App.Localization;
using GarbeNex.App.Views;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Settings;
using GarbeNex.Core.Validation;

namespace GarbeNex.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>非同期置換反映（高速化 B）に渡す、事前に実施した再判定結果。</summary>
    private readonly record struct PrecomputedRedetect(
        (string Encoding, string CrLf, bool EncodingWarning, EncodingLabelOrigin EncodingOrigin) Redetect,
        FileJudgementSnapshot? Judgement);

    /// <summary>
    /// Also true on an empty list, because All over no elements is true; a single row with a null
    /// or empty BackupTime makes it false.
    /// </summary>
    public bool AllFilesHaveBackup => Files.All(f => !string.IsNullOrEmpty(f.BackupTime));

    [RelayCommand]
    private void OpenHelp()
    {
        // When Platform is null the call is skipped and nothing opens.
        AppServices.Platform?.OpenUrl(HelpUrls.Files);
    }

    [RelayCommand]
    private void GoBack()
    {
        // 起動はページ 1 固定、戻るで前ページへ遷移することは、もう存在しない。
    }

    /// <summary>拡張子入力欄を検証し、成功時は正規化した値を書き戻す（検証本体は <see cref="ExtensionValidator"/> が行う）。</summary>
    private ExtensionValidationResult ValidateAndNormalizeExtension()
    {
        // Validation runs on the current FilePattern. On success the normalized form is written
        // back only when it differs, so an unchanged value raises no property change.
        var validation = ExtensionValidator.ValidateExtensionInput(FilePattern);
        if (validation.Success && validation.NormalizedInput != FilePattern)
        {
            FilePattern = validation.NormalizedInput;
        }
        // On failure the field keeps what the user typed, and callers rely on ErrorMessage being
        // set whenever Success is false.
        return validation;
    }

    /// <summary>拡張子入力欄の検証エラーをステータスバーとモーダルダイアログで知らせる。</summary>
    private async Task ShowExtensionErrorAsync(Window? owner, ExtensionValidationResult result, string title)
    {
        // ステータスバーにも同じメッセージを表示する。
        SetStatus(result.ErrorMessage!, StatusLevel.Warning);
        // With no owner window the warning appears only in the status bar.
        if (owner != null)
        {
            await MessageDialog.ShowAsync(owner, result.ErrorMessage!, title, MessageDialogIcon.Warning);
        }
    }

    /// <summary>ドラッグ&ドロップ時に拡張子入力欄を検証する。失敗時はエラーを表示して false を返す。</summary>
    internal async Task<bool> ValidateExtensionForDropAsync(Window? owner)
    {
        // A successful check may already have rewritten FilePattern to its normalized form before
        // the drop goes on.
        var validation = ValidateAndNormalizeExtension();
        if (validation.Success) return true;
        await ShowExtensionErrorAsync(owner, validation, Loc.Instance["MainWindow.DragDrop.Title.Text"]);
        return false;
    }

    /// <summary>
    /// 選択中ファイルに対するメニュー項目の表示用集約フラグ。
    /// 一覧に 1 件以上のファイルがあり、かつ <see cref="SelectedFile"/> があるとき true。
    /// </summary>
    public bool ShouldShowSelectionRequiredMenuItems => Files.Count > 0 && SelectedFile != null;

    /// <summary>バックアップが消失している行のバックアップ時刻タグをクリアする。</summary>
    internal static int ClearBackupTimeForMissingBackups(IEnumerable<FileItemViewModel> files)
    {
        // Returns how many tags were cleared; for example, three tagged rows where one backup file
        // is gone give 1.
        var cleared = 0;
        foreach (var file in files)
        {
            // Rows with no tag or no path are skipped, so BackupExists is only asked about rows
            // that claim a backup.
            if (string.IsNullOrEmpty(file.BackupTime)) continue;
            if (string.IsNullOrEmpty(file.FilePath)) continue;
            if (BackupService.BackupExists(file.FilePath)) continue;
            file.BackupTime = string.Empty;
            cleared++;
        }
        return cleared;
    }

    [RelayCommand]
    private void GoNext()
    {

        // Passing null first clears the binary preview before any window change.
        RequestBinaryPreview?.Invoke(null);
        var extensionValidation = ValidateAndNormalizeExtension();
        if (!extensionValidation.Success)
        {
            // The main window comes from the classic desktop lifetime; under any other lifetime it
            // is null and the error shows only in the status bar.
            var messageWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            ShowExtensionErrorAsync(messageWindow, extensionValidation, Loc.Instance["StringSet.PatternValidation.Title.NextStep"]);
            return;
        }

        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // The target paths are computed once here and handed to the new view model; the reset
        // callback receives its own path list later.
        var targetFilePaths = EnumerateReplaceTargetPaths();
        var ssVm = new StringSetViewModel(targetFilePaths, isMacroLauncher: false)
        {
            ResetForReplaceCallback = (targetPaths) => ResetFileListForReplace(targetPaths),
            SettingsChangedCallback = RefreshAllFileJudgementsAfterSettingsChanged,
        };
        // 置換結果の反映と最終置換結果の書き戻しを同期的に行う。
        ssVm.ReplaceCompletedCallbackWithCancel = (result, patterns, savedToDisk, wasCancelled) =>
        {
            // Each callback updates the list rows first and then writes the pattern hit state back
            // to the string-set rows.
            ApplyReplaceResult(result, patterns, savedToDisk, wasCancelled);
            WriteBackLastReplaceMatched(ssVm, result, patterns, savedToDisk);
        };
        // 重い同期処理中でもエンコード／改行／判定・列を反映できるよう非同期ハンドラを提供し、反映後に最終置換結果を書き戻す。
        ssVm.ReplaceCompletedCallbackWithCancelAsync = async (result, patterns, savedToDisk, wasCancelled, progress) =>
        {
            // Awaiting here makes the write-back wait until every row has been updated.
            await ApplyReplaceResultAsync(result, patterns, savedToDisk, wasCancelled, progress);
            WriteBackLastReplaceMatched(ssVm, result, patterns, savedToDisk);
        };
        // 非キャンセル経路用（同期処理を wasCancelled=false で呼ぶ）
        ssVm.ReplaceCompletedCallback = (result, patterns, savedToDisk) =>
        {
            ApplyReplaceResult(result, patterns, savedToDisk);
            WriteBackLastReplaceMatched(ssVm, result, patterns, savedToDisk);
        };
        // テストが置換完了後のコンテキスト列を自動検証できるよう、最後に作った StringSetViewModel を公開。
        LastCreatedStringSetVmForTest = ssVm;
        // 対象ファイルにバイナリがあればエンティティ変換UIを有効に、そうでなければ隠す。
        ssVm.HasBinaryUpstreamFile = ComputeHasBinaryUpstreamFile();
        // 開く直前に消失バックアップの時刻タグを掃除し、結果タブ表示も消失状態を反映させる。
        ClearBackupTimeForMissingBackups(Files);
        // The flag is read after ClearBackupTimeForMissingBackups, so a row whose backup vanished
        // already counts as not backed up.
        ssVm.AllFilesBackedUp = AllFilesHaveBackup;
        var ssWindow = new Views.StringSetWindow
        {
            DataContext = ssVm
        };
        // With an owner the helper hides it and shows the new window; without one the window is
        // shown on its own.
        if (owner != null)
            Views.WindowTransitionHelper.HideOwnerAndShow(owner, ssWindow);
        else
            ssWindow.Show();
    }


    /// <summary>
    /// 置換実行の対象ファイルだけ一覧行の結果をクリアして判定を「判定前」に戻す。
    /// 対象外のファイルはそのまま残す。該当ファイルが無ければ何もしない。
    /// </summary>
    /// <param name="targetFilePaths">置換実行の対象ファイルのパス（<see cref="TargetFileSetService.GetTargetFileSet"/> と同じ集合）。</param>
    public void ResetFileListForReplace(IReadOnlyList<string>? targetFilePaths)
    {
        // A null or empty list returns without touching any row.
        if (targetFilePaths == null || targetFilePaths.Count == 0)
        {
            return;
        }

        // Case-insensitive map; if two rows share a path, the later row wins.
        var byPath = new Dictionary<string, FileItemViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!string.IsNullOrEmpty(f.FilePath))
            {
                byPath[f.FilePath] = f;
            }
        }
        foreach (var path in targetFilePaths)
        {
            // Target paths that are not in the list are ignored.
            if (!byPath.TryGetValue(path, out var item))
            {
                continue;
            }
            // Results, state, encoding, origin and error detail are reset here; CrLf,
            // EncodingWarning and StateWarningDetail keep their values.
            item.PerPatternResults.Clear();
            item.State = FileItemState.Before;
            // 判定結果系も判定前に戻す。
            item.Encoding       = string.Empty;
            item.EncodingOrigin = default;
            item.StateErrorDetail = string.Empty;
        }
    }

    /// <summary>
    /// 置換結果を一覧の各行に反映し、結果の一覧統計（<see cref="SetStatus"/>）を表示する。
    /// </summary>
    public void ApplyReplaceResult(GarbeNex.Core.Engine.ReplaceResult? result,
        IReadOnlyList<PatternEntry> patterns, bool savedToDisk, bool wasCancelled = false)
    {
        // A null result changes no row and leaves _pendingPreviewRefresh as it was.
        if (result == null)
        {
            return;
        }

        // 置換後は文脈列を再計算する。プレビューは再判定完了後のときだけ更新。
        _pendingPreviewRefresh = true;

        // File results whose path no longer has a row, for example after rows were removed, are
        // skipped.
        var byPath = BuildFilesByPathMap();
        foreach (var fileResult in result.FileResults)
        {
            // Passing null for the precomputed value makes ApplyOneFileResult read the file again
            // for each row.
            if (byPath.TryGetValue(fileResult.FilePath, out var item))
                ApplyOneFileResult(item, fileResult, patterns, savedToDisk, null);
        }
        ApplyReplaceResultTail(result, byPath, patterns, savedToDisk, wasCancelled);
    }

    /// <summary>
    /// <see cref="ApplyReplaceResult"/> と同じ反映を、一定件数ごとに
    /// <see cref="DispatcherPriority.Background"/> で UI スレッドを解放しながら行う非同期版。
    /// </summary>
    /// <param name="result">置換結果（null なら何もしない）。</param>
    /// <param name="patterns">使用したパターン一覧。</param>
    /// <param name="savedToDisk">ディスクに保存したか。</param>
    /// <param name="wasCancelled">キャンセル経路か。</param>
    /// <param name="progress">進捗（反映済み件数 / 合計）を通知するコールバック（null 可）。</param>
    public async Task ApplyReplaceResultAsync(GarbeNex.Core.Engine.ReplaceResult? result,
        IReadOnlyList<PatternEntry> patterns, bool savedToDisk, bool wasCancelled = false,
        Action<int, int>? progress = null)
    {
        if (result == null)
        {
            return;
        }

        // 置換後は文脈列を再計算する。プレビューは再判定完了後のときだけ更新。
        _pendingPreviewRefresh = true;

        var byPath = BuildFilesByPathMap();
        // Example of the chunk size: 100 files give (100+39)/40 = 3, so the loop yields after
        // every 3; 10 files give 1; 50000 give 1250, which is capped at 1000. With 0 files the
        // chunk is 0, but the loop never runs, so there is no division by zero.
        var total = result.FileResults.Count;
        // 件数に応じて 1 回あたりの反映件数を決める（上限 1000 件）。
        var chunk = total <= 0 ? 0 : Math.Max(1, Math.Min(1000, (total + 39) / 40));
        // chunk 件ごとに UI スレッドを解放し、反映中も描画と操作が止まらないようにする。
        for (int i = 0; i < total; i++)
        {
            var fileResult = result.FileResults[i];
            var item = byPath.GetValueOrDefault(fileResult.FilePath);
            if (item != null)
                ApplyOneFileResult(item, fileResult, patterns, savedToDisk, null);
            // Progress is reported after every file, including files that have no row.
            progress?.Invoke(i + 1, total);
            // There is no yield after the last file, so the tail runs at once.
            if ((i + 1) % chunk == 0 && i + 1 < total)
            {
                // Awaiting an empty callback at Background priority lets pending input and
                // rendering run before the loop continues.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            }
        }
        ApplyReplaceResultTail(result, byPath, patterns, savedToDisk, wasCancelled);
    }

    /// <summary>1 件分の判定を事前計算する。失敗時は null。</summary>
    private static PrecomputedRedetect? PrecomputeRedetect(GarbeNex.Core.Engine.FileReplaceResult fileResult, bool hadLabelBefore)
    {
        // Any exception returns null, and the caller then falls back to detecting again inside
        // ApplyOneFileResult.
        try
        {
            // 事前計算済みの detectionResult を使って判定を行う。
            var detectionResult = DetectFileKindAndLabel(fileResult.FilePath, needLabel: true);
            var redetect = (Encoding: detectionResult.encoding, CrLf: detectionResult.lineEnding, EncodingWarning: detectionResult.warning, EncodingOrigin: detectionResult.origin);
            FileJudgementSnapshot? judgement = null;
            // No judgement is computed for hidden or code-page-unknown files, because
            // ApplyOneFileResult returns early for them and never reads it.
            if (!fileResult.HiddenFileSkipped && !fileResult.CodePageUnknown)
            {
                // If the row had a label before or detection found an encoding, the existing
                // detection result is reused; otherwise the judgement is computed from scratch
                // with hadLabel false.
                var useEncodeFreeRead = hadLabelBefore || !string.IsNullOrEmpty(redetect.Encoding);
                judgement = useEncodeFreeRead
                    ? ComputeFileJudgementFromDetection(fileResult.FilePath, hadLabel: true, detectionResult)
                    : ComputeFileJudgement(fileResult.FilePath, hadLabel: false);
            }
            return new PrecomputedRedetect(redetect, judgement);
        }
        catch { return null; }
    }

    /// <summary>ファイルパス → FileItemViewModel の辞書を作る（大量ファイル時の線形検索を避ける）。</summary>
    private Dictionary<string, FileItemViewModel> BuildFilesByPathMap()
    {
        // Built the same way as the map in ResetFileListForReplace; rows without a path are left
        // out and a duplicate path keeps the last row.
        var byPath = new Dictionary<string, FileItemViewModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Files)
        {
            if (!string.IsNullOrEmpty(f.FilePath)) byPath[f.FilePath] = f;
        }
        return byPath;
    }

    /// <summary>置換エンジンの 1 ファイル分の結果を一覧行へ反映する。</summary>
    /// <param name="item">対象ファイルの FileItemViewModel</param>
    /// <param name="fileResult">置換エンジンの結果（FileReplaceResult）</param>
    /// <param name="patterns">使用したパターン一覧</param>
    /// <param name="savedToDisk">ディスクに保存したか</param>
    /// <param name="pre">事前に実施した再判定結果。null ならここで再判定する。</param>
    private void ApplyOneFileResult(FileItemViewModel item, GarbeNex.Core.Engine.FileReplaceResult fileResult,
        IReadOnlyList<PatternEntry> patterns, bool savedToDisk, PrecomputedRedetect? pre)
    {
        // Uses the precomputed tuple when given, or else reads the file. An empty encoding leaves
        // Encoding, EncodingOrigin and EncodingWarning unchanged, and an empty line ending leaves
        // CrLf unchanged.
        void ApplyRedetect()
        {
            var (encoding, crLf, encodingWarning, encodingOrigin) =
                pre?.Redetect ?? RedetectFileEncodingAndLineEnding(fileResult.FilePath);
            if (!string.IsNullOrEmpty(encoding))
            {
                item.Encoding = encoding;
                item.EncodingOrigin = encodingOrigin;
            }
            if (!string.IsNullOrEmpty(crLf))
            {
                item.CrLf = crLf;
            }
            if (!string.IsNullOrEmpty(encoding))
            {
                item.EncodingWarning = encodingWarning;
            }
        }

        // Hidden files get no result columns, and neither the judgement nor the preview is
        // refreshed for them.
        if (fileResult.HiddenFileSkipped)
        {
            item.PerPatternResults.Clear();
            item.State = FileItemState.ReplacementHiddenSkipped;
            ApplyRedetect();
            return;
        }

        // A single column is shown with PatternIndex 1 whatever the pattern count, with the first
        // pattern's comment, or an empty comment when there are no patterns.
        if (fileResult.CodePageUnknown)
        {
            item.PerPatternResults.Clear();
            item.PerPatternResults.Add(new ReplaceColumnResult
            {
                PatternIndex = 1,
                ReplaceCount = 0,
                DisplayText = ResolveReplaceColumnText(ReplaceColumnOutcome.CodePageUnknown, 0),
                Outcome = ReplaceColumnOutcome.CodePageUnknown,
                PatternComment = patterns.Count <= 0 ? string.Empty : patterns[0].Comment ?? string.Empty,
            });
            item.State = FileItemState.CodePageUnknown;
            ApplyRedetect();
            return;
        }

        item.PerPatternResults.Clear();
        // Example: with 5 per-pattern counts and BinaryPatternCount 2, the first 3 columns show
        // code page unknown and the rest are built normally. Math.Max keeps the value from going
        // below 0.
        var skippedTextPatternCount = fileResult.TextSkippedCpUnknown
            ? Math.Max(0, fileResult.PerPatternCounts.Count - fileResult.BinaryPatternCount)
            : 0;
        for (var i = 0; i < patterns.Count; i++)
        {
            // When the engine returned fewer counts than there are patterns, the extra columns get
            // 0.
            var count = i < fileResult.PerPatternCounts.Count ? fileResult.PerPatternCounts[i] : 0;
            string displayText;
            ReplaceColumnOutcome outcome;
            if (fileResult.TextSkippedCpUnknown && i < skippedTextPatternCount)
            {
                displayText = Loc.Instance["FileItem.State.CodePageUnknown.Text"];
                outcome = ReplaceColumnOutcome.CodePageUnknown;
            }
            else
            {
                // If the engine gave no changed flag for this index, a change is inferred from
                // count > 0, and hasChangedFlag tells BuildPatternColumnResult which case applies.
                var hasChangedFlag = i < fileResult.PerPatternChanged.Count;
                var changed = hasChangedFlag ? fileResult.PerPatternChanged[i] : count > 0;
                (displayText, outcome) = BuildPatternColumnResult(count, changed, fileResult, savedToDisk, hasChangedFlag);
            }
            item.PerPatternResults.Add(new ReplaceColumnResult
            {
                PatternIndex = i + 1,
                ReplaceCount = count,
                DisplayText = displayText,
                Outcome = outcome,
                PatternComment = patterns[i].Comment ?? string.Empty,
            });
        }
        // The state is computed only after all columns are added, because DetermineFileItemState
        // reads them.
        item.State = DetermineFileItemState(fileResult, savedToDisk, item.PerPatternResults);
        var isError = item.State is FileItemState.ReplacementError or FileItemState.ReplacementBinaryError;
        // Error detail is set only for the two error states; an empty engine message becomes a
        // fixed unknown-error text chosen by UI locale.
        item.StateErrorDetail = isError
            ? (string.IsNullOrEmpty(fileResult.ErrorMessage)
                ? GarbeNex.Core.Localization.UiLocaleHelper.Pick("(原因不明のエラー)", "(Unknown error)")
                : fileResult.ErrorMessage)
            : string.Empty;
        item.StateWarningDetail = fileResult.Warning ?? string.Empty;
        ApplyRedetect();
        // A precomputed judgement is applied directly; otherwise RedetectEditTarget works it out
        // from the file.
        if (pre?.Judgement is { } judgement)
            ApplyFileJudgement(item, judgement);
        else
            RedetectEditTarget(item);
        // The preview refresh comes last so that it sees the new state and encoding.
        RefreshPreviewIfSelected(item);
    }

    /// <summary>
    /// 置換後の動的列の要求、置換なしファイルの削除、結果の一覧統計の表示。
    /// 同期・非同期両版から呼ばれる。
    /// </summary>
    private void ApplyReplaceResultTail(GarbeNex.Core.Engine.ReplaceResult result,
        Dictionary<string, FileItemViewModel> byPath,
        IReadOnlyList<PatternEntry> patterns, bool savedToDisk, bool wasCancelled)
    {
        _ = AppServices.SettingsRepository?.GetType().Name; // リポジトリ有無だけ確認（適応は下の Load）
        // Defaults to true when the settings cannot be read.
        var showSubstitutionDetails = LoadShowSubstitutionDetailsBestEffort();
        RequestDynamicColumns(patterns, showSubstitutionDetails);

        // キャンセル時は一覧を触らない。
        if (!wasCancelled && LoadRemoveNoReplacementFilesBestEffort())
        {
            // 選択されていて、置換が 1 つも当たらなかったファイルを一覧から削除する。
            var toRemove = Files.Where(f => f.IsSelected && (f.State == FileItemState.ReplacementNoTarget || f.State == FileItemState.ReplacementBinaryNoTarget)).ToList();
            // This block runs only when the run was not cancelled and the removal setting is on;
            // it removes only selected rows with no hit in text or binary.
            if (toRemove.Count > 0)
            {
                // Checked before removal, because a removed row can no longer be found in Files
                // afterwards.
                var removedSelected = SelectedFile != null && toRemove.Contains(SelectedFile);
                foreach (var f in toRemove) Files.Remove(f);
                // 削除後、残っているファイル No. を 1 からの連番に振り直す
                for (var i = 0; i < Files.Count; i++) Files[i].No = i + 1;
                // Clears the selection so that SelectedFile never points at a row that has left
                // the list.
                if (removedSelected) SelectedFile = null;
                // 件数ラベルを新しい件数に応じた警告文に書き換える
                UpdateLargeListWarning();
                // The count adds up across runs until TakePendingNoReplacementMessage reads it and
                // resets it.
                var removedCount = toRemove.Count;
                // 削除件数はまとめて後でダイアログ表示する。
                _pendingNoReplacementRemovedCount += removedCount;
            }
        }

        // A cancelled run leaves the status bar unchanged.
        if (!wasCancelled)
        {
            // Each result with a row counts at most once: the error category first, then the
            // warning category, then any non-empty warning detail as a warning.
            var errorCount = 0;
            var warningCount = 0;
            foreach (var fileResult in result.FileResults)
            {
                if (byPath.TryGetValue(fileResult.FilePath, out var item))
                {
                    var category = FileItemStateToBrushConverter.CategoryKey(item.State);
                    if (category == "ModernColorStateError")
                        errorCount++;
                    else if (category == "ModernColorStateWarning")
                        warningCount++;
                    else if (!string.IsNullOrEmpty(item.StateWarningDetail))
                        warningCount++;
                }
            }
            var loc = Loc.Instance;
            // Line breaks in the localized message become spaces so it fits on one status line.
            var mainMessage = (savedToDisk ? loc["BeginningWindow.Completion.SuccessWithSave.Text"] : loc["BeginningWindow.Completion.SuccessNoSave.Text"])
                .Replace("\n", " ");
            var parts = new List<string>();
            if (errorCount > 0) parts.Add(string.Format(loc["MainWindow.ReplaceComplete.ErrorCount.Format"], errorCount).Trim());
            if (warningCount > 0) parts.Add(string.Format(loc["MainWindow.ReplaceComplete.WarnCount.Format"], warningCount).Trim());
            // For example, 2 errors and 1 warning add both counts joined by " / ", and the level
            // is Error because errors take precedence over warnings.
            var suffix = parts.Count > 0 ? " " + string.Join(" / ", parts) : string.Empty;
            SetStatus(mainMessage + suffix, errorCount > 0 ? StatusLevel.Error : (warningCount > 0 ? StatusLevel.Warning : StatusLevel.Normal));
        }
    }

    /// <summary>除外フォルダー設定に登録された有効なフォルダーを正規化して取得する。</summary>
    static IReadOnlyList<string> LoadExclusionFoldersBestEffort()
    {
        // Blocks on LoadAsync through Task.Run; a missing repository or any failure gives an empty
        // list, and only enabled, non-blank paths are normalized.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return Array.Empty<string>();
            var folders = Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult().Exclusion.Folders;
            return NormalizeExclusionFolders(
                folders.Where(f => f.IsEnabled && !string.IsNullOrWhiteSpace(f.Path)).Select(f => f.Path).ToArray());
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>除外ファイル設定に登録された有効なパターンを取得する（メイン画面のファイル一覧除外用）。</summary>
    static IReadOnlyList<string> LoadExclusionFilePatternsBestEffort()
    {
        // Same loading pattern; enabled, non-blank patterns are returned as stored, and any
        // failure gives an empty list.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return Array.Empty<string>();
            var files = Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult().Exclusion.Files;
            return files.Where(f => f.IsEnabled && !string.IsNullOrWhiteSpace(f.Pattern)).Select(f => f.Pattern).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>置換結果（置換前後の文脈）列を表示するかの設定値を取得する。取得できなければ true。</summary>
    static bool LoadShowSubstitutionDetailsBestEffort()
    {
        // Falls back to true when there is no repository or loading throws.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return true;
            var settings = Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();
            return settings.General.ShowSubstitutionDetails;
        }
        catch { return true; }
    }

    /// <summary>置換完了後に「置換なしのファイルを削除する」設定値を取得する。</summary>
    static bool LoadRemoveNoReplacementFilesBestEffort()
    {
        // Falls back to false, so rows are never removed when the setting cannot be read.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return false;
            var settings = Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();
            return settings.General.RemoveNoReplacementFiles;
        }
        catch { return false; }
    }

    /// <summary>
    /// 置換なしで削除したファイルの合計件数があれば、ダイアログ用のタイトルと本文を返して件数をリセットする。
    /// 削除が無ければ null。
    /// </summary>
    internal (string Title, string Body)? TakePendingNoReplacementMessage()
    {
        // Zero or a negative count returns null and leaves the counter unchanged.
        if (_pendingNoReplacementRemovedCount <= 0)
        {
            return null;
        }

        // Reading and then resetting means each batch of removals is reported only once.
        var removedCount = _pendingNoReplacementRemovedCount;
        _pendingNoReplacementRemovedCount = 0;
        return (Loc.Instance["MsgBox.Main.RemoveNoReplacement.Title.Text"],
            string.Format(Loc.Instance["MsgBox.Main.RemoveNoReplacement.Body.Format"], removedCount));
    }

    /// <summary>
    /// 最終置換でパターン行が当たったかを文字列セットの各行へ書き戻し、その状態を記録する。
    /// </summary>
    internal void WriteBackLastReplaceMatched(
        StringSetViewModel? ssVm,
        GarbeNex.Core.Engine.ReplaceResult? result,
        IReadOnlyList<PatternEntry>? patterns,
        bool savedToDisk)
    {
        // With no view model, neither the rows nor AppServices.LastReplaceMatch change.
        if (ssVm == null)
        {
            return;
        }

        // When the setting is off, every row and the global record are cleared even if a result
        // exists.
        if (!LoadColorUnmatchedPatternRowsBestEffort())
        {
            // 色付けが無効なら、各行の状態と記録をクリアする。
            foreach (var r in ssVm.Patterns) r.LastReplaceHit = false;
            AppServices.LastReplaceMatch = null;
            return;
        }

        // An empty pattern list keeps the earlier hit state and record as they were.
        if (patterns == null || patterns.Count == 0)
        {
            return;
        }

        var n = patterns.Count;
        // A pattern position is a hit if any file counted at least one replacement there; for
        // example, counts [0,2] and [1,0] mark both positions. Counts beyond the pattern count are
        // ignored.
        var hitByPatternIndex = new bool[n];
        if (result?.FileResults != null)
        {
            foreach (var fr in result.FileResults)
            {
                var counts = fr.PerPatternCounts;
                var limit = Math.Min(n, counts.Count);
                for (var i = 0; i < limit; i++)
                {
                    if (counts[i] > 0)
                    {
                        hitByPatternIndex[i] = true;
                    }
                }
            }
        }

        // 実行対象外の行は当たり状態をクリアし、実行した行だけ新しい状態にする。
        foreach (var r in ssVm.Patterns)
        {
            // Rows not run lose their hit mark but keep LastReplaceWasSaved.
            if (!r.Run) r.LastReplaceHit = false;
        }

        // Rows are matched by No rather than by position, because patterns and ssVm.Patterns may
        // differ in order and length; a duplicate No keeps the last row.
        var byNo = new Dictionary<int, PatternEntryViewModel>();
        foreach (var r in ssVm.Patterns) byNo[r.No] = r;
        for (var i = 0; i < n; i++)
        {
            // Patterns with no matching row, or whose row is not set to run, are skipped.
            if (!byNo.TryGetValue(patterns[i].No, out var vm) || !vm.Run) continue;
            vm.LastReplaceHit = hitByPatternIndex[i];
            vm.LastReplaceWasSaved = savedToDisk;
        }

        // 最後の置換結果の各行の状態と照合用シグネチャを記録する。
        var signatureByNo = new Dictionary<int, (bool Hit, bool Saved, string Signature)>();
        // The signature is recorded for every row, including rows that were not run.
        foreach (var r in ssVm.Patterns)
        {
            signatureByNo[r.No] = (r.LastReplaceHit, r.LastReplaceWasSaved, r.ComputeMatchSignature());
        }
        AppServices.LastReplaceMatch = new(ssVm.SelectedTextListFile, signatureByNo);
    }

    /// <summary>置換で当たらなかったパターン行を色付けするかの設定値を取得する。</summary>
    static bool LoadColorUnmatchedPatternRowsBestEffort()
    {
        // Falls back to false, which makes the write-back clear all hit marks.
        try
        {
            var repo = AppServices.SettingsRepository;
            if (repo is null) return false;
            var settings = Task.Run(async () => await repo.LoadAsync()).GetAwaiter().GetResult();
            return settings.General.ColorUnmatchedPatternRows;
        }
        catch { return false; }
    }

    /// <summary>
    /// 置換結果の動的列の再構築を要求する。
    /// 引数は使用したパターン一覧と、置換結果（置換前後の文脈）列を表示するか。
    /// </summary>
    public event Action<IReadOnlyList<PatternEntry>, bool>? DynamicColumnsRequested;
}
