/*
 * Drives the main window's preview pane and status bar. UpdatePreview looks at the selected file
 * and picks one route: a splash screen when no file exists, extracted text for Office containers,
 * metadata and a thumbnail for media, a binary-preview hook for binary files, or text read with
 * the current encoding settings. Office and text files of 10 MB or more are read on the thread
 * pool. Each background result is posted back to the UI thread and dropped if a newer
 * UpdatePreview has run since. Status text is built from localization keys, and the key, arguments
 * and level are kept so the text can be rebuilt in another language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App.Localization;
using GarbeNex.App.Markdown;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.IO;
using GarbeNex.Core.IO.Detection;
using GarbeNex.Core.Models;
using GarbeNex.Core.Models.Settings;
using AppFontsSettings = GarbeNex.Core.Models.Settings.FontsSettings;
using AppEncodingSettings = GarbeNex.Core.Models.Settings.EncodingSettings;
using AppDetectionMode = GarbeNex.Core.Models.Settings.DetectionMode;

namespace GarbeNex.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        public Func<string, Task<bool>>? ConfirmRequestedAsync;

        /// <summary>
        /// フォルダ選択のために UI 層から委譲するフック。null に設定可。
        /// </summary>
        public Func<string, Task<string>>? FolderPickerRequested;

        /// <summary>
        /// ファイル選択（マルチ）のために UI 層から委譲するフック。空配列はキャンセル相当。
        /// </summary>
        public Func<string, Task<string[]>>? FilePickerRequested;

        /// <summary>
        /// CSVインポート用フック（.csv）。UI の StorageProvider で組み立てて渡す。
        /// </summary>
        public Func<Task<string>>? RequestOpenCsvFile;

        /// <summary>
        /// CSVエクスポート用フック（保存先を UI で選ばせて .csv を返す）。
        /// </summary>
        public Func<string, Task<string>>? RequestSaveCsvFile;

        [ObservableProperty]
        private bool _replaceHiddenFiles;

        /// <summary>
        /// While set, SetStatus appends the localized "cancelled by user" suffix to every status
        /// message it writes.
        /// </summary>
        private bool _userCanceledSticky;
        /// <summary>
        /// True only while SetStatus assigns StatusMessage; reset in a finally block even if the
        /// assignment throws.
        /// </summary>
        private bool _isSetStatusInProgress; // ReSharper disable once NotAccessedField.Local
        /// <summary>
        /// Last key passed to SetStatusLocLevel; null means no localized status has been set, so
        /// RefreshStatusMessageForLocale falls back to the initial message.
        /// </summary>
        private string? _lastStatusLocKey;
        private object[]? _lastStatusLocArgs;
        private StatusLevel _lastStatusLocLevel;

        [ObservableProperty] private StatusLevel _statusLevel = StatusLevel.Normal;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(OpenSelectedFileCommand))]
        [NotifyCanExecuteChangedFor(nameof(CompareSelectedFileWithBackupCommand))]
        private FileItemViewModel? _selectedFile;

        [ObservableProperty]
        private PreviewNoticeLevel _previewNoticeLevel = PreviewNoticeLevel.None;

        [ObservableProperty]
        private int _previewNoticeLineCount;

        /// <summary>
        /// Set by RefreshPreviewIfSelected and consumed by TakePendingPreviewRefresh, which clears
        /// it before issuing at most one further preview update.
        /// </summary>
        private bool _pendingPreviewRefresh;
        /// <summary>
        /// Lets TakePendingPreviewRefresh request an update even when SelectedFile is null; it is
        /// cleared on every take, whether or not an update is issued.
        /// </summary>
        private bool _pendingPreviewRefreshAllowsUnselected;
        /// <summary>
        /// Incremented at the start of every UpdatePreview. Background loads capture it and discard
        /// their result if it changed. For example, a load for file A captures 5; selecting file B
        /// raises it to 6; when A's text arrives, 5 != 6 and it is ignored.
        /// </summary>
        private int _previewLoadGeneration;

        [ObservableProperty]
        private bool _showMediaThumbnailPane;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasMediaThumbnailImage))]
        private Bitmap? _mediaThumbnailImage;

        private bool _suppressCheckboxSave;
        private int _pendingShortcutSkipCount;

        [ObservableProperty]
        private bool _isBinaryPreview;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible))]
        private bool _isMarkdownPreview;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMarkdownRenderVisible))]
        [NotifyPropertyChangedFor(nameof(MarkdownToggleLabel))]
        private bool _isMarkdownSourceView = true;

        internal StringSetViewModel? LastCreatedStringSetVmForTest;
        internal TextViewModel? LastCreatedTextVmForTest;
        private int _pendingNoReplacementRemovedCount;
        private (IReadOnlyList<PatternEntry> patterns, bool showDetails)? _lastDynamicColumns;
        private string? _lastUiCulture;
        internal static int DetectLadderCallCountForTest;

        public string? PreviewSyntaxPath { get; private set; }

        /// <summary>
        /// PreviewSyntaxPath is assigned before PreviewText, so anything reacting to the
        /// PreviewText change reads the path belonging to the new text.
        /// </summary>
        internal void SetPreviewTextForFile(string text, string filePath)
        {
            PreviewSyntaxPath = filePath;
            PreviewText = text;
        }

        /// <summary>
        /// Clears the syntax path so message text is not treated as the contents of a file.
        /// </summary>
        internal void SetPreviewTextForMessage(string text)
        {
            PreviewSyntaxPath = null;
            PreviewText = text;
        }

        public event Action? PreviewUpdating;

        /// <summary>
        /// Raises PreviewUpdating first, then queues UpdatePreview at Background priority, so the
        /// work runs later on the UI thread. Each call queues its own run.
        /// </summary>
        private void RequestPreviewUpdate()
        {
            // Application が無い（ヘッドレステスト）場合は同期的に更新する。
            if (global::Avalonia.Application.Current == null)
            {
                UpdatePreview();
                return;
            }

            PreviewUpdating?.Invoke();
            Dispatcher.UIThread.Post(UpdatePreview, DispatcherPriority.Background);
        }

        /// <summary>
        /// Issues at most one update per pending flag, and skips it when nothing is selected unless
        /// unselected refresh was allowed.
        /// </summary>
        public void TakePendingPreviewRefresh()
        {
            if (!_pendingPreviewRefresh)
                return;
            _pendingPreviewRefresh = false;
            var allowNull = _pendingPreviewRefreshAllowsUnselected;
            _pendingPreviewRefreshAllowsUnselected = false;
            if (SelectedFile != null || allowNull)
                RequestPreviewUpdate();
        }

        public void ForcePreviewRefresh()
        {
            RequestPreviewUpdate();
        }

        /// <summary>
        /// Acts only for the currently selected item. The pending flag is set as well as refreshing
        /// immediately, so a later TakePendingPreviewRefresh issues one more update.
        /// </summary>
        internal void RefreshPreviewIfSelected(FileItemViewModel? item)
        {
            if (item is null)
                return;
            if (SelectedFile != item)
                return;
            _pendingPreviewRefresh = true;
            try
            {
                ForcePreviewRefresh();
            }
            catch
            {
                // ディスパッチ失敗は無視する。
            }
        }

        /// <summary>
        /// Clears the URL and then restores it, so the property passes through two distinct values
        /// and the viewer reloads even though the URL is the same. A null or empty URL is left
        /// alone.
        /// </summary>
        public void RefreshPreviewUrl()
        {
            var u = PreviewUrl;
            if (string.IsNullOrEmpty(u))
                return;
            PreviewUrl = null;
            PreviewUrl = u;
        }

        private void UpdatePreview()
        {
            // The generation is bumped before the PreviewSelectedFile check, so turning the
            // preview off still invalidates background loads already in flight.
            _previewLoadGeneration++;
            NotifyCompareCanExecuteChanged();
            if (!PreviewSelectedFile)
                return;

            // Resets the binary, markdown and media panes before routing, so no view from the
            // previous file stays visible when the new route does not use it.
            RequestBinaryPreview?.Invoke(null);
            IsMarkdownPreview = false;
            IsMarkdownSourceView = true;
            RequestMarkdownPreview?.Invoke(null);
            ResetMediaPreviewPane();

            var path = SelectedFile?.FilePath;
            // A missing selection, empty path or deleted file all show the splash page and splash
            // text with no notice.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                PreviewUrl = AppVersion.BuildSplashDataUrl();
                SetPreviewTextForMessage(AppVersion.BuildSplashText());
                SetPreviewNotice(PreviewNoticeLevel.None, 0);
                return;
            }

            var kind = DocumentKindDetector.Detect(path, false);
            // Office containers are routed before the media and binary checks. Encrypted ones show
            // only a password message, flagged as a warning covering the whole text.
            if (kind is DocumentKind.Docx or DocumentKind.Xlsx or DocumentKind.Pptx)
            {
                if (DocumentKindDetector.IsEncryptedOfficeContainer(path))
                {
                    var protectedMessage = Loc.Instance["MainWindow.Preview.PasswordProtected.Text"];
                    PreviewUrl = BuildMessageDataUrl(protectedMessage);
                    SetPreviewTextForMessage(protectedMessage);
                    SetWholeTextNotice(PreviewNoticeLevel.Warning);
                    return;
                }

                // The browser pane always shows the unpreviewable message for Office files, while
                // the text pane receives the extracted text.
                PreviewUrl = BuildMessageDataUrl(Loc.Instance["MainWindow.Preview.UnpreviewableFormat.Text"]);
                // If FileInfo fails, the length stays 0 and the extraction runs synchronously.
                long officeLength = 0;
                try
                {
                    var info = new FileInfo(path);
                    if (info.Exists)
                        officeLength = info.Length;
                }
                catch
                {
                }

                // 10L * 1024 * 1024 = 10,485,760 bytes. At or above this size, extraction moves to
                // the thread pool; below it, extraction runs on the current thread.
                if (officeLength >= 10L * 1024 * 1024)
                {
                    BeginLoadOfficePreviewText(path, kind);
                    return;
                }

                ApplyOfficePreviewResult(ReadOfficePreviewCore(path, kind));
                return;
            }

            var unrecognizedMedia = false;
            (MediaProbeResult, string, MediaTextKind, int, Func<string>)? media = null;
            MediaProbeResult? mediaProbe = null;
            if (MediaRouteGate.IsMediaTarget(path, AppServices.MediaSettingsSnapshot))
            {
                // A media target that TryBuildMediaText cannot describe falls through to the text
                // route with unrecognizedMedia set, so a banner is prepended to the text.
                media = TryBuildMediaText(path, "UpdatePreview-Media", out mediaProbe);
                unrecognizedMedia = !media.HasValue;
            }

            if (media is { } mediaText)
            {
                PreviewUrl = BuildMessageDataUrl(Loc.Instance["MainWindow.Preview.MediaBrowserMessage.Text"]);
                SetPreviewTextForMessage(mediaText.Item2);
                // Tuple items are probe, text, kind and notice line count. Metadata with a count
                // of 3 gives a Warning with 3 lines; Metadata with 0 gives no notice; Error gives
                // Error; any other kind gives Warning.
                var level = mediaText.Item3 switch
                {
                    MediaTextKind.Metadata => mediaText.Item4 > 0 ? PreviewNoticeLevel.Warning : PreviewNoticeLevel.None,
                    MediaTextKind.Error => PreviewNoticeLevel.Error,
                    _ => PreviewNoticeLevel.Warning
                };
                SetPreviewNotice(level, mediaText.Item4);
                // Only Metadata starts a thumbnail load and only Protected shows the lock
                // placeholder. Any other kind leaves the pane as ResetMediaPreviewPane left it.
                switch (mediaText.Item3)
                {
                    case MediaTextKind.Metadata:
                        BeginLoadMediaThumbnail(path, mediaText.Item1);
                        break;
                    case MediaTextKind.Protected:
                        ShowMediaThumbnailPane = true;
                        MediaThumbnailPlaceholder = "🔒";
                        MediaThumbnailCaption = Loc.Instance["Media.Thumb.CaptionProtected.Text"];
                        break;
                }
                return;
            }

            var isMarkdownFile = MarkdownFileTypes.IsMarkdownPath(path);
            // Binary files hand the path to the binary-preview hook and leave the text pane empty.
            if (SelectedFile?.IsBinary ?? false)
            {
                PreviewUrl = BuildMessageDataUrl(Loc.Instance["MainWindow.Preview.UnpreviewableFormat.Text"]);
                SetPreviewTextForMessage(string.Empty);
                SetPreviewNotice(PreviewNoticeLevel.None, 0);
                RequestBinaryPreview?.Invoke(path);
                return;
            }

            long length = 0;
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                    length = info.Length;
            }
            catch
            {
            }

            // PreviewSizeLimit10MB only replaces the browser URL with a size message. The text
            // pane is still filled below, and from a background read whenever the file is 10 MB or
            // more, whether or not the setting is on.
            if (PreviewSizeLimit10MB && length >= 10L * 1024 * 1024)
            {
                PreviewUrl = BuildMessageDataUrl(string.Format(Loc.Instance["MainWindow.Preview.SizeLimitMessage.Format"], length));
            }
            else
            {
                try
                {
                    // new Uri(path).AbsoluteUri turns a local path into a file URI. If that
                    // throws, the error is reported and the URL is cleared.
                    PreviewUrl = new Uri(path).AbsoluteUri;
                }
                catch (Exception ex)
                {
                    ErrorReporter.Report(ex, "UpdatePreview-Url", path, null);
                    PreviewUrl = null;
                }
            }

            if (length >= 10L * 1024 * 1024)
            {
                BeginLoadLargeTextPreview(path, unrecognizedMedia, mediaProbe, isMarkdownFile);
                return;
            }

            try
            {
                // Small files are read synchronously on the UI thread. A read failure replaces the
                // text with the error message, flagged as an error covering the whole text.
                var read = FileReader.ReadWithSettings(path, AppServices.EncodingSettingsSnapshot);
                ApplyTextPreviewRead(path, read.Text, unrecognizedMedia, mediaProbe, isMarkdownFile);
            }
            catch (Exception ex)
            {
                ErrorReporter.Report(ex, "UpdatePreview-Text", path, null);
                SetPreviewTextForMessage(string.Format(Loc.Instance["MainWindow.Preview.LoadError.Format"], ex.Message));
                SetWholeTextNotice(PreviewNoticeLevel.Error);
            }
        }

        /// <summary>
        /// Shared by the synchronous and background text routes. An unrecognized media file gets a
        /// banner naming its extension, counted as one warning line. Markdown files also switch on
        /// the markdown preview and pass the path to its hook.
        /// </summary>
        private void ApplyTextPreviewRead(string path, string readText, bool unrecognizedMedia, MediaProbeResult? previewMediaProbe, bool isMarkdownFile)
        {
            if (unrecognizedMedia)
            {
                var banner = string.Format(Loc.Instance[UnrecognizedMediaBannerKey(previewMediaProbe)], Path.GetExtension(path));
                SetPreviewTextForFile(banner + "\n\n" + readText, path);
                SetPreviewNotice(PreviewNoticeLevel.Warning, 1);
            }
            else
            {
                SetPreviewTextForFile(readText, path);
                SetPreviewNotice(PreviewNoticeLevel.None, 0);
            }

            if (isMarkdownFile)
            {
                IsMarkdownPreview = true;
                RequestMarkdownPreview?.Invoke(path);
            }
        }

        private void BeginLoadLargeTextPreview(string path, bool unrecognizedMedia, MediaProbeResult? previewMediaProbe, bool isMarkdownFile)
        {
            // The generation is captured before the loading message is shown. The read runs on the
            // thread pool, and both success and failure are applied only through the UI-thread
            // post.
            var gen = _previewLoadGeneration;
            SetPreviewTextForMessage(Loc.Instance["TextWindow.Loading.Text"]);
            SetPreviewNotice(PreviewNoticeLevel.None, 0);
            Task.Run(() =>
            {
                string? text = null;
                Exception? error = null;
                try
                {
                    text = FileReader.ReadWithSettings(path, AppServices.EncodingSettingsSnapshot).Text;
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                Dispatcher.UIThread.Post(() =>
                {
                    // A stale result is dropped without reporting its error, since a newer preview
                    // already owns the pane.
                    if (gen != _previewLoadGeneration)
                        return;
                    if (error != null)
                    {
                        ErrorReporter.Report(error, "UpdatePreview-Text", path, null);
                        SetPreviewTextForMessage(string.Format(Loc.Instance["MainWindow.Preview.LoadError.Format"], error.Message));
                        SetWholeTextNotice(PreviewNoticeLevel.Error);
                        return;
                    }

                    ApplyTextPreviewRead(path, text ?? string.Empty, unrecognizedMedia, previewMediaProbe, isMarkdownFile);
                });
            });
        }

        /// <summary>
        /// Touches no view-model state, which lets BeginLoadOfficePreviewText call it off the UI
        /// thread. Success returns the text with no notice. A decompression-bomb exception returns
        /// its own message; any other exception is only debug-logged and returns a generic
        /// unreadable message. Both failure cases are whole-text warnings.
        /// </summary>
        private static OfficePreviewResult ReadOfficePreviewCore(string path, DocumentKind kind)
        {
            try
            {
                return new OfficePreviewResult(OfficeTextExtractor.Extract(path, kind), PreviewNoticeLevel.None, false);
            }
            catch (OfficeDecompressionBombException ex)
            {
                return new OfficePreviewResult(ex.Message, PreviewNoticeLevel.Warning, true);
            }
            catch (Exception ex)
            {
                ErrorLogger.SaveDebugOnly(ex, "UpdatePreview-Office", path);
                return new OfficePreviewResult(Loc.Instance["MainWindow.Preview.OfficeUnreadable.Text"], PreviewNoticeLevel.Warning, true);
            }
        }

        /// <summary>
        /// Failure results flag the whole text with their level; successful extraction clears the
        /// notice.
        /// </summary>
        private void ApplyOfficePreviewResult(OfficePreviewResult result)
        {
            SetPreviewTextForMessage(result.Text);
            if (result.WholeText)
            {
                SetWholeTextNotice(result.Level);
                return;
            }

            SetPreviewNotice(PreviewNoticeLevel.None, 0);
        }

        private void BeginLoadOfficePreviewText(string path, DocumentKind kind)
        {
            // Same generation pattern as the large text load: capture the generation, show the
            // loading text, extract on the thread pool, then apply on the UI thread only if no
            // newer preview has started.
            var gen = _previewLoadGeneration;
            SetPreviewTextForMessage(Loc.Instance["TextWindow.Loading.Text"]);
            SetPreviewNotice(PreviewNoticeLevel.None, 0);
            Task.Run(() =>
            {
                var result = ReadOfficePreviewCore(path, kind);
                Dispatcher.UIThread.Post(() =>
                {
                    if (gen != _previewLoadGeneration)
                        return;
                    ApplyOfficePreviewResult(result);
                });
            });
        }

        /// <summary>
        /// True only when detection with the current encoding settings returns code page 0. Any
        /// exception during detection returns false.
        /// </summary>
        private static bool IsCp0BinaryByProductionEntry(string path)
        {
            try
            {
                return DetectionEngineFactory.DetectFromFileWithSettings(path, AppServices.EncodingSettingsSnapshot).CodePage == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The message is HTML-encoded and then the whole page is percent-escaped into a data URL.
        /// For example, "&lt;" becomes "&amp;lt;" and then "%26lt%3B", so message text can never
        /// add markup.
        /// </summary>
        private static string BuildMessageDataUrl(string message)
        {
            var html = "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\"></head>"
                + "<body style=\"margin:0;height:100vh;display:flex;align-items:center;justify-content:center;font-family:sans-serif;color:#555;background:#fff;\">"
                + "<div style=\"text-align:center;padding:24px;font-size:14px;\">"
                + WebUtility.HtmlEncode(message)
                + "</div></body></html>";
            return "data:text/html;charset=utf-8," + Uri.EscapeDataString(html);
        }

        public string AppTitle => "GarbeNex Ver 6 for " + "Windows";
        /// <summary>
        /// All three values derive from PreviewTextScrolling: with scrolling on, text does not wrap
        /// and the horizontal scroll bar is Auto; with it off, text wraps and the bar is disabled.
        /// </summary>
        public bool PreviewWordWrap => !PreviewTextScrolling;
        public Avalonia.Media.TextWrapping PreviewTextWrapping =>
            PreviewTextScrolling ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;
        public Avalonia.Controls.Primitives.ScrollBarVisibility PreviewHorizontalScrollBarVisibility =>
            PreviewTextScrolling ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;

        /// <summary>
        /// A null settings object changes nothing. An empty family falls back to the default
        /// monospace font, and a size of zero or less keeps the current preview size.
        /// </summary>
        public void ApplyFontsSettings(AppFontsSettings fonts)
        {
            if (fonts == null)
                return;

            MonoFontFamily = string.IsNullOrEmpty(fonts.MonoFontFamily)
                ? AppServices.DefaultMonoFontFamily
                : fonts.MonoFontFamily;
            if (fonts.PreviewFontSize > 0)
                PreviewFontSize = fonts.PreviewFontSize;
        }

        public void ResetStatusToEmptyDefault()
        {
            SetStatusLoc("MainWindow.StatusMessage.Initial.Text");
        }

        /// <summary>
        /// A null message becomes empty before the sticky cancel suffix is added. The level is
        /// assigned after the message.
        /// </summary>
        public void SetStatus(string message, StatusLevel level = StatusLevel.Normal)
        {
            _isSetStatusInProgress = true;
            try
            {
                StatusMessage = _userCanceledSticky
                    ? (message ?? string.Empty) + Loc.Instance["BeginningWindow.Status.CancelledByUser.Suffix"]
                    : (message ?? string.Empty);
            }
            finally
            {
                _isSetStatusInProgress = false;
            }

            StatusLevel = level;
        }

        public void SetStatusLoc(string key, params object[] args)
            => SetStatusLocLevel(StatusLevel.Normal, key, args);

        public void SetStatusLocLevel(StatusLevel level, string key, params object[] args)
        {
            // 言語切替後に再評価するためキーと引数を保持しておく。
            _lastStatusLocKey = key;
            // Empty argument arrays are stored as null, so BuildStatusFromLoc returns the pattern
            // unformatted.
            _lastStatusLocArgs = args != null && args.Length > 0 ? args : null;
            _lastStatusLocLevel = level;
            SetStatus(BuildStatusFromLoc(key, _lastStatusLocArgs), level);
        }

        /// <summary>
        /// With no arguments the pattern is returned as is, so braces in a pattern without
        /// placeholders never reach string.Format.
        /// </summary>
        private static string BuildStatusFromLoc(string key, object[]? args)
        {
            var pattern = Loc.Instance[key];
            return args is { Length: > 0 } ? string.Format(pattern, args) : pattern;
        }

        /// <summary>
        /// 言語切替直後に呼ぶ。可能な限り最後の SetStatusLoc キーで再評価し、無い場合のみ既定文言を再適用する。
        /// </summary>
        private void RefreshStatusMessageForLocale()
        {
            if (_lastStatusLocKey == null)
            {
                ResetStatusToEmptyDefault();
                return;
            }

            // Uses the stored level, and goes through SetStatus, so the sticky cancel suffix is
            // also rebuilt in the new language.
            SetStatus(BuildStatusFromLoc(_lastStatusLocKey, _lastStatusLocArgs), _lastStatusLocLevel);
        }

        public void ApplyEncodingSettings(AppEncodingSettings encoding)
        {
            if (encoding == null)
                return;

            // Only Manual maps to "Manual"; every other detection mode is shown as "Auto".
            EncodingMode = encoding.DetectionMode == AppDetectionMode.Manual ? "Manual" : "Auto";
            EncodingMessage = EncodingFooterFormatter.Build(encoding);
        }

        /// <summary>
        /// Formatted from the localized pattern and Files.Count on every read, so it follows both
        /// language and list size.
        /// </summary>
        public string FileCountText => string.Format(Loc.Instance["MainWindow.FileCountBadge.Format"], Files.Count);

        private void SetPreviewNotice(PreviewNoticeLevel level, int lineCount)
        {
            PreviewNoticeLevel = level;
            // A None level always forces the line count to 0, whatever count was passed.
            PreviewNoticeLineCount = level == PreviewNoticeLevel.None ? 0 : lineCount;
        }

        /// <summary>
        /// int.MaxValue as the line count marks the notice as covering the whole preview text.
        /// </summary>
        private void SetWholeTextNotice(PreviewNoticeLevel level) => SetPreviewNotice(level, int.MaxValue);
    }
}
