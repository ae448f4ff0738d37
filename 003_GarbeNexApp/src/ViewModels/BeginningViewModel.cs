/*
 * Runs the replace-start window. It holds the method, save and confirm radio pairs, checks the
 * chosen patterns and then runs one of three modes through the coordinator: a dummy progress run,
 * a batch run, or an interactive run that stops at each match. Start is the entry point. After its
 * checks it shows a wait window, awaits a background task, passes the result to whichever
 * completion callback is set, writes logs, saves the radio state and raises CloseRequested. In
 * interactive runs the coordinator calls AskAsync or AskBinaryAsync on this object. Each call
 * fills the inquiry panes and waits on _pendingTcs, which the Yes/No/cancel commands complete. The
 * constructor subscribes to the locale singleton, and OnWindowClosed must remove that
 * subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using GarbeNex.Core.Validation;
using GarbeNex.App.Services;
using GarbeNex.App.Views;

namespace GarbeNex.App.ViewModels;

public sealed partial class BeginningViewModel : ObservableObject, IInquiryHandler
{
    /// <summary>
    /// Target paths for the run. Every use checks for null; the count is the total in the progress
    /// text and decides whether there is any work.
    /// </summary>
    private readonly IReadOnlyList<string> _files;
    /// <summary>
    /// The full pattern list as passed in. Start filters it by Run, and it is the fallback wherever
    /// _lastPatternsToRun has not been set yet.
    /// </summary>
    private readonly IReadOnlyList<PatternEntry> _patterns;
    private readonly IReplaceCoordinator _coordinator;
    private ReplaceResult? _lastReplaceResult;
    /// <summary>
    /// Cleared at the top of Start. It is set by the run tasks, or by Start's own catch using ??=
    /// so the first exception is kept. When set, Start shows the fatal-error completion dialog and
    /// skips the finishing sound.
    /// </summary>
    private Exception? _lastFatalException;
    /// <summary>
    /// When set and MethodIsOne is on, Start runs only this entry and copies it with Run = true, so
    /// it runs even if its Run box is unchecked.
    /// </summary>
    private readonly PatternEntry? _selectedPatternForMethod1;
    /// <summary>
    /// The first log write error of the last finished run. Start shows it in the status bar and
    /// then in its own dialog after the completion dialog.
    /// </summary>
    internal Exception? _lastLogWriteError;
    /// <summary>
    /// The exact list Start chose to run. The run tasks, completion callbacks and condition log all
    /// prefer it over _patterns, so they see the same set.
    /// </summary>
    private IReadOnlyList<PatternEntry>? _lastPatternsToRun;

    // OwnerWindow 解決を Application.Current 固定から分離(ユニットテスト用)。
    // 本番(=null)では従来どおり Application.Current.ApplicationLifetime から張り付き先を取る。
    internal Func<BeginningWindow?>? OwnerResolverOverrideForTest;

    /// <summary>
    /// coordinator and selectedPatternForMethod1 are optional. With no coordinator, a default one
    /// is built here. The locale subscription added at the end must be removed through
    /// OnWindowClosed.
    /// </summary>
    public BeginningViewModel(IReadOnlyList<string> files, IReadOnlyList<PatternEntry> patterns, IReplaceCoordinator? coordinator = null,
                              PatternEntry? selectedPatternForMethod1 = null)
    {
        _files = files;
        _patterns = patterns;

        // 進捗イベントは実行中に連続発火するため、UI 反映を「最新 1 件のみ保持する単一スロット」へ経由させる。
        _fileStartedUiPost = new LatestOnlyUiPost(ApplyLatestStartedFilePath);
        // Each slot calls a method that reads the newest value itself when it runs: the started
        // path from _latestStartedFilePath, and the count from _filesCompletedCount.
        _fileCompletedUiPost = new LatestOnlyUiPost(ApplyLatestProgressText);

        // ユニットテスト用に ReplaceCoordinator を外部から差し込めるようオプション引数化。
        // 本番では DI を導入していないため null 時にデフォルト実装を内部生成する。
        if (coordinator is not null)
        {
            _coordinator = coordinator;
        }
        else
        {
            // With no injected coordinator, one ReplaceEngine instance is shared by the
            // coordinator and all four format replacers.
            var regexEngine = new ReplaceEngine();
            _coordinator = new ReplaceCoordinator(
                regexEngine,
                new DocxReplacer(regexEngine),
                new XlsxReplacer(regexEngine),
                new MediaReplacer(regexEngine),
                new PptxReplacer(regexEngine));
        }
        _selectedPatternForMethod1 = selectedPatternForMethod1;

        // 言語切替完了後にラベル type 名を再評価。
        // メモリリーク防止のため、ウィンドウ閉じ時(OnWindowClosed)で必ず解除すること。
        Localization.Loc.Instance.PropertyChanged += OnLocChangedForReplaceAction;
    }

    /// <summary>置換完了時の通知コールバック(ResultTabPage への結果インジェクト用)</summary>
    public Action<ReplaceResult, IReadOnlyList<PatternEntry>, bool>? ReplaceCompletedCallback { get; set; }

    /// <summary>cancel フラグ伝搬版コールバック(3 引数版の後方互換)。</summary>
    public Action<ReplaceResult, IReadOnlyList<PatternEntry>, bool, bool>? ReplaceCompletedCallbackWithCancel { get; set; }

    /// <summary>async 完了コールバック版(進捗通知付き)。</summary>
    public Func<ReplaceResult, IReadOnlyList<PatternEntry>, bool, bool, Action<int, int>, Task>? ReplaceCompletedCallbackWithCancelAsync { get; set; }

    /// <summary>置換開始直後の通知コールバック(タブ Status を「置換中」に変更する用)</summary>
    public Action<IReadOnlyList<string>>? ResetForReplaceCallback { get; set; }

    /// <summary>Option で保存が反映された際の通知(Beginning 編集エディタ color/bold/underline を即時再構築する用)</summary>
    public Action? SettingsChangedCallback { get; set; }

    /// <summary>確認ダイアログの表示要求(View 側が設定。true で続行)。</summary>
    public Func<string, Task<bool>>? ConfirmRequestedAsync;

    /// <summary>
    /// パターンリストの表示名(Replace Action 確認表示のリスト名に使用)。
    /// </summary>
    public string? PatternListName { get; init; }

    /// <summary>パターンリストの全件数(全件方式の対象表示用。0 以下なら実行対象件数を使う)。</summary>
    public int TotalPatternCount { get; init; }

    /// <summary>
    /// The lookup happens on every call, so the computed Replace Action lines built with it follow
    /// the current language each time a binding reads them.
    /// </summary>
    private static string LocStr(string key) => Localization.Loc.Instance[key];

    /// <summary>
    /// Maps a pattern type to its localized name for the target line. A value outside the six
    /// listed types gives an empty string.
    /// </summary>
    private static string TypeLabel(PatternType t) => t switch
    {
        PatternType.Normal => LocStr("PatternEntry.TypeDisplayName.Normal.Text"),
        PatternType.Wildcard => LocStr("PatternEntry.TypeDisplayName.Wildcard.Text"),
        PatternType.Regex => LocStr("PatternEntry.TypeDisplayName.Regex.Text"),
        PatternType.Enhance => LocStr("PatternEntry.TypeDisplayName.Enhance.Text"),
        PatternType.Binary => LocStr("PatternEntry.TypeDisplayName.Binary.Text"),
        PatternType.Grep => LocStr("PatternEntry.TypeDisplayName.Grep.Text"),
        _ => "",
    };

    /// <summary>
    /// 方式1(単一パターン実行)時にユーザーが選択した行の 1 始まり行番号。未設定時は 0。
    /// </summary>
    public int SelectedPatternRowForMethod1 { get; set; }

    /// <summary>
    /// 実行に渡されたパターン群それぞれの 1 始まり行番号リスト(実行対象順)。
    /// </summary>
    public IReadOnlyList<int>? PatternRowNumbers { get; set; }

    /// <summary>方式1 単一時の実効パターン(選択行優先。無ければ先頭の実行対象)。</summary>
    private PatternEntry? EffectiveSinglePattern => _selectedPatternForMethod1 ?? _patterns?.FirstOrDefault(p => p.Run);

    /// <summary>
    /// 検証メッセージ用に、パターンの 1 始まり行番号を解決する。
    /// </summary>
    private int ResolvePatternRowNumber(int idx, PatternEntry p)
    {
        // 方式1(単一)で選択行がある場合は選択行番号を使う。
        if (MethodIsOne && _selectedPatternForMethod1 is not null)
        {
            // 行番号が未設定(0 以下)の場合は 1 を使用する。
            if (SelectedPatternRowForMethod1 <= 0)
            {
                // A selected row with no row number (0 or negative) is reported as row 1. For
                // example, SelectedPatternRowForMethod1 = 0 gives 1.
                return 1;
            }

            return SelectedPatternRowForMethod1;
        }

        // 方式2(全件)は PatternRowNumbers から該当パターンの行番号を返す。
        if (PatternRowNumbers is not null && _patterns is not null)
        {
            // Matches the entry against _patterns with ==, not against the run list. The loop
            // stops at the shorter of the two lists. Example: _patterns [A unchecked, B checked],
            // PatternRowNumbers [4, 7], run list [B]. The call has idx 0, finds B at index 1 and
            // returns 7.
            for (int i = 0; i < _patterns.Count && i < PatternRowNumbers.Count; i++)
            {
                if (_patterns[i] == p)
                {
                    return PatternRowNumbers[i];
                }
            }
        }

        // 行番号が解決できない場合は idx+1。
        return idx + 1;
    }

    /// <summary>
    /// 実行開始前のパターン検証エラーを表示する。
    /// ステータスを「パターンリストにエラーがあります」にし、リスト全体のエラーは詳細のみ、行のエラーは行番号付きでダイアログ表示する。
    /// </summary>
    private async Task ShowStartPatternValidationErrorAsync(PatternValidationResult result)
    {
        // ErrorDetail is a localization key. Its template is filled with ErrorArgs only when there
        // are arguments, so a detail with no arguments is shown exactly as stored.
        Localization.Loc loc = Localization.Loc.Instance;
        string detail = loc[result.ErrorDetail];
        if (result.ErrorArgs is { Length: > 0 })
        {
            detail = string.Format(detail, result.ErrorArgs);
        }

        // The status is set by key before the dialog, so a later language switch re-renders it in
        // the new language.
        SetStatusLocLevel(StatusLevel.Warning, "Status.StringSet.PatternListHasError.Text");

        // A whole-list error shows only the detail. A row error puts the list-error heading in
        // front of the row format filled with RowNumber and the detail; for RowNumber 7, the row
        // text carries 7.
        string msg = result.IsWholeListError
            ? detail
            : loc["StringSet.MsgBox.PatternListError.Text"] +
              string.Format(loc["StringSet.PatternValidation.RowMessage.Format"], result.RowNumber, detail);

        // Uses the first visible BeginningWindow of the desktop lifetime, or the test override
        // when one is set. With no owner, only the status bar reports the error.
        BeginningWindow? owner = OwnerResolverOverrideForTest is null
            ? (Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.Windows.OfType<BeginningWindow>().FirstOrDefault(win => win.IsVisible)
            : OwnerResolverOverrideForTest();
        if (owner is not null)
        {
            await MessageDialog.ShowAsync(owner, msg, Localization.Loc.Instance["MsgBox.Beginning.RunReplace.Title.Text"],
                MessageDialogIcon.Warning);
        }
    }

    /// <summary>Replace Action 確認表示の第 1 行(リスト名)。</summary>
    public string ReplaceActionListLine =>
        string.Format(LocStr("Beginning.ReplaceAction.ListName.Format"), PatternListName ?? "");

    /// <summary>Replace Action 確認表示の第 2 行(対象)。</summary>
    public string ReplaceActionTargetLine
    {
        get
        {
            string inner;
            if (MethodIsAll)
            {
                // Counts every entry in _patterns as passed in. This is the second number in the
                // all-mode target text.
                int suitable = _patterns?.Count ?? 0;
                // Example: 3 runnable patterns from a list of 10 shows 10 and 3. When
                // TotalPatternCount is 0 or less, both numbers are 3.
                int total = TotalPatternCount > 0 ? TotalPatternCount : suitable;
                inner = string.Format(LocStr("Beginning.ReplaceAction.TargetAll.Format"), total, suitable);
            }
            else
            {
                // In single mode this is the selected row, or else the first entry with Run set.
                // If neither exists, the all-target text is shown instead.
                PatternEntry? p = EffectiveSinglePattern;
                inner = p is null
                    ? LocStr("Beginning.ReplaceAction.TargetAll.Text")
                    : string.Format(LocStr("Beginning.ReplaceAction.TargetRow.Format"), p.No, TypeLabel(p.Type));
            }
            // The chosen inner text, all or row, is wrapped in the outer target format.
            return string.Format(LocStr("Beginning.ReplaceAction.Target.Format"), inner);
        }
    }

    /// <summary>Replace Action 確認表示の第 3 行(方式)。</summary>
    public string ReplaceActionMethodLine =>
        string.Format(LocStr("Beginning.ReplaceAction.Method.Format"),
            SaveYes ? LocStr("Beginning.ReplaceAction.MethodReal.Text") : LocStr("Beginning.ReplaceAction.MethodTest.Text"));

    /// <summary>Replace Action ラベル行アイコン(📋 リスト / 🎯 対象 / 💾保存 / 🧪テスト確認)。</summary>
    public string ReplaceActionListIcon => "📋";

    /// <summary>Replace Action ラベル行アイコン。</summary>
    public string ReplaceActionTargetIcon => "🎯";

    /// <summary>Replace Action ラベル行アイコン。</summary>
    public string ReplaceActionMethodIcon => SaveYes ? "💾" : "🧪";

    /// <summary>
    /// 言語切替完了後に Replace Action 確認表示とステータス文面を再評価する。
    /// </summary>
    private void OnLocChangedForReplaceAction(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a culture change triggers the refresh. Other Loc property notifications are
        // ignored.
        if (e.PropertyName != "CurrentCulture")
        {
            return;
        }
        // The three lines are computed on every read and have no backing fields. Raising the
        // change makes bindings read them again, and each read calls LocStr in the new culture.
        OnPropertyChanged(nameof(ReplaceActionListLine));
        OnPropertyChanged(nameof(ReplaceActionTargetLine));
        OnPropertyChanged(nameof(ReplaceActionMethodLine));

        // ステータスバー文面も現在の言語で再評価する。
        RefreshStatusMessageForLocale();
    }

    /// <summary>
    /// ウィンドウ閉じ時の購読解除。
    /// メモリリーク防止のため、ウィンドウ側の Closed/Closing ハンドラ等で必ず呼び出すこと。
    /// 呼ばれず購読が残ったままだと、プロセス単位のシングルトンである
    /// Loc.Instance に強参照が保持され続け、VM・ウィンドウが回収されなくなる。
    /// </summary>
    public void OnWindowClosed()
    {
        // Removes the same method group the constructor added. Until this runs, the singleton
        // keeps a reference to this view model.
        Localization.Loc.Instance.PropertyChanged -= OnLocChangedForReplaceAction;
    }

    /// <summary>
    /// 置換操作ボタンの活性判定。確認表示 ON(ConfirmHide == false)の時のみ活性化する。
    /// </summary>
    public bool IsOperationEnabled => !ConfirmHide;

    /// <summary>テキスト照会表示の有効判定(バイナリ照会モード以外で true)。</summary>
    public bool ShowInquiryHexTextAe => !IsBinaryInquiry;

    /// <summary>Forward 欄の整列ベースアドレス。</summary>
    public long BinaryForwardBase { get; private set; }

    /// <summary>Back 欄の整列ベースアドレス。</summary>
    public long BinaryBackBase { get; private set; }

    /// <summary>BinaryForwardBytes 先頭の整列用埋めバイト数。</summary>
    public int BinaryForwardPad { get; private set; }

    /// <summary>BinaryBackBytes 先頭の整列用埋めバイト数。</summary>
    public int BinaryBackPad { get; private set; }

    /// <summary>Forward の表示データが空か(バイナリ照会モード時のみ true。埋めバイトは除外)。</summary>
    public bool ShowBinaryForwardEmpty => IsBinaryInquiry && BinaryForwardBytes.Length - BinaryForwardPad <= 0;

    /// <summary>Back の表示データが空か(バイナリ照会モード時のみ true)。</summary>
    public bool ShowBinaryBackEmpty => IsBinaryInquiry && BinaryBackBytes.Length - BinaryBackPad <= 0;

    /// <summary>Forward の Hex 欄表示可否(バイナリ照会モード時かつデータがある時)。</summary>
    public bool ShowBinaryForwardHex => IsBinaryInquiry && !ShowBinaryForwardEmpty;

    /// <summary>Back の Hex 欄表示可否(バイナリ照会モード時かつデータがある時)。</summary>
    public bool ShowBinaryBackHex => IsBinaryInquiry && !ShowBinaryBackEmpty;

    /// <summary>
    /// The four flags are computed from BinaryForward/BackBytes and their pads, and none of those
    /// raise change events. This must therefore run after they are set and whenever the binary mode
    /// flips. Example: 16 Forward bytes with a pad of 5 leave 11 to show, so the Forward hex view
    /// is shown, not the empty view.
    /// </summary>
    private void NotifyBinaryEmptyState()
    {
        OnPropertyChanged(nameof(ShowBinaryForwardEmpty));
        OnPropertyChanged(nameof(ShowBinaryBackEmpty));
        OnPropertyChanged(nameof(ShowBinaryForwardHex));
        OnPropertyChanged(nameof(ShowBinaryBackHex));
    }

    /// <summary>SubstTitle(置換後欄)の表示テキスト(バイナリ照会モードで切替)。</summary>
    public string SubstTitleText =>
        Localization.Loc.Instance[IsBinaryInquiry
            ? "BeginningWindow.LabelSubstTitleBinary.Text"
            : "BeginningWindow.LabelSubstTitle.Text"];

    /// <summary>リスト別置換オプション1(1=全件)。List マスタ由来。</summary>
    public int PerListBeginningOption1 { get; set; }
    /// <summary>リスト別置換オプション2(1=保存なし)。</summary>
    public int PerListBeginningOption2 { get; set; }
    /// <summary>リスト別置換オプション3(1=確認表示なし)。</summary>
    public int PerListBeginningOption3 { get; set; }

    /// <summary>Beginning 置換後の Radio 状態を List マスタへ保存する callback(MainWindow が配線)。</summary>
    public Action<int, int, int>? SavePerListBeginningOptionsCallback { get; set; }

    /// <summary>置換対象にバイナリファイルが含まれるか(呼び出し側が設定)。</summary>
    public bool HasBinaryUpstreamFile { get; set; }

    /// <summary>全対象ファイルがバックアップ済みか(Grep パターン実行の前提)。</summary>
    public bool AllFilesBackedUp { get; set; }

    /// <summary>
    /// 設定と List マスタ値から方式/保存/確認表示の Radio 状態を初期化する。
    /// </summary>
    public void ApplyInitialRadioStateFromSettings(GeneralSettings? general)
    {
        // A null settings object leaves the radios at their field defaults: single method, real
        // save, confirm shown.
        if (general is null)
        {
            return;
        }

        // With saving on, a stored value of 1 selects the second radio of each pair, and any other
        // value (0, 2, -1) selects the first. Example: options 1, 0, 1 give all patterns, real
        // save, no confirm.
        if (general.SaveBeginningOption)
        {
            MethodIsAll = PerListBeginningOption1 == 1;
            MethodIsOne = !MethodIsAll;
            SaveNo = PerListBeginningOption2 == 1;
            SaveYes = !SaveNo;
            ConfirmHide = PerListBeginningOption3 == 1;
            ConfirmShow = !ConfirmHide;
        }
        else
        {
            // With saving off, the list-master values are ignored and the fixed defaults apply.
            // Both members of each pair are assigned, because the change handlers only clear a
            // partner and never set one.
            MethodIsOne = true;
            MethodIsAll = false;
            SaveYes = true;
            SaveNo = false;
            ConfirmShow = true;
            ConfirmHide = false;
        }

        // SaveBeginningSaveOff は常に保存値より優先(実保存=off)
        if (general.SaveBeginningSaveOff)
        {
            SaveNo = true;
            SaveYes = false;
        }
    }

    /// <summary>置換処理後に現在の Radio 状態を List マスタへ保存する。処理を妨げないベストエフォート。</summary>
    private async Task PersistRadioStateBestEffortAsync()
    {
        try
        {
            // Writes 1 or 0 in the same order and meaning as PerListBeginningOption1..3, so the
            // values come back through ApplyInitialRadioStateFromSettings on the next open.
            SavePerListBeginningOptionsCallback?.Invoke(MethodIsAll ? 1 : 0, SaveNo ? 1 : 0, ConfirmHide ? 1 : 0);
        }
        catch
        {
            // 保存失敗は処理を止めない(ベストエフォート)
        }

        await Task.CompletedTask;
    }

    /// <summary>「左右スクロールを表示」に連動するスクロールバー表示。</summary>
    public ScrollBarVisibility EffectiveBeginningScrollVisibility =>
        BeginningHorizontalScroll
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

    /// <summary>「左右スクロールを表示」が OFF の時に折り返し表示を有効にする。</summary>
    public bool EffectiveBeginningWordWrap => !BeginningHorizontalScroll;

    /// <summary>「左右スクロールを表示」が OFF の時は折り返す。</summary>
    public Avalonia.Media.TextWrapping EffectiveBeginningTextWrapping =>
        BeginningHorizontalScroll ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;

    public bool IsNotRunning => !IsRunning;

    /// <summary>処理中でも照会中でもない時にプレースホルダーを表示する。</summary>
    public bool ShowInquiryPlaceholder => IsNotRunning && !IsInquiryActive;

    /// <summary>置換完了後にメイン画面へ戻る要求が出たか。</summary>
    public bool BackToMainRequested { get; private set; }

    /// <summary>カレントフォントファミリ(AvaloniaEdit TextEditor.FontFamily へバインドする文字列)。</summary>
    [ObservableProperty]
    private string _monoFontFamily = AppServices.DefaultMonoFontFamily;

    /// <summary>カレント文字サイズ(AvaloniaEdit TextEditor.FontSize へバインドする整数)。</summary>
    [ObservableProperty]
    private int _previewFontSize = 11;

    /// <summary>検索/置換行の文字サイズ。</summary>
    [ObservableProperty]
    private int _searchSubstFontSize = 14;

    /// <summary>
    /// A null argument changes nothing. An empty family falls back to the default mono font. A size
    /// of zero or less keeps the current value, so PreviewFontSize 0 leaves 11.
    /// </summary>
    public void ApplyFontsSettings(FontsSettings? fonts)
    {
        if (fonts is null)
        {
            return;
        }

        MonoFontFamily = !string.IsNullOrEmpty(fonts.MonoFontFamily)
            ? fonts.MonoFontFamily!
            : AppServices.DefaultMonoFontFamily;
        if (fonts.PreviewFontSize > 0)
        {
            PreviewFontSize = fonts.PreviewFontSize;
        }
        if (fonts.SearchSubstFontSize > 0)
        {
            SearchSubstFontSize = fonts.SearchSubstFontSize; // フォント設定保存の適用
        }
    }

    public void ApplyEncodingSettings(EncodingSettings? encoding)
    {
        if (encoding is null)
        {
            return;
        }

        // Any detection mode other than Manual is shown as "Auto". The footer text is rebuilt from
        // the whole encoding settings.
        EncodingMode = encoding.DetectionMode == DetectionMode.Manual ? "Manual" : "Auto";
        EncodingMessage = EncodingFooterFormatter.Build(encoding);
    }

    // ====== Radio 状態(方式 / 保存 / 確認表示)======

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplaceActionTargetLine))]
    private bool _methodIsOne = true;

    /// <summary>
    /// Every Method/Save flag notifies the Replace Action line that shows it, so the confirmation
    /// text follows the radios.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplaceActionTargetLine))]
    private bool _methodIsAll;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplaceActionMethodLine))]
    [NotifyPropertyChangedFor(nameof(ReplaceActionMethodIcon))]
    private bool _saveYes = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReplaceActionMethodLine))]
    [NotifyPropertyChangedFor(nameof(ReplaceActionMethodIcon))]
    private bool _saveNo;

    /// <summary>
    /// Start reads ConfirmShow to choose interactive mode. It may still fall back to batch through
    /// a local copy, without changing this radio.
    /// </summary>
    [ObservableProperty]
    private bool _confirmShow = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOperationEnabled))]
    private bool _confirmHide;

    /// <summary>
    /// Only a true value acts. It clears the partner, and the partner's handler then gets false and
    /// stops, so the pair cannot loop. Setting a flag to false never selects its partner.
    /// </summary>
    partial void OnMethodIsOneChanged(bool value)
    {
        if (value)
        {
            MethodIsAll = false;
        }
    }

    partial void OnMethodIsAllChanged(bool value)
    {
        if (value)
        {
            MethodIsOne = false;
        }
    }

    partial void OnSaveYesChanged(bool value)
    {
        if (value)
        {
            SaveNo = false;
        }
    }

    partial void OnSaveNoChanged(bool value)
    {
        if (value)
        {
            SaveYes = false;
        }
    }

    partial void OnConfirmShowChanged(bool value)
    {
        if (value)
        {
            ConfirmHide = false;
        }
    }

    /// <summary>
    /// ConfirmHide also drives IsOperationEnabled, so the operation buttons are enabled only while
    /// confirm is shown.
    /// </summary>
    partial void OnConfirmHideChanged(bool value)
    {
        if (value)
        {
            ConfirmShow = false;
        }
    }

    // ====== 照会表示(Forward / Search / Back / Subst)======

    public HexEncodingSelector HexEncoding { get; } = new();

    /// <summary>
    /// In text inquiries these hold the context text around the match. In binary inquiries
    /// ForwardText and BackText hold hex dumps, and SearchText and SubstText hold space-separated
    /// hex.
    /// </summary>
    [ObservableProperty]
    private string _forwardText = "";

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _backText = "";

    /// <summary>
    /// Whatever this holds when a button is pressed goes back to the engine as the answer text, so
    /// edits in the subst box are what gets used.
    /// </summary>
    [ObservableProperty]
    private string _substText = "";

    /// <summary>バイナリ照会モードの Forward 欄 HexEditor 表示用バイト列。</summary>
    public byte[] BinaryForwardBytes { get; private set; } = [];

    /// <summary>バイナリ照会モードの Back 欄(Match+Search+Back)HexEditor 表示用バイト列。</summary>
    public byte[] BinaryBackBytes { get; private set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInquiryHexTextAe))]
    private bool _isBinaryInquiry;

    /// <summary>
    /// IsSubstEditable is raised by string name. The title and the four empty/hex visibility flags
    /// are also refreshed, because all of them depend on the mode.
    /// </summary>
    partial void OnIsBinaryInquiryChanged(bool value)
    {
        OnPropertyChanged("IsSubstEditable");
        OnPropertyChanged(nameof(SubstTitleText));
        NotifyBinaryEmptyState();
    }

    /// <summary>「左右スクロールを表示」チェックボックス状態。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveBeginningTextWrapping")]
    [NotifyPropertyChangedFor(nameof(EffectiveBeginningScrollVisibility))]
    [NotifyPropertyChangedFor(nameof(EffectiveBeginningWordWrap))]
    private bool _beginningHorizontalScroll = true;

    /// <summary>カレント処理中のファイル名。</summary>
    [ObservableProperty]
    private string _currentFilePath = "";

    /// <summary>置換対象ファイル数の進捗表示("n/N")。</summary>
    [ObservableProperty]
    private string _progressText = Localization.Loc.Instance["BeginningWindow.ProgressText.Initial.Text"];

    /// <summary>Encoding 欄の表示文字列。EncodingSettings 変更時に再構築する。</summary>
    [ObservableProperty]
    private string _encodingMessage = EncodingFooterFormatter.Build(new EncodingSettings());

    /// <summary>文字コード検出モード("Manual" / "Auto")。</summary>
    [ObservableProperty]
    private string _encodingMode = "Auto";

    /// <summary>ステータスバー文面。</summary>
    [ObservableProperty]
    private string _statusMessage = Localization.Loc.Instance["BeginningWindow.StatusMessage.Initial.Text"];

    /// <summary>
    /// Any direct assignment to StatusMessage resets the level to Normal. SetStatus raises the flag
    /// so it can set its own level afterwards.
    /// </summary>
    partial void OnStatusMessageChanged(string value)
    {
        if (_isSetStatusInProgress)
        {
            return;
        }

        StatusLevel = StatusLevel.Normal;
    }

    /// <summary>ステータスバーの表示レベル(色分け用)。</summary>
    [ObservableProperty]
    private StatusLevel _statusLevel;

    /// <summary>
    /// Start sets this while a run is in progress. The two derived flags are raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRunning))]
    [NotifyPropertyChangedFor(nameof(ShowInquiryPlaceholder))]
    private bool _isRunning;

    /// <summary>置換処理中に表示する Wait ウィンドウの ViewModel。</summary>
    private WaitViewModel? _activeWaitVm;

    /// <summary>表示中の WaitWindow の参照。</summary>
    private Window? _activeWaitWindow;

    /// <summary>照会後に WaitWindow を再表示する際のオーナーウィンドウ参照。</summary>
    private Window? _ownerWindow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowInquiryPlaceholder))]
    private bool _isInquiryActive;

    /// <summary>
    /// Opening an inquiry shows the animated attention display and closing one hides it. The static
    /// display is cleared on either change.
    /// </summary>
    partial void OnIsInquiryActiveChanged(bool value)
    {
        ShowAnimatedAttn = value;
        ShowStaticAttn = false;
    }

    /// <summary>照会中のアニメーション付き注意表示。</summary>
    [ObservableProperty]
    private bool _showAnimatedAttn;

    /// <summary>静的な注意表示。</summary>
    [ObservableProperty]
    private bool _showStaticAttn;

    /// <summary>現在ファイルの残りを全て置換するフラグ(NextFileRun で ON、次ファイル開始で OFF)。</summary>
    private bool _allReplaceMode;

    /// <summary>未処理分も含めた全てのファイルを置換するフラグ(AllFilesReplace で ON)。</summary>
    private volatile bool _allFilesReplaceMode;

    /// <summary>
    /// The token source of the current Start run. AllCancel cancels it, and Start clears it once
    /// the run is over.
    /// </summary>
    private CancellationTokenSource? _interactiveCts;

    /// <summary>
    /// Incremented with Interlocked because completion notices can arrive on worker threads. Start
    /// resets it to 0 before each run.
    /// </summary>
    private int _filesCompletedCount;

    /// <summary>
    /// While true, SetStatus appends the cancelled-by-user suffix to every message it sets.
    /// </summary>
    private bool _userCanceledSticky;

    /// <summary>SetStatus 内で StatusMessage 変更ハンドラのレベル初期化を抑止するフラグ。</summary>
    private bool _isSetStatusInProgress;

    /// <summary>
    /// 直近の SetStatusLoc/SetStatusLocLevel で指定されたキー・引数・レベル。
    /// ロケール切替時に最後のステータスを言語ストアから再評価するために保持する。
    /// </summary>
    private string? _lastStatusLocKey;
    /// <summary>
    /// Kept only when there is at least one argument; otherwise null, so a later refresh does not
    /// try to format.
    /// </summary>
    private object[]? _lastStatusLocArgs;
    private StatusLevel _lastStatusLocLevel;

    /// <summary>照会ボタン押下を待つ TaskCompletionSource。</summary>
    private TaskCompletionSource<InquiryAnswer>? _pendingTcs;

    /// <summary>
    /// ステータスバー文面の一元設定。ユーザーキャンセル中はキャンセル接尾辞を付加する。
    /// </summary>
    public void SetStatus(string message, StatusLevel level = StatusLevel.Normal)
    {
        // The flag stops OnStatusMessageChanged from resetting the level during this assignment,
        // and finally clears it even if the assignment throws. The level is set last. Example:
        // SetStatus("x", Warning) leaves the level at Warning, not Normal.
        _isSetStatusInProgress = true;
        try
        {
            // A null message is treated as empty, with or without the suffix.
            StatusMessage = _userCanceledSticky
                ? (message ?? string.Empty) + Localization.Loc.Instance["BeginningWindow.Status.CancelledByUser.Suffix"]
                : message ?? string.Empty;
        }
        finally
        {
            _isSetStatusInProgress = false;
        }

        StatusLevel = level;
    }

    /// <summary>言語キーで指定するステータス設定(ロケール切替時に再評価できるようキーを保持)。</summary>
    public void SetStatusLoc(string key, params object[] args) =>
        SetStatusLocLevel(StatusLevel.Normal, key, args);

    public void SetStatusLocLevel(StatusLevel level, string key, params object[] args)
    {
        // Key, arguments and level are recorded before rendering, so RefreshStatusMessageForLocale
        // can rebuild the same message in another language.
        _lastStatusLocKey = key;
        _lastStatusLocArgs = args is { Length: > 0 } ? args : null;
        _lastStatusLocLevel = level;
        SetStatus(BuildStatusFromLoc(key, _lastStatusLocArgs), level);
    }

    private static string BuildStatusFromLoc(string key, object[]? args)
    {
        string template = Localization.Loc.Instance[key];
        // The template goes through string.Format only when there are arguments, so braces in a
        // template used without arguments stay as written.
        return args is { Length: > 0 } ? string.Format(template, args) : template;
    }

    /// <summary>最後に指定されたステータスを現在の言語ストアで再評価して再設定(Loc.PropertyChanged 経由)。</summary>
    private void RefreshStatusMessageForLocale()
    {
        // Nothing is refreshed until a key-based status has been set at least once.
        if (_lastStatusLocKey is null)
        {
            return;
        }

        SetStatus(BuildStatusFromLoc(_lastStatusLocKey, _lastStatusLocArgs), _lastStatusLocLevel);
    }

    public string AppTitle => "GarbeNex Ver 6 for " + "Windows";

    /// <summary>ウィンドウを閉じる要求時に発火する。</summary>
    public event Action? CloseRequested;

    /// <inheritdoc cref="_allFilesReplaceMode"/>
    public bool AllFilesReplaceRequested => _allFilesReplaceMode;

    /// <summary>実行対象に照会(確認表示)非対応の Enhance/Grep パターンが含まれるか。</summary>
    internal static bool ContainsUnsupportedForInquiry(IEnumerable<PatternEntry> patterns)
    {
        // Null input gives false. Only entries with Run set count, and Start's copy of the
        // selected row has Run = true, so a selected Enhance or Grep row also counts.
        if (patterns is null)
        {
            return false;
        }

        foreach (PatternEntry p in patterns)
        {
            if (p.Run && (p.Type == PatternType.Enhance || p.Type == PatternType.Grep))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 置換対象ファイルに Office 文書(docx/xlsx/pptx)が含まれるか(照会非対応のため一括置換に切り替える判定用)。
    /// </summary>
    internal static bool ContainsOfficeFileForFastBatch(IReadOnlyList<string>? files)
    {
        if (files is null)
        {
            return false;
        }

        foreach (string path in files)
        {
            // Decided per path by DocumentKindDetector. One docx, xlsx or pptx file anywhere in
            // the list makes Start switch the whole run to batch mode.
            DocumentKind kind = DocumentKindDetector.Detect(path);
            if (kind == DocumentKind.Docx || kind == DocumentKind.Xlsx || kind == DocumentKind.Pptx)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 置換対象ファイルにメディアファイルが含まれるか(照会非対応のため一括置換に切り替える判定用)。
    /// </summary>
    internal static bool ContainsMediaFileForFastBatch(IReadOnlyList<string>? files, MediaReplaceSettings? media)
    {
        // Both the file list and the media settings are needed. MediaRouteGate decides per path
        // using those settings.
        if (files is null || media is null)
        {
            return false;
        }

        foreach (string path in files)
        {
            if (GarbeNex.Core.Engine.Media.MediaRouteGate.IsMediaTarget(path, media))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>ファイル処理開始の通知。</summary>
    public void OnFileStarted(string filePath)
    {
        // Each new file ends the replace-the-rest-of-this-file mode that NextFileRun turned on.
        _allReplaceMode = false;

        // 進捗通知はバックグラウンドで連続発火するため、UI へは最新値のみ反映する。
        if (Application.Current is not null)
        {
            // The path is published before the request, so when the UI slot runs it reads the
            // newest path. Several starts between two UI passes show only the last one.
            Volatile.Write(ref _latestStartedFilePath, filePath);
            _fileStartedUiPost.Request();
        }
        else
        {
            // With no Application, as in unit tests, the value is applied directly on the caller's
            // thread.
            CurrentFilePath = filePath; // UI 不在時(テスト等)は直接反映
        }
    }

    /// <summary>最新の処理中ファイル名を UI へ反映する。</summary>
    private void ApplyLatestStartedFilePath()
    {
        // Null until the first file start; in that case the displayed path is left unchanged.
        string? path = Volatile.Read(ref _latestStartedFilePath);
        if (path is not null)
        {
            CurrentFilePath = path;
        }
    }

    /// <summary>
    /// Copied from the run options by the interactive run. AllFilesReplace switches the wait window
    /// to its multi-thread display only when this is above 1.
    /// </summary>
    private int _inquiryAfterAllFilesParallelism = 1;

    /// <summary>ファイル処理完了の通知。完了件数を加算し進捗表示を更新する。</summary>
    public void OnFileCompleted(string filePath, FileReplaceResult result)
    {
        // The UI path does not pass the incremented value along. ApplyLatestProgressText reads the
        // counter again when it runs, so bursts show only the latest count.
        int current = Interlocked.Increment(ref _filesCompletedCount);

        if (Application.Current is not null)
        {
            _fileCompletedUiPost.Request();
        }
        else
        {
            ProgressText = FormatProgressText(current);
        }
    }

    private void ApplyLatestProgressText()
    {
        ProgressText = FormatProgressText(Volatile.Read(ref _filesCompletedCount));
    }

    /// <summary>
    /// Fills the format with the completed count and the file total (0 when there is no list). For
    /// example, 3 done out of 10 files gives 3 and 10.
    /// </summary>
    private string FormatProgressText(int current)
    {
        return string.Format(
            Localization.Loc.Instance["BeginningWindow.ProgressText.Format"],
            current,
            _files?.Count ?? 0);
    }

    private readonly LatestOnlyUiPost _fileStartedUiPost;
    private readonly LatestOnlyUiPost _fileCompletedUiPost;
    private string? _latestStartedFilePath;

    // ====== 照会(IInquiryHandler)======

    public async Task<InquiryAnswer> AskAsync(InquiryContext context, CancellationToken ct)
    {
        // In either all-replace mode the answer is Yes with the engine's proposed text, given
        // without touching the UI.
        if (_allReplaceMode || _allFilesReplaceMode)
        {
            return new InquiryAnswer(InquiryAction.Yes, context.SubstTextProposal);
        }

        // The answer source exists before the buttons show, so an answer given at once is not lost.
        Task<InquiryAnswer> answer = WaitForInquiryButtonAsync(ct);
        // The panes are filled on the UI thread, and the call is awaited so they are set before
        // the wait window is hidden.
        if (Application.Current is not null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => UpdateInquiryUi(context));
        }
        else
        {
            UpdateInquiryUi(context);
        }

        // If the token is cancelled, the answer task completes as cancelled and awaiting it throws
        // OperationCanceledException to the coordinator.
        await HideWaitWindowForInquiryAsync();
        return await answer;
    }

    public async Task<InquiryAnswer> AskBinaryAsync(BinaryInquiryContext context, CancellationToken ct)
    {
        if (_allReplaceMode || _allFilesReplaceMode)
        {
            // Binary auto-answers carry an empty text.
            return new InquiryAnswer(InquiryAction.Yes, "");
        }

        // The answer source exists before the buttons show, so an answer given at once is not lost.
        Task<InquiryAnswer> answer = WaitForInquiryButtonAsync(ct);
        if (Application.Current is not null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => UpdateInquiryUiBinary(context));
        }
        else
        {
            UpdateInquiryUiBinary(context);
        }

        await HideWaitWindowForInquiryAsync();
        return await answer;
    }

    /// <summary>照会中は Wait ウィンドウを一時的に閉じ、経過時間の推定を止める。</summary>
    private async Task HideWaitWindowForInquiryAsync()
    {
        // Outside a Start run there is no wait view model, so there is nothing to hide.
        if (_activeWaitVm is null)
        {
            return;
        }

        if (Application.Current is not null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _activeWaitVm!.IsTransientCloseForInquiry = true;
                _activeWaitVm.IsWindowVisible = false;
                _activeWaitVm.MarkEstimatorPaused();
            });
        }
        else
        {
            _activeWaitVm.IsTransientCloseForInquiry = true;
            _activeWaitVm.IsWindowVisible = false;
            _activeWaitVm.MarkEstimatorPaused();
        }

        // The window reference is dropped. ShowWaitWindowAfterInquiry builds a new WaitWindow on
        // the same view model, and Start closes whichever window is current at the end.
        _activeWaitWindow = null;
    }

    private async Task<InquiryAnswer> WaitForInquiryButtonAsync(CancellationToken ct)
    {
        // A new source for each question replaces the previous one. RunContinuationsAsynchronously
        // keeps the engine's continuation from running inline inside the button command on the UI
        // thread.
        _pendingTcs = new TaskCompletionSource<InquiryAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = ct.Register(() => _pendingTcs!.TrySetCanceled(ct));
        return await _pendingTcs.Task;
    }

    private void UpdateInquiryUiBinary(BinaryInquiryContext ctx)
    {
        CurrentFilePath = ctx.FilePath;
        IsBinaryInquiry = true;

        // Each composer returns the view bytes, an aligned base address and a leading pad. The
        // text dump is formatted from the raw context bytes with that same base and pad, so both
        // views line up.
        AlignedHexPreview forward = HexInquiryPreviewComposer.ComposeForward(ctx.ForwardBytes, ctx.ForwardBaseOffset);
        BinaryForwardBytes = forward.Bytes;
        BinaryForwardBase = forward.AlignedBase;
        BinaryForwardPad = forward.LeadingPad;
        ForwardText = HexDumpFormatter.Format(ctx.ForwardBytes, forward.AlignedBase, forward.LeadingPad);

        SearchText = ToPlainHex(ctx.SearchBytes);

        // Back starts right after the matched bytes. For example, a match at offset 256 with 4
        // search bytes gives 260.
        long backStartOffset = ctx.MatchByteOffset + ctx.SearchBytes.Length;
        AlignedHexPreview back = HexInquiryPreviewComposer.ComposeBack(ctx.ForwardBytes, ctx.SearchBytes, ctx.BackBytes, backStartOffset);
        BinaryBackBytes = back.Bytes;
        BinaryBackBase = back.AlignedBase;
        BinaryBackPad = back.LeadingPad;
        BackText = HexDumpFormatter.Format(ctx.BackBytes, back.AlignedBase, back.LeadingPad);

        SubstText = ToPlainHex(ctx.SubstProposalBytes);
        // Needed because the byte and pad properties above do not raise change notices themselves.
        NotifyBinaryEmptyState();
        SetStatusLocLevel(StatusLevel.Normal, "BeginningWindow.SetStatus.MatchFound.Text");
        // Set last, so the inquiry panel appears only after all panes hold the new match.
        IsInquiryActive = true;
    }

    /// <summary>
    /// For example, the bytes 0x0A and 0xFF give "0A FF". An empty array gives an empty string.
    /// </summary>
    private static string ToPlainHex(byte[] bytes)
    {
        return bytes.Length != 0
            ? string.Join(" ", Array.ConvertAll(bytes, b => b.ToString("X2")))
            : "";
    }

    /// <summary>
    /// Clears the binary flag so the text panes, title and editability switch back from hex mode.
    /// </summary>
    private void UpdateInquiryUi(InquiryContext ctx)
    {
        CurrentFilePath = ctx.FilePath;
        IsBinaryInquiry = false;
        ForwardText = ctx.ForwardText;
        SearchText = ctx.SearchText;
        BackText = ctx.BackText;
        SubstText = ctx.SubstTextProposal;
        SetStatusLocLevel(StatusLevel.Normal, "BeginningWindow.SetStatus.MatchFound.Text");
        IsInquiryActive = true;
    }

    /// <summary>結果反映中の進捗を Wait ウィンドウへ表示する。</summary>
    internal static void ReportApplyResultsProgress(WaitViewModel waitVm, int done, int total)
    {
        // A total of zero or less sets the bar maximum to 1 so the range is never empty. The
        // message still shows the raw total, so 0 of 0 gives a max of 1, a value of 0 and the text
        // 0 and 0.
        waitVm.ProgressMax = total <= 0 ? 1 : total;
        waitVm.ProgressValue = done;
        waitVm.Message = string.Format(
            Localization.Loc.Instance["BeginningWindow.Wait.ApplyingResultsProgress.Format"], done, total);
    }

    /// <summary>照会の回答後に Wait ウィンドウを再表示する。</summary>
    private void ShowWaitWindowAfterInquiry()
    {
        // Only acts during a Start run that has both a wait view model and an owner.
        if (_activeWaitVm is null || _ownerWindow is null)
        {
            return;
        }

        _activeWaitVm.IsTransientCloseForInquiry = false;
        _activeWaitVm.IsWindowVisible = true;
        _activeWaitVm.MarkEstimatorResumed();

        var waitWindow = new WaitWindow { DataContext = _activeWaitVm, ConfirmDialogUsesOwnerWindow = true };
        _activeWaitWindow = waitWindow;
        waitWindow.Show(_ownerWindow);
    }

    /// <summary>
    /// The panel is closed and the wait window shown before the answer is set. The ?. covers a
    /// button press when no question is pending.
    /// </summary>
    [RelayCommand]
    private void Yes()
    {
        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.Yes, SubstText));
    }

    [RelayCommand]
    private void No()
    {
        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.No, SubstText));
    }

    [RelayCommand]
    private void NextFileRun()
    {
        // Later questions in the current file are auto-answered by AskAsync until OnFileStarted
        // clears the flag.
        _allReplaceMode = true;
        if (_activeWaitVm is not null)
        {
            _activeWaitVm.IsAllReplaceMode = true;
        }

        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.AllReplace, SubstText));
    }

    [RelayCommand]
    private void AllFilesReplace()
    {
        // Volatile, because AskAsync reads it from the engine's side. It stays on until Start
        // finishes the run.
        _allFilesReplaceMode = true;
        if (_activeWaitVm is not null && _inquiryAfterAllFilesParallelism > 1)
        {
            _activeWaitVm.EnableMultiThread(_inquiryAfterAllFilesParallelism, Environment.ProcessorCount);
        }

        if (_activeWaitVm is not null)
        {
            _activeWaitVm.IsAllReplaceMode = true;
        }

        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.AllReplace, SubstText));
    }

    [RelayCommand]
    private void FileCancel()
    {
        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.FileCancel, SubstText));
    }

    [RelayCommand]
    private void AllCancel()
    {
        // Besides answering, this cancels the run token. Start then treats the run as cancelled,
        // even though the wait window's own cancel flag was never set.
        IsInquiryActive = false;
        ShowWaitWindowAfterInquiry();
        _pendingTcs?.TrySetResult(new InquiryAnswer(InquiryAction.AllCancel, SubstText));
        _interactiveCts?.Cancel();
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        // Without a settings repository, only a status message is shown.
        GarbeNex.Core.Settings.ISettingsRepository? repository = AppServices.SettingsRepository;
        if (repository is null)
        {
            SetStatusLoc("Status.Common.SettingsRepoNotReady.Text");
            return;
        }

        var vm = new OptionViewModel(repository);
        await vm.LoadAsync();

        // The option window takes over the owner's position and size, and the owner is hidden
        // until the option window closes.
        BeginningWindow? owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.OfType<BeginningWindow>().FirstOrDefault(w => w.IsVisible);
        var optionWindow = new OptionWindow { DataContext = vm };
        if (owner is not null)
        {
            optionWindow.Position = owner.Position;
            optionWindow.Width = owner.Width;
            optionWindow.Height = owner.Height;
            optionWindow.Closed += (_, _) =>
            {
                owner.Show();
                WindowActivationHelper.ActivateTwice(owner);
                // Changes go to whatever BeginningViewModel the owner holds when the option window
                // closes. They are read from the option view model's Settings at that time.
                if (owner.DataContext is BeginningViewModel beginningVm)
                {
                    beginningVm.ApplyEncodingSettings(vm.Settings.Encoding);
                    beginningVm.ApplyFontsSettings(vm.Settings.Fonts);
                    owner.ApplyFontSettingsToEditorsPublic(beginningVm);
                    owner.RefreshAllMarkerColors();
                    beginningVm.BeginningHorizontalScroll = vm.Settings.General.BeginningHorizontalScroll;
                    try
                    {
                        beginningVm.HexEncoding.Refresh();
                    }
                    catch
                    {
                        // 表示更新の失敗は無視する
                    }
                    beginningVm.SettingsChangedCallback?.Invoke();
                }
            };
            // The owner is hidden before the option window is shown. Its Closed handler is the
            // only place it is shown again.
            owner.Hide();
            optionWindow.Show();
        }
        else
        {
            // With no visible owner, the option window opens alone and nothing is re-applied here
            // when it closes.
            optionWindow.Show();
        }
    }

    [RelayCommand]
    private void OpenHelp()
    {
        AppServices.Platform?.OpenUrl(HelpUrls.Beginning);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Leaves BackToMainRequested false; only a completed Start with work sets it.
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private async Task Start()
    {
        _lastFatalException = null;
        // A null pattern list is treated as empty. Only checked entries are kept, in list order.
        List<PatternEntry> runnable = (_patterns ?? Array.Empty<PatternEntry>()).Where(p => p.Run).ToList();

        IReadOnlyList<PatternEntry> patternsToRun;
        if (MethodIsOne && _selectedPatternForMethod1 is not null)
        {
            // A selected row runs alone. The rest of the list is ignored, even in all mode.
            patternsToRun = new[] { _selectedPatternForMethod1 with { Run = true } };
        }
        else
        {
            if (runnable.Count == 0)
            {
                string noPatternsMessage = Localization.Loc.Instance["BeginningWindow.MsgBox.NoPatterns.Text"];
                SetStatus(noPatternsMessage, StatusLevel.Warning);
                BeginningWindow? noPatternsOwner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.Windows.OfType<BeginningWindow>().FirstOrDefault(w => w.IsVisible);
                if (noPatternsOwner is not null)
                {
                    await MessageDialog.ShowAsync(noPatternsOwner, noPatternsMessage,
                        Localization.Loc.Instance["MsgBox.Beginning.RunReplace.Title.Text"], MessageDialogIcon.Warning);
                }
                return;
            }

            // Single mode without a selected row takes the first checked entry. All mode takes
            // every checked entry.
            patternsToRun = MethodIsOne ? new[] { runnable[0] } : runnable;
        }

        _lastPatternsToRun = patternsToRun;

        var rowNumbers = new List<int>(patternsToRun.Count);
        for (int i = 0; i < patternsToRun.Count; i++)
        {
            // For the selected-row case the original entry is passed, and ResolvePatternRowNumber
            // returns SelectedPatternRowForMethod1 for it.
            PatternEntry rowPattern = MethodIsOne && _selectedPatternForMethod1 is not null
                ? _selectedPatternForMethod1
                : patternsToRun[i];
            rowNumbers.Add(ResolvePatternRowNumber(i, rowPattern));
        }

        // A validation failure stops the run before any confirmation, window or progress.
        PatternValidationResult validation = PatternValidator.ValidatePatternsForRun(patternsToRun, rowNumbers);
        if (!validation.Success)
        {
            await ShowStartPatternValidationErrorAsync(validation);
            return;
        }

        // バイナリファイルにはバイナリパターンのみ適用できる。
        if (HasBinaryUpstreamFile && patternsToRun.Any(p => p.Type != PatternType.Binary))
        {
            // A single non-binary pattern blocks the run when any target is binary.
            string binaryMessage = Localization.Loc.Instance["StringSet.MsgBox.BinaryFileNonBinaryPattern.Text"];
            SetStatus(binaryMessage, StatusLevel.Warning);
            BeginningWindow? binaryOwner = OwnerResolverOverrideForTest is null
                ? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.Windows.OfType<BeginningWindow>().FirstOrDefault(w => w.IsVisible)
                : OwnerResolverOverrideForTest();
            if (binaryOwner is not null)
            {
                await MessageDialog.ShowAsync(binaryOwner, binaryMessage,
                    Localization.Loc.Instance["MsgBox.Beginning.RunReplace.Title.Text"], MessageDialogIcon.Warning);
            }
            return;
        }

        // Grep パターンは全ファイルのバックアップが前提。
        if (!AllFilesBackedUp && patternsToRun.Any(p => p.Type == PatternType.Grep))
        {
            // One Grep pattern is enough to require that every file has a backup.
            string grepMessage = Localization.Loc.Instance["StringSet.MsgBox.GrepBackupRequired.Text"];
            SetStatus(grepMessage, StatusLevel.Warning);
            BeginningWindow? grepOwner = OwnerResolverOverrideForTest is null
                ? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.Windows.OfType<BeginningWindow>().FirstOrDefault(w => w.IsVisible)
                : OwnerResolverOverrideForTest();
            if (grepOwner is not null)
            {
                await MessageDialog.ShowAsync(grepOwner, grepMessage,
                    Localization.Loc.Instance["MsgBox.Beginning.RunReplace.Title.Text"], MessageDialogIcon.Warning);
            }
            return;
        }

        // Null settings are tolerated. The start confirmation is then skipped and later steps use
        // their defaults.
        AppSettings? settings = await LoadSettingsSafelyAsync();
        if (settings is not null && settings.General.ConfirmReplaceStart && ConfirmRequestedAsync is not null)
        {
            if (!await ConfirmRequestedAsync(Localization.Loc.Instance["BeginningWindow.Confirm.StartReplace.Text"]))
            {
                SetStatusLoc("Status.Common.Cancelled.Text");
                return;
            }
        }

        // 照会非対応の対象が含まれる場合は確認の上、一括置換に切り替える。
        bool hasUnsupported = ContainsUnsupportedForInquiry(patternsToRun);
        bool hasOffice = ContainsOfficeFileForFastBatch(_files);
        bool hasMedia = ContainsMediaFileForFastBatch(_files, settings?.Media);
        bool confirmShow = ConfirmShow;
        // Only the local copy is turned off, so the run goes batch while the radio and its
        // persisted value stay as chosen. The message priority is unsupported patterns, then
        // Office files, then media. Without a confirm callback, the switch happens silently.
        if (ConfirmShow && (hasUnsupported || hasOffice || hasMedia))
        {
            if (ConfirmRequestedAsync is not null)
            {
                string confirmKey = hasUnsupported
                    ? "BeginningWindow.Confirm.UnsupportedForInquiry.Text"
                    : hasOffice
                        ? "BeginningWindow.Confirm.OfficeUnsupportedForInquiry.Text"
                        : "BeginningWindow.Confirm.MediaUnsupportedForInquiry.Text";
                if (!await ConfirmRequestedAsync(Localization.Loc.Instance[confirmKey]))
                {
                    SetStatusLoc("Status.Common.Cancelled.Text");
                    return;
                }
            }

            confirmShow = false;
        }

        BeginningWindow? owner = OwnerResolverOverrideForTest is null
            ? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.Windows.OfType<BeginningWindow>().FirstOrDefault(w => w.IsVisible)
            : OwnerResolverOverrideForTest();
        // An owner is needed for the wait window and the dialogs. Without one, nothing runs.
        if (owner is null)
        {
            SetStatusLoc("Status.Beginning.OwnerNotFound.Text");
            return;
        }

        // Reset before any work starts, so the progress text counts from 0 for this run.
        _filesCompletedCount = 0;
        if (_files is not null && _files.Count > 0)
        {
            ResetForReplaceCallback?.Invoke(_files);
        }

        IsRunning = true;
        DateTime startedAt = DateTime.Now;
        var waitVm = new WaitViewModel { IsCancelVisible = true, StartedAt = startedAt };
        var waitWindow = new WaitWindow { DataContext = waitVm, ConfirmDialogUsesOwnerWindow = true };
        // Disposed when Start returns. _interactiveCts is cleared before then, so no command uses
        // it afterwards.
        using var cts = new CancellationTokenSource();

        void OnCancelRequested() => cts.Cancel();

        void OnWaitPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Once cancel is requested, the wait message switches to the cancelling text while the
            // run winds down.
            if (e.PropertyName == "IsCancelRequested" && waitVm.IsCancelRequested)
            {
                waitVm.Message = Localization.Loc.Instance["BeginningWindow.Wait.CancellingMessage.Text"];
            }
        }

        waitVm.CancelRequested += OnCancelRequested;
        _interactiveCts = cts;

        bool hasWork = _files is { Count: > 0 } && patternsToRun.Count > 0;
        // Example: with no files, hasWork is false, so the dummy run is used even if confirm is
        // shown.
        bool interactive = hasWork & confirmShow;
        // These options only feed the wait window's thread display. Each run task builds its own
        // options again.
        ReplaceOptions parallelOptions = ReplaceOptions.FromAdvancedSettings(settings?.Advanced, interactive);
        waitVm.EnableMultiThread(parallelOptions.CpuParallelism, Environment.ProcessorCount);

        if (!hasWork)
        {
            SetStatusLoc("BeginningWindow.Status.DummyStart.Text");
        }
        else if (interactive)
        {
            SetStatusLoc("BeginningWindow.Status.InteractiveStart.Format", _files!.Count, patternsToRun.Count);
        }
        else
        {
            SetStatusLoc("BeginningWindow.Status.BatchStart.Format", _files!.Count, patternsToRun.Count);
        }

        Task workTask;
        if (!hasWork)
        {
            workTask = RunDummyProgressAsync(waitVm, cts.Token);
        }
        else if (interactive)
        {
            workTask = RunReplaceCoordinatorInteractiveAsync(waitVm, settings, cts.Token);
        }
        else
        {
            workTask = RunReplaceCoordinatorAsync(waitVm, settings, cts.Token);
        }

        // These fields let the inquiry methods hide the wait window and show it again during the
        // run.
        _activeWaitVm = waitVm;
        _ownerWindow = owner;
        _activeWaitWindow = waitWindow;
        waitVm.PropertyChanged += OnWaitPropertyChanged;
        waitWindow.Show(owner);

        try
        {
            // The run tasks catch their own errors. This catch covers what escapes them, such as a
            // task cancelled before it started.
            await workTask;
        }
        catch (OperationCanceledException)
        {
            // キャンセルは正常終了扱い
        }
        catch (Exception ex)
        {
            _lastFatalException ??= ex;
            try
            {
                ErrorLogger.SaveDebugOnly(ex, "Beginning.Start.workTask.Level2", "★ Level 1 で取り損ねた致命例外");
            }
            catch
            {
                // ログ出力の失敗は無視する
            }
        }

        // Cancel stays visible but is disabled from here, since the work has ended.
        waitVm.PropertyChanged -= OnWaitPropertyChanged;
        waitVm.IsCancelAvailable = false;

        // 一時停止中は再開されるまで完了処理を待つ。
        if (Application.Current is not null)
        {
            // Polls every 50 ms while the wait window is paused. The loop is skipped when there is
            // no Application.
            while (waitVm.PauseToken.IsPaused)
            {
                await Task.Delay(50);
            }
        }

        // Any unanswered question is cancelled and all inquiry state is cleared, so a late button
        // press finds nothing pending.
        _pendingTcs?.TrySetCanceled();
        _pendingTcs = null;
        _interactiveCts = null;
        _allReplaceMode = false;
        _allFilesReplaceMode = false;
        IsInquiryActive = false;

        // A cancel request decides the status even when work was done. The dummy run gets its own
        // completion text. Cancel all cancels only the token, not the wait window's flag, so
        // either one counts.
        bool cancelled = waitVm.IsCancelRequested || cts.IsCancellationRequested;
        if (cancelled)
        {
            SetStatusLoc("BeginningWindow.Status.Cancelled.Text");
        }
        else if (hasWork)
        {
            SetStatusLoc("BeginningWindow.Status.ReplaceCompleted.Text");
        }
        else
        {
            SetStatusLoc("BeginningWindow.Status.ReplaceCompletedDummy.Text");
        }

        if (hasWork && _lastReplaceResult is not null)
        {
            waitVm.Message = Localization.Loc.Instance["BeginningWindow.Wait.ApplyingResultsMessage.Text"];

            // メッセージを描画させるため UI スレッドへ一度制御を戻す。
            if (Application.Current is not null)
            {
                // An empty Background-priority callback lets the UI render the applying-results
                // message before the callbacks run.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            }

            try
            {
                // Only one callback is called, in the order async, four-argument, three-argument.
                // The async one reports progress to the wait window.
                if (ReplaceCompletedCallbackWithCancelAsync is not null)
                {
                    await ReplaceCompletedCallbackWithCancelAsync(_lastReplaceResult, _lastPatternsToRun ?? _patterns, SaveYes,
                        cancelled, (done, total) => ReportApplyResultsProgress(waitVm, done, total));
                }
                else if (ReplaceCompletedCallbackWithCancel is not null)
                {
                    ReplaceCompletedCallbackWithCancel(_lastReplaceResult, _lastPatternsToRun ?? _patterns, SaveYes, cancelled);
                }
                else
                {
                    ReplaceCompletedCallback?.Invoke(_lastReplaceResult, _lastPatternsToRun ?? _patterns, SaveYes);
                }
            }
            catch (Exception ex)
            {
                // A callback failure is only logged; completion goes on.
                ErrorLogger.SaveDebugOnly(ex, "ReplaceCompletedCallback", string.Empty);
            }
        }

        // Logs are written only for a real save that was not cancelled and only when settings
        // loaded.
        if (settings is not null && !cancelled && SaveYes)
        {
            (Exception? resultLogError, Exception? conditionLogError) = OutputReplaceLogsIfNeeded(settings);
            // The result log error is reported ahead of the condition log error.
            _lastLogWriteError = resultLogError ?? conditionLogError;
            if (_lastLogWriteError is not null)
            {
                SetStatusLocLevel(StatusLevel.Error, "Status.Beginning.ReplaceLogWriteFailed.Format", _lastLogWriteError.Message);
            }
        }

        waitVm.RequestComplete();
        try
        {
            // Closes the current window, which may be the one created after the last inquiry.
            _activeWaitWindow?.Close();
        }
        catch
        {
            // 既に閉じている場合は無視する
        }

        _activeWaitVm = null;
        _activeWaitWindow = null;
        _ownerWindow = null;

        // The radio state is saved even when the run was cancelled or failed.
        await PersistRadioStateBestEffortAsync();
        IsRunning = false;

        // A dummy run ends here, with no completion dialog and no close request.
        if (!hasWork)
        {
            return;
        }

        string completionMessage;
        string completionTitle;
        MessageDialogIcon completionIcon;
        // The dialog shows fatal error first, then cancel, then success. The cancel and success
        // texts depend on SaveYes.
        if (_lastFatalException is not null)
        {
            completionMessage = string.Format(Localization.Loc.Instance["BeginningWindow.Completion.FatalError.Format"], _lastFatalException.Message);
            completionTitle = Localization.Loc.Instance["BeginningWindow.Completion.FatalErrorTitle.Text"];
            completionIcon = MessageDialogIcon.Error;
        }
        else if (cancelled)
        {
            completionMessage = SaveYes
                ? Localization.Loc.Instance["BeginningWindow.Completion.CancelWithSave.Text"]
                : Localization.Loc.Instance["BeginningWindow.Completion.CancelNoSave.Text"];
            completionTitle = Localization.Loc.Instance["BeginningWindow.Completion.CancelTitle.Text"];
            completionIcon = MessageDialogIcon.Information;
        }
        else
        {
            completionMessage = SaveYes
                ? Localization.Loc.Instance["BeginningWindow.Completion.SuccessWithSave.Text"]
                : Localization.Loc.Instance["BeginningWindow.Completion.SuccessNoSave.Text"];
            completionTitle = Localization.Loc.Instance["BeginningWindow.Completion.SuccessTitle.Text"];
            completionIcon = MessageDialogIcon.Information;
        }

        // The finishing sound plays only when no fatal error happened.
        if (_lastFatalException is null)
        {
            try
            {
                AppServices.BgmPlayer?.Play(settings?.ExternalApps?.FinalBgmPath);
            }
            catch
            {
                // 再生失敗は無視する
            }
        }

        try
        {
            await MessageDialog.ShowAsync(owner, completionMessage, completionTitle, completionIcon);
        }
        catch
        {
            // ダイアログ表示の失敗は無視する
        }

        if (_lastLogWriteError is not null)
        {
            try
            {
                await MessageDialog.ShowAsync(owner,
                    string.Format(Localization.Loc.Instance["MsgBox.Beginning.ReplaceLogWriteFailed.Format"], _lastLogWriteError.Message),
                    Localization.Loc.Instance["MsgBox.Beginning.ReplaceLogWriteFailed.Title.Text"],
                    MessageDialogIcon.Error);
            }
            catch
            {
                // ダイアログ表示の失敗は無視する
            }
        }

        // Set after the dialogs so the window owner can tell a finished run from GoBack.
        BackToMainRequested = true;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Any failure, and a missing repository, both give null.
    /// </summary>
    private static async Task<AppSettings?> LoadSettingsSafelyAsync()
    {
        try
        {
            GarbeNex.Core.Settings.ISettingsRepository? repository = AppServices.SettingsRepository;
            if (repository is null)
            {
                return null;
            }

            return await repository.LoadAsync(CancellationToken.None);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>設定に応じて結果ログ・条件ログを出力する。戻り値はそれぞれの書き込みエラー。</summary>
    internal (Exception? ResultLogError, Exception? ConditionLogError) OutputReplaceLogsIfNeeded(AppSettings settings)
    {
        Exception? resultLogError = null;
        Exception? conditionLogError = null;
        try
        {
            if (settings.Advanced.OutputResultLog && _files is not null)
            {
                // Each target is matched to the main window's file entry by path, ignoring case. A
                // file with no entry is still logged, using defaults.
                MainViewModel? mainVm = TryGetMainViewModel();
                var items = new List<FileItem>();
                // Rows are numbered from 1 in _files order.
                int no = 1;
                foreach (string path in _files)
                {
                    FileItemViewModel? vmItem = mainVm?.Files.FirstOrDefault(
                        f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase));
                    items.Add(BuildLogFileItem(no++, path, vmItem));
                }

                ReplaceLogger.SaveResultLog(items, null, ref resultLogError);
            }

            IReadOnlyList<PatternEntry>? patterns = _lastPatternsToRun ?? _patterns;
            if (settings.Advanced.OutputConditionLog && patterns is not null)
            {
                ReplaceLogger.SaveConditionLog(patterns, null, ref conditionLogError);
            }
        }
        catch (Exception ex)
        {
            // An exception thrown by either step is recorded as the result log error, unless one
            // was already set.
            resultLogError ??= ex;
        }

        return (resultLogError, conditionLogError);
    }

    internal static FileItem BuildLogFileItem(int no, string path, FileItemViewModel? vmItem)
    {
        DateTime? backupTime = null;
        // A backup time that is missing or cannot be parsed is logged as null.
        if (vmItem is not null && !string.IsNullOrEmpty(vmItem.BackupTime) && DateTime.TryParse(vmItem.BackupTime, out DateTime parsed))
        {
            backupTime = parsed;
        }

        // One count per pattern result of the file entry. With no entry the array is empty.
        int[] replaceCounts = vmItem is not null
            ? vmItem.PerPatternResults.Select(r => r.ReplaceCount).ToArray()
            : Array.Empty<int>();

        // With no file entry the row is logged as checked, with empty status, code page and line
        // ending.
        return new FileItem
        {
            No = no,
            Path = path,
            Checked = vmItem?.IsSelected ?? true,
            StatusText = ToLogCulture(() => vmItem?.StateTextWithWarning ?? string.Empty),
            BackupTime = backupTime,
            CodePageName = ToLogCulture(() => vmItem is not null && vmItem.EncodingOrigin.HasValue
                ? MainViewModel.ResolveEncodingLabel(vmItem.EncodingOrigin)
                : vmItem?.Encoding ?? string.Empty),
            LineEnding = vmItem?.CrLf ?? string.Empty,
            ReplaceCounts = replaceCounts,
        };
    }

    /// <summary>ログ出力用の文字列を OS ロケール(日本語/英語)で読み出す。</summary>
    private static T ToLogCulture<T>(Func<T> read)
    {
        // Uses ja-JP on a Japanese OS locale and en-US otherwise, whatever language the UI shows.
        return Localization.Loc.Instance.ReadInCulture(
            GarbeNex.Core.Localization.UiLocaleHelper.IsJapaneseOsLocale() ? "ja-JP" : "en-US", read);
    }

    private static MainViewModel? TryGetMainViewModel()
    {
        try
        {
            // Takes the first MainWindow of the desktop lifetime. Any exception gives null, and
            // the log then uses default rows.
            MainWindow? mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.Windows.OfType<MainWindow>().FirstOrDefault();
            return mainWindow?.DataContext as MainViewModel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Backups are always off here and saving follows SaveYes. The app's encoding snapshot is
    /// preferred over the loaded settings, and the timeout defaults to on when no advanced settings
    /// exist.
    /// </summary>
    private ReplaceOptions BuildReplaceOptionsFromSettings(AppSettings? settings, bool isInquiryMode)
    {
        AdvancedSettings? advanced = settings?.Advanced;
        bool preserveTimestamp = VbCompatWriteOptionsFactory.PreserveTimestamp(advanced);
        Func<string, Task>? moveToTrash = VbCompatWriteOptionsFactory.BuildMoveToTrashDelegate(advanced);
        bool regexCompiled = advanced?.RegexCompiled ?? false;
        EncodingSettings? encoding = AppServices.EncodingSettingsSnapshot ?? settings?.Encoding;
        ReplaceOptions fromAdvanced = ReplaceOptions.FromAdvancedSettings(advanced, isInquiryMode);

        return ReplaceOptions.Default with
        {
            SaveOutputFiles = SaveYes,
            CreateBackup = false,
            CpuParallelism = fromAdvanced.CpuParallelism,
            InquiryAfterAllFilesParallelism = fromAdvanced.InquiryAfterAllFilesParallelism,
            PreserveTimestamp = preserveTimestamp,
            MoveOldFileToTrashAsync = moveToTrash,
            RegexCompiled = regexCompiled,
            ReplaceTimeoutEnabled = advanced?.ReplaceTimeoutEnabled ?? true,
            BinaryRangeStart = advanced?.BinaryReplaceRangeStart,
            BinaryRangeEnd = advanced?.BinaryReplaceRangeEnd,
            EncodingSettings = encoding,
            ReplaceHiddenFiles = VbCompatWriteOptionsFactory.ReplaceHiddenFiles(),
            DocxXlsx = settings?.DocxXlsx,
            Media = settings?.Media,
        };
    }

    private Task RunReplaceCoordinatorAsync(WaitViewModel waitVm, AppSettings? settings, CancellationToken ct)
    {
        // Progress goes through a ThrottledProgress created with 100, so the wait window is not
        // updated on every engine report.
        var progress = new ThrottledProgress(p => waitVm.UpdateProgress(p), 100);
        return Task.Run(async () =>
        {
            UiDispatch.Post(() => waitVm.Start());
            try
            {
                ReplaceOptions options = BuildReplaceOptionsFromSettings(settings, false);
                // Only a normal return stores a result. Cancellation is swallowed, and Start
                // decides from its flags whether the run was cancelled.
                ReplaceResult result = await _coordinator.RunAsync(_files, _lastPatternsToRun ?? _patterns, options, progress, ct,
                    waitVm.PauseToken);
                _lastReplaceResult = result;
            }
            catch (OperationCanceledException)
            {
                // キャンセルは正常終了扱い
            }
            catch (Exception ex)
            {
                _lastFatalException = ex;
                try
                {
                    ErrorLogger.SaveDebugOnly(ex, "Beginning.RunReplaceCoordinatorAsync", "★ workTask 内部致命例外");
                }
                catch
                {
                    // ログ出力の失敗は無視する
                }
                // The error text is posted to the UI thread as a status. Start then shows the
                // fatal-error dialog from _lastFatalException.
                UiDispatch.Post(() => SetStatusLoc("Status.Beginning.ReplaceError.Format", ex.Message));
            }
        }, ct);
    }

    private Task RunReplaceCoordinatorInteractiveAsync(WaitViewModel waitVm, AppSettings? settings, CancellationToken ct)
    {
        var progress = new ThrottledProgress(p => waitVm.UpdateProgress(p), 100);
        return Task.Run(async () =>
        {
            UiDispatch.Post(() => waitVm.Start());
            try
            {
                ReplaceOptions options = BuildReplaceOptionsFromSettings(settings, true);
                // Stored before the run so AllFilesReplace, pressed during an inquiry, can read
                // it.
                _inquiryAfterAllFilesParallelism = options.InquiryAfterAllFilesParallelism;
                // Passes this object as the inquiry handler, so the coordinator calls AskAsync and
                // AskBinaryAsync here.
                ReplaceResult result = await _coordinator.RunInteractiveAsync(_files, _lastPatternsToRun ?? _patterns, options, this,
                    progress, ct, waitVm.PauseToken);
                _lastReplaceResult = result;
            }
            catch (OperationCanceledException)
            {
                // キャンセルは正常終了扱い
            }
            catch (Exception ex)
            {
                _lastFatalException = ex;
                try
                {
                    ErrorLogger.SaveDebugOnly(ex, "Beginning.RunReplaceCoordinatorInteractiveAsync", "★ workTask 内部致命例外");
                }
                catch
                {
                    // ログ出力の失敗は無視する
                }
                UiDispatch.Post(() => SetStatusLoc("Status.Beginning.ReplaceError.Format", ex.Message));
            }
        }, ct);
    }

    /// <summary>置換対象が無い場合のダミー進捗表示(50 件分)。</summary>
    private static Task RunDummyProgressAsync(WaitViewModel waitVm, CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            UiDispatch.Post(() => waitVm.Start());
            try
            {
                // 50 steps of 100 ms, about five seconds, reported as files 1 to 50 of 50.
                // Cancellation is checked at every step.
                for (int i = 1; i <= 50; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(100, ct);
                    int idx = i;
                    UiDispatch.Post(() => waitVm.UpdateProgress(new ReplaceProgress
                    {
                        CompletedFiles = idx,
                        TotalFiles = 50,
                        CurrentFile = $@"D:\projects\my-app\src\file_{idx:D3}.ts",
                    }));
                }
            }
            catch (OperationCanceledException)
            {
                // キャンセルは正常終了扱い
            }
        }, ct);
    }
}
