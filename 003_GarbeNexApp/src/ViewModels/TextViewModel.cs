/*
 * Backs a text viewer window that shows a file as editable text, Office-extracted text, a binary
 * placeholder, media details or Markdown, and tracks unsaved edits and the chosen code page. The
 * load methods set the mode flags and then call FillTextBody, which records the saved snapshot,
 * fills RawText and DisplayText and clears IsDirty. Editor changes come back through
 * UpdateRawFromEditor into RawText, whose change handler recomputes IsDirty and the line-ending
 * counts. Picking a code page raises CodePageChanged so the owner can re-read the file, unless the
 * pick goes through SetSelectedCodePageWithoutReload. Static helpers insert or strip line-ending
 * marker characters and map caret offsets between raw and annotated text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.Core.IO;
using GarbeNex.Core.Models.Settings;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// 文字檢視器 ViewModel(BOM + 文字/binary/Markdown/媒體模式 + 未存檔狀態 + 編碼切換)。
/// RawText 變更時重算 IsDirty / CharCount / 換行統計;
/// 訂閱 Loc.Instance.PropertyChanged,語系切換時刷新 BomLabel / MarkdownToggleLabel 與在地化內文,Dispose 時解除訂閱。
/// </summary>
public sealed partial class TextViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rerun on each culture change to rebuild the body; every load method clears it, so only text
    /// supplied by a factory gets replaced on a language switch.
    /// </summary>
    private Func<string>? _localizedBodyFactory;
    /// <summary>
    /// Rerun on culture change for the thumbnail caption; ApplyMediaThumbnail clears it, so a
    /// caption passed there directly stays as given.
    /// </summary>
    private Func<string>? _localizedCaptionFactory;

    public TextViewModel() : this(buildFullCatalog: true) { }

    /// <summary>
    /// With buildFullCatalog false the fixed six-entry list is used, which does not read
    /// AppServices.SelectedCodePages.
    /// </summary>
    internal TextViewModel(bool buildFullCatalog)
    {
        CodePages = buildFullCatalog ? BuildCodePagesFromCatalog() : BuildCodePagesLegacy();

        // 預設選 UTF-8(無 BOM);找不到時退回任一 65001,再退回第一項
        _selectedCodePage = CodePages.FirstOrDefault(c => c.CodePage == 65001 && !c.WithBom) ?? CodePages.FirstOrDefault(c => c.CodePage == 65001) ?? CodePages[0];

        // Loc.Instance keeps a reference to this view model through the handler until Dispose
        // unsubscribes.
        Loc.Instance.PropertyChanged += OnLocPropertyChanged;
    }

    public void Dispose()
    {
        Loc.Instance.PropertyChanged -= OnLocPropertyChanged;
        _localizedBodyFactory = null;
        _localizedCaptionFactory = null;
        GC.SuppressFinalize(this);
    }

    [ObservableProperty]
    private bool _hasBom;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTextEditor))]
    private bool _isBinaryFile;

    [ObservableProperty]
    private string _monoFontFamily = string.Empty;

    [ObservableProperty]
    private int _fontSize = 14;

    [ObservableProperty]
    private bool _forceReadOnly;

    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// Keeps IsDirty true even when RawText matches the saved snapshot; set by
    /// MarkCodePageConverted and cleared by MarkSaved and FillTextBody.
    /// </summary>
    private bool _codePageConverted;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBomConcept))]
    private bool _isTextFile = true;

    [ObservableProperty]
    private string _binaryFilePath = string.Empty;

    /// <summary>
    /// Snapshot that OnRawTextChanged compares ordinally with RawText; updated only by MarkSaved
    /// and FillTextBody.
    /// </summary>
    private string _savedRawText = string.Empty;

    [ObservableProperty]
    private string _rawText = string.Empty;

    /// <summary>
    /// Refreshed only by FillTextBody and the marker toggle, not by each RawText edit.
    /// </summary>
    [ObservableProperty]
    private string _displayText = string.Empty;

    [ObservableProperty]
    private int _charCount;

    [ObservableProperty]
    private int _lineCount;

    [ObservableProperty]
    private int _crlfCount;

    [ObservableProperty]
    private int _crCount;

    [ObservableProperty]
    private int _lfCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveTextWrapping))]
    [NotifyPropertyChangedFor(nameof(EffectiveWordWrap))]
    private bool _isHorizontalScrollEnabled = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBomConcept))]
    private TextCodePageItem _selectedCodePage;

    /// <summary>
    /// 設定時不觸發 CodePageChanged(給重開/另存時 SelectedCodePage 切換、避免 reload 自己觸發 reload 的死循環)
    /// </summary>
    private bool _suppressCodePageChangedEvent;

    [ObservableProperty]
    private bool _showLineEndingMarkers;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible))]
    private bool _isMarkdownFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible))]
    [NotifyPropertyChangedFor(nameof(MarkdownToggleLabel))]
    private bool _isMarkdownSourceView;

    [ObservableProperty]
    private bool _isMediaFile;

    [ObservableProperty]
    private bool _showMediaThumbnailPane;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMediaThumbnailImage))]
    private Avalonia.Media.Imaging.Bitmap? _mediaThumbnailImage;

    [ObservableProperty]
    private string _mediaThumbnailCaption = string.Empty;
    [ObservableProperty]
    private string _mediaThumbnailPlaceholder = string.Empty;

    [ObservableProperty]
    private PreviewNoticeLevel _noticeLevel = PreviewNoticeLevel.None;

    [ObservableProperty]
    private int _noticeLineCount;

    /// <summary>
    /// 16 進制顯示格式(binary viewer 專用)。
    /// </summary>
    public HexEncodingSelector HexEncoding { get; } = new HexEncodingSelector();

    /// <summary>
    /// ComboBox 內容來源;預設由 BuildCodePagesFromCatalog 依 AppServices.SelectedCodePages 建立,
    /// 否則用 BuildCodePagesLegacy 的固定清單。
    /// </summary>
    public IReadOnlyList<TextCodePageItem> CodePages { get; internal set; }

    /// <summary>
    /// 使用者切換編碼時觸發(供重新讀取檔案)。
    /// </summary>
    public event Action<TextCodePageItem>? CodePageChanged;

    public event Action? HelpRequested;

    [RelayCommand]
    private void Help() => HelpRequested?.Invoke();

    public event Action? Saved;

    /// <summary>Title 列上的 BOM 標籤字串。</summary>
    public string BomLabel => HasBom ? Loc.Instance["TextWindow.BomLabel.WithBom.Text"] : Loc.Instance["TextWindow.BomLabel.NoBom.Text"];

    /// <summary>文字檔且目前編碼為 UTF-8 / UTF-16 / UTF-32 時才有 BOM 概念。</summary>
    public bool HasBomConcept => IsTextFile && (SelectedCodePage?.CodePage is 65001 or 1200 or 1201 or 12000 or 12001);

    public bool ShowTextEditor => !IsBinaryFile;

    /// <summary>
    /// 編碼切換且 raw 文字不變時仍視為有變動,該提示未存檔。
    /// </summary>
    public void MarkCodePageConverted()
    {
        _codePageConverted = true;
        IsDirty = true;
    }

    /// <summary>
    /// 可直接編輯 RawText 的條件:文字檔 + 非唯讀 + 不是 Markdown 渲染模式。
    /// </summary>
    public bool IsEditable => IsTextFile && !ForceReadOnly && (!IsMarkdownFile || IsMarkdownSourceView);

    /// <summary>
    /// 未啟用編輯時顯示「唯讀」提示。
    /// </summary>
    public bool ShowReadOnlyBadge => !IsEditable;

    /// <summary>
    /// 是否顯示 AvaloniaEdit 文字編輯器(與 <see cref="ShowTextEditor"/> 同步)。
    /// </summary>
    public bool ShowAvaloniaEditEditor => ShowTextEditor;

    /// <summary>
    /// 儲存成功後呼叫:RawText 設為已存快照,IsDirty 清為 false,並觸發 Saved。
    /// </summary>
    public void MarkSaved()
    {
        // Snapshot first, so an edit typed after this compares against the text that was just
        // saved.
        _savedRawText = RawText;
        _codePageConverted = false;
        IsDirty = false;
        // The BOM label follows the saved code page; saving as "65001 - UTF-8 with BOM" sets
        // HasBom true, while code pages without a BOM concept leave it unchanged.
        if (HasBomConcept) HasBom = SelectedCodePage.WithBom;
        // IsDirty is already false here, so Saved handlers see the clean state.
        Saved?.Invoke();
    }

    /// <summary>
    /// 編輯器 Text 變更時回填 RawText(並重算標題未儲存狀態);忽略與 RawText 相同的值以避免迴圈。
    /// IsDirty 另經 <see cref="OnRawTextChanged"/> 與 <see cref="_codePageConverted"/> 計算。
    /// </summary>
    public void UpdateRawFromEditor(string raw)
    {
        // The editor echoes text that was set from RawText; skipping an equal value stops that
        // echo from starting another round.
        if (string.Equals(raw, RawText, StringComparison.Ordinal)) return;
        RawText = raw;
    }

    /// <summary>
    /// IsEditable, ShowReadOnlyBadge and ShowAvaloniaEditEditor are computed and have no backing
    /// field, so every input that affects them has to raise them here.
    /// </summary>
    private void RaiseEditabilityChanged()
    {
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(ShowReadOnlyBadge));
        OnPropertyChanged(nameof(ShowAvaloniaEditEditor));
    }

    partial void OnHasBomChanged(bool value) => OnPropertyChanged(nameof(BomLabel));

    partial void OnIsTextFileChanged(bool value) => RaiseEditabilityChanged();

    /// <summary>
    /// ShowTextEditor is raised by the attribute on the field; ShowAvaloniaEditEditor mirrors it
    /// and needs its own notification.
    /// </summary>
    partial void OnIsBinaryFileChanged(bool value) => OnPropertyChanged(nameof(ShowAvaloniaEditEditor));

    partial void OnForceReadOnlyChanged(bool value) => RaiseEditabilityChanged();

    partial void OnRawTextChanged(string value)
    {
        // Saved "ab", typed "abc" gives true; deleting back to "ab" gives false again, unless a
        // code page conversion is pending.
        IsDirty = _codePageConverted || !string.Equals(value, _savedRawText, StringComparison.Ordinal);
        CharCount = value.Length;
        // The four counters are copied from the LineEndingHelper.Count result each time the text
        // changes.
        var counts = LineEndingHelper.Count(value);
        LineCount = counts.Total;
        CrlfCount = counts.Crlf;
        CrCount = counts.Cr;
        LfCount = counts.Lf;
    }

    partial void OnSelectedCodePageChanged(TextCodePageItem value)
    {
        // The event is the signal to re-read the file, so it must stay quiet while a reload sets
        // the selection itself.
        if (!_suppressCodePageChangedEvent) CodePageChanged?.Invoke(value);
    }

    partial void OnShowLineEndingMarkersChanged(bool value)
    {
        // With no text there is nothing to annotate, and DisplayText is left as it is.
        if (string.IsNullOrEmpty(RawText)) return;
        DisplayText = value ? AnnotateNewlines(RawText) : RawText;
    }

    partial void OnIsMarkdownFileChanged(bool value) => RaiseEditabilityChanged();

    partial void OnIsMarkdownSourceViewChanged(bool value) => RaiseEditabilityChanged();

    /// <summary>
    /// 關閉水平捲動時自動換行。
    /// </summary>
    public bool EffectiveWordWrap => !IsHorizontalScrollEnabled;

    /// <summary>
    /// Both wrapping properties derive from IsHorizontalScrollEnabled and are raised through the
    /// attributes on its field.
    /// </summary>
    public Avalonia.Media.TextWrapping EffectiveTextWrapping =>
        IsHorizontalScrollEnabled ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;

    /// <summary>
    /// 編碼改變時用、設定 SelectedCodePage 但不觸發 CodePageChanged(避免「reload」自己觸發「reload」死循環)
    /// </summary>
    public void SetSelectedCodePageWithoutReload(TextCodePageItem item)
    {
        _suppressCodePageChangedEvent = true;
        // The finally block resets the flag even if a change handler throws, so later user picks
        // still raise CodePageChanged.
        try { SelectedCodePage = item; }
        finally { _suppressCodePageChangedEvent = false; }
    }

    /// <summary>
    /// 載入文字檔時呼叫:重置 binary 狀態,RawText / DisplayText / IsDirty 經 FillTextBody 同步。
    /// </summary>
    public void SetText(string raw, string fileName, bool hasBom)
    {
        // The body factory is cleared first so that a later culture change cannot replace the
        // loaded file text.
        _localizedBodyFactory = null;
        IsTextFile = true;
        IsBinaryFile = false;
        BinaryFilePath = string.Empty;
        FileName = fileName;
        HasBom = hasBom;
        // MarkAsMarkdown has to be called after this, because this line clears the Markdown flag.
        IsMarkdownFile = false;
        FillTextBody(raw);
    }

    /// <summary>
    /// Markdown 檔且非原始碼檢視時顯示渲染畫面。
    /// </summary>
    public bool IsMarkdownRenderVisible => IsMarkdownFile && !IsMarkdownSourceView;

    /// <summary>Render/Source 切換按鈕文字。</summary>
    public string MarkdownToggleLabel => IsMarkdownSourceView ? Loc.Instance["Markdown.ToggleRender.Text"] : Loc.Instance["Markdown.ToggleSource.Text"];

    [RelayCommand]
    private void ToggleMarkdownView() => IsMarkdownSourceView = !IsMarkdownSourceView;

    public void MarkAsMarkdown()
    {
        // Setting source view before the file flag keeps IsMarkdownRenderVisible false through
        // both notifications, so Markdown opens as editable source.
        IsMarkdownSourceView = true;
        IsMarkdownFile = true;
    }

    /// <summary>
    /// 顯示從 Office 文件擷取的文字(非文字檔,不可編輯)。
    /// </summary>
    public void SetOfficeText(string extractedText, string fileName)
    {
        _localizedBodyFactory = null;
        // With IsTextFile false, IsEditable and HasBomConcept are both false, so the extracted
        // text is read-only and has no BOM label.
        IsTextFile = false;
        IsBinaryFile = false;
        BinaryFilePath = string.Empty;
        FileName = fileName;
        HasBom = false;
        FillTextBody(extractedText);
    }

    /// <summary>
    /// 二進位檔開檔時呼叫:切 binary 模式 + 記錄檔案路徑 + 清空 RawText。
    /// </summary>
    public void SetBinary(string fileName)
    {
        _localizedBodyFactory = null;
        IsTextFile = false;
        IsBinaryFile = true;
        // The same value goes to both the path and the title; the body is emptied because nothing
        // is shown as text.
        BinaryFilePath = fileName;
        FileName = fileName;
        HasBom = false;
        FillTextBody(string.Empty);
    }

    /// <summary>
    /// 是否已有媒體縮圖。
    /// </summary>
    public bool HasMediaThumbnailImage => MediaThumbnailImage != null;

    public void SetMediaText(string formattedText, string fileName, PreviewNoticeLevel noticeLevel, int noticeLineCount)
    {
        _localizedBodyFactory = null;
        IsTextFile = false;
        IsBinaryFile = false;
        BinaryFilePath = string.Empty;
        FileName = fileName;
        HasBom = false;
        IsMediaFile = true;
        // The notice is set before the body, so it is already in place when the text appears.
        SetNotice(noticeLevel, noticeLineCount);
        FillTextBody(formattedText);
    }

    /// <summary>
    /// 更新 Notice 狀態:None 時清 0 行數不顯示。
    /// </summary>
    public void SetNotice(PreviewNoticeLevel level, int lineCount)
    {
        NoticeLevel = level;
        // SetNotice(None, 5) stores 0, so a line count never shows without a notice level.
        NoticeLineCount = level == PreviewNoticeLevel.None ? 0 : lineCount;
    }

    /// <summary>
    /// 媒體縮圖結果回填:顯示縮圖窗格並更新圖片、說明與 placeholder。
    /// 換新圖時 dispose 舊的 Bitmap。
    /// </summary>
    public void ApplyMediaThumbnail(Avalonia.Media.Imaging.Bitmap? image, string caption, string placeholderText)
    {
        _localizedCaptionFactory = null;
        ShowMediaThumbnailPane = true;
        var old = MediaThumbnailImage;
        // The new image is assigned before the old one is disposed, so bindings move off the old
        // bitmap first.
        MediaThumbnailImage = image;
        // Passing the bitmap already on display does not dispose it; passing null disposes the old
        // one while the pane stays shown.
        if (!ReferenceEquals(old, image))
            old?.Dispose();
        MediaThumbnailCaption = caption;
        MediaThumbnailPlaceholder = placeholderText;
    }

    /// <summary>清除並 Dispose 媒體縮圖 Bitmap。</summary>
    public void DisposeMediaThumbnail()
    {
        // Only the image is cleared; the pane flag, caption and placeholder are left unchanged.
        var old = MediaThumbnailImage;
        MediaThumbnailImage = null;
        old?.Dispose();
    }

    /// <summary>
    /// The factory does not run here, only on the next culture change, and it must be set after the
    /// load method, which clears it.
    /// </summary>
    public void SetLocalizedBodyFactory(Func<string> factory) => _localizedBodyFactory = factory;

    public void SetLocalizedCaptionFactory(Func<string> factory) => _localizedCaptionFactory = factory;

    private void OnLocPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other Loc property changes are ignored.
        if (e.PropertyName is nameof(Loc.CurrentCulture))
        {
            OnPropertyChanged(nameof(BomLabel));
            OnPropertyChanged(nameof(MarkdownToggleLabel));
            if (_localizedBodyFactory is { } bodyFactory)
            {
                // FillTextBody resets the snapshot and IsDirty, so any edits are replaced by the
                // rebuilt text. A failing factory is logged and not rethrown, so the labels above
                // still update.
                try { FillTextBody(bodyFactory()); }
                catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, nameof(TextViewModel) + "-LocalizedBody", FileName); }
            }
            if (_localizedCaptionFactory is { } capFactory)
            {
                try { MediaThumbnailCaption = capFactory(); }
                catch (Exception ex) { ErrorLogger.SaveDebugOnly(ex, nameof(TextViewModel) + "-LocalizedCaption", FileName); }
            }
        }
    }

    /// <summary>
    /// 載入結果回填 RawText / DisplayText / IsDirty。
    /// </summary>
    private void FillTextBody(string raw)
    {
        // A null body is treated as empty text.
        var next = raw ?? string.Empty;
        _codePageConverted = false;
        // The snapshot is stored before RawText so that OnRawTextChanged compares against the new
        // text and computes false.
        _savedRawText = next;
        RawText = next;
        DisplayText = ShowLineEndingMarkers ? AnnotateNewlines(RawText) : RawText;
        // Still needed when the new text equals the current RawText, because the generated setter
        // then raises no change and OnRawTextChanged does not run.
        IsDirty = false;
        RaiseEditabilityChanged();
    }

    /// <summary>
    /// 套用字型設定:等寬字型未設定時用預設值,字級大於 0 才套用。
    /// </summary>
    public void ApplyFontsSettings(FontsSettings? fonts)
    {
        if (fonts is null) return;
        MonoFontFamily = string.IsNullOrEmpty(fonts.MonoFontFamily) ? AppServices.DefaultMonoFontFamily : fonts.MonoFontFamily;
        // A size of zero or less keeps the current FontSize, which starts at 14.
        if (fonts.PreviewFontSize > 0) FontSize = fonts.PreviewFontSize;
    }

    /// <summary>
    /// 移除所有 ↓ / ↵ / ← 行尾標記字元。
    /// </summary>
    public static string StripNewlineMarkers(string? display)
    {
        if (string.IsNullOrEmpty(display)) return string.Empty;
        var sb = new System.Text.StringBuilder(display.Length);
        foreach (char c in display)
        {
            // Marker characters that belong to the file content are removed too;
            // StripInsertedNewlineMarkers keeps those.
            if (c is not ('↵' or '↓' or '←')) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 只移除後接真實換行(\r 或 \n)的行尾標記;內容本身的 ↓/↵/← 不受影響。
    /// </summary>
    public static string StripInsertedNewlineMarkers(string? display)
    {
        if (string.IsNullOrEmpty(display)) return string.Empty;
        var sb = new System.Text.StringBuilder(display.Length);
        int count = display.Length;
        for (int i = 0; i < count; i++)
        {
            char c = display[i];
            if (c is '↓' or '↵' or '←')
            {
                // A marker is dropped only when a real CR or LF follows it, whichever marker it
                // is: "a↓\nb" becomes "a\nb", while "x↓y" stays unchanged.
                bool insertedBefore = i + 1 < count && display[i + 1] is '\r' or '\n';
                if (insertedBefore) continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 將含行尾標記(↓↵←)的 annotated 字串上的 offset 轉回 RawText 對應位置(0-based)。
    /// </summary>
    public static int MapAnnotatedOffsetToRaw(string? annotated, int annOffset)
    {
        // Counts the non-marker characters before annOffset: in "a↵\r\nb", offset 4 counts a, \r
        // and \n, which gives raw offset 3, just before b.
        if (string.IsNullOrEmpty(annotated) || annOffset <= 0) return 0;
        int count = System.Math.Min(annOffset, annotated.Length);
        int raw = 0;
        for (int i = 0; i < count; i++)
        {
            char c = annotated[i];
            if (c is not ('↓' or '↵' or '←')) raw++;
        }
        return raw;
    }

    /// <summary>
    /// 將 RawText 上的 <paramref name="rawOffset"/> 轉成 annotated 字串上的 offset
    /// (每個換行前多 1 格行尾標記)。
    /// </summary>
    public static int MapRawOffsetToAnnotated(string? raw, int rawOffset)
    {
        if (string.IsNullOrEmpty(raw) || rawOffset <= 0) return 0;
        // Offsets past the end are clamped to the text length; zero, negative or empty input gives
        // 0.
        int count = System.Math.Min(rawOffset, raw.Length);
        int ann = 0;
        for (int i = 0; i < count; i++)
        {
            char c = raw[i];
            // The next-character check uses raw.Length, not count, so an offset between CR and LF
            // maps past the whole pair: in "a\r\nb", raw offset 2 gives 1 + 3 = 4.
            if (c == '\r' && i + 1 < raw.Length && raw[i + 1] == '\n')
            {
                ann += 3;
                i++;
            }
            else if (c == '\n' || c == '\r')
            {
                // A lone CR or LF gains one marker cell: in "a\nb", raw offset 2 gives 1 + 2 = 3,
                // which is just before b in "a↓\nb".
                ann += 2;
            }
            else
            {
                ann++;
            }
        }
        return ann;
    }

    /// <summary>
    /// 在每個換行前插入行尾標記:CRLF → ↵、LF → ↓、CR → ←。
    /// </summary>
    public static string AnnotateNewlines(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Each line break adds one character; the extra 16 is only the starting capacity.
        var sb = new System.Text.StringBuilder(raw.Length + 16);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '\r' && i + 1 < raw.Length && raw[i + 1] == '\n')
            {
                // "x\r\ny\rz\n" becomes "x↵\r\ny←\rz↓\n"; a CRLF counts as a single break and
                // takes one marker.
                sb.Append('↵').Append('\r').Append('\n');
                i++;
            }
            else if (c == '\n')
            {
                sb.Append('↓').Append('\n');
            }
            else if (c == '\r')
            {
                sb.Append('←').Append('\r');
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Has the with-BOM UTF-8 entry first, but the constructor's default skips it in favour of
    /// UTF-8 without BOM.
    /// </summary>
    private static IReadOnlyList<TextCodePageItem> BuildCodePagesLegacy() => new[]
    {
        new TextCodePageItem(65001, true,  "65001 - UTF-8 with BOM"),
        new TextCodePageItem(65001, false, "65001 - UTF-8"),
        new TextCodePageItem(932,   false, "932 - Shift_JIS (CP932)"),
        new TextCodePageItem(51932, false, "51932 - EUC-JP"),
        new TextCodePageItem(1200,  false, "1200 - UTF-16 LE"),
        new TextCodePageItem(1201,  false, "1201 - UTF-16 BE")
    };

    /// <summary>
    /// 依 AppServices.SelectedCodePages 順序建立編碼清單:支援 BOM 的 CodePage(UTF-8 / UTF-16 / UTF-32)先列 with BOM 版本,
    /// 再列無 BOM 版本;清單中沒有 UTF-8 時最後補一筆「65001 - UTF-8 with BOM」。
    /// </summary>
    internal static IReadOnlyList<TextCodePageItem> BuildCodePagesFromCatalog()
    {
        var selected = EncodingCatalog.GetSelected(AppServices.SelectedCodePages);
        // Code pages that can carry a BOM; this set must match the list in HasBomConcept.
        var bomMakers = new HashSet<int> { 65001, 1200, 1201, 12000, 12001 };
        var items = new List<TextCodePageItem>(selected.Count + 5);
        bool has65001WithBom = false;
        foreach (var it in selected)
        {
            if (bomMakers.Contains(it.CodePage))
            {
                // Each BOM-capable code page yields two entries, with BOM first: selected [932,
                // 65001] gives "932 - …", "65001 - … with BOM", "65001 - …".
                items.Add(new TextCodePageItem(it.CodePage, true, $"{it.CodePage} - {it.DisplayName} with BOM"));
                if (it.CodePage == 65001) has65001WithBom = true;
            }
            items.Add(new TextCodePageItem(it.CodePage, false, $"{it.CodePage} - {it.DisplayName}"));
        }
        // If no UTF-8 was selected, only the with-BOM entry is appended, and the constructor's
        // default then falls back to it. An empty selection still leaves this one item, so
        // CodePages[0] exists.
        if (!has65001WithBom) items.Add(new TextCodePageItem(65001, true, "65001 - UTF-8 with BOM"));
        return items;
    }
}
