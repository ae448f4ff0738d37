/*
 * Code-behind for the string-set window. It connects the window's controls to a StringSetViewModel
 * taken from DataContext once the window has loaded. OnLoaded gives the view model delegates for
 * file pickers, confirm, warning and name dialogs, and clipboard access. It then wires four
 * AvaloniaEdit editors (search, substitution, test input, expected test output) through
 * WireAvaloniaEditTextSync and WireTestDiffRendering. Edited text goes into the view model with
 * line-ending markers stripped, and markers are put back into the display later through
 * ImeAwareReapplyScheduler and ReapplyMarker. Subscriptions to Loc.Instance and to the view
 * model's PropertyChanged and TestDiffChanged events are removed again in Closed handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using GarbeNex.App.Localization;
using GarbeNex.App.Services;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views.Rendering;
using GarbeNex.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using AvaloniaHex;

namespace GarbeNex.App.Views;

/// <summary>文字列セット操作ウインドウ。</summary>
public partial class StringSetWindow : Window
{
    /// <summary>
    /// Filled in WireAvaloniaEditTextSync with one attached controller per non-null editor. The
    /// Closed handler there detaches each one and clears the list.
    /// </summary>
    private readonly List<Controls.AvaloniaEditSearchController> _searchControllers = new();

    /// <summary>
    /// テスト入力/期待出力エディタの編集後に diff の再計算を遅延実行するための debounce Timer。
    /// </summary>
    /// <remarks>
    /// <para>300ms debounce：ユーザーが Test 欄を編集するたびに再計算するのは重い。連打中は
    /// Timer を後続編集でリセットし、編集完了して 300ms 経過した時点で 1 回だけ再計算を走らせる。</para>
    /// <para><see cref="DispatcherTimer"/> を採用する理由：UI スレッド固定で「前回の Tick が走って
    /// いる最中に次の Tick」が割り込まない。</para>
    /// </remarks>
    private DispatcherTimer? _testDiffTimer;

    /// <summary>
    /// The four _suppress*Sync flags are each set true by ReapplyMarker only while it rewrites that
    /// editor's document. The editor's TextChanged handler then returns at once. It neither writes
    /// the marker-laden text into the view model nor schedules another reapply, which would
    /// otherwise loop.
    /// </summary>
    private bool _suppressSearchSync;
    private bool _suppressSubstSync;
    private bool _suppressTestSync;
    private bool _suppressTestAnsSync;
    /// <summary>
    /// The pattern whose PropertyChanged is hooked to OnPatternPropertyChanged. The Closed handler
    /// unhooks it and sets this back to null.
    /// </summary>
    private PatternEntryViewModel? _subscribedPatternForSync;
    /// <summary>
    /// The four _isUpdating*FromEditor flags are true only while an editor's TextChanged handler is
    /// writing into the view model. Each is reset in a finally block, so an exception from the
    /// property setter cannot leave it stuck at true.
    /// </summary>
    private bool _isUpdatingSearchFromEditor;
    private bool _isUpdatingSubstFromEditor;
    private bool _isUpdatingTestFromEditor;
    private bool _isUpdatingTestAnsFromEditor;
    private double? _syntaxComboChromeWidth;
    private int _syntaxComboWidthRetry;

    public StringSetWindow()
    {
        // Must run first: the named controls used below (TextBoxSearch, PatternsDataGrid and
        // others) exist only after the XAML is loaded.
        InitializeComponent();
        // The names are passed as strings, so the helper finds the four editors by name inside
        // this window.
        TabKeyNavigationHelper.WireEditors(this,
            nameof(TextBoxSearch), nameof(TextBoxSubst), nameof(TextBoxTest), nameof(TextBoxTestAns));
        // 行チェック列: IsChecked のクリックでトグルするようにする（行選択はそのまま）
        DataGridCheckColumnHelper.Attach(PatternsDataGrid);
        // 右クリックメニュー内のキー操作（矢印/Enter/Escape）でナビゲーションとメニュー操作が両方動くように
        if (PatternsDataGrid.ContextFlyout is MenuFlyout menuFlyout)
        {
            // Attached only when the grid's context flyout is a MenuFlyout; any other flyout type
            // gets no extra key handling.
            MenuGestureKeyHandler.Attach(menuFlyout);
        }
        // Saved positions are restored first, and the minimum sizes are applied afterwards.
        TryRestoreSplitterPositions();
        ApplySplitterMinSizes();
        // Closing イベント: このウインドウが閉じるタイミングで Splitter 位置を永続化する。
        Closing += (_, _) => TrySaveSplitterPositions();
        // Anything that needs the view model is deferred to OnLoaded, which reads DataContext at
        // that point instead of in the constructor.
        Loaded += OnLoaded;
    }

    /// <summary>このウインドウの TopLevel のファイル選択。TopLevel が無ければ null。</summary>
    private IStorageProvider? GetStorageProvider() => TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>
    /// パターン編集操作の完了後に、対応するエディタへフォーカスを移す。
    /// 有効に表示されていないエディタはスキップする。
    /// </summary>
    private void FocusEditorFor(string target)
    {
        // Only "Search", "Subst" and "Test" map to an editor. Any other value, for example
        // "TestAns", gives null and the method returns without moving focus.
        Control? editor = target switch
        {
            "Search" => TextBoxSearch,
            "Subst" => TextBoxSubst,
            "Test" => TextBoxTest,
            _ => null
        };
        if (editor is null)
        {
            return;
        }
        // 遅延フォーカス: 現在の操作の処理が終わった後にフォーカスを当てるため、Background 優先度で Post する。
        Dispatcher.UIThread.Post(() =>
        {
            // Visibility is checked when the posted callback runs, not when it is posted. An
            // editor hidden in the meantime, for example on another tab, is skipped.
            if (editor.IsEffectivelyVisible)
            {
                editor.Focus();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// テキストリスト関連の専用ボタンのフォントサイズを UI 言語に合わせて制御する。
    /// 日本語時は FontSize をクリアして既定値に戻し、それ以外では FontSize=12 を適用する。
    /// </summary>
    private void ApplyTextListButtonFontSize()
    {
        // For example "ja-JP" gives true and the buttons fall back to the style's font size.
        // "en-US" gives false and a fixed size of 12.
        bool isJa = Loc.Instance.CurrentCulture.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        foreach (string name in TextListButtonNames)
        {
            // Buttons named in TextListButtonNames that are not found in this window are skipped.
            Button? button = this.FindControl<Button>(name);
            if (button is null)
            {
                continue;
            }
            if (isJa)
            {
                // ClearValue removes the local value instead of setting a number, so any style or
                // theme value applies again.
                button.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty);
            }
            else
            {
                button.FontSize = 12;
            }
        }
    }

    /// <summary>
    /// Runs on Loaded. Every delegate and subscription below is set up only when DataContext is a
    /// StringSetViewModel. Otherwise the window stays unwired.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not StringSetViewModel vm)
        {
            return;
        }

        // Lets the view model close this window through its CloseRequested event.
        vm.CloseRequested += Close;
        // TextList 専用ボタンの UI 言語反映 (初期適用 + 言語切替追従)
        ApplyTextListButtonFontSize();
        // Loc.Instance outlives this window. The Closed handler on the next line removes the
        // handler, so a later language change no longer calls into a closed window.
        Loc.Instance.PropertyChanged += OnCultureChangedForTextListButton;
        Closed += (_, _) => Loc.Instance.PropertyChanged -= OnCultureChangedForTextListButton;
        // UI 言語と ComboBoxSyntaxColor 最小幅の同期
        ApplySyntaxColorComboWidth();
        Loc.Instance.PropertyChanged += OnCultureChangedForSyntaxColorCombo;
        Closed += (_, _) => Loc.Instance.PropertyChanged -= OnCultureChangedForSyntaxColorCombo;
        DataGrid? patternsGrid = this.FindControl<DataGrid>("PatternsDataGrid");
        if (patternsGrid is not null)
        {
            // Each selection change in the pattern grid scrolls the selected row into view.
            patternsGrid.SelectionChanged += (_, _) => ScrollSelectedPatternIntoView(patternsGrid);
            // パターン一覧の列幅を復元する
            RestorePatternListColumnWidths(patternsGrid);
        }
        // Closing fires before Closed, so the view model is notified while the window and its
        // controls still exist.
        Closing += (_, _) => NotifyViewModelClosing(vm);
        ApplyEncodingSettingsBestEffort(vm);
        // Each Request* delegate returns null when the window has no TopLevel storage provider. It
        // also returns null when the user cancels, which gives an empty file list. Otherwise it
        // returns the local path of the single chosen file.
        vm.RequestOpenTssFile = async () =>
        {
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return null;
            }
            FilePickerOpenOptions options = new()
            {
                Title = "文字列セット ファイルを開く",
                FileTypeFilter = new[] { new FilePickerFileType("TSS ファイル") { Patterns = new[] { "*.tss" } } },
                AllowMultiple = false
            };
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(options);
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        };
        // An empty or null suggested name is passed to the picker as null, so no name is
        // pre-filled.
        vm.RequestSaveTssFile = async suggestedFileName =>
        {
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return null;
            }
            FilePickerSaveOptions options = new()
            {
                Title = "文字列セットを保存",
                DefaultExtension = "tss",
                SuggestedFileName = string.IsNullOrEmpty(suggestedFileName) ? null : suggestedFileName,
                FileTypeChoices = new[] { new FilePickerFileType("TSS") { Patterns = new[] { "*.tss" } } }
            };
            IStorageFile? file = await storage.SaveFilePickerAsync(options);
            return file?.Path.LocalPath;
        };
        vm.RequestOpenTextFile = async () =>
        {
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return null;
            }
            FilePickerOpenOptions options = new()
            {
                Title = "テキストファイルを選択",
                FileTypeFilter = new[] { new FilePickerFileType("テキスト ファイル") { Patterns = new[] { "*.txt" } } },
                AllowMultiple = false
            };
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(options);
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        };
        // Returns true only when OK is clicked and false for Cancel. The buttons are found by
        // index (Content → Children[1] → Children[0]/[1]), so any change to the layout above must
        // update these indexes or the casts fail.
        vm.RequestConfirm = async message =>
        {
            Window? owner = this;
            Window dialog = new()
            {
                Title = Loc.Instance["Common.Confirm"],
                Width = 420,
                Height = 160,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(16),
                    Children =
                    {
                        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Margin = new Thickness(0, 24, 0, 0),
                            Spacing = 8,
                            Children =
                            {
                                new Button { Content = Loc.Instance["Common.OK"], MinWidth = 88, IsDefault = true },
                                new Button { Content = Loc.Instance["Common.Cancel"], MinWidth = 88, IsCancel = true }
                            }
                        }
                    }
                }
            };
            ((Button)((StackPanel)((StackPanel)dialog.Content!).Children[1]).Children[0]).Click +=
                (_, _) => dialog.Close(true);
            ((Button)((StackPanel)((StackPanel)dialog.Content!).Children[1]).Children[1]).Click +=
                (_, _) => dialog.Close(false);

            // Closing the dialog without clicking a button gives the default bool, false.
            return await dialog.ShowDialog<bool>(owner);
        };
        // Edit タブ内のパターン編集操作の完了後にキャレットを該当編集欄へ。
        vm.RequestFocusEditor = FocusEditorFor;
        // The CheckBox is captured through an assignment inside the initializer. This lets the
        // result be read after the dialog closes without searching the visual tree.
        vm.RequestConfirmWithCheckBox = async (message, checkBoxText) =>
        {
            Window? owner = this;
            CheckBox? checkBox = null;
            Window dialog = new()
            {
                Title = Loc.Instance["Common.Confirm"],
                Width = 460,
                Height = 180,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(16),
                    Children =
                    {
                        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Margin = new Thickness(0, 12, 0, 0),
                            Children =
                            {
                                (checkBox = new CheckBox { Content = checkBoxText })
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Margin = new Thickness(0, 24, 0, 0),
                            Spacing = 8,
                            Children =
                            {
                                new Button { Content = Loc.Instance["Common.OK"], MinWidth = 88, IsDefault = true },
                                new Button { Content = Loc.Instance["Common.Cancel"], MinWidth = 88, IsCancel = true }
                            }
                        }
                    }
                }
            };

            // The button row is Children[2] here, because the checkbox row sits at index 1.
            StackPanel buttons = (StackPanel)((StackPanel)dialog.Content!).Children[2];
            ((Button)buttons.Children[0]).Click += (_, _) => dialog.Close(true);
            ((Button)buttons.Children[1]).Click += (_, _) => dialog.Close(false);

            bool ok = await dialog.ShowDialog<bool>(owner);
            // Cancel returns false even if the box is ticked. True results only from OK with the
            // box checked.
            if (!ok)
            {
                return false;
            }
            return checkBox?.IsChecked == true;
        };
        // Shows a message with a single OK button. Close() is called without a result, and the
        // returned task completes once the dialog is closed in any way.
        vm.RequestWarnAsync = async message =>
        {
            Window? owner = this;
            Window dialog = new()
            {
                Title = Loc.Instance["Warning.Title"],
                Width = 460,
                Height = 180,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(16),
                    Children =
                    {
                        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Margin = new Thickness(0, 24, 0, 0),
                            Children =
                            {
                                new Button { Content = Loc.Instance["Common.OK"], MinWidth = 88, IsDefault = true }
                            }
                        }
                    }
                }
            };
            ((Button)((StackPanel)((StackPanel)dialog.Content!).Children[1]).Children[0]).Click +=
                (_, _) => dialog.Close();
            await dialog.ShowDialog(owner);
        };
        // Returns the entered name, or null on Cancel. The dialog stays open while the name is
        // empty.
        vm.RequestTextListNameAsync = async (title, message, initial) =>
        {
            Window owner = this;
            TextBox tb = new()
            {
                Text = initial,
                Watermark = message,
                MinWidth = 320
            };
            TextBlock errorText = new()
            {
                Foreground = Avalonia.Media.Brushes.Firebrick,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = false
            };
            Window dialog = new()
            {
                Title = title,
                Width = 420,
                Height = 170,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(16),
                    Children =
                    {
                        new TextBlock { Text = Loc.Instance["Common.NameLabel"], Margin = new Thickness(0,0,0,6) },
                        tb,
                        errorText,
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Margin = new Thickness(0, 16, 0, 0),
                            Spacing = 8,
                            Children =
                            {
                                new Button { Content = Loc.Instance["Common.OK"], MinWidth = 88, IsDefault = true },
                                new Button { Content = Loc.Instance["Common.Cancel"], MinWidth = 88, IsCancel = true }
                            }
                        }
                    }
                }
            };

            // OK ボタン押下時のエラー判定ロジック
            void HandleOk()
            {
                // Trimming is used only for the empty check. For example "   " shows the error and
                // keeps the dialog open. "  abc " passes and is returned untrimmed.
                string candidate = (tb.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(candidate))
                {
                    errorText.Text = Loc.Instance["Common.NameRequired"];
                    errorText.IsVisible = true;
                    return;
                }
                dialog.Close(tb.Text ?? string.Empty);
            }

            ((Button)((StackPanel)((StackPanel)dialog.Content!).Children[3]).Children[0]).Click +=
                (_, _) => HandleOk();
            ((Button)((StackPanel)((StackPanel)dialog.Content!).Children[3]).Children[1]).Click +=
                (_, _) => dialog.Close(null);
            // Focusing and selecting all on Opened means typing replaces the initial text at once.
            dialog.Opened += (_, _) => { tb.Focus(); tb.SelectAll(); };

            return await dialog.ShowDialog<string?>(owner);
        };
        vm.RequestSetClipboardText = async text =>
        {
            // When the window has no clipboard, setting text does nothing and reading returns
            // null.
            if (Clipboard is null)
            {
                return;
            }
            await Clipboard.SetTextAsync(text);
        };
        vm.RequestGetClipboardText = async () =>
        {
            if (Clipboard is null)
            {
                return null;
            }
            return await Clipboard.TryGetTextAsync();
        };
        // CSV 入出力: パターン一覧（CSV）のドロップダウンから CSV をインポート／エクスポートする
        vm.RequestOpenCsvFile = async () =>
        {
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return null;
            }
            FilePickerOpenOptions options = new()
            {
                Title = Loc.Instance["MenuBar.Csv.OpenDialogTitle"],
                FileTypeFilter = new[] { new FilePickerFileType(Loc.Instance["MenuBar.File.OpenDialog.Csv"]) { Patterns = new[] { "*.csv" } } },
                AllowMultiple = false
            };
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(options);
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        };
        vm.RequestSaveCsvFile = async suggestedFileName =>
        {
            IStorageProvider? storage = GetStorageProvider();
            if (storage is null)
            {
                return null;
            }
            FilePickerSaveOptions options = new()
            {
                Title = Loc.Instance["MenuBar.Csv.SaveDialogTitle"],
                DefaultExtension = "csv",
                SuggestedFileName = string.IsNullOrEmpty(suggestedFileName) ? null : suggestedFileName,
                FileTypeChoices = new[] { new FilePickerFileType(Loc.Instance["MenuBar.File.SaveDialog.Csv"]) { Patterns = new[] { "*.csv" } } }
            };
            IStorageFile? file = await storage.SaveFilePickerAsync(options);
            return file?.Path.LocalPath;
        };
        // Runs after all delegates are set, so any view-model call triggered during this setup
        // finds them assigned.
        WireDropHandlers(vm);
        ApplySwapLayoutBestEffort();
        ApplyTextTestHorizontalScrollBestEffort(vm);
        ApplyEncodingDefaultsBestEffort(vm);

        // Fonts are loaded into the view model before WireAvaloniaEditTextSync, which applies the
        // view model's font values to the editors.
        vm.RefreshTextListFiles();
        // フォント設定を適用
        ApplyFontsSettingsBestEffort(vm);
        // AvaloniaEdit ↔ VM 双方向同期 + フォント適用
        WireAvaloniaEditTextSync(vm);
        // Registered after the sync handlers. The test editors' TextChanged therefore updates
        // TestInput/TestOutput before the debounce timer is restarted.
        WireTestDiffRendering(vm);
    }

    /// <summary>
    /// テスト入力/期待出力エディタに diff の背景描画（<see cref="DiffBackgroundRenderer"/>）を登録し、
    /// VM の <see cref="StringSetViewModel.TestDiffChanged"/> で背景を再描画し、
    /// エディタ編集時には debounce した上で diff を再計算するよう配線する。
    /// </summary>
    private void WireTestDiffRendering(StringSetViewModel vm)
    {
        // Without both test editors no diff background is drawn and no debounce is wired.
        if (TextBoxTest is null || TextBoxTestAns is null)
        {
            return;
        }

        // The renderers get lambdas instead of values. The current diff is read from the view
        // model each time the background is drawn.
        TextBoxTest.TextArea.TextView.BackgroundRenderers.Add(new Views.Rendering.DiffBackgroundRenderer(TextBoxTest,
            () => GetTestDiffLeft(vm), null, null));
        TextBoxTestAns.TextArea.TextView.BackgroundRenderers.Add(new Views.Rendering.DiffBackgroundRenderer(TextBoxTestAns,
            () => GetTestDiffRight(vm), null, null));

        // diff 更新時は両エディタの背景レイヤーを再描画する。
        void OnTestDiffChanged(object? sender, EventArgs e)
        {
            // Invalidating only the background layer redraws the diff highlighting without
            // rebuilding the text.
            TextBoxTest.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            TextBoxTestAns.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
        }

        // 編集中は Timer をリスタートし、編集が止まってから再計算する。
        void OnTestDiffEditorTextChanged(object? sender, EventArgs e)
        {
            // One timer, created on first use, is shared by both test editors. An edit in either
            // restarts the same countdown.
            if (_testDiffTimer is null)
            {
                _testDiffTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                _testDiffTimer.Tick += OnTestDiffTimerTick;
            }
            // Stop then Start resets the 300 ms countdown. For example, edits at 0, 100 and 250 ms
            // give one tick at about 550 ms.
            _testDiffTimer.Stop();
            _testDiffTimer.Start();
        }

        vm.TestDiffChanged += OnTestDiffChanged;
        Closed += (_, _) => vm.TestDiffChanged -= OnTestDiffChanged;
        // 編集中（Input / Output 双方）は debounce された再計算を起動する。
        TextBoxTest.TextChanged += OnTestDiffEditorTextChanged;
        TextBoxTestAns.TextChanged += OnTestDiffEditorTextChanged;
    }

    /// <summary>Diff Compare 計算の debounce Tick。VM に再計算を依頼する。</summary>
    private void OnTestDiffTimerTick(object? sender, System.EventArgs e)
    {
        // DispatcherTimer keeps ticking until stopped. Stopping here means one recompute per burst
        // of edits.
        _testDiffTimer?.Stop();
        // The view model is read from DataContext at tick time; with no StringSetViewModel,
        // nothing is recomputed.
        if (DataContext is StringSetViewModel vm)
        {
            vm.RecomputeTestDiff(false);
        }
    }

    /// <summary>AppSettings.Fonts を VM に適用する（起動時・初期化時）。同期的に読み込む。</summary>
    private static void ApplyFontsSettingsBestEffort(StringSetViewModel vm)
    {
        // Synchronous on purpose: the settings are read before the editors are wired. A missing
        // repository or any load exception leaves the view model's font values unchanged.
        try
        {
            GarbeNex.Core.Settings.ISettingsRepository? repo = AppServices.SettingsRepository;
            if (repo is null)
            {
                return;
            }
            // デッドロック回避のため Task.Run で実行して結果を受け取る
            GarbeNex.Core.Models.AppSettings settings = System.Threading.Tasks.Task.Run(async () =>
                await repo.LoadAsync()).GetAwaiter().GetResult();
            vm.ApplyFontsSettings(settings.Fonts);
        }
        catch
        {
            // 読み込み失敗時はエディタ側の既定フォント値で継続
        }
    }

    /// <summary>
    /// 行末記号表示設定を反映した AvaloniaEdit 上の表示文字列を組み立てる。
    /// 設定 OFF の時は raw をそのまま返し、ON の時は行末記号を付与して返す。
    /// </summary>
    private static string BuildDisplayText(string? raw)
    {
        // With markers off the raw text is shown as is, and null becomes an empty string.
        if (!AppServices.ShowLineEndingMarkersEnabled)
        {
            return raw ?? string.Empty;
        }
        return TextViewModel.AnnotateNewlines(raw ?? string.Empty);
    }

    /// <summary>
    /// 検索エディタの行末記号の再付与を、IME 変換を考慮したスケジューラに委ねる。
    /// </summary>
    private void RescheduleSearchMarkerReapply()
    {
        // The four Reschedule* methods differ only in the editor and the flag passed to
        // ReapplyMarker. None of them schedules anything while markers are disabled or the editor
        // is missing.
        if (!AppServices.ShowLineEndingMarkersEnabled)
        {
            return;
        }
        if (TextBoxSearch is null)
        {
            return;
        }
        // Scheduling goes through ImeAwareReapplyScheduler, so ReapplyMarker is not called
        // directly inside a TextChanged handler.
        ImeAwareReapplyScheduler.Schedule(TextBoxSearch, () =>
        {
            ReapplyMarker(TextBoxSearch, v => _suppressSearchSync = v);
        });
    }

    /// <summary>置換エディタの行末記号の再付与をスケジューラに委ねる。</summary>
    private void RescheduleSubstMarkerReapply()
    {
        if (!AppServices.ShowLineEndingMarkersEnabled)
        {
            return;
        }
        if (TextBoxSubst is null)
        {
            return;
        }
        ImeAwareReapplyScheduler.Schedule(TextBoxSubst, () =>
        {
            ReapplyMarker(TextBoxSubst, v => _suppressSubstSync = v);
        });
    }

    /// <summary>テスト入力エディタの行末記号の再付与をスケジューラに委ねる。</summary>
    private void RescheduleTestMarkerReapply()
    {
        if (!AppServices.ShowLineEndingMarkersEnabled)
        {
            return;
        }
        if (TextBoxTest is null)
        {
            return;
        }
        ImeAwareReapplyScheduler.Schedule(TextBoxTest, () =>
        {
            ReapplyMarker(TextBoxTest, v => _suppressTestSync = v);
        });
    }

    /// <summary>テスト期待出力エディタの行末記号の再付与をスケジューラに委ねる。</summary>
    private void RescheduleTestAnsMarkerReapply()
    {
        if (!AppServices.ShowLineEndingMarkersEnabled)
        {
            return;
        }
        if (TextBoxTestAns is null)
        {
            return;
        }
        ImeAwareReapplyScheduler.Schedule(TextBoxTestAns, () =>
        {
            ReapplyMarker(TextBoxTestAns, v => _suppressTestAnsSync = v);
        });
    }

    /// <summary>
    /// 指定エディタに行末記号を再付与する。
    /// 再付与の前後で「記号を除いた位置（raw オフセット）」を保持して
    /// 再付与後に同じ raw 位置へキャレットを復元する。
    /// </summary>
    /// <param name="editor">対象エディタ。</param>
    /// <param name="suppressSyncSetter">
    /// 書き換え中の同期抑止フラグ setter（書き換え中の TextChanged による VM 更新を防ぐ）。
    /// </param>
    private static void ReapplyMarker(TextEditor editor, System.Action<bool> suppressSyncSetter)
    {
        // Static, so each caller passes a setter for its own suppress flag instead of this method
        // touching instance fields.
        if (editor?.Document is null)
        {
            return;
        }
        string current = editor.Text ?? string.Empty;
        // Stripping and re-annotating the current text gives the canonical marker layout. Text
        // typed next to or over a marker comes out the same way.
        string strippedRaw = TextViewModel.StripNewlineMarkers(current);
        string annotated = TextViewModel.AnnotateNewlines(strippedRaw);
        // When markers are already correct the document is left alone. This avoids a full replace
        // and the TextChanged it would fire.
        if (annotated == current)
        {
            return; // 記号は既に正しく付いている
        }
        // 再付与の前後で「記号を除いた位置（raw オフセット）」を保持し、
        // 置換後に同じ raw 位置へキャレットを復元する。
        int oldCaret = editor.CaretOffset;
        // The caret is moved through raw coordinates: annotated offset → raw offset in current →
        // annotated offset in the rebuilt text. The caret then stays after the same real character
        // even when markers are added or removed before it.
        int rawCaret = TextViewModel.MapAnnotatedOffsetToRaw(current, oldCaret);
        int newCaret = TextViewModel.MapRawOffsetToAnnotated(strippedRaw, rawCaret);
        // Set before Replace, because Replace raises TextChanged synchronously. Without it the
        // handler would store the text and schedule this method again.
        suppressSyncSetter(true);
        try
        {
            editor.Document.Replace(0, editor.Document.TextLength, annotated);
            // The mapped offset is clamped to 0..annotated.Length; for example, -1 becomes 0.
            editor.CaretOffset = System.Math.Min(
                System.Math.Max(0, newCaret), annotated.Length);
        }
        catch
        {
            // 置換に失敗した場合は何もしない
        }
        finally
        {
            // Reset in finally, so a failed replace cannot leave the editor's sync switched off
            // for good.
            suppressSyncSetter(false);
        }
    }

    /// <summary>
    /// 検索/置換/テスト入力/テスト出力の各 AvaloniaEdit ↔ VM のテキスト双方向同期と、
    /// 4 編集欄へのフォント適用を配線する。
    /// AvaloniaEdit の TextChanged で VM を更新し、VM 側の変更通知でエディタへ反映する。
    /// </summary>
    private void WireAvaloniaEditTextSync(StringSetViewModel vm)
    {
        // === UI → VM: 検索/置換 ===
        if (TextBoxSearch is not null)
        {
            // Edits are written into SelectedPattern.Search. When no pattern is selected, the
            // typed text is not stored, but markers are still reapplied.
            TextBoxSearch.TextChanged += (_, _) =>
            {
                if (_suppressSearchSync)
                {
                    return; // 表示更新起因の TextChanged は VM に触らない（マーカー二重付与防止）
                }
                // VM は生文字列（記号なし）だけを保持する。
                if (vm.SelectedPattern is not null)
                {
                    _isUpdatingSearchFromEditor = true;
                    try
                    {
                        string raw = TextViewModel.StripNewlineMarkers(TextBoxSearch.Text ?? "");
                        vm.SelectedPattern.Search = raw;
                    }
                    finally
                    {
                        _isUpdatingSearchFromEditor = false;
                    }
                }
                // マーカーの再付与はスケジューラに委ねる（IME 変換中は遅らせ、最後の呼び出しのみ実行）。
                RescheduleSearchMarkerReapply();
            };
        }
        if (TextBoxSubst is not null)
        {
            // Same flow as the search editor, writing into SelectedPattern.Subst.
            TextBoxSubst.TextChanged += (_, _) =>
            {
                if (_suppressSubstSync)
                {
                    return; // 表示更新起因の TextChanged は VM に触らない（マーカー二重付与防止）
                }
                // VM は生文字列（記号なし）だけを保持する。
                if (vm.SelectedPattern is not null)
                {
                    _isUpdatingSubstFromEditor = true;
                    try
                    {
                        string raw = TextViewModel.StripNewlineMarkers(TextBoxSubst.Text ?? "");
                        vm.SelectedPattern.Subst = raw;
                    }
                    finally
                    {
                        _isUpdatingSubstFromEditor = false;
                    }
                }
                // マーカーの再付与はスケジューラに委ねる（IME 変換中は遅らせ、最後の呼び出しのみ実行）。
                RescheduleSubstMarkerReapply();
            };
        }

        // === 検索/置換の ViewModel → AvaloniaEdit 通知 ===
        // ViewModel の SelectedPattern 変更と、選択中パターンの変更の双方を購読して、各エディタへ反映する。
        vm.PropertyChanged += OnVmPropertyChanged_Pattern;
        // Hooks the currently selected pattern before the first apply. Later selection changes
        // rebind through OnVmPropertyChanged_Pattern.
        RebindSelectedPatternSubscription(vm);
        // 初回も適用する
        ApplyPatternTextsToEditors(vm);
        ApplySyntaxColorToEditors(vm);

        // === UI → VM: Test 入出力 ===
        if (TextBoxTest is not null)
        {
            // The test editors write into TestInput and TestOutput directly, with no
            // selected-pattern check.
            TextBoxTest.TextChanged += (_, _) =>
            {
                if (_suppressTestSync)
                {
                    return; // 表示更新起因の TextChanged は VM に触らない（マーカー二重付与防止）
                }
                // VM は生文字列（記号なし）だけを保持する。
                _isUpdatingTestFromEditor = true;
                try
                {
                    string raw = TextViewModel.StripNewlineMarkers(TextBoxTest.Text ?? "");
                    vm.TestInput = raw;
                }
                finally
                {
                    _isUpdatingTestFromEditor = false;
                }
                // マーカーの再付与はスケジューラに委ねる（IME 変換中は遅らせ、最後の呼び出しのみ実行）。
                RescheduleTestMarkerReapply();
            };
            // The initial test text is applied after the handler is attached.
            ApplyTestInputToEditor(vm);
        }
        if (TextBoxTestAns is not null)
        {
            TextBoxTestAns.TextChanged += (_, _) =>
            {
                if (_suppressTestAnsSync)
                {
                    return; // 表示更新起因の TextChanged は VM に触らない（マーカー二重付与防止）
                }
                // VM は生文字列（記号なし）だけを保持する。
                _isUpdatingTestAnsFromEditor = true;
                try
                {
                    string raw = TextViewModel.StripNewlineMarkers(TextBoxTestAns.Text ?? "");
                    vm.TestOutput = raw;
                }
                finally
                {
                    _isUpdatingTestAnsFromEditor = false;
                }
                // マーカーの再付与はスケジューラに委ねる（IME 変換中は遅らせ、最後の呼び出しのみ実行）。
                RescheduleTestAnsMarkerReapply();
            };
            ApplyTestOutputToEditor(vm);
        }
        // Attached once here. The Closed handler below removes it together with the other two
        // view-model handlers.
        vm.PropertyChanged += OnVmPropertyChanged_TestTexts;

        // === 行末記号表示の注入 ===
        if (TextBoxSearch is not null)
        {
            // Each editor gets the same five marker helpers. The display-text lambda reads the
            // current view-model value through BuildDisplayText each time it is called.
            AvaloniaEditMarkerHelper.RegisterAndApply(TextBoxSearch, () => BuildDisplayText(vm.SelectedPattern?.Search));
            AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(TextBoxSearch);
            AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(TextBoxSearch);
            AvaloniaEditClipboardStripper.Attach(TextBoxSearch);
            AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(TextBoxSearch);
        }
        if (TextBoxSubst is not null)
        {
            AvaloniaEditMarkerHelper.RegisterAndApply(TextBoxSubst, () => BuildDisplayText(vm.SelectedPattern?.Subst));
            AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(TextBoxSubst);
            AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(TextBoxSubst);
            AvaloniaEditClipboardStripper.Attach(TextBoxSubst);
            AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(TextBoxSubst);
        }
        if (TextBoxTest is not null)
        {
            AvaloniaEditMarkerHelper.RegisterAndApply(TextBoxTest, () => BuildDisplayText(vm.TestInput));
            AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(TextBoxTest);
            AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(TextBoxTest);
            AvaloniaEditClipboardStripper.Attach(TextBoxTest);
            AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(TextBoxTest);
        }
        if (TextBoxTestAns is not null)
        {
            AvaloniaEditMarkerHelper.RegisterAndApply(
                TextBoxTestAns, () => BuildDisplayText(vm.TestOutput));
            AvaloniaEditMarkerHelper.AttachMarkerAwareKeyHandling(TextBoxTestAns);
            AvaloniaEditMarkerHelper.AttachMarkerAwareCaretCorrection(TextBoxTestAns);
            AvaloniaEditClipboardStripper.Attach(TextBoxTestAns);
            AvaloniaEditMarkerHelper.AttachMarkerAwareDoubleClickGuard(TextBoxTestAns);
        }

        // === 各エディタの座標表示ホストを適用する ===
        EditorCoordinateHelper.Apply(SearchCoordinateHost);
        EditorCoordinateHelper.Apply(SubstCoordinateHost);
        EditorCoordinateHelper.Apply(TestCoordinateHost);
        EditorCoordinateHelper.Apply(TestAnsCoordinateHost);

        // 4 編集欄それぞれに検索コントローラーを付ける
        foreach (var editor in new[] { TextBoxSearch, TextBoxSubst, TextBoxTest, TextBoxTestAns })
        {
            if (editor is not null)
            {
                var controller = new Controls.AvaloniaEditSearchController(editor);
                controller.Attach();
                _searchControllers.Add(controller);
            }
        }

        // === フォント設定の適用 ===
        ApplyFontSettingsToEditors(vm);
        // Font changes made later in the view model reach the editors through this handler.
        // ApplyFontSettingsToEditorsPublic covers callers outside the window.
        vm.PropertyChanged += OnVmPropertyChanged_FontSettings;

        // Undoes the wiring in this method. It unhooks the pattern and view-model handlers,
        // unregisters markers, and cancels any pending reapply so it cannot run on a closed
        // window. It then detaches the search controllers and syntax highlighting.
        Closed += (_, _) =>
        {
            // VM の SelectedPattern と選択中パターンを監視する購読を解除する
            if (_subscribedPatternForSync is not null)
            {
                _subscribedPatternForSync.PropertyChanged -= OnPatternPropertyChanged;
                _subscribedPatternForSync = null;
            }
            vm.PropertyChanged -= OnVmPropertyChanged_Pattern;
            vm.PropertyChanged -= OnVmPropertyChanged_TestTexts;
            vm.PropertyChanged -= OnVmPropertyChanged_FontSettings;
            if (TextBoxSearch is not null)
            {
                AvaloniaEditMarkerHelper.Unregister(TextBoxSearch);
                ImeAwareReapplyScheduler.Cancel(TextBoxSearch);
            }
            if (TextBoxSubst is not null)
            {
                AvaloniaEditMarkerHelper.Unregister(TextBoxSubst);
                ImeAwareReapplyScheduler.Cancel(TextBoxSubst);
            }
            if (TextBoxTest is not null)
            {
                AvaloniaEditMarkerHelper.Unregister(TextBoxTest);
                ImeAwareReapplyScheduler.Cancel(TextBoxTest);
            }
            if (TextBoxTestAns is not null)
            {
                AvaloniaEditMarkerHelper.Unregister(TextBoxTestAns);
                ImeAwareReapplyScheduler.Cancel(TextBoxTestAns);
            }
            foreach (var controller in _searchControllers)
            {
                controller.Detach();
            }
            _searchControllers.Clear();
            foreach (var editor in new[] { TextBoxSearch, TextBoxSubst, TextBoxTest, TextBoxTestAns })
            {
                if (editor is not null)
                {
                    SyntaxHighlightService.Detach(editor);
                }
            }
        };
    }

    /// <summary>StringSetViewModel のフォント設定変更を AvaloniaEdit に反映する。</summary>
    private void OnVmPropertyChanged_FontSettings(object? sender, PropertyChangedEventArgs e)
    {
        // Only MonoFontFamily and SearchSubstFontSize changes reapply fonts. Other property names
        // are ignored.
        if (sender is not StringSetViewModel vm)
        {
            return;
        }
        // フォント設定変更時のみ更新
        if (e.PropertyName == nameof(StringSetViewModel.MonoFontFamily)
            || e.PropertyName == nameof(StringSetViewModel.SearchSubstFontSize))
        {
            ApplyFontSettingsToEditors(vm);
        }
    }

    /// <summary>
    /// 設定変更時に外部からフォント設定を 4 編集欄へ反映するための公開メソッド。
    /// </summary>
    public void ApplyFontSettingsToEditorsPublic(StringSetViewModel vm)
    {
        // Public entry point to the same font application used inside the window.
        ApplyFontSettingsToEditors(vm);
    }

    /// <summary>4 編集欄の行末記号の表示色を再取得させる。</summary>
    public void RefreshAllMarkerColors()
    {
        if (TextBoxSearch is not null)
        {
            // Each editor's marker color is refreshed separately; missing editors are skipped.
            AvaloniaEditMarkerHelper.RefreshMarkerColor(TextBoxSearch);
        }
        if (TextBoxSubst is not null)
        {
            AvaloniaEditMarkerHelper.RefreshMarkerColor(TextBoxSubst);
        }
        if (TextBoxTest is not null)
        {
            AvaloniaEditMarkerHelper.RefreshMarkerColor(TextBoxTest);
        }
        if (TextBoxTestAns is not null)
        {
            AvaloniaEditMarkerHelper.RefreshMarkerColor(TextBoxTestAns);
        }
    }

    /// <summary>フォント設定を検索/置換/テスト入力/テスト出力の 4 編集欄に反映する。
    /// FontFamily が空文字/未設定の場合は既定フォントを採用する。</summary>
    private void ApplyFontSettingsToEditors(StringSetViewModel vm)
    {
        // An empty or null family name falls back to FontFamily.Default instead of building a
        // FontFamily from "".
        var fontFamily = string.IsNullOrEmpty(vm.MonoFontFamily)
            ? FontFamily.Default
            : new FontFamily(vm.MonoFontFamily);
        // The size is clamped to at least 1. For example 0 or -3 becomes 1, so a bad setting
        // cannot give a zero or negative FontSize.
        double fontSize = Math.Max(1, vm.SearchSubstFontSize);
        if (TextBoxSearch is not null)
        {
            TextBoxSearch.FontFamily = fontFamily;
            TextBoxSearch.FontSize = fontSize;
        }
        if (TextBoxSubst is not null)
        {
            TextBoxSubst.FontFamily = fontFamily;
            TextBoxSubst.FontSize = fontSize;
        }
        if (TextBoxTest is not null)
        {
            TextBoxTest.FontFamily = fontFamily;
            TextBoxTest.FontSize = fontSize;
        }
        if (TextBoxTestAns is not null) {
            TextBoxTestAns.FontFamily = fontFamily;
            TextBoxTestAns.FontSize = fontSize;
        }
    }

    /// <summary>選択パターンの切替時に、購読の張り替えとエディタ表示・構文色の反映を行う。</summary>
    private void OnVmPropertyChanged_Pattern(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedPattern changes are handled here. The subscription is moved to the new
        // pattern before its texts and syntax colors are pushed into the editors.
        if (sender is not StringSetViewModel vm)
        {
            return;
        }
        if (e.PropertyName == nameof(StringSetViewModel.SelectedPattern))
        {
            RebindSelectedPatternSubscription(vm);
            ApplyPatternTextsToEditors(vm);
            ApplySyntaxColorToEditors(vm);
        }
    }
}
