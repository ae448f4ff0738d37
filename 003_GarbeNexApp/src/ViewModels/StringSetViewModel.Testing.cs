/*
 * Drives the test area of the string-set editor: it loads files into the search text, the
 * substitute text or the test input, runs the selected pattern or every enabled pattern against
 * the test input, and shows or opens the result. Both run commands validate their patterns first
 * and stop with a dialog if validation fails. Text patterns go through a context built per pattern
 * and the engine's text replace. Binary patterns are encoded to bytes, replaced, and decoded again
 * with the same encoding. Results go to TestOutput, and the diff source is either marked as a
 * replace result or invalidated. OpenTestResult writes TestOutput, plus TestInput for the compare
 * view, to temp files in a resolved encoding and hands them to a built-in window, an external app
 * or a custom launcher.
 */
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels.Helpers;
using GarbeNex.App.Views;
using GarbeNex.Core.Engine;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Validation;
using ModelPatternType = GarbeNex.Core.Models.PatternType;

namespace GarbeNex.App.ViewModels;

public sealed partial class StringSetViewModel : ObservableObject
{
    /// <summary>
    /// Returns null when no open-file handler is attached, so a missing handler looks the same to
    /// the caller as a dialog that returned null.
    /// </summary>
    private async Task<string?> PickTextFile() =>
        RequestOpenTextFile != null ? await RequestOpenTextFile() : null;

    /// <summary>
    /// Reads the file on a worker thread, then stores its text by target. Any target other than
    /// Search, Subst or Test still reads the file and reports it loaded, but stores nothing.
    /// Failures are reported and shown in the status line instead of being thrown.
    /// </summary>
    public async Task LoadFileAsync(string path, string target)
    {
        try
        {
            // Read once here on the calling thread and captured by the background lambda, so the
            // read uses the settings in force when the load began.
            var encSettings = AppServices.EncodingSettingsSnapshot;
            var result = await Task.Run(() =>
                FileReader.ReadWithSettings(path, encSettings));
            // For Search and Subst the remembered path is updated even when no pattern is selected
            // and the text is therefore dropped.
            switch (target)
            {
                case "Search":
                    if (SelectedPattern != null) SelectedPattern.Search = result.Text;
                    _lastSearchFilePath = path;
                    break;
                case "Subst":
                    if (SelectedPattern != null) SelectedPattern.Subst = result.Text;
                    _lastSubstFilePath = path;
                    break;
                case "Test":
                    TestInput = result.Text;
                    _lastTestFilePath = path;
                    break;
            }
            SetStatusLoc("Status.StringSet.FileLoaded.Format", Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // The target is appended to the context string so that reports from the three targets
            // can be told apart.
            ErrorReporter.Report(ex, "LoadFileAsync-" + target, path);
            SetStatusLoc("Status.StringSet.FileLoadError.Format", ex.Message);
        }
    }

    // ==================== テスト置換系 ====================

    [RelayCommand]
    private void RunTest_EditPattern()
    {
        if (SelectedPattern == null)
        {
            SetStatusLoc("Status.StringSet.SelectPatternForTest.Text");
            return;
        }
        // IndexOf is zero-based, so adding 1 gives the 1-based row number the validator reports
        // back; for example, the third row in the list gives 3.
        int patternNo = Patterns.IndexOf(SelectedPattern) + 1;

        // Only the selected pattern is validated, paired with its row number so that an error can
        // point at it in the sidebar.
        var validation = PatternValidator.ValidatePatternsForRun(
            new[] { SelectedPattern.ToEntry() }, new[] { patternNo });
        if (!validation.Success)
        {
            // The dialog is not awaited, so the command returns while the message box may still be
            // open; false means no heading is put before the row message.
            _ = ShowPatternValidationErrorAsync(validation,
                Loc.Instance["StringSet.PatternValidation.Title.EditPattern"], false);
            return;
        }

        try
        {
            string output;
            bool changed;
            int replaceCount;
            string? error;
            // Binary patterns bypass the text engine: the test input is converted to bytes with
            // the selected binary test encoding, replaced, and decoded back.
            if (SelectedPattern.Type == ModelPatternType.Binary)
            {
                (output, changed, replaceCount, error) =
                    ExecuteBinaryReplace(SelectedPattern, TestInput);
            }
            else
            {
                // The line ending is fixed from the test input only when this pattern has the auto
                // CRLF option; otherwise None is passed to the builder.
                LineEndingHelper.LineEndingKind overrideEol =
                    ReplaceContextBuilder.HasAutoCrlfOpt(SelectedPattern)
                        ? LineEndingHelper.DetectDominantForAutoCrlf(TestInput)
                        : LineEndingHelper.LineEndingKind.None;
                var ctx = ReplaceContextBuilder.Build(SelectedPattern, TestInput, overrideEol);
                var r = _engine.ReplaceText(ctx, SelectedPattern.Type);
                output = r.Output;
                changed = r.Changed;
                replaceCount = r.ReplaceCount;
                error = r.ErrorMessage;
            }

            // An error takes precedence over any output: the failure message replaces the output,
            // and the diff source is invalidated so the message is not treated as a replace
            // result.
            if (error != null)
            {
                TestOutput = string.Format(
                    Loc.Instance["StringSet.TestOutput.ReplaceFailed.Format"], error);
                SetStatusLoc("Status.StringSet.ReplaceErrorOccurred.Text");
                InvalidateTestDiffSource();
                return;
            }

            // Changed being false means nothing was replaced, and TestOutput gets a localized
            // no-change note instead of the unchanged text.
            if (!changed)
            {
                TestOutput = Loc.Instance["StringSet.TestOutput.NoChange.Text"];
                SetStatusLoc("Status.StringSet.NoMatchToReplace.Text");
                InvalidateTestDiffSource();
            }
            else
            {
                // Only this branch marks TestOutput as a real replace result; every other exit
                // invalidates the diff source.
                TestOutput = output;
                SetStatusLoc("Status.StringSet.ReplaceSucceeded.Format", replaceCount);
                MarkTestOutputAsReplaceResult();
            }
        }
        catch (Exception ex)
        {
            // Unexpected exceptions from building the context or running either engine path end up
            // here and are turned into a message in TestOutput.
            ErrorReporter.Report(ex, "RunTest_EditPattern");
            TestOutput = string.Format(
                Loc.Instance["StringSet.TestOutput.UnexpectedError.Format"], ex.Message);
            SetStatusLoc("Status.Common.UnexpectedError.Text");
            InvalidateTestDiffSource();
        }
    }

    /// <summary>
    /// Chains every enabled pattern in list order, each step reading the previous step's output.
    /// The chain stops at the first pattern that fails and shows only that pattern's error.
    /// </summary>
    [RelayCommand]
    private void RunTest_AllPattern()
    {
        // The Run flag selects the patterns; disabled ones are skipped both in validation and in
        // the chain.
        var enabledPatterns = Patterns.Where(p => p.Run).ToList();
        if (enabledPatterns.Count == 0)
        {
            SetStatusLoc("Status.StringSet.NoPatternToRun.Text");
            return;
        }

        // 検証は実行前に行い、エラーの場所表示とステータス表示も先に出しておく
        var validationEntries = new List<PatternEntry>();
        var validationRowNumbers = new List<int>();
        // Row numbers are positions in the full list, not in the filtered list, so errors point at
        // the right sidebar row; for example, with rows 1 and 3 enabled the numbers passed are 1
        // and 3.
        for (int pi = 0; pi < Patterns.Count; pi++)
        {
            if (Patterns[pi].Run)
            {
                validationEntries.Add(Patterns[pi].ToEntry());
                validationRowNumbers.Add(pi + 1);
            }
        }
        var validation = PatternValidator.ValidatePatternsForRun(validationEntries, validationRowNumbers);
        if (!validation.Success)
        {
            _ = ShowPatternValidationErrorAsync(validation,
                Loc.Instance["StringSet.PatternValidation.Title.AllPattern"], false);
            return;
        }

        try
        {
            // autoを含むパターンがあるときだけ、改行コードをテストテキストから確定して全パターンに渡す。
            bool anyAutoCrlf = enabledPatterns.Any(ReplaceContextBuilder.HasAutoCrlfOpt);
            // The line ending is detected once, from the original test text, and only if some
            // enabled pattern has the auto CRLF option. Every text pattern in the chain gets this
            // same value until an Enhance pattern causes it to be re-detected.
            LineEndingHelper.LineEndingKind autoCrlfEol = anyAutoCrlf
                ? LineEndingHelper.DetectDominantForAutoCrlf(TestInput)
                : LineEndingHelper.LineEndingKind.None;
            string result = TestInput;
            int totalRep = 0;
            foreach (var p in enabledPatterns)
            {
                // A binary step encodes the current intermediate text rather than the original
                // input, so its result depends on the patterns before it.
                if (p.Type == ModelPatternType.Binary)
                {
                    // The per-step Changed flag is discarded; whether anything changed overall is
                    // decided by comparing the final text with the input.
                    var (newResult, _, repl, err) = ExecuteBinaryReplace(p, result);
                    if (err != null)
                    {
                        TestOutput = string.Format(
                            Loc.Instance["StringSet.TestOutput.ReplaceFailed.Format"], err);
                        SetStatusLoc("Status.StringSet.ReplaceErrorOccurred.Text");
                        InvalidateTestDiffSource();
                        return;
                    }
                    result = newResult;
                    totalRep += repl;
                }
                else
                {
                    // The same detected line ending is passed to every text pattern in the chain,
                    // whatever that pattern's own options are.
                    var ctx = ReplaceContextBuilder.Build(p, result, autoCrlfEol);
                    var r = _engine.ReplaceText(ctx, p.Type);
                    if (r.HasError)
                    {
                        TestOutput = string.Format(
                            Loc.Instance["StringSet.TestOutput.ReplaceFailed.Format"], r.ErrorMessage!);
                        SetStatusLoc("Status.StringSet.ReplaceErrorOccurred.Text");
                        InvalidateTestDiffSource();
                        return;
                    }
                    result = r.Output;
                    totalRep += r.ReplaceCount;
                    // 行の一部を置換するパターンの後は、置換後のテキストから改行コードを再判定する。
                    if (anyAutoCrlf && p.Type == ModelPatternType.Enhance)
                    {
                        autoCrlfEol = LineEndingHelper.DetectDominantForAutoCrlf(result);
                    }
                }
            }
            // Change is judged by ordinal comparison of the final text with the input, not by
            // replace counts. Patterns that undo each other therefore report no change even when
            // totalRep is nonzero.
            if (result.Equals(TestInput, StringComparison.Ordinal))
            {
                TestOutput = Loc.Instance["StringSet.TestOutput.NoChange.Text"];
                SetStatusLoc("Status.StringSet.NoMatchToReplace.Text");
                InvalidateTestDiffSource();
            }
            else
            {
                TestOutput = result;
                // totalRep sums the replace counts of binary and text steps alike.
                SetStatusLoc("Status.StringSet.AllPatternsTestDone.Format", totalRep);
                MarkTestOutputAsReplaceResult();
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, "RunTest_AllPattern");
            TestOutput = string.Format(
                Loc.Instance["StringSet.TestOutput.UnexpectedError.Format"], ex.Message);
            SetStatusLoc("Status.Common.UnexpectedError.Text");
            InvalidateTestDiffSource();
        }
    }

    /// <summary>パターン設定値エラーをステータス表示に出し、エラーのある行をサイドバーで選択状態にしたうえで
    /// メッセージボックスを出す。<paramref name="fromGoNext"/>がtrueのときは行ごとのメッセージに見出し文を前置する。</summary>
    private async Task ShowPatternValidationErrorAsync(PatternValidationResult result, string title, bool fromGoNext)
    {
        var loc = Loc.Instance;
        // ErrorDetail is a localization key. Its text is used as a format string only when
        // ErrorArgs is non-empty; otherwise it is used as is.
        string detail = loc[result.ErrorDetail];
        if (result.ErrorArgs is { Length: > 0 })
            detail = string.Format(detail, result.ErrorArgs);
        SetStatusLocLevel(StatusLevel.Warning, "Status.StringSet.PatternListHasError.Text");
        // エラーのある行をサイドバーで選択状態にする（エラーの場所表示）。
        // 一覧全体のエラーは特定の行を指さないため選択しない。
        if (!result.IsWholeListError && result.RowNumber >= 1 && result.RowNumber <= Patterns.Count)
            SelectedPattern = Patterns[result.RowNumber - 1];
        // Whole-list errors show the detail alone. Row errors fill the row-message format, so row
        // 3 with detail D gives that format filled with 3 and D, and the heading is prepended only
        // when called from the go-next path.
        string message = result.IsWholeListError
            ? detail
            : (fromGoNext ? loc["StringSet.MsgBox.PatternListError.Text"] : "")
              + string.Format(loc["StringSet.PatternValidation.RowMessage.Format"], result.RowNumber, detail);
        // The owner is the first visible StringSetWindow. With none visible, or outside a classic
        // desktop lifetime, no dialog appears and only the status warning remains.
        var win = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            ? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<StringSetWindow>(desktop.Windows), w => w.IsVisible)
            : null;
        if (win != null)
            await MessageDialog.ShowAsync(win, message, title, MessageDialogIcon.Warning);
    }

    /// <summary>
    /// When the context cannot be built, returns the input text unchanged along with the exception
    /// message. Engine errors are passed through in the Error slot together with whatever output
    /// the engine returned.
    /// </summary>
    private (string Text, bool Changed, int ReplaceCount, string? Error) ExecuteBinaryReplace(
        PatternEntryViewModel p, string textInput)
    {
        // The code page comes from the selected binary test encoding label; when none can be
        // extracted, 65001 (UTF-8) is used.
        int cp = PatternOptionTagHelper.ExtractCodePageFromDisplayLabel(SelectedBinaryTestEncoding) ?? 65001;
        var encoding = System.Text.Encoding.GetEncoding(cp);
        byte[] inputBytes = encoding.GetBytes(textInput);

        BinaryReplaceContext ctx;
        try
        {
            ctx = BinaryReplaceContextFactory.Build(inputBytes, p.ToEntry(), 65001);
        }
        catch (ArgumentException ex)
        {
            // Only an ArgumentException from building the context becomes an error result; other
            // exceptions propagate to the calling command's catch.
            return (textInput, false, 0, ex.Message);
        }

        var r = _engine.ReplaceBinary(ctx);
        // Decoding uses the same encoding that produced the input bytes, so unchanged regions come
        // back as the text they were.
        string outputText = encoding.GetString(r.Output);
        return (outputText, r.Changed, r.ReplaceCount, r.ErrorMessage);
    }

    [RelayCommand]
    private async Task ClearTest()
    {
        // Confirmation is asked only when ConfirmOnClear is set and a handler exists; without a
        // handler the text is cleared with no prompt.
        if (ConfirmOnClear && RequestConfirm != null)
        {
            if (!await RequestConfirm(Loc.Instance["StringSet.Confirm.ClearTestText.Text"])) return;
        }
        TestInput = "";
        // Clearing the input means any earlier output no longer corresponds to it, so the diff
        // source is dropped.
        InvalidateTestDiffSource();
        SetStatusLoc("Status.StringSet.TestTextCleared.Text");
        RequestFocusEditor?.Invoke("Test");
    }

    [RelayCommand]
    private async Task ClearSearch()
    {
        // Without a selected pattern this returns with no status message; ClearSubst does the
        // same.
        if (SelectedPattern == null) return;
        if (ConfirmOnClear && RequestConfirm != null)
        {
            if (!await RequestConfirm(Loc.Instance["StringSet.Confirm.ClearSearchText.Text"])) return;
        }
        SelectedPattern.Search = "";
        SetStatusLoc("Status.StringSet.SearchCleared.Text");
        RequestFocusEditor?.Invoke("Search");
    }

    [RelayCommand]
    private async Task ClearSubst()
    {
        if (SelectedPattern == null) return;
        if (ConfirmOnClear && RequestConfirm != null)
        {
            if (!await RequestConfirm(Loc.Instance["StringSet.Confirm.ClearSubstText.Text"])) return;
        }
        SelectedPattern.Subst = "";
        SetStatusLoc("Status.StringSet.SubstCleared.Text");
        RequestFocusEditor?.Invoke("Subst");
    }

    // ==================== 補助 / アプリ連携系 ====================

    [RelayCommand]
    private void OpenSearchHojyo() => OpenAssistFor("Search");

    [RelayCommand]
    private void OpenSubstHojyo() => OpenAssistFor("Subst");

    /// <summary>
    /// Wildcard, regex and grep patterns get the meta assistant, whose recipes are applied through
    /// ApplyRecipeToSelectedPattern. Other pattern types get the plain assistant, whose paste
    /// writes into the Search or Subst text of whichever pattern is selected at the moment of the
    /// paste.
    /// </summary>
    private void OpenAssistFor(string target)
    {
        if (SelectedPattern == null)
        {
            SetStatusLoc("Status.StringSet.SelectTargetPattern.Text");
            return;
        }
        var owner = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<StringSetWindow>(d.Windows),
                w => w.IsVisible)
            : null;

        // Wildcard is tested before grep, and grep before regex, so a pattern with more than one
        // flag gets the first matching mode.
        if (SelectedPattern.IsWildcard || SelectedPattern.IsRegex || SelectedPattern.IsGrep)
        {
            bool isSubst = target == "Subst";
            var meta = AssistMetaViewModel.Create(
                SelectedPattern.IsWildcard
                    ? (isSubst ? AssistMetaViewModel.MetaMode.WildcardReplace : AssistMetaViewModel.MetaMode.WildcardSearch)
                    : SelectedPattern.IsGrep
                        ? (isSubst ? AssistMetaViewModel.MetaMode.GrepReplace : AssistMetaViewModel.MetaMode.GrepSearch)
                        : (isSubst ? AssistMetaViewModel.MetaMode.RegexReplace : AssistMetaViewModel.MetaMode.RegexSearch));
            meta.MonoFontFamily = MonoFontFamily;
            meta.RecipeApplyRequested += ApplyRecipeToSelectedPattern;
            var win = new AssistMetaWindow { DataContext = meta };
            // With an owner the window is shown modally through ShowDialog, which is not awaited,
            // so this method returns at once; without an owner it opens as a free window.
            if (owner != null)
                win.ShowDialog(owner);
            else
                win.Show();
        }
        else
        {
            var vm = new AssistViewModel();
            vm.MonoFontFamily = MonoFontFamily;
            vm.PasteButtonLabel = target == "Subst"
                ? Loc.Instance["Assist.PasteToSubst"]
                : Loc.Instance["Assist.PasteToSearch"];
            // The help prefix joins the basic binary format help and the search- or
            // replace-specific meta text, with a blank line between them.
            string binaryMetaText = target == "Subst"
                ? AssistViewModel.GetBinaryWildcardReplaceMetaText()
                : AssistViewModel.GetBinaryWildcardSearchMetaText();
            vm.BinaryWildcardHelpPrefix = AssistViewModel.GetBinaryBasicFormatHelpText() + "\n\n" + binaryMetaText;
            vm.PasteRequested += result =>
            {
                if (target == "Search") SelectedPattern.Search = result;
                else if (target == "Subst") SelectedPattern.Subst = result;
                SetStatusLoc("Status.StringSet.AssistPasted.Format",
                    target == "Search" ? Loc.Instance["Status.StringSet.AssistTarget.Search.Text"] : Loc.Instance["Status.StringSet.AssistTarget.Subst.Text"]);
            };
            var win = new AssistWindow { DataContext = vm };
            if (owner != null)
                win.ShowDialog(owner);
            else
                win.Show();
        }
    }

    [RelayCommand]
    private async Task OpenTestResult()
    {
        // Worked out first because it decides the file extension and whether a second temp file
        // holding the input is written.
        bool openAsCompare = SelectedOpenApp?.Kind == OpenAppKind.GarbeNexCompare;
        if (string.IsNullOrEmpty(TestOutput))
        {
            // テスト結果が空のときは開かずにその旨を通知する。
            SetStatusLoc("Status.StringSet.TestResultEmpty.Text");
            await ShowTestResultEmptyMessageAsync();
            return;
        }
        // META指示が解決できないときはBOM無しUTF-8にフォールバックして処理を続ける。
        int codePageToWrite = ResolveOpenCodePage(TestOutput, out bool metaFellBackToUtf8);
        if (metaFellBackToUtf8)
            SetStatusLoc("Status.StringSet.MetaTagFallbackUtf8.Text");
        // Whether a BOM is written follows the selected test encoding label, even when the code
        // page itself came from a meta tag.
        bool labelHasBom = EncodingCatalog.LabelHasBom(SelectedTestAnsEncoding);
        var folder = Path.GetTempPath();
        // A timestamp plus a GUID keeps names unique even when results are opened several times in
        // the same second; both files of one open share the same stamp.
        string stamp = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N");
        // Every non-compare target gets .html, so opening with the default app uses whatever app
        // is registered for HTML.
        string ext = openAsCompare ? ".txt" : ".html";
        var tempPath = Path.Combine(folder, $"GarbeNex6_TestResult_{stamp}{ext}");
        // 比較表示では左側（テストテキスト）も一時ファイルに書き出す。
        string? leftTempPath = openAsCompare
            ? Path.Combine(folder, $"GarbeNex6_TestInput_{stamp}.txt")
            : null;
        try
        {
            var encoding = ResolveEncodingForCodePage(codePageToWrite, withBom: labelHasBom);
            await File.WriteAllTextAsync(tempPath, TestOutput, encoding);
            // Each file is registered only after its own write succeeds.
            AppServices.TempFileRegistry.Register(tempPath!);
            if (leftTempPath != null)
            {
                await File.WriteAllTextAsync(leftTempPath, TestInput ?? string.Empty, encoding);
                AppServices.TempFileRegistry.Register(leftTempPath);
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, "OpenTestResult-Write", tempPath);
            SetStatusLoc("Status.StringSet.TempFileCreateFailed.Format", ex.Message);
            return;
        }
        // The platform check comes after writing, so the temp files exist even when nothing can
        // open them.
        if (AppServices.Platform == null)
        {
            SetStatusLoc("Status.Common.PlatformUnavailable.Text");
            return;
        }
        try
        {
            // The custom-app cases set no status here, and a null or unknown Kind reaches the
            // default case.
            switch (SelectedOpenApp?.Kind)
            {
                case OpenAppKind.GarbeNex:
                    OpenInBuiltinTextWindow(tempPath, codePageToWrite);
                    SetStatusLoc("Status.StringSet.OpenedInGarbeNex.Text");
                    break;
                case OpenAppKind.GarbeNexCompare:
                    OpenInBuiltinCompareWindow(leftTempPath!, tempPath);
                    SetStatusLoc("Status.StringSet.OpenedInGarbeNexCompare.Text");
                    break;
                case OpenAppKind.Notepad:
                    AppServices.Platform.OpenWithNotepad(tempPath);
                    SetStatusLoc("Status.StringSet.OpenedInNotepad.Text");
                    break;
                case OpenAppKind.Browser:
                    AppServices.Platform.OpenWithDefaultApp(tempPath);
                    SetStatusLoc("Status.StringSet.OpenedInBrowser.Text");
                    break;
                case OpenAppKind.CustomApp1:
                    await LaunchCustomAppForTestResultAsync(1, tempPath);
                    break;
                case OpenAppKind.CustomApp2:
                    await LaunchCustomAppForTestResultAsync(2, tempPath);
                    break;
                default:
                    SetStatusLoc("Status.StringSet.NoOpenAppSelected.Text");
                    break;
            }
        }
        catch (Exception ex)
        {
            ErrorReporter.Report(ex, "OpenTestResult-Launch", $"{SelectedOpenApp?.Kind} {tempPath}");
            SetStatusLoc("Status.StringSet.TestResultLaunchFailed.Format", ex.Message);
        }
    }

    /// <summary>「テスト結果表示」でテスト結果が空だったときの通知をMessageDialogで出す。</summary>
    private async Task ShowTestResultEmptyMessageAsync()
    {
        var win = Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OfType<StringSetWindow>(d.Windows),
                w => w.IsVisible)
            : null;
        // With no visible window, the only notice is the status message the caller already set.
        if (win == null) return;
        var loc = Loc.Instance;
        await MessageDialog.ShowAsync(win,
            loc["MsgBox.StringSet.TestResultEmpty.Text"],
            loc["MsgBox.StringSet.WarningTitle.Text"], MessageDialogIcon.Warning);
    }

    /// <summary>[テスト]ANSIの選択から、一時ファイルへの書き出しに使うコードページを求める。
    /// META指示選択時はテキスト中の&lt;meta charset&gt;から解決し、解決できなければBOM無しUTF-8(65001)にする。
    /// <paramref name="metaFellBackToUtf8"/>はそのフォールバックが起きたかどうかを呼出し元へ返す。
    /// それ以外は先頭の数字をコードページとして使い、無ければ65001。</summary>
    internal int ResolveOpenCodePage(string testText, out bool metaFellBackToUtf8)
    {
        metaFellBackToUtf8 = false;
        if (IsMetaTagSelection(SelectedTestAnsEncoding))
        {
            // テスト置換結果のテキストに埋め込まれているMETA指示から解決する。
            var m = Regex.Match(testText ?? string.Empty,
                @"<meta[^>]+charset\s*=\s*[""']?([^""'>\s/]+)",
                RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string charsetName = m.Groups[1].Value.Trim();
                // 代表的なcharset表記は共通層(EncodingDetector.MetaCharsetToCodePage)で解決する。
                int mapped = EncodingDetector.MetaCharsetToCodePage(charsetName);
                // A positive result from the shared mapper wins. Otherwise .NET's own name lookup
                // is tried, and any failure there falls through to the UTF-8 fallback.
                if (mapped > 0)
                    return mapped;
                try { return System.Text.Encoding.GetEncoding(charsetName).CodePage; }
                catch { /* 解決不能。下でUTF-8にフォールバック */ }
            }
            metaFellBackToUtf8 = true;
            return 65001;
        }
        if (!string.IsNullOrEmpty(SelectedTestAnsEncoding))
        {
            // Only the leading digits of the label are used, so a label starting with 932 yields
            // 932. A label without leading digits, or with too many to fit an int, yields 65001.
            var numMatch = Regex.Match(SelectedTestAnsEncoding, @"^(\d+)");
            if (numMatch.Success && int.TryParse(numMatch.Groups[1].Value, out int cp))
                return cp;
        }
        return 65001;
    }

    /// <summary>
    /// コードページから対応するEncodingオブジェクトを返す。
    /// 65001は withBom に従ってBOM有無を決めたUTF-8を返す。
    /// 1200/1201はリトル/ビッグエンディアンUTF-16（BOM付き）、12000/12001はリトル/ビッグエンディアンUTF-32（BOM付き）を明示的に生成する。
    /// それ以外は Encoding.GetEncoding で解決する。
    /// </summary>
    private static System.Text.Encoding ResolveEncodingForCodePage(int codePage, bool withBom = false)
    {
        // withBom affects only UTF-8. The UTF-16 and UTF-32 encodings always carry a BOM, and
        // other code pages get whatever GetEncoding returns.
        if (codePage == 65001)
            return new System.Text.UTF8Encoding(withBom);
        if (codePage == 1200)
            return new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true);
        if (codePage == 1201)
            return new System.Text.UnicodeEncoding(bigEndian: true, byteOrderMark: true);
        if (codePage == 12000)
            return new System.Text.UTF32Encoding(bigEndian: false, byteOrderMark: true);
        if (codePage == 12001)
            return new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: true);
        // An unsupported code page makes GetEncoding throw; in OpenTestResult this happens inside
        // the write try block and is reported as a temp-file failure.
        return System.Text.Encoding.GetEncoding(codePage);
    }

    /// <summary>メッセージをMessageDialogで表示する。表示先のウィンドウが無いか表示に失敗したときはステータスに出す。</summary>
    private async Task ShowMessageDialogAsync(string message, string title,
        MessageDialogIcon icon = MessageDialogIcon.Warning)
    {
        try
        {
            // Unlike the other owner lookups in this class, this one takes the first
            // StringSetWindow whether or not it is visible.
            var owner = Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                ? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<StringSetWindow>(d.Windows))
                : null;
            if (owner != null)
                await MessageDialog.ShowAsync(owner, message, title, icon);
            else
                SetStatusLoc("Status.Common.MessageWithStar.Format", message);
        }
        catch
        {
            // Any failure while showing the dialog falls back to the status line, so the message
            // still reaches the user.
            SetStatusLoc("Status.Common.MessageWithStar.Format", message);
        }
    }

    /// <summary>テスト結果の一時ファイルを組込みのテキストウィンドウで読み取り専用で開く。</summary>
    private void OpenInBuiltinTextWindow(string tempPath, int writtenCodePage)
    {
        TextViewModel? textVm = null;
        try
        {
            // コードページ指定時はそのコードページで、それ以外は自動判定で読み込む。
            var readResult = writtenCodePage > 0
                ? FileReader.ReadWithCodePage(tempPath, writtenCodePage)
                : FileReader.ReadAuto(tempPath);
            textVm = new TextViewModel();
            // Font settings are loaded synchronously by running LoadAsync on the thread pool and
            // blocking on the result, which keeps its continuations off the UI thread's context.
            // With no settings repository, null is passed.
            textVm.ApplyFontsSettings(System.Threading.Tasks.Task.Run(async () => AppServices.SettingsRepository is { } r ? await r.LoadAsync() : null).GetAwaiter().GetResult()?.Fonts);
            // Any nonzero Bom value from the read counts as having a BOM.
            textVm.SetText(readResult.Text, tempPath, (uint)readResult.Bom != 0);
            textVm.ForceReadOnly = true;
            // 書き出したコードページをドロップダウンで選択状態にする（BOM有無も一致する項目を優先）。
            if (writtenCodePage > 0)
            {
                bool readHasBom = (uint)readResult.Bom != 0;
                // Prefers the entry matching both the code page and the BOM state, so a 65001 file
                // read without a BOM picks the no-BOM UTF-8 entry; otherwise it takes any entry
                // with that code page.
                var item = textVm.CodePages.FirstOrDefault(
                               c => c.CodePage == writtenCodePage && c.WithBom == readHasBom)
                           ?? textVm.CodePages.FirstOrDefault(c => c.CodePage == writtenCodePage);
                if (item != null)
                    textVm.SelectedCodePage = item;
            }
            // コードページが変更されたら、同じファイルを選択されたコードページで読み直す。
            var reloadPath = tempPath;
            // Tracks the code page currently shown, so change events that repeat it cause no
            // reload.
            var lastAppliedCpTest = textVm.SelectedCodePage;
            textVm.CodePageChanged += newCp =>
            {
                // A null selection, a null reference, an unchanged code page or a code page of -1
                // never triggers a reload.
                if (newCp == null || lastAppliedCpTest == null) return;
                if (newCp.CodePage == lastAppliedCpTest.CodePage) return;
                if (newCp.CodePage == -1) return;
                if (reloadPath == null) return;
                try
                {
                    // ForceReadOnly is cleared around SetText and then set back to its earlier value,
                    // so the window stays read-only after a reload.
                    var old = textVm.ForceReadOnly;
                    var res = FileReader.ReadWithCodePage(reloadPath, newCp.CodePage);
                    textVm.ForceReadOnly = false;
                    textVm.SetText(res.Text, reloadPath, (uint)res.Bom != 0);
                    textVm.ForceReadOnly = old;
                    // Updated only after a successful read, so a failed reload keeps the previous
                    // code page as the reference; read errors are swallowed and the old text
                    // stays.
                    lastAppliedCpTest = newCp;
                }
                catch { }
            };
            var win = new Views.TextWindow { DataContext = textVm };
            var ownerForPlacement = Avalonia.Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                ? System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OfType<Views.StringSetWindow>(d.Windows),
                    w => w.IsVisible)
                : null;
            // 表示中の文字列設定ウィンドウの配置を引き継ぐ。
            WindowPlacementHelper.CopyPlacementFrom(win, ownerForPlacement);
            // 閉じられたら文字列設定ウィンドウを前面に戻す。
            WindowActivationHelper.ActivateAppWindowWhenClosed(win, ownerForPlacement);
            // Show is non-modal, so the window outlives this call; the view model is disposed only
            // in the catch below, not on success.
            win.Show();
        }
        catch (Exception ex)
        {
            // 初期化途中で失敗した場合は、生成済みのTextViewModelを破棄する。
            textVm?.Dispose();
            ErrorReporter.Report(ex, "OpenInBuiltinTextWindow", tempPath);
            SetStatusLoc("Status.StringSet.BuiltinViewerFailed.Format", ex.Message);
        }
    }
}
