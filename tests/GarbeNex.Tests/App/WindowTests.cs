/*
 * Opens every window of the app in Avalonia's headless test host, one theory case per name in
 * Windows. Build supplies each window, its view-model and the control names its code-behind looks
 * up. The test shows the window and drains the dispatcher queue, then asserts that each name
 * resolves and that no effectively visible TextBlock holds text shaped like a dotted key. The
 * window is closed in a finally block, and the scratch folder, which only the binary editor case
 * writes into, is deleted after that.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using GarbeNex.Core.Models;
using GarbeNex.Core.Settings;
using GarbeNex.Core.Tss;
using GarbeNex.Desktop.Platform;
using GarbeNex.Tests.Core;
using Xunit;

namespace GarbeNex.Tests.App;

/// <summary>
/// Each window opens the way the program opens it (its view-model as DataContext), its layout
/// loads, the controls its code-behind uses by name are there, and no visible label shows a raw
/// localisation key instead of words.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// Matches a capital-led word followed by one or more dot-separated parts, such as
    /// "Main.Title". "Something failed." does not match, because its last dot has nothing after it,
    /// and text with a space never matches.
    /// </summary>
    private static readonly Regex LooksLikeKey = new(@"^[A-Z][A-Za-z0-9]*(\.[A-Za-z0-9]+)+$");

    /// <summary>
    /// Every entry needs a case in Build, otherwise that theory case fails with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static TheoryData<string> Windows =>
    [
        "Main", "StringSet", "Beginning", "Option", "Text", "BinaryEdit", "FileCompare", "Assist",
        "AssistMeta", "SpecialOperation", "TssNetMigration", "Wait", "Error", "Message", "ConfirmWithCheckBox", "Title",
    ];

    [AvaloniaTheory]
    [MemberData(nameof(Windows))]
    public void Window_opens_with_its_named_controls_and_labels_in_words(string which)
    {
        // Declared with using at method scope, so the folder is removed only after the finally
        // block below has closed the window.
        using var dir = new TempDir();
        var (window, names) = Build(which, dir.Path);
        window.Show();
        // Runs the jobs that Show queued on the UI dispatcher, so the checks below see the window
        // after that queued work and not before it.
        Dispatcher.UIThread.RunJobs();
        try
        {
            // FindControl looks names up in the window's name scope. A missing name fails with
            // both the window and the control named in the message.
            foreach (var name in names)
                Assert.True(window.FindControl<Control>(name) is not null, $"{which}: control '{name}' not found");

            // Only effectively visible text counts, so keys inside hidden parts such as collapsed
            // overlays are ignored. Null Text is skipped by the property pattern.
            var rawKeys = window.GetVisualDescendants().OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible && t.Text is { } s && LooksLikeKey.IsMatch(s))
                .Select(t => t.Text).ToList();
            // All offending strings are collected first, so one failure reports every raw key at
            // once.
            Assert.True(rawKeys.Count == 0, $"{which}: labels show keys: {string.Join(", ", rawKeys)}");
        }
        finally
        {
            // Closing in finally keeps a failed assertion from leaving the window open.
            window.Close();
        }
    }

    /// <summary>
    /// Returns a new window and the names to look up in it. An empty array still lets the label
    /// check run. Main, Message and ConfirmWithCheckBox get no DataContext set here.
    /// </summary>
    private static (Window Window, string[] Names) Build(string which, string dir)
    {
        switch (which)
        {
            case "Main":
                return (new MainWindow(),
                [
                    "FilesDataGrid", "FilesContextMenu", "MainContentGrid", "PreviewSplitter", "SplitterResetButton",
                    "PreviewCard", "PreviewTabControl", "PreviewTextTabGrid", "MediaThumbSplitter", "PreviewCoordinateHost",
                    "PreviewEditor", "TextPreviewLoadingOverlay", "PreviewHexBorder", "PreviewHexEditor",
                    "MarkdownPreviewControl", "BrowserPreviewWebView", "BrowserPreviewLoadingOverlay",
                ]);
            case "StringSet":
                return (new StringSetWindow { DataContext = new StringSetViewModel([], isMacroLauncher: false) },
                [
                    "TextBoxSearch", "TextBoxSubst", "TextBoxTest", "TextBoxTestAns", "SearchCoordinateHost",
                    "SubstCoordinateHost", "TestCoordinateHost", "TestAnsCoordinateHost", "PatternsDataGrid",
                    "ComboBoxSyntaxColor", "MainContentGrid", "EditAreaGrid", "SearchSubstColGrid", "TestResultColGrid",
                    "LeftPane", "RightPane", "ButtonTextListMake", "ButtonTextListDelete", "ButtonTextListRename",
                    "ButtonTextListCopy",
                ]);
            case "Beginning":
                return (new BeginningWindow { DataContext = new BeginningViewModel([], Array.Empty<PatternEntry>()) },
                [
                    "TopPaneGrid", "BottomPaneGrid", "InquiryGrid", "SearchTextEditor", "SubstTextEditor",
                    "ForwardTextEditor", "BackTextEditor", "InquirySearchCoordinateHost", "InquirySubstCoordinateHost",
                    "InquiryForwardCoordinateHost", "InquiryBackCoordinateHost", "ForwardHexEditor", "BackHexEditor",
                ]);
            case "Option":
                return (new OptionWindow { DataContext = new OptionViewModel(new JsonSettingsRepository(new LinuxPlatformService())) },
                [
                    "ExclusionFolderGrid", "ExclusionFileGrid", "FontSampleBox", "MarkerColorSampleEditor",
                    "SyntaxSampleCSharpEditor", "SyntaxSampleMarkdownEditor", "FontSampleCoordinateHost", "HeavyApplyOverlay",
                    "SyntaxColorRightColumn", "SyntaxColorCategoriesCard", "SyntaxColorSampleCard",
                    "SyntaxColorSampleHeader", "SyntaxColorSampleGrid",
                ]);
            case "Text":
                return (new TextWindow { DataContext = new TextViewModel() },
                    ["MediaContentGrid", "TextEditorBorder", "TextCoordinateHost", "TextEditor", "PreviewHexEditor",
                     "MarkdownPreviewControl", "MediaThumbSplitter", "LoadingOverlay"]);
            // The braces scope the path local to this case. The view-model takes a file path, so a
            // five-byte file is first written into the test's scratch folder.
            case "BinaryEdit":
            {
                var path = System.IO.Path.Combine(dir, "data.bin");
                System.IO.File.WriteAllBytes(path, [0x41, 0x42, 0x43, 0x0D, 0x0A]);
                return (new BinaryEditWindow { DataContext = new BinaryEditViewModel(path) },
                    ["SaveButton", "AddressBox", "EditorHex", "EncodingCombo"]);
            }
            case "FileCompare":
                return (new FileCompareWindow { DataContext = new FileCompareViewModel() },
                [
                    "LeftEditor", "RightEditor", "LeftCoordinateHost", "RightCoordinateHost", "LeftHexEditor",
                    "RightHexEditor", "TextLocationBar", "HexLocationBar", "LoadingOverlay", "MediaCompareScroll",
                    "MediaThumbImage", "MediaThumbPlaceholderBorder", "MediaThumbPlaceholderText", "MediaThumbCaption",
                    "PrevFileButton", "NextFileButton", "PrevDiffButton", "NextDiffButton",
                ]);
            case "Assist":
                return (new AssistWindow { DataContext = new AssistViewModel() }, ["BeforeEditor", "AfterEditor", "HelpEditor"]);
            case "AssistMeta":
                return (new AssistMetaWindow { DataContext = AssistMetaViewModel.Create(AssistMetaViewModel.MetaMode.RegexSearch) },
                    ["RecipeListBox", "RecipeDetailEditor", "HelpEditorTab", "HelpEditor"]);
            case "SpecialOperation":
                return (new SpecialOperationWindow { DataContext = new SpecialOperationViewModel() }, []);
            case "TssNetMigration":
                return (new TssNetMigrationWindow
                {
                    DataContext = new TssNetMigrationViewModel([], new TssNetMigrationService(new TextListService(new LinuxPlatformService()))),
                }, []);
            case "Wait":
                return (new WaitWindow { DataContext = new WaitViewModel { Message = "…" } }, []);
            case "Error":
                return (new ErrorWindow { DataContext = new ErrorViewModel("Error", "Something failed.") }, []);
            case "Message":
                return (new MessageDialog(),
                    ["TitleText", "MessageText", "OkButton", "CancelButton"]);
            case "Title":
                return (new TitleWindow { DataContext = new TitleViewModel() }, ["BarMeasure"]);
            case "ConfirmWithCheckBox":
                return (new ConfirmWithCheckBoxDialog(), ["TitleText", "MessageText", "ConfirmCheckBox", "OkButton"]);
            // Reached only by a name added to Windows without a matching case here.
            default:
                throw new ArgumentOutOfRangeException(nameof(which), which, null);
        }
    }
}
