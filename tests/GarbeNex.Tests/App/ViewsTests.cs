/*
 * Headless UI tests that open the program's real windows, drive them with raised clicks and
 * simulated keys, and then check the file on disk, the laid-out text or the rendered pixels. Much
 * of the windows' work finishes on later dispatcher turns, so WaitFor and WaitUntil pump the UI
 * dispatcher and poll until the expected state appears, failing after 10 seconds. Reflection
 * helpers read and set members the test assembly cannot see. ClickOkOnDialog answers one message
 * box owned by a window. Each test writes its input to a fresh temp folder, shows its window,
 * waits, asserts and closes the window.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaHex.Rendering;
using GarbeNex.App.Controls;
using GarbeNex.App.Markdown;
using GarbeNex.App.ViewModels;
using GarbeNex.App.Views;
using Xunit;

namespace GarbeNex.Tests;

/// <summary>The jobs the windows do with their own controls: hex view and save, Markdown, search, compare.</summary>
public class ViewsTests
{
    /// <summary>Runs the dispatcher until <paramref name="probe"/> gives a value (or 10 s pass).</summary>
    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // Queued work runs before each probe, and the probe is checked before the deadline, so
            // a value that turns up on the last pass is still returned.
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the window never reached the expected state");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// WaitFor needs a reference type, so any object stands for true and null means keep waiting.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
        => await WaitFor(() => condition() ? new object() : null);

    /// <summary>The text a column draws for one line of the hex view.</summary>
    private static string ColumnText(Column column, VisualBytesLine line)
    {
        // CreateTextLine can give null, which is read as an empty string.
        var textLine = column.CreateTextLine(line);
        return textLine is null ? string.Empty : string.Concat(textLine.TextRuns.Select(r => r.Text.ToString()));
    }

    /// <summary>A member the window reaches but the test assembly cannot see (internal).</summary>
    private static PropertyInfo Internal(object owner, string name)
        => owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;

    /// <summary>The lines the hex view has laid out (the view keeps them internal).</summary>
    private static IReadOnlyList<VisualBytesLine> VisualLines(HexView view)
        => (IReadOnlyList<VisualBytesLine>)Internal(view, "VisualLines").GetValue(view)!;

    /// <summary>
    /// The helper waits until the dialog has left OwnedWindows before returning, so a second call
    /// right after (save, then saved) does not find and click the same dialog again.
    /// </summary>
    private static async Task ClickOkOnDialog(Window owner)
    {
        var dialog = await WaitFor(() => owner.OwnedWindows.OfType<MessageDialog>().FirstOrDefault());
        dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitUntil(() => !owner.OwnedWindows.Contains(dialog));
    }

    [AvaloniaFact]
    public async Task BinaryEditWindow_shows_the_bytes_with_offset_and_text_columns_and_saves_an_overwrite()
    {
        // 26 bytes, A to Z, so the hex view lays them out on two lines.
        var path = Path.Combine(Directory.CreateTempSubdirectory("garbenex-hex-").FullName, "data.bin");
        File.WriteAllBytes(path, "ABCDEFGHIJKLMNOPQRSTUVWXYZ"u8.ToArray());

        var window = new BinaryEditWindow { DataContext = new BinaryEditViewModel(path) };
        window.Show();
        var editor = window.FindControl<AvaloniaHex.HexEditor>("EditorHex")!;
        // The document loads after the window shows, so its length is polled until all 26 bytes
        // are in.
        await WaitUntil(() => editor.Document is { Length: 26 });
        // Forces a layout pass so the hex view has built its visual lines before they are read.
        window.UpdateLayout();

        var lines = VisualLines(editor.HexView);
        var offset = editor.Columns.OfType<BaseOffsetColumn>().Single();
        var text = editor.Columns.OfType<EncodedTextColumn>().Single();
        // Each line holds 16 bytes: the second line starts at 0x10, and it holds the remaining 26
        // − 16 = 10 letters, padded, which is why its text is trimmed.
        Assert.Equal("00000000:", ColumnText(offset, lines[0]));
        Assert.Equal("00000010:", ColumnText(offset, lines[1]));
        Assert.Equal("ABCDEFGHIJKLMNOP", ColumnText(text, lines[0]));
        Assert.Equal("QRSTUVWXYZ", ColumnText(text, lines[1]).TrimEnd());

        // Overwrite the first byte with 0x7A ('z') at the caret, then save through the dialogs.
        editor.Focus();
        // Two hex digits typed at the caret overwrite the first byte with 0x7A, which is 'z'.
        window.KeyTextInput("7A");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("zBCDEFGHIJKLMNOP", ColumnText(text, VisualLines(editor.HexView)[0]));

        // Ctrl+S brings up the confirm dialog and then the done dialog, each closed with OK.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await ClickOkOnDialog(window);   // save?
        await ClickOkOnDialog(window);   // saved
        Assert.Equal("zBCDEFGHIJKLMNOPQRSTUVWXYZ"u8.ToArray(), File.ReadAllBytes(path));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Markdown_preview_renders_a_md_file_with_its_local_image()
    {
        var dir = Directory.CreateTempSubdirectory("garbenex-md-").FullName;
        // A 4×3 bitmap is written as the PNG the Markdown links to by a relative path, and its
        // size is checked once it is displayed.
        using (var picture = new WriteableBitmap(new PixelSize(4, 3), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul))
            picture.Save(Path.Combine(dir, "pic.png"), PngBitmapEncoderOptions.Default);
        var md = Path.Combine(dir, "doc.md");
        File.WriteAllText(md, "# Notes\n\nSee the picture:\n\n![pic](pic.png)\n");

        var preview = new MarkViewPreview();
        var window = new Window { Width = 400, Height = 300, Content = preview };
        window.Show();
        MarkdownFileLoader.LoadOnce(preview, md);

        // The image is decoded after loading, so the test waits for an Image whose Source is set.
        var image = await WaitFor(() => preview.GetVisualDescendants().OfType<Image>().FirstOrDefault(i => i.Source is not null));
        Assert.Equal(new PixelSize(4, 3), Assert.IsAssignableFrom<Bitmap>(image.Source).PixelSize);
        Assert.Contains(preview.GetVisualDescendants().OfType<TextBlock>(), t => t.Inlines?.Text == "Notes");
        window.Close();
    }

    [AvaloniaFact]
    public void Search_panel_finds_and_highlights_a_word()
    {
        // A fixed monospace font, a white background and black text give the pixel checks a known
        // colour to compare against.
        var editor = new TextEditor
        {
            Text = "alpha beta\ngamma alpha delta",
            FontFamily = new FontFamily("DejaVu Sans Mono"),
            FontSize = 14,
            Background = Brushes.White,
            Foreground = Brushes.Black,
        };
        var window = new Window { Width = 500, Height = 300, Content = editor };
        window.Show();
        window.Activate();
        Dispatcher.UIThread.RunJobs();

        var search = new AvaloniaEditSearchController(editor);
        search.Attach();
        search.OpenPanel();
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("alpha");
        // "alpha beta\n" is 11 characters and "gamma " adds 6, so the second "alpha" starts at
        // offset 17 and runs for 5 characters.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        // Enter moves to the next hit: the second "alpha".
        Assert.Equal((17, 5), (editor.SelectionStart, editor.SelectionLength));

        // The first "alpha" (not selected) is painted with the match colour; "beta" is not.
        using var frame = window.CaptureRenderedFrame()!;
        var textView = editor.TextArea.TextView;
        // Maps a character offset to the top of its line in the text view, steps one pixel in and
        // down into the character cell, translates that point to window coordinates and samples
        // the captured frame there.
        Color PixelAt(int offset)
        {
            var location = editor.Document.GetLocation(offset);
            var p = textView.GetVisualPosition(new TextViewPosition(location), AvaloniaEdit.Rendering.VisualYPosition.LineTop);
            var onWindow = textView.TranslatePoint(p + new Point(1, 1), window)!.Value;
            return ReadPixel(frame, (int)onWindow.X, (int)onWindow.Y);
        }
        // Offset 0 is the unselected first "alpha"; offset 6 is the start of "beta".
        var hit = PixelAt(0);
        var plain = PixelAt(6);
        // A hit must read as a warm colour (high red, fairly high green, blue under 200), and
        // plain text must stay near white.
        Assert.True(hit.R > 200 && hit.G > 150 && hit.B < 200, $"match not highlighted: {hit}");
        Assert.True(plain.R > 240 && plain.G > 240 && plain.B > 240, $"non-match highlighted: {plain}");
        window.Close();
    }

    private static Color ReadPixel(WriteableBitmap bitmap, int x, int y)
    {
        using var buffer = bitmap.Lock();
        var pixel = new byte[4];
        // Each pixel is 4 bytes, and a row may be wider than width × 4, so the address is base + y
        // × RowBytes + x × 4.
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + y * buffer.RowBytes + x * 4, pixel, 0, 4);
        // Rgba8888 stores R, G, B, A; other formats are read as B, G, R, A. For example, bytes 10
        // 20 30 FF read as Bgra give R=30, G=20, B=10.
        return buffer.Format == PixelFormat.Rgba8888
            ? Color.FromArgb(pixel[3], pixel[0], pixel[1], pixel[2])
            : Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
    }

    [AvaloniaFact]
    public async Task File_compare_shows_the_differences_between_a_file_and_its_backup()
    {
        // The file and its .bak differ only in their second line.
        var path = Path.Combine(Directory.CreateTempSubdirectory("garbenex-cmp-").FullName, "a.txt");
        File.WriteAllText(path, "one\ntwo changed\nthree\n");
        File.WriteAllText(path + ".bak", "one\ntwo\nthree\n");

        // As the main window's "compare with backup" does: the window loads PendingLoad when it opens.
        var vm = new FileCompareViewModel();
        // PendingLoad is internal and is read when the window opens, so it is set through
        // reflection before Show.
        Internal(vm, "PendingLoad").SetValue(vm, (path, EditTargetKind.Text, false, false));
        var window = new FileCompareWindow { DataContext = vm };
        window.Show();
        IReadOnlyList<(int Start, int End)> DiffBlocks() => (IReadOnlyList<(int Start, int End)>)Internal(vm, "DiffBlocks").GetValue(vm)!;
        // The differences are computed after the window opens, so the test waits until at least
        // one block exists.
        await WaitUntil(() => DiffBlocks().Count > 0);

        var left = window.FindControl<TextEditor>("LeftEditor")!;
        var right = window.FindControl<TextEditor>("RightEditor")!;
        // The left editor holds the file and the right editor holds its backup.
        Assert.Contains("two changed", left.Text);
        Assert.Contains("two", right.Text);
        Assert.DoesNotContain("changed", right.Text);
        // The one changed line is the one difference block (0-based line 1).
        Assert.Equal((1, 1), DiffBlocks().Single());
        window.Close();
    }
}
