/*
 * Loads a current file and a comparison target (by default the same path plus ".bak"), picks one
 * of four compare modes and fills the state that the compare window's left and right panes bind
 * to. Load detects the document kind, sets the mode flags, clears per-load state and hands off to
 * the text, Office, hex or media loader. The text and Office loaders end in RebuildDiffAndDisplay,
 * which builds the line diff, the padded display texts and the diff block list, then raises
 * DisplayRebuilt for the view. Only the left pane is edited: editor text comes back through
 * UpdateLeftFromEditor, code-page combo picks are raised as events for the view to act on, and
 * saving goes through SaveTextToFile or CommitHexSaved. The Office notice keys are kept so the Loc
 * subscription can rebuild notice text after a language change.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using DiffPlex.DiffBuilder.Model;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.IO;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// 差分比較ウィンドウの ViewModel。
/// 左ペイン＝カレント（編集可、表示されるファイル）／右ペイン＝.bak（読み取り専用）。
/// 文書種別ごとのペイン生成を <see cref="Load"/> で行う:
/// テキスト＝差分ハイライト＋BOMバッジ＋改行個数フッター／Office（PDF＝テキスト化を含む）＝差分ハイライト・
/// テキスト化失敗は注記表示／バイナリ＝16進比較／メディア＝タグ項目の比較／.bak 無い＝右ペインは空＋注記。
/// </summary>
public sealed partial class FileCompareViewModel : ObservableObject
{
    /// <summary>
    /// Set only by Load; this is the path that SaveTextToFile writes to.
    /// </summary>
    [ObservableProperty]
    private string _filePath = string.Empty;

    /// <summary>
    /// Set by Load to the override path or to FilePath + ".bak"; for example "a.txt" gives
    /// "a.txt.bak".
    /// </summary>
    [ObservableProperty]
    private string _bakPath = string.Empty;

    /// <summary>
    /// Load sets these mode flags together from Mode, so after a load exactly one of text, hex,
    /// Office and media is true; text is true before any load.
    /// </summary>
    [ObservableProperty]
    private bool _isTextMode = true;

    [ObservableProperty]
    private bool _isHexMode;

    [ObservableProperty]
    private bool _isOfficeMode;

    [ObservableProperty]
    private bool _isMediaMode;

    /// <summary>テキストまたは Office（テキスト化して行差分する）モードか。</summary>
    [ObservableProperty]
    private bool _isTextualMode = true;

    [ObservableProperty]
    private bool _isReadOnlyMode;

    /// <summary>
    /// Set by editor updates, by a code-page conversion and by media field edits; cleared by Load,
    /// by saves and by a left code-page reload.
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>差分計算が重いため自動再差分を止め、手動の再差分に切り替えたか。</summary>
    [ObservableProperty]
    private bool _isManualRefreshMode;

    [ObservableProperty]
    private string _diffCounterText = string.Empty;

    [ObservableProperty]
    private string _monoFontFamily = string.Empty;

    /// <summary>
    /// ApplyFontsSettings overwrites this default of 13 only with a positive size.
    /// </summary>
    [ObservableProperty]
    private int _fontSize = 13;

    [ObservableProperty]
    private string _leftFooterInfo = string.Empty;

    [ObservableProperty]
    private string _rightFooterInfo = string.Empty;

    /// <summary>
    /// True only in text mode when the left code page is one of the Unicode pages; for example 932
    /// hides the badge and 65001 shows it.
    /// </summary>
    [ObservableProperty]
    private bool _leftHasBomConcept;

    [ObservableProperty]
    private string _leftBomLabel = string.Empty;

    [ObservableProperty]
    private bool _rightHasBomConcept;

    [ObservableProperty]
    private string _rightBomLabel = string.Empty;

    [ObservableProperty]
    private string _leftCaretInfo = string.Empty;

    [ObservableProperty]
    private string _rightCaretInfo = string.Empty;

    /// <summary>右ペインが読めない・.bak が無い場合の注記。</summary>
    [ObservableProperty]
    private string _rightPaneMessage = string.Empty;

    [ObservableProperty]
    private bool _isMediaFileNotEditable;

    [ObservableProperty]
    private string _mediaFileNotEditableReason = string.Empty;

    /// <summary>現在の比較モード。</summary>
    internal CompareMode Mode { get; private set; }

    /// <summary>保存完了の通知。</summary>
    public event System.Action? Saved;

    /// <summary>
    /// Raising is left to the caller; nothing in this class invokes it.
    /// </summary>
    internal void RaiseSaved() => Saved?.Invoke();

    /// <summary>保存直前の通知。</summary>
    public event System.Action? BeforeSave;

    internal void RaiseBeforeSave() => BeforeSave?.Invoke();

    /// <summary>隣接する比較可能なファイルを探す処理（パスと方向を受け取る）。</summary>
    internal System.Func<string, int, FileItemViewModel?>? FindAdjacentComparable { get; set; }

    /// <summary>隣接ファイルへ移動したときの通知先。</summary>
    internal System.Action<FileItemViewModel>? FileNavigated { get; set; }

    /// <summary>窓を開いた後で読み込む予定の引数。</summary>
    internal (string FilePath, EditTargetKind EditTarget, bool IsBinary, bool ReadOnlyMode)? PendingLoad { get; set; }

    /// <summary>窓を開いた後で読み込む予定の 2 ファイル比較の引数。</summary>
    internal (string LeftPath, string RightPath, string LeftTitleKey, string RightTitleKey)? PendingLoadPair { get; set; }

    /// <summary>左ペインのラベル翻訳キー。</summary>
    private string _leftPaneTitleKey = "FileCompareWindow.PaneLeft.Text";

    /// <summary>右ペインのラベル翻訳キー。</summary>
    private string _rightPaneTitleKey = "FileCompareWindow.PaneRight.Text";

    /// <summary>左ペインの見出し（Loc 経由・翻訳キー切替対応）。</summary>
    public string LeftPaneTitle => Loc.Instance[_leftPaneTitleKey];

    /// <summary>右ペインの見出し（Loc 経由・翻訳キー切替対応）。</summary>
    public string RightPaneTitle => Loc.Instance[_rightPaneTitleKey];

    /// <summary>
    /// 左右ペインのラベル翻訳キーを差し替える。空の場合は既定キーへ戻す。
    /// </summary>
    internal void SetPaneTitleKeys(string leftKey, string rightKey)
    {
        // A null or empty key falls back to the default, so SetPaneTitleKeys("", "") restores the
        // standard labels.
        _leftPaneTitleKey = string.IsNullOrEmpty(leftKey) ? "FileCompareWindow.PaneLeft.Text" : leftKey;
        _rightPaneTitleKey = string.IsNullOrEmpty(rightKey) ? "FileCompareWindow.PaneRight.Text" : rightKey;
        // The titles are computed properties, so the bindings have to be told to read them again.
        OnPropertyChanged(nameof(LeftPaneTitle));
        OnPropertyChanged(nameof(RightPaneTitle));
    }

    /// <summary>
    /// The delegate is kept so DetachLoc can remove the same instance; non-null means it is
    /// attached.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _locHandler;

    /// <summary>Loc.PropertyChanged を購読し、言語変更時に再生成済み文字列をコード側プロパティに通知する。</summary>
    internal void AttachLoc()
    {
        // Guards against a second subscription, which would rebuild the diff twice on each
        // language change.
        if (_locHandler is not null) return;
        _locHandler = (_, e) =>
        {
            // Only a culture change affects the titles and notices; other Loc property changes are
            // ignored.
            if (e.PropertyName != "CurrentCulture") return;
            OnPropertyChanged(nameof(LeftPaneTitle));
            OnPropertyChanged(nameof(RightPaneTitle));
            // Office 注記は再生成した文言で Raw ごと作り直す。
            var rebuild = false;
            // When a notice exists, the raw text for that side is the notice itself, so it is
            // replaced whole; extracted document text has no notice and is left alone.
            if (_leftOfficeNotice is { } l) { LeftRaw = BuildOfficeNotice(l); rebuild = true; }
            if (_rightOfficeNotice is { } r) { RightRaw = BuildOfficeNotice(r); rebuild = true; }
            // The diff is rebuilt once even when both sides were replaced.
            if (rebuild) RebuildDiffAndDisplay();
        };
        Loc.Instance.PropertyChanged += _locHandler;
    }

    internal void DetachLoc()
    {
        // Calling this when not attached does nothing.
        if (_locHandler is null) return;
        Loc.Instance.PropertyChanged -= _locHandler;
        _locHandler = null;
    }

    /// <summary>
    /// 等幅フォント名とフォントサイズの変更を適用する。
    /// </summary>
    /// <param name="fonts">新しいフォント設定。null は無視（何も変えない）。</param>
    public void ApplyFontsSettings(FontsSettings? fonts)
    {
        if (fonts is null) return;
        // An empty font name falls back to the application default rather than clearing the font.
        MonoFontFamily = !string.IsNullOrEmpty(fonts.MonoFontFamily)
            ? fonts.MonoFontFamily
            : AppServices.DefaultMonoFontFamily;
        // Zero or a negative size keeps the current size.
        if (fonts.PreviewFontSize > 0) FontSize = fonts.PreviewFontSize;
    }

    /// <summary>左ペインの生テキスト（表示用の空行を含まない）。</summary>
    internal string LeftRaw { get; private set; } = string.Empty;

    /// <summary>右ペインの生テキスト。</summary>
    internal string RightRaw { get; private set; } = string.Empty;

    /// <summary>テキスト差分モデル（モード＝テキストのとき）。</summary>
    internal CompareModel Model { get; private set; } = null!;

    /// <summary>左ペインの表示テキストと空行注釈位置。</summary>
    internal CompareDisplayResult LeftDisplay { get; private set; } = null!;

    /// <summary>右ペインの表示テキストと空行注釈位置。</summary>
    internal CompareDisplayResult RightDisplay { get; private set; } = null!;

    /// <summary>改行マーカー注釈（[LF]/[CR]/[CR][LF]）の表示設定（読込・再差分のたびに取り込む）。</summary>
    internal bool AnnotateMarkers { get; private set; }

    /// <summary>差分ブロック一覧（開始・終了の位置）。</summary>
    internal IReadOnlyList<(int Start, int End)> DiffBlocks { get; private set; } = Array.Empty<(int, int)>();

    /// <summary>
    /// 差分を再計算した後に、View のペインへ表示を反映させるためのフック。
    /// </summary>
    public event System.Action? DisplayRebuilt;

    // -------- テキストモードの BOM/CP バッジ対象 --------
    internal int LeftCodePage { get; private set; }
    /// <summary>
    /// LeftCodePage and LeftBom decide how SaveTextToFile encodes the left text; Office loading
    /// sets the code page to 0.
    /// </summary>
    internal BomKind LeftBom { get; private set; }

    /// <summary>左ペイン（カレント＝表示中ファイル）の CP 切替 ComboBox のユーザー選択。</summary>
    public event System.Action<TextCodePageItem>? LeftCodePageChanged;

    /// <summary>右ペイン（.bak）の CP 切替 ComboBox のユーザー選択。</summary>
    public event System.Action<TextCodePageItem>? RightCodePageChanged;

    /// <summary>ペイン別文字コード切替（ComboBox）の項目一覧。</summary>
    public IReadOnlyList<TextCodePageItem> CodePages { get; } = TextViewModel.BuildCodePagesFromCatalog();

    [ObservableProperty]
    private TextCodePageItem? _leftSelectedCodePage;

    [ObservableProperty]
    private TextCodePageItem? _rightSelectedCodePage;

    /// <summary>
    /// Generated hook for the property; the event is skipped while the value is set in code, so
    /// only a user pick asks for a reload.
    /// </summary>
    partial void OnLeftSelectedCodePageChanged(TextCodePageItem? value)
    {
        if (!_suppressCodePageChangedEvent && value is not null)
            LeftCodePageChanged?.Invoke(value);
    }

    partial void OnRightSelectedCodePageChanged(TextCodePageItem? value)
    {
        if (!_suppressCodePageChangedEvent && value is not null)
            RightCodePageChanged?.Invoke(value);
    }

    /// <summary>
    /// 左ペイン CP 切替 ComboBox の選択値を書き換えるが、その値変更で
    /// <see cref="LeftCodePageChanged"/> が発火しないようにする。
    /// </summary>
    internal void SetLeftSelectedCodePageWithoutReload(TextCodePageItem? item)
    {
        // One flag is shared by both sides; finally clears it even if a handler throws, so later
        // user picks still raise events.
        _suppressCodePageChangedEvent = true;
        try { LeftSelectedCodePage = item; }
        finally { _suppressCodePageChangedEvent = false; }
    }

    /// <summary>右ペイン版。<see cref="SetLeftSelectedCodePageWithoutReload"/> を参照。</summary>
    internal void SetRightSelectedCodePageWithoutReload(TextCodePageItem? item)
    {
        _suppressCodePageChangedEvent = true;
        try { RightSelectedCodePage = item; }
        finally { _suppressCodePageChangedEvent = false; }
    }

    private bool _suppressCodePageChangedEvent;

    /// <summary>
    /// コードページと BOM 有無が一致する項目を <see cref="CodePages"/> から引く（見つからなければ null）。
    /// </summary>
    private TextCodePageItem? FindCodePageItem(int codePage, bool withBom)
        => CodePages.FirstOrDefault(c => c.CodePage == codePage && c.WithBom == withBom);

    // ========================================================== BOM / CP badge

    private static BomKind MapBomKind(TextCodePageItem cp) => !cp.WithBom
        ? BomKind.None
        : cp.CodePage switch
        {
            65001 => BomKind.Utf8,
            1200 => BomKind.Utf16Le,
            1201 => BomKind.Utf16Be,
            12000 => BomKind.Utf32Le,
            12001 => BomKind.Utf32Be,
            _ => BomKind.None,
        };

    /// <summary>BOM 自体が概念として存在するコードページか。
    /// 932/437 など BOM 概念のないコードページではバッジ自体を出さない。</summary>
    private static bool HasBomConceptCp(int codePage)
        => codePage is 1200 or 12000 or 1201 or 12001 or 65001;

    /// <summary>
    /// The label is looked up on every call, so RefreshBomBadgeLabels picks up the current
    /// language.
    /// </summary>
    private static string BomLabelFor(bool hasBom)
        => hasBom ? Loc.Instance["TextWindow.BomLabel.WithBom.Text"] : Loc.Instance["TextWindow.BomLabel.NoBom.Text"];

    private void UpdateLeftBomBadge()
    {
        // The badge shows only in text mode; the label still tracks whether a BOM is present.
        LeftHasBomConcept = IsTextMode && HasBomConceptCp(LeftCodePage);
        LeftBomLabel = BomLabelFor(LeftBom != BomKind.None);
    }

    /// <summary>
    /// The right side has no BOM property, so its actual state is kept here for
    /// RefreshBomBadgeLabels.
    /// </summary>
    private bool _rightHasBomActual;

    private void UpdateRightBomBadge(int codePage, bool hasBom)
    {
        _rightHasBomActual = hasBom;
        RightHasBomConcept = IsTextMode && HasBomConceptCp(codePage);
        RightBomLabel = BomLabelFor(hasBom);
    }

    /// <summary>言語切替時に呼ぶ。表示中のバッジ文言を現在の言語で作り直す。</summary>
    internal void RefreshBomBadgeLabels()
    {
        // Only badges that are showing are relabeled; hidden ones are rebuilt on the next load.
        if (LeftHasBomConcept) LeftBomLabel = BomLabelFor(LeftBom != BomKind.None);
        if (RightHasBomConcept) RightBomLabel = BomLabelFor(_rightHasBomActual);
    }

    /// <summary>
    /// Makes the bytes just saved the new baseline; Clone gives a separate array, so later changes
    /// to LeftBytes do not move the baseline.
    /// </summary>
    internal void CommitHexSaved()
    {
        // 保存した時点の内容を「以後の差分編集ハイライトの基準」に取り直す。
        LeftBytesOriginal = (byte[])LeftBytes.Clone();
        IsDirty = false;
    }

    /// <summary>
    /// LeftBytes is the editable hex content, LeftBytesOriginal its baseline for highlighting
    /// edits, RightBytes the comparison file; missing files become empty arrays.
    /// </summary>
    internal byte[] LeftBytes { get; private set; } = Array.Empty<byte>();

    internal byte[] LeftBytesOriginal { get; private set; } = Array.Empty<byte>();

    internal byte[] RightBytes { get; private set; } = Array.Empty<byte>();

    /// <summary>
    /// Replaced each time RediffBinary runs; not set outside hex mode.
    /// </summary>
    internal BinaryCompareModel BinaryModel { get; private set; } = null!;

    // -------------------------------------------------------------- load

    /// <summary>
    /// 指定ファイルと比較先（既定は .bak）を読み込み、文書種別に応じたペインを作る。
    /// </summary>
    /// <param name="filePath">左ペイン（カレント）の表示ファイル＝差分適用対象。</param>
    /// <param name="editTarget">編集対象の種別。Media はメディアタグ比較になる。</param>
    /// <param name="isBinary">バイナリとして 16 進比較するか。</param>
    /// <param name="readOnlyMode">読み取り専用で開くか。</param>
    /// <param name="rightPathOverride">右ペイン（比較先）ファイルパスの上書き。null または空の場合は <paramref name="filePath"/> + ".bak"
    /// を採用する。</param>
    internal void Load(string filePath, EditTargetKind editTarget, bool isBinary, bool readOnlyMode = false, string? rightPathOverride = null)
    {
        FilePath = filePath;
        // The override is used only when it is non-empty; otherwise the ".bak" path is derived.
        BakPath = string.IsNullOrEmpty(rightPathOverride) ? filePath + ".bak" : rightPathOverride;
        // The marker setting is captured here and read again on each rebuild.
        AnnotateMarkers = AppServices.ShowLineEndingMarkersEnabled;

        // Clears state from a previous load; combos are cleared without raising the change events,
        // which would otherwise start a reload.
        RightPaneMessage = string.Empty; // 再読込時のリセット用
        SetLeftSelectedCodePageWithoutReload(null);
        SetRightSelectedCodePageWithoutReload(null);
        // BOM バッジは Load ごとに消す。テキストで本文が読めた場合にだけ LoadTextPanes が立て直す。
        LeftHasBomConcept = false;
        RightHasBomConcept = false;

        // Kind is taken from the path only, and Office kinds win over the media and binary flags;
        // a PDF passed with isBinary true still compares as Office.
        var kind = DocumentKindDetector.Detect(filePath, verifyZipSignature: false);
        if (kind is DocumentKind.Docx or DocumentKind.Xlsx or DocumentKind.Pdf)
            Mode = CompareMode.Office; // テキスト化した上で行差分比較する
        else if (editTarget == EditTargetKind.Media)
            Mode = CompareMode.Media; // メディアタグの項目比較
        else if (isBinary)
            Mode = CompareMode.Hex; // バイナリ：16進比較
        else
            Mode = CompareMode.Text;

        // The flags are derived from Mode in one place, so they can't disagree.
        IsTextMode = Mode == CompareMode.Text;
        IsHexMode = Mode == CompareMode.Hex;
        IsOfficeMode = Mode == CompareMode.Office;
        IsMediaMode = Mode == CompareMode.Media;
        IsTextualMode = Mode is CompareMode.Text or CompareMode.Office;

        // Office 比較はテキスト化した結果のため常に読み取り専用。
        IsReadOnlyMode = readOnlyMode || Mode == CompareMode.Office;

        // Notices are cleared before the loaders run, so a notice from an earlier Office load is
        // not rebuilt over new text.
        IsDirty = false;
        IsManualRefreshMode = false;
        _leftOfficeNotice = null;
        _rightOfficeNotice = null;

        // Only the media branch sets footers here; the other loaders set their own.
        switch (Mode)
        {
            case CompareMode.Text:
                LoadTextPanes(kind);
                break;
            case CompareMode.Office:
                LoadOfficePanes(kind);
                break;
            case CompareMode.Hex:
                LoadHexPanes();
                break;
            case CompareMode.Media:
                LoadMediaPanes();
                LeftFooterInfo = FormatFileSizeFooter(FilePath);
                RightFooterInfo = FormatFileSizeFooter(BakPath);
                break;
        }
    }

    private void LoadTextPanes(DocumentKind kind)
    {
        // One settings snapshot is used for both files, so both sides are detected with the same
        // rules.
        var enc = AppServices.EncodingSettingsSnapshot;
        var (leftText, leftDetect) = ReadTextWithDetection(FilePath, enc);
        LeftRaw = leftText;
        // Undetected falls back to 932, matching the encoding ReadTextWithDetection read with, so
        // the badge and save encoding agree with the text shown.
        LeftCodePage = leftDetect.IsUndetected ? 932 : leftDetect.CodePage;
        LeftBom = leftDetect.Bom;
        LeftFooterInfo = BuildEolFooter(leftText);
        UpdateLeftBomBadge();
        // The combo stays empty when no item matches the detected code page and BOM pair.
        SetLeftSelectedCodePageWithoutReload(FindCodePageItem(leftDetect.IsUndetected ? 932 : leftDetect.CodePage, leftDetect.Bom != BomKind.None));

        // A missing .bak leaves the right side empty, with no badge and no combo selection.
        if (File.Exists(BakPath))
        {
            var (rightText, rightDetect) = ReadTextWithDetection(BakPath, enc);
            // A code page of 0 is treated as unreadable: the text is dropped and the badge and
            // combo stay as cleared by Load.
            if (rightDetect.CodePage == 0)
            {
                // 右ペインが読めなかった場合は本文を空にして注記を出す。
                RightRaw = string.Empty;
                RightFooterInfo = string.Empty;
                RightPaneMessage = Loc.Instance["FileCompareWindow.RightUnreadable.Text"];
            }
            else
            {
                RightRaw = rightText;
                RightFooterInfo = BuildEolFooter(rightText);
                UpdateRightBomBadge(rightDetect.IsUndetected ? 932 : rightDetect.CodePage, rightDetect.Bom != BomKind.None);
                SetRightSelectedCodePageWithoutReload(FindCodePageItem(rightDetect.IsUndetected ? 932 : rightDetect.CodePage, rightDetect.Bom != BomKind.None));
            }
        }
        else
        {
            RightRaw = string.Empty;
            RightFooterInfo = string.Empty;
            // .bak が無い場合は右ペインを空にして注記を出す（BOM バッジは出さない）。
            RightPaneMessage = Loc.Instance["FileCompareWindow.RightUnreadable.Text"];
        }

        // Runs for every outcome, so the view is refreshed even when the right side is empty.
        RebuildDiffAndDisplay();
    }

    private void LoadOfficePanes(DocumentKind kind)
    {
        // 変換失敗は単なる注記として本文に出す。
        LeftRaw = ExtractOfficeTextSafely(FilePath, kind, out _leftOfficeNotice);
        // Extraction of the right side runs only when the .bak exists; otherwise that side is
        // empty text.
        RightRaw = File.Exists(BakPath) ? ExtractOfficeTextSafely(BakPath, kind, out _rightOfficeNotice) : string.Empty;
        // A missing .bak has no notice, so a language change will not fill the empty side.
        if (!File.Exists(BakPath)) _rightOfficeNotice = null;
        // Extracted text has no source code page; Office mode is read-only, so it is never saved
        // with this value.
        LeftCodePage = 0;
        LeftFooterInfo = FormatFileSizeFooter(FilePath);
        // FormatFileSizeFooter returns an empty string for a missing .bak.
        RightFooterInfo = FormatFileSizeFooter(BakPath);
        RebuildDiffAndDisplay();
    }

    private void LoadHexPanes()
    {
        // バイナリは両ファイルを全量読み込んで比較する（無いファイルは空として扱う）。
        LeftBytes = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : Array.Empty<byte>();
        // The baseline is a separate copy, so left edits can be highlighted against the bytes as
        // loaded.
        LeftBytesOriginal = (byte[])LeftBytes.Clone();
        RightBytes = File.Exists(BakPath) ? File.ReadAllBytes(BakPath) : Array.Empty<byte>();
        // The diff is rebuilt before the footers are set; no DisplayRebuilt event is raised on
        // this path.
        RediffBinary();
        LeftFooterInfo = FormatFileSizeFooter(FilePath);
        RightFooterInfo = FormatFileSizeFooter(BakPath);
    }


    /// <summary>16進比較を再差分して <see cref="BinaryModel"/> と差分一覧を更新する。</summary>
    internal void RediffBinary()
    {
        // Called on load and can be called again after hex edits to refresh the model and block
        // list.
        BinaryModel = FileDiffService.BuildBinary(LeftBytes, RightBytes);
        // 差分一覧＝相違範囲ごとに 1 件、末尾の長さ違いがあればさらに 1 件。
        var list = new List<(int BlockIndex, int FirstRow)>(BinaryModel.ModifiedRanges.Count + 1);
        // Each modified range becomes one entry whose two numbers are both the range index; for
        // example three ranges and a tail give (0,0), (1,1), (2,2), (3,3).
        for (var i = 0; i < BinaryModel.ModifiedRanges.Count; i++)
            list.Add((i, i));
        // A length difference at the end adds one more entry, numbered after the last range.
        if (BinaryModel.LeftHasTail || BinaryModel.RightHasTail)
            list.Add((BinaryModel.ModifiedRanges.Count, BinaryModel.ModifiedRanges.Count));
        DiffBlocks = list;
    }

    /// <summary>
    /// 文字コードを検出し、その文字コード（未検出は 932）でファイルを読み込む。
    /// </summary>
    private static (string Text, EncodingDetectionResult Detect) ReadTextWithDetection(string path, EncodingSettings settings)
    {
        // The file is read once to detect its encoding, then read again below with the encoding
        // chosen.
        var detect = GarbeNex.Core.IO.Detection.DetectionEngineFactory.DetectFromFileWithSettings(path, settings);
        var encoding = detect.IsUndetected
            ? System.Text.Encoding.GetEncoding(932)
            : System.Text.Encoding.GetEncoding(detect.CodePage);
        return (File.ReadAllText(path, encoding), detect);
    }

    /// <summary>
    /// Key and optional format argument of the notice shown in place of document text; null when
    /// text was extracted normally.
    /// </summary>
    private (string Key, string? Arg)? _leftOfficeNotice;
    private (string Key, string? Arg)? _rightOfficeNotice;

    /// <summary>
    /// Office/PDF をテキスト化する。暗号化コンテナは案内文を返す。
    /// 読み取り失敗は例外を投げず注記テキストへ倒す。注記は言語変更時の再生成用にキーと引数を返す。
    /// </summary>
    private static string ExtractOfficeTextSafely(string path, DocumentKind kind, out (string Key, string? Arg)? notice)
    {
        notice = null;
        try
        {
            // Encrypted containers are checked before extraction and get a fixed notice instead of
            // text.
            if (DocumentKindDetector.IsEncryptedOfficeContainer(path))
            {
                notice = ("TextWindow.OfficePasswordProtected.Text", null);
                return Loc.Instance["TextWindow.OfficePasswordProtected.Text"];
            }
            return OfficeTextExtractor.Extract(path, kind);
        }
        catch (Exception ex)
        {
            // The error is reported and turned into notice text instead of being rethrown, so Load
            // carries on and shows the other side.
            ErrorReporter.Report(ex, "FileCompare-Office", path);
            notice = ("TextWindow.OfficeReadError.Format", ex.Message);
            // The exception message fills the localized format; the same key and message are kept
            // to rebuild it later.
            return string.Format(Loc.Instance["TextWindow.OfficeReadError.Format"], ex.Message);
        }
    }

    /// <summary>Office 注記は生成時に Loc した文に固定しないよう、キーを保持して言語変更時に再生成する。</summary>
    private static string BuildOfficeNotice((string Key, string? Arg) notice)
        => notice.Arg is null
            ? Loc.Instance[notice.Key]
            : string.Format(Loc.Instance[notice.Key], notice.Arg);

    /// <summary>改行個数フッター。書式: CrLf / Cr / Lf の順。</summary>
    internal static string BuildEolFooter(string text)
    {
        var (crlf, cr, lf) = CountEol(text);
        return $"CrLf: {crlf:N0}  Cr: {cr:N0}  Lf: {lf:N0}";
    }

    internal static (int Crlf, int Cr, int Lf) CountEol(string text)
    {
        // A CR followed by LF counts once as CRLF and the LF is skipped; for example "a\r\nb\rc\n"
        // gives (1, 1, 1).
        var crlf = 0; var cr = 0; var lf = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                if (i + 1 < text.Length && text[i + 1] == '\n') { crlf++; i++; }
                else cr++;
            }
            else if (text[i] == '\n') lf++;
        }
        return (crlf, cr, lf);
    }

    /// <summary>
    /// ファイルサイズ（バイト数）のフッター。ファイルが無い・取得に失敗した場合は空文字。
    /// </summary>
    private static string FormatFileSizeFooter(string path)
    {
        // Any failure, such as a denied access, yields an empty footer instead of an exception.
        try
        {
            if (!File.Exists(path)) return string.Empty;
            return string.Format(Loc.Instance["FileCompareWindow.FileSize.Format"],
                new FileInfo(path).Length.ToString("N0"));
        }
        catch
        {
            return string.Empty;
        }
    }

    // ========================================================= ペイン別文字コード

    /// <summary>左ペインを指定コードページで読み直し、差分を再計算する（編集状態は破棄）。</summary>
    internal void ReloadLeftWithCodePage(TextCodePageItem cp)
    {
        // The left text is replaced by the file read in the chosen code page, so unsaved edits are
        // lost.
        var result = FileReader.ReadWithCodePage(FilePath, cp.CodePage);
        LeftRaw = result.Text;
        LeftCodePage = cp.CodePage;
        // The BOM state comes from the chosen item, not from the bytes in the file.
        LeftBom = MapBomKind(cp);
        LeftFooterInfo = BuildEolFooter(LeftRaw);
        UpdateLeftBomBadge();
        IsDirty = false;
        RebuildDiffAndDisplay();
    }

    /// <summary>左ペインの保存時文字コードを変換先に切り替える（本文はそのまま、未保存扱い）。</summary>
    internal void ApplyLeftCodePageConverted(TextCodePageItem cp)
    {
        // Only the save encoding changes; LeftRaw is untouched and no rediff runs, but the text is
        // marked unsaved.
        LeftCodePage = cp.CodePage;
        LeftBom = MapBomKind(cp);
        UpdateLeftBomBadge();
        IsDirty = true;
    }

    /// <summary>右ペインを指定コードページで読み直し、差分を再計算する。.bak が無ければ何もしない。</summary>
    internal void ReloadRightWithCodePage(TextCodePageItem cp)
    {
        // With no .bak there is nothing to read, and the empty pane and its notice stay.
        if (!File.Exists(BakPath)) return;
        var result = FileReader.ReadWithCodePage(BakPath, cp.CodePage);
        RightRaw = result.Text;
        RightPaneMessage = string.Empty;
        RightFooterInfo = BuildEolFooter(RightRaw);
        // The badge reflects the chosen item's BOM flag rather than the file's actual bytes.
        UpdateRightBomBadge(cp.CodePage, cp.WithBom);
        RebuildDiffAndDisplay();
    }

    // ========================================================= テキスト差分

    /// <summary>
    /// 左右の生テキストから差分と表示テキストを作り直す。
    /// 500 ms を超えた場合は以後の再差分を手動に切り替える。
    /// </summary>
    internal void RebuildDiffAndDisplay()
    {
        // The marker setting is read again, so a changed setting applies on the next rebuild.
        AnnotateMarkers = AppServices.ShowLineEndingMarkersEnabled;
        var sw = Stopwatch.StartNew();
        Model = FileDiffService.BuildText(LeftRaw, RightRaw);
        // Each side's display text is built from its raw text and its half of the aligned model,
        // adding the padding lines.
        LeftDisplay = CompareDisplayBuilder.Build(LeftRaw, Model.Left, AnnotateMarkers);
        RightDisplay = CompareDisplayBuilder.Build(RightRaw, Model.Right, AnnotateMarkers);
        DiffBlocks = ComputeDiffBlocks(Model);
        sw.Stop();
        // The timing covers the diff and both display builds; crossing 500 ms turns on manual
        // refresh until the next Load.
        if (sw.ElapsedMilliseconds > 500) IsManualRefreshMode = true;
        // Raised last, after every display property is in place.
        DisplayRebuilt?.Invoke();
    }

    /// <summary>左エディタの表示テキストから空行を除いた生テキストを取り込み、変化があれば未保存にする。</summary>
    internal void UpdateLeftFromEditor(string displayText, IReadOnlyCollection<int> currentPaddingLines)
    {
        // Padding lines are removed by their positions; if the result matches LeftRaw, for example
        // after typing and undoing, nothing is marked dirty.
        var raw = CompareDisplayBuilder.ToRawText(displayText, currentPaddingLines);
        if (raw == LeftRaw) return;
        LeftRaw = raw;
        IsDirty = true;
    }

    /// <summary>左右どちらかが変更行である連続区間を (開始行, 終了行) の一覧にする。</summary>
    internal static IReadOnlyList<(int Start, int End)> ComputeDiffBlocks(CompareModel model)
    {
        var blocks = new List<(int Start, int End)>();
        var start = -1;
        // Indexes Right with the left count, relying on the model giving both sides the same
        // number of aligned lines.
        var count = model.Left.Count;
        for (var i = 0; i < count; i++)
        {
            // A line is part of a block when either side of it changed.
            if (model.Left[i].Type != ChangeType.Unchanged || model.Right[i].Type != ChangeType.Unchanged)
            {
                if (start < 0) start = i;
            }
            else if (start >= 0)
            {
                // The block ends at the line before the first unchanged one.
                blocks.Add((start, i - 1));
                start = -1;
            }
        }
        // Closes a block that runs to the last line; for example U, C, C, U, C gives (1,2) and
        // (4,4).
        if (start >= 0) blocks.Add((start, count - 1));
        return blocks;
    }

    /// <summary>
    /// 保存時の改行を最多の種類に揃える（同数は CRLF、LF、CR の順に優先）。
    /// 改行が無い・既に 1 種類だけの場合はそのまま返す。
    /// </summary>
    internal static string DecideSaveEol(string raw)
    {
        var (crlf, cr, lf) = CountEol(raw);
        // Text without line breaks is returned as is.
        if (crlf + cr + lf == 0) return raw;

        // Ties go to CRLF, then LF; for example 2 CRLF and 2 LF gives CRLF, and 1 CRLF, 3 LF and 3
        // CR gives LF.
        var eol = crlf >= cr && crlf >= lf ? "\r\n" : lf >= cr ? "\n" : "\r";
        // Text that already uses only the chosen break is returned without copying.
        if ((eol == "\r\n" && cr == 0 && lf == 0)
            || (eol == "\n" && crlf == 0 && cr == 0)
            || (eol == "\r" && crlf == 0 && lf == 0))
            return raw;

        // The small extra capacity covers growth when lone CR or LF become CRLF.
        var sb = new StringBuilder(raw.Length + 16);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (ch == '\r')
            {
                // A CRLF pair is consumed as one break, so it is not written twice.
                if (i + 1 < raw.Length && raw[i + 1] == '\n') i++;
                sb.Append(eol);
            }
            else if (ch == '\n')
            {
                sb.Append(eol);
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>左ペインの本文を現在の文字コード・BOM 有無で保存する（バックアップは作らない）。</summary>
    internal void SaveTextToFile()
    {
        // Line breaks are unified before writing, and LeftRaw takes the written text, so the next
        // diff matches the file.
        var text = DecideSaveEol(LeftRaw);
        // A BOM is written only when the current left BOM state says there is one.
        var writeBom = LeftBom != BomKind.None;
        // No backup is requested for this write.
        FileWriter.Write(FilePath, text, LeftCodePage, new FileWriteOptions { CreateBackup = false, WriteBom = writeBom });
        LeftRaw = text;
        IsDirty = false;
    }

    // ========================================================= メディア

    /// <summary>メディア比較の行一覧。</summary>
    public ObservableCollection<MediaCompareRow> MediaRows { get; } = new();

    /// <summary>
    /// MediaCurrent and MediaBak are replaced on each media load; MediaBak is null when the .bak is
    /// missing or fails to load.
    /// </summary>
    internal MediaEditViewModel? MediaCurrent { get; private set; }

    internal MediaEditViewModel? MediaBak { get; private set; }

    /// <summary>
    /// カレントと .bak のタグ項目を並べた比較行を作る。.bak にしか無い項目は編集不可の空行として追加する。
    /// </summary>
    internal void LoadMediaPanes()
    {
        // Rows are built again from scratch, including when reloading after a save.
        MediaRows.Clear();
        // The current file is loaded outside the try, so its failure goes up to the caller of
        // Load.
        MediaCurrent = MediaEditViewModel.Load(FilePath);
        try
        {
            MediaBak = File.Exists(BakPath) ? MediaEditViewModel.Load(BakPath) : null;
        }
        catch (Exception ex)
        {
            // A .bak load failure is logged and handled as if there were no .bak.
            ErrorLogger.SaveDebugOnly(ex, "FileCompareMediaBak", BakPath);
            MediaBak = null;
        }

        // Read-only mode also blocks edits even when the file itself could be edited.
        IsMediaFileNotEditable = MediaCurrent.IsFileNotEditable || IsReadOnlyMode;
        MediaFileNotEditableReason = MediaCurrent.FileNotEditableReason;

        foreach (var row in MediaCurrent.Rows)
        {
            // Rows are matched by Field, taking the first .bak row with that field.
            var bakRow = MediaBak?.Rows.FirstOrDefault(r => r.Field == row.Field);
            var compareRow = new MediaCompareRow
            {
                Current = row,
                BakValue = bakRow?.Value ?? string.Empty,
                BakHasField = bakRow is not null,
            };
            compareRow.Recompute();
            MediaRows.Add(compareRow);
        }

        if (MediaBak is not null)
        {
            // Fields found only in the .bak get a read-only placeholder row with an empty current
            // value, so they show up as differences.
            foreach (var bakOnly in MediaBak.Rows.Where(b => MediaCurrent.Rows.All(c => c.Field != b.Field)))
            {
                var placeholder = new MediaEditFieldRow
                {
                    Field = bakOnly.Field,
                    Label = bakOnly.Label,
                    InitialValue = string.Empty,
                    IsMultiline = bakOnly.IsMultiline,
                    IsEditable = false,
                    DisabledHint = string.Empty,
                };
                // The value is also set after initialization, so the row starts out empty.
                placeholder.Value = string.Empty;
                var compareRow = new MediaCompareRow { Current = placeholder, BakValue = bakOnly.Value, BakHasField = true };
                compareRow.Recompute();
                MediaRows.Add(compareRow);
            }
        }

        foreach (var compareRow in MediaRows)
        {
            // Each edit to a value recomputes that row's difference and updates the unsaved state.
            compareRow.Current.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != "Value") return;
                compareRow.Recompute();
                // Dirty follows HasChanges, so putting a value back to its original can clear it.
                IsDirty = MediaCurrent?.HasChanges ?? false;
            };
        }

        // One entry per differing row, with start and end both set to the row index; later edits
        // do not update this list.
        DiffBlocks = MediaRows
            .Select((r, i) => (Row: r, Index: i))
            .Where(t => t.Row.IsDifferent)
            .Select(t => (t.Index, t.Index))
            .ToList();
    }

    /// <summary>保存後にメディア比較を読み直す。</summary>
    internal void ReloadMediaAfterSave() => LoadMediaPanes();
}
