/*
 * Handles editing of the pattern grid: it turns option checkbox changes into the selected row's
 * SearchOpt, SubstOpt or Search string, applies recipes, and adds, duplicates, deletes, moves and
 * type-changes rows. It also copies and pastes rows as CSV through the clipboard, imports and
 * exports CSV files, and loads Search, Subst or Test text from files. The shared state is Patterns
 * and SelectedPattern. Commands that change rows call PushUndoSnapshot first, then make the edit,
 * then call RenumberPatterns so that every No equals its position plus one, and then reselect a
 * row. The checkbox handlers rebuild the option string from the checkboxes and then re-add the
 * parts that no checkbox represents.
 */
using System.ComponentModel;
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.App.Views;
using GarbeNex.Core.Constants;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    /// <summary>選択行のサーチオプションチェック変更 → `SearchOpt` 文字列へ合成
    /// （旧 <c>SearchOptToCheckBox</c> の逆方向）。</summary>
    private void OnSearchOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsChecked changes matter, and there must be a selected row to write into; other
        // property notifications from the option items are ignored.
        if (e.PropertyName != nameof(OptionItemViewModel.IsChecked) || SelectedPattern == null)
            return;

        // 「[ECMAScript]」と「[ﾋﾟﾘｵﾄﾞ変更]」は排他：
        // 一方が ON になったとき、相方が ON なら OFF に戻す。
        if (!_applyingExclusiveSearchOption
            && sender is OptionItemViewModel clickedItem
            && clickedItem.IsChecked)
        {
            // Only these two tags form an exclusive pair; any other tag gives null and skips the
            // partner search.
            string? partnerTag = clickedItem.Tag switch
            {
                "[ﾋﾟﾘｵﾄﾞ変更]" => "[ECMAScript]",
                "[ECMAScript]" => "[ﾋﾟﾘｵﾄﾞ変更]",
                _ => null,
            };

            if (partnerTag != null)
            {
                OptionItemViewModel? partner = null;
                // The partner is looked up by tag each time, so the pairing holds whatever order
                // SearchOptions lists its items in.
                foreach (var check in SearchOptions)
                    if (check.Tag == partnerTag) { partner = check; break; }

                if (partner != null && partner.IsChecked)
                {
                    // Clearing the partner raises IsChecked again and re-enters this handler; the
                    // flag makes that inner call return before rebuilding, so SearchOpt is rebuilt
                    // once, by this outer call, with both final states.
                    _applyingExclusiveSearchOption = true;
                    try
                    {
                        partner.IsChecked = false;
                    }
                    finally
                    {
                        // The finally resets the flag even if a handler throws, otherwise every
                        // later checkbox change would be ignored.
                        _applyingExclusiveSearchOption = false;
                    }
                }
            }
        }

        // 相方の解除で再入したときは再構築しない（外側の呼出で再構築する）。
        if (_applyingExclusiveSearchOption) return;

        // エンコーディング・Grep 出力モード・構文カラーはチェックボックスから組めないため退避し、
        // チェックボックス状態から再構築したあとで再付加する。
        int? encoding = PatternOptionTagHelper.ExtractCodePage(SelectedPattern.SearchOpt);
        // The Grep output mode is read only for Grep rows; other types keep null, so no mode tag
        // is re-added for them.
        GrepOutputMode? grepMode = SelectedPattern.Type == PatternType.Grep
            ? GrepOutputModeTags.Parse(SelectedPattern.SearchOpt) : null;
        string? syntaxLang = SyntaxColorTags.Parse(SelectedPattern.SearchOpt);

        // The rebuild has to start from the checkboxes because they are the current truth; the
        // values extracted above are taken from the old string before it is overwritten.
        string newOpt = PatternOptionTagHelper.BuildOptString(SearchOptions);

        // [16進数入力] を含む場合はエンコーディングを再付加しない
        if (newOpt.Contains("[16進数入力]", StringComparison.Ordinal))
            SelectedPattern.SearchOpt = newOpt;
        else
            SelectedPattern.SearchOpt = encoding.HasValue
                ? PatternOptionTagHelper.SetCodePage(newOpt, encoding.Value)
                : newOpt;
        // Grep 出力モードはビルダ文字列に含まれないため再付加する
        if (grepMode.HasValue)
            SelectedPattern.SearchOpt = GrepOutputModeTags.SetMode(SelectedPattern.SearchOpt, grepMode.Value);
        // 構文カラーもビルダ文字列に含まれないため再付加する
        if (!string.IsNullOrEmpty(syntaxLang))
            SelectedPattern.SearchOpt = SyntaxColorTags.SetLanguage(SelectedPattern.SearchOpt, syntaxLang);

        // The grid row is refreshed after all re-additions so that it shows the final string and
        // not an intermediate one.
        RefreshSelectedPatternInGrid();
    }

    // ---------------------------------------------------------------
    // SAKURA パターン一覧（保存済み Recipe）
    // ---------------------------------------------------------------

    /// <summary>Recipe を <see cref="SelectedPattern"/> へ反映（未選択なら何もしない）。</summary>
    internal void ApplyRecipeToSelectedPattern(RecipeApplication app)
    {
        // Without a selected row a recipe has nowhere to go, and the checkboxes are left as they
        // are.
        if (SelectedPattern == null) return;
        // Recipe の OFF 指定を先に切る
        foreach (string tag in app.OptionTagsOff)
        {
            foreach (OptionItemViewModel it in SearchOptions)
            {
                // Only the first item with a matching tag is changed; a tag that matches no item
                // is skipped without error.
                if (it.Tag == tag) { it.IsChecked = false; break; }
            }
        }
        foreach (string tag in app.OptionTagsOn)
        {
            foreach (OptionItemViewModel it in SearchOptions)
            {
                if (it.Tag == tag) { it.IsChecked = true; break; }
            }
        }
        // A null SubstAutoCrlf means the recipe says nothing about this option, so the user's
        // current check state stays.
        if (app.SubstAutoCrlf.HasValue)
        {
            foreach (OptionItemViewModel it in SubstOptions)
            {
                // The tag is compared by exact string, so it has to match the item's Tag character
                // for character.
                if (it.Tag == "[改行合せ]") { it.IsChecked = app.SubstAutoCrlf.Value; break; }
            }
        }

        // Search is always replaced, even when the recipe's Search is empty.
        SelectedPattern.Search = app.Search;
        if (app.Subst != null)
            SelectedPattern.Subst = app.Subst;  // Recipe が Subst を与えない場合、ユーザの Subst を維持する

        // The GrepMode enum value is stored as its integer index.
        if (app.GrepMode.HasValue)
            SelectedPattern.GrepOutputModeIndex = (int)app.GrepMode.Value;

        RefreshSelectedPatternInGrid();
        SetStatusLoc("Status.StringSet.RecipeApplied.Text");
    }

    /// <summary>選択行の Subst オプションチェック変更 → <c>SubstOpt</c> へ（エンコード部分は保持）。</summary>
    private void OnSubstOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Same guard as on the search side: only IsChecked changes with a selected row continue.
        if (e.PropertyName != nameof(OptionItemViewModel.IsChecked) || SelectedPattern == null)
            return;

        // サーチ側と同様：[16進数入力] を含む場合はエンコーディングを再付加しない
        int? encoding = PatternOptionTagHelper.ExtractCodePage(SelectedPattern.SubstOpt);
        // SubstOpt is rebuilt from the checkboxes only; unlike SearchOpt, it re-adds the code page
        // and no other tag.
        string newOpt = PatternOptionTagHelper.BuildOptString(SubstOptions);
        if (newOpt.Contains("[16進数入力]", StringComparison.Ordinal))
            SelectedPattern.SubstOpt = newOpt;
        else
            SelectedPattern.SubstOpt = encoding.HasValue
                ? PatternOptionTagHelper.SetCodePage(newOpt, encoding.Value)
                : newOpt;
        RefreshSelectedPatternInGrid();
    }

    /// <summary>強調オプション変更 → Type==Enhance 行のサーチ文字列を再構築</summary>
    private void OnEnhanceOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any other property change from an enhance option is ignored.
        if (e.PropertyName != nameof(OptionItemViewModel.IsChecked))
            return;

        // For rows of any other type the enhance checkboxes do not touch Search at all.
        if (SelectedPattern?.Type == PatternType.Enhance)
        {
            // For Enhance rows Search holds the built option string, which replaces whatever was
            // typed.
            SelectedPattern.Search = PatternOptionTagHelper.BuildOptString(EnhanceOptions);
            RefreshSelectedPatternInGrid();
        }
    }

    // ---------------------------------------------------------------
    // No 列との同期（ObservableCollection の CollectionChanged を直接購読するより、
    // 明示呼出のほうが行入替えの順序が読みやすい）
    // ---------------------------------------------------------------

    private void RenumberPatterns()
    {
        // No is one-based, so the row at index 0 gets No 1.
        for (int i = 0; i < Patterns.Count; i++)
            Patterns[i].No = i + 1;
    }

    [RelayCommand]
    private void AddPattern()
    {
        PushUndoSnapshot();
        // No is set here only as a starting value; RenumberPatterns below overwrites it once the
        // row is in its real position.
        var newRow = new PatternEntryViewModel
        {
            No = Patterns.Count + 1,
            Run = true,
            Type = PatternType.Normal,
        };
        // 選択行の構文カラー言語を引き継ぐ
        string? syntaxLang = SelectedPattern?.SyntaxColorLanguage;
        // Only a non-empty language is copied, so a row added with nothing selected keeps its
        // default.
        if (!string.IsNullOrEmpty(syntaxLang))
            newRow.SyntaxColorLanguage = syntaxLang;
        // With no selection the row goes at the end; otherwise directly below the selected row,
        // for example at index 3 when index 2 is selected.
        int insertIndex = SelectedPattern == null
            ? Patterns.Count
            : Patterns.IndexOf(SelectedPattern) + 1;
        Patterns.Insert(insertIndex, newRow);
        RenumberPatterns();
        SelectedPattern = newRow;
    }

    [RelayCommand]
    private void DuplicatePattern()
    {
        // Duplicating needs a source row, so without a selection nothing is done and no undo
        // snapshot is taken.
        if (SelectedPattern == null) return;
        PushUndoSnapshot();
        // A round trip through ToEntry and FromEntry makes a new row object, so editing the copy
        // does not edit the original row object.
        var copy = PatternEntryViewModel.FromEntry(SelectedPattern.ToEntry());
        int idx = Patterns.IndexOf(SelectedPattern);
        // The copy goes directly below its source row and becomes the selection.
        Patterns.Insert(idx + 1, copy);
        RenumberPatterns();
        SelectedPattern = copy;
        SetStatusLoc("Status.StringSet.PatternRowDuplicated.Text");
    }

    [RelayCommand]
    private async Task DeletePattern()
    {
        // Delete works only on the selected row.
        if (SelectedPattern == null) return;
        // The grid must keep at least one row, so deleting the last one is refused with a warning
        // and a status message.
        if (Patterns.Count <= 1)
        {
            // 最後の 1 行は削除できない旨を警告
            if (RequestWarnAsync != null)
                await RequestWarnAsync(Loc.Instance["StringSet.MsgBox.CannotDeleteAllRows.Text"]);
            SetStatusLoc("Status.StringSet.CannotDeleteLastRow.Text");
            return;
        }
        // The confirmation is asked only when ConfirmOnClear is on and a confirmation callback is
        // set; otherwise the row is deleted at once.
        if (ConfirmOnClear && RequestConfirm != null)
        {
            if (!await RequestConfirm(Loc.Instance["StringSet.Confirm.DeleteSelectedRows.Text"]))
                return;
        }
        // The snapshot is taken only after the user has confirmed, so a cancelled delete adds no
        // undo step.
        PushUndoSnapshot();
        // The index is read before removal so that the row now at that position can be selected
        // afterwards.
        int idx = Patterns.IndexOf(SelectedPattern);
        Patterns.Remove(SelectedPattern);
        RenumberPatterns();
        // The index is clamped to the new last index: deleting index 4 of 5 rows leaves 4 rows,
        // and Math.Min(4, 3) selects the new last row at index 3.
        SelectedPattern = Patterns.Count > 0
            ? Patterns[Math.Min(idx, Patterns.Count - 1)]
            : null;
        SetStatusLoc("Status.StringSet.PatternRowDeleted.Text");
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedPattern == null) return;
        // IndexOf gives -1 for a row not in the list, and that case is stopped by the check below
        // together with the top row.
        int idx = Patterns.IndexOf(SelectedPattern);
        if (idx <= 0) return;
        // The snapshot is taken only once the move is certain, so a move that is stopped at the
        // edge adds no undo step.
        PushUndoSnapshot();
        var item = SelectedPattern;
        // The row is moved by RemoveAt and Insert, and SelectedPattern is set again afterwards so
        // that the selection follows the moved row.
        Patterns.RemoveAt(idx);
        Patterns.Insert(idx - 1, item);
        SelectedPattern = item;
        RenumberPatterns();
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedPattern == null) return;
        int idx = Patterns.IndexOf(SelectedPattern);
        // Both a missing row (-1) and the last row are refused; for 5 rows, index 4 cannot move
        // down.
        if (idx < 0 || idx >= Patterns.Count - 1) return;
        PushUndoSnapshot();
        var item = SelectedPattern;
        Patterns.RemoveAt(idx);
        Patterns.Insert(idx + 1, item);
        SelectedPattern = item;
        RenumberPatterns();
    }

    /// <summary>
    /// 選択行を CSV としてシステムクリップボードへ書込む。
    /// </summary>
    [RelayCommand]
    private async Task CopyPatternToBuffer()
    {
        if (SelectedPattern == null) return;
        // Without a clipboard callback nothing is serialized; only a status message tells the user
        // that the clipboard is not connected.
        if (RequestSetClipboardText == null)
        {
            SetStatusLoc("Status.Common.ClipboardNotWired.Text");
            return;
        }
        var entry = SelectedPattern.ToEntry();
        // A single-row CSV is written with a header line, so pasting it back works through the
        // same parser.
        string csv = PatternCsvSerializer.Serialize(new[] { entry }, lineEnding: null, includeHeader: true);
        await RequestSetClipboardText(csv);
        // The tab warning comes after the clipboard write and does not stop it; it only tells the
        // user when a field contains a tab character.
        if (ContainsTabInPatternFields(entry) && RequestWarnAsync != null)
            await RequestWarnAsync(Loc.Instance["StringSet.MsgBox.WarnTabInClipboard.Text"]);
        SetStatusLoc("Status.StringSet.PatternCopied.Text");
    }

    /// <summary>パターンのいずれかのフィールドにタブ文字が含まれるか（クリップボード書込後の警告用）。</summary>
    private static bool ContainsTabInPatternFields(PatternEntry entry) =>
        (entry.Comment?.Contains('\t') ?? false)
        || (entry.Search?.Contains('\t') ?? false)
        || (entry.Subst?.Contains('\t') ?? false)
        || (entry.SearchOpt?.Contains('\t') ?? false)
        || (entry.SubstOpt?.Contains('\t') ?? false);

    /// <summary>クリップボード CSV で選択行から順に上書きする（行が足りなければ末尾に追加）。</summary>
    [RelayCommand]
    private async Task PasteUpdate()
    {
        // Overwriting starts at the selected row, so there must be one.
        if (SelectedPattern == null) return;
        if (RequestGetClipboardText == null)
        {
            SetStatusLoc("Status.Common.ClipboardNotWired.Text");
            return;
        }
        string? clip = await RequestGetClipboardText();
        // Blank or whitespace-only clipboard text is reported as empty and is not parsed.
        if (string.IsNullOrWhiteSpace(clip))
        {
            SetStatusLoc("Status.Common.ClipboardEmpty.Text");
            return;
        }
        try
        {
            // 既定コードページで CSV を解析する
            var parsed = PatternCsvSerializer.Parse(clip, AppServices.DefaultCodePage);
            // When parsing yields no rows, nothing is changed and no undo snapshot is taken.
            if (parsed.Count == 0)
            {
                SetStatusLoc("Status.Common.ClipboardNoValidCsv.Text");
                return;
            }
            PushUndoSnapshot();
            int start = Patterns.IndexOf(SelectedPattern);
            for (int i = 0; i < parsed.Count; i++)
            {
                var vm = PatternEntryViewModel.FromEntry(parsed[i]);
                // Rows are overwritten from the selected row downward; for 5 rows, selected index
                // 2 and 4 parsed rows, indexes 2 to 4 are replaced and the fourth parsed row is
                // appended as index 5.
                int target = start + i;
                if (target < Patterns.Count)
                    Patterns[target] = vm;
                else
                    Patterns.Add(vm);
            }
            RenumberPatterns();
            // The last written row is selected: Math.Min(2 + 4 - 1, 6 - 1) gives index 5 in the
            // example above.
            SelectedPattern = Patterns[Math.Min(start + parsed.Count - 1, Patterns.Count - 1)];
            SetStatusLoc("Status.StringSet.PatternOverwritten.Text");
        }
        catch (Exception ex)
        {
            // A parse or insert failure is reported and shown in the status bar instead of being
            // thrown out of the command.
            ErrorReporter.Report(ex, "PasteUpdate");
            SetStatusLoc("StringSet.Status.ClipboardPasteError.Format", ex.Message);
        }
    }

    /// <summary>クリップボード CSV を選択行の次に挿入する。</summary>
    [RelayCommand]
    private async Task PasteInsert()
    {
        // Unlike PasteUpdate, this command works with no selection; the rows are then appended at
        // the end.
        if (RequestGetClipboardText == null)
        {
            SetStatusLoc("Status.Common.ClipboardNotWired.Text");
            return;
        }
        string? clip = await RequestGetClipboardText();
        if (string.IsNullOrWhiteSpace(clip))
        {
            SetStatusLoc("Status.Common.ClipboardEmpty.Text");
            return;
        }
        try
        {
            var parsed = PatternCsvSerializer.Parse(clip, AppServices.DefaultCodePage);
            if (parsed.Count == 0)
            {
                SetStatusLoc("Status.Common.ClipboardNoValidCsv.Text");
                return;
            }
            // The snapshot is taken only after the clipboard has parsed to at least one row.
            PushUndoSnapshot();
            int insert = SelectedPattern == null
                ? Patterns.Count
                : Patterns.IndexOf(SelectedPattern) + 1;
            // All view models are built before any insert, so an exception in FromEntry leaves
            // Patterns unchanged.
            var added = parsed.Select(PatternEntryViewModel.FromEntry).ToList();
            for (int i = 0; i < added.Count; i++)
                Patterns.Insert(insert + i, added[i]);
            RenumberPatterns();
            // The last inserted row becomes the selection.
            SelectedPattern = added.LastOrDefault();
            SetStatusLoc("Status.StringSet.ClipboardPasteInserted.Format", parsed.Count);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, "PasteInsert");
            SetStatusLoc("StringSet.Status.ClipboardPasteError.Format", ex.Message);
        }
    }

    /// <summary>全パターンを CSV 形式でコピー</summary>
    [RelayCommand]
    private async Task CopyAllPatterns()
    {
        // An empty grid is reported as having nothing to copy before the clipboard callback is
        // checked.
        if (Patterns.Count == 0)
        {
            SetStatusLoc("StringSet.Status.NoCopyTarget.Text");
            return;
        }
        if (RequestSetClipboardText == null)
        {
            SetStatusLoc("Status.Common.ClipboardNotWired.Text");
            return;
        }
        var entries = Patterns.Select(p => p.ToEntry()).ToList();
        string csv = PatternCsvSerializer.Serialize(entries, lineEnding: null, includeHeader: true);
        await RequestSetClipboardText(csv);
        // As with single-row copy, the tab warning appears once if any row has a tab in any field,
        // after the data is already on the clipboard.
        if (entries.Any(ContainsTabInPatternFields) && RequestWarnAsync != null)
            await RequestWarnAsync(Loc.Instance["StringSet.MsgBox.WarnTabInClipboard.Text"]);
        SetStatusLoc("Status.StringSet.AllPatternsCopied.Format", Patterns.Count);
    }

    // ---------------------------------------------------------------
    // Type 変更。種別をまたぐ変更で Search/Subst を消す場合は先に確認する。
    // ---------------------------------------------------------------

    [RelayCommand]
    private Task SetTypeNormal() => ChangeTypeWithConfirmAsync(PatternType.Normal);

    [RelayCommand]
    private Task SetTypeWildcard() => ChangeTypeWithConfirmAsync(PatternType.Wildcard);

    [RelayCommand]
    private Task SetTypeRegex() => ChangeTypeWithConfirmAsync(PatternType.Regex);

    [RelayCommand]
    private Task SetTypeEnhance() => ChangeTypeWithConfirmAsync(PatternType.Enhance);

    [RelayCommand]
    private Task SetTypeBinary() => ChangeTypeWithConfirmAsync(PatternType.Binary);

    [RelayCommand]
    private Task SetTypeGrep() => ChangeTypeWithConfirmAsync(PatternType.Grep);

    /// <summary>
    /// Shared body of the six type commands; it returns early when no row is selected or the type
    /// does not change.
    /// </summary>
    private async Task ChangeTypeWithConfirmAsync(PatternType newType)
    {
        if (SelectedPattern == null) return;
        var oldType = SelectedPattern.Type;
        if (oldType == newType) return;

        // Normal, Wildcard and Regex can switch among each other and keep their text; leaving
        // Enhance, Binary or Grep always clears Search and Subst, even when they are already
        // empty.
        bool needsClearSearchSubst = false;
        switch (oldType)
        {
            case PatternType.Normal:
            case PatternType.Wildcard:
            case PatternType.Regex:
                // エンハンス / バイナリ / Grep へ変える場合、入力済みの Search/Subst は消す
                if ((!string.IsNullOrEmpty(SelectedPattern.Search) || !string.IsNullOrEmpty(SelectedPattern.Subst))
                    && (newType == PatternType.Binary || newType == PatternType.Enhance || newType == PatternType.Grep))
                    needsClearSearchSubst = true;
                break;
            case PatternType.Enhance:
                if (newType != PatternType.Enhance) needsClearSearchSubst = true;
                break;
            case PatternType.Binary:
                if (newType != PatternType.Binary) needsClearSearchSubst = true;
                break;
            case PatternType.Grep:
                if (newType != PatternType.Grep) needsClearSearchSubst = true;
                break;
        }

        if (needsClearSearchSubst)
        {
            // 表示中の StringSetWindow をオーナーにしたモーダル確認
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // The first visible StringSetWindow owns the dialog; if there is none, or the
                // lifetime is not a classic desktop one, no question is asked and the text is
                // cleared anyway.
                var owner = lifetime.Windows.OfType<StringSetWindow>().FirstOrDefault(w => w.IsVisible);
                if (owner != null)
                {
                    bool ok = await MessageDialog.ConfirmAsync(owner,
                        Loc.Instance["StringSet.Confirm.ChangePatternType.Body.Text"],
                        Loc.Instance["StringSet.Confirm.ChangePatternType.Title.Text"]);
                    // Cancelling leaves the row fully untouched, both the type and the text.
                    if (!ok) return;
                }
            }
            SelectedPattern.Search = "";
            SelectedPattern.Subst = "";
        }

        // The type is set after the possible clearing, so a cancelled confirmation never leaves a
        // half-changed row.
        SelectedPattern.Type = newType;
        // Grep mode tags are removed only when leaving Grep; SearchOpt is kept for every other
        // change.
        if (oldType == PatternType.Grep && newType != PatternType.Grep)
            // Grep 以外では意味を持たない出力モードタグを除去する
            SelectedPattern.SearchOpt = GrepOutputModeTags.StripModeTags(SelectedPattern.SearchOpt);

        // 同じ行を取り除いて同じ位置へ再挿入し、グリッドの行表示を更新させる
        int idx = Patterns.IndexOf(SelectedPattern);
        // An index of -1 means the row is no longer in Patterns, and then the refresh step is
        // skipped.
        if (idx >= 0)
        {
            var item = SelectedPattern;
            Patterns.RemoveAt(idx);
            Patterns.Insert(idx, item);
            SelectedPattern = item;
        }

        // The status text looks up the localized radio label whose key is built from the enum
        // name, for example StringSetWindow.RadioTypeRegex.Content.
        SetStatusLoc("Status.StringSet.PatternTypeChanged.Format", Loc.Instance[$"StringSetWindow.RadioType{newType}.Content"]);
    }

    /// <summary>
    /// Builds the default file name for a save dialog from the selected text list name plus the
    /// extension, for example list and .csv giving list.csv, and otherwise uses the localized
    /// fallback name.
    /// </summary>
    private string GetExportDefaultFileName(string extension, string fallbackLocKey)
    {
        if (!string.IsNullOrWhiteSpace(SelectedTextListFile))
            return SelectedTextListFile + extension;
        return Loc.Instance[fallbackLocKey];
    }

    [RelayCommand]
    private async Task ImportPatternsCsv()
    {
        if (RequestOpenCsvFile == null)
        {
            SetStatusLoc("Status.Common.CsvPickerNotWired.Text");
            return;
        }
        // A null path means the picker was cancelled, which ends the command quietly.
        string? path = await RequestOpenCsvFile();
        if (path == null) return;

        try
        {
            // 既定コードページを手掛かりにファイルをデコードし、判定したコードページを表示に使う
            byte[] data = await File.ReadAllBytesAsync(path);
            // The code page returned by TryReadText is the one reported in the status text, while
            // parsing is still given the default code page.
            var (content, codePage) = EncodingFallbackHelper.TryReadText(data, AppServices.DefaultCodePage);
            var parsed = PatternCsvSerializer.Parse(content, AppServices.DefaultCodePage);
            if (parsed.Count == 0)
            {
                SetStatusLoc("Status.StringSet.CsvNoPatterns.Format", path);
                return;
            }
            PushUndoSnapshot();
            // Imported rows are inserted below the selection, or at the end when nothing is
            // selected, the same way as PasteInsert.
            int insert = SelectedPattern == null
                ? Patterns.Count
                : Patterns.IndexOf(SelectedPattern) + 1;
            var added = parsed.Select(PatternEntryViewModel.FromEntry).ToList();
            for (int i = 0; i < added.Count; i++)
                Patterns.Insert(insert + i, added[i]);
            RenumberPatterns();
            SelectedPattern = added.LastOrDefault();
            SetStatusLoc("Status.StringSet.CsvImported.Format",
                parsed.Count, codePage);
        }
        catch (Exception ex)
        {
            // The path goes with the error report so that the file that failed can be identified.
            ErrorReporter.Report(ex, "ImportPatternsCsv", path);
            SetStatusLoc("StringSet.Status.CsvImportError.Format", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportPatternsCsv()
    {
        if (RequestSaveCsvFile == null)
        {
            SetStatusLoc("Status.Common.CsvPickerNotWired.Text");
            return;
        }
        // A cancelled save dialog returns null and nothing is written.
        string? path = await RequestSaveCsvFile(GetExportDefaultFileName(".csv", "StringSet.SaveDialog.PatternListDefault.Csv"));
        if (path == null) return;

        try
        {
            // All rows are exported in grid order, with a header line.
            var entries = Patterns.Select(p => p.ToEntry()).ToList();
            string csv = PatternCsvSerializer.Serialize(entries, lineEnding: null, includeHeader: true);
            // UTF-8 の場合は BOM 設定に従い、それ以外は GetEncodingSafe を用いる
            var encoding = AppServices.DefaultCodePage == 65001
                ? new UTF8Encoding(AppServices.DefaultCodePageWithBom)
                : EncodingFallbackHelper.GetEncodingSafe(AppServices.DefaultCodePage);
            // The code page shown in the status text is the configured default, which is also the
            // encoding the file was written with.
            await File.WriteAllTextAsync(path, csv, encoding);
            SetStatusLoc("Status.StringSet.CsvExported.Format",
                Patterns.Count, AppServices.DefaultCodePage);
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, "ExportPatternsCsv", path);
            SetStatusLoc("StringSet.Status.CsvExportError.Format", ex.Message);
        }
    }

    [RelayCommand]
    private async Task LoadSearchFromFile()
    {
        // The path is remembered only after LoadFileAsync returns without an exception, so a
        // failed load keeps the earlier reload target.
        string? path = await PickTextFile();
        if (path == null) return;
        await LoadFileAsync(path, "Search");
        _lastSearchFilePath = path;
    }

    [RelayCommand]
    private async Task ReloadSearch()
    {
        // Reload does nothing until a Search file has been loaded at least once.
        if (_lastSearchFilePath != null)
            await LoadFileAsync(_lastSearchFilePath, "Search");
    }

    [RelayCommand]
    private async Task LoadSubstFromFile()
    {
        // Same pattern as the Search loader, with its own remembered path for the Subst target.
        string? path = await PickTextFile();
        if (path == null) return;
        await LoadFileAsync(path, "Subst");
        _lastSubstFilePath = path;
    }

    [RelayCommand]
    private async Task ReloadSubst()
    {
        // Reload does nothing until a Subst file has been loaded at least once.
        if (_lastSubstFilePath != null)
            await LoadFileAsync(_lastSubstFilePath, "Subst");
    }

    [RelayCommand]
    private async Task LoadTestFromFile()
    {
        // Same pattern as the other loaders, with its own remembered path for the Test target.
        string? path = await PickTextFile();
        if (path == null) return;
        await LoadFileAsync(path, "Test");
        _lastTestFilePath = path;
    }

    [RelayCommand]
    private async Task ReloadTest()
    {
        // Reload does nothing until a Test file has been loaded at least once.
        if (_lastTestFilePath != null)
            await LoadFileAsync(_lastTestFilePath, "Test");
    }
}
