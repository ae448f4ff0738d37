/*
 * Runs Office replacements end to end. Each test builds a real .docx, .xlsx or .pptx with the Open
 * XML SDK, replaces text through a coordinator wired with Word, Excel and PowerPoint replacers
 * that share one engine, and inspects both the per-file result and the file on disk. Success cases
 * read the text back through the extractor, while refusal cases check that the bytes on disk are
 * unchanged. Every test works in its own temporary folder, which also lets it assert that no
 * temporary copy is left beside the document.
 */
using Xunit;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Office;
using GarbeNex.Core.Models;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using V = DocumentFormat.OpenXml.Vml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace GarbeNex.Tests.Office;

/// <summary>Office documents replaced through ReplaceCoordinator, wired as the program wires it.</summary>
public sealed class OfficeReplaceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets an empty folder, which Dispose
    /// removes with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gnx-office-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ReplaceCoordinator NewCoordinator()
    {
        var engine = new ReplaceEngine();
        // Same slots as BeginningViewModel; the media slot stays empty (media replace is not part of these jobs).
        return new ReplaceCoordinator(engine, new DocxReplacer(engine), new XlsxReplacer(engine),
            null, new PptxReplacer(engine));
    }

    /// <summary>
    /// This is the shared run for the simple cases: one file, one plain pattern that turns world
    /// into there, default options, and the test's cancellation token.
    /// </summary>
    private static Task<ReplaceResult> ReplaceWorld(string path) =>
        NewCoordinator().RunAsync([path],
            [new PatternEntry { Type = PatternType.Normal, Search = "world", Subst = "there" }],
            ReplaceOptions.Default, ct: TestContext.Current.CancellationToken);

    [Theory]
    [InlineData(".docx")]
    [InlineData(".xlsx")]
    [InlineData(".pptx")]
    public async Task Replaces_a_word_and_the_document_still_opens(string ext)
    {
        string path = Path.Combine(_dir, "doc" + ext);
        // Build writes Hello world as the only text of a minimal package of the extension's kind.
        Build(path, "Hello world");

        var file = Assert.Single((await ReplaceWorld(path)).FileResults);

        Assert.Null(file.ErrorMessage);
        Assert.True(file.Changed);
        Assert.Equal(1, file.ReplaceCount);
        // The document is read back from disk after the run, so this fails if the rewritten
        // package cannot be opened or its text is wrong.
        Assert.Equal("Hello there", OfficeTextExtractor.Extract(path, DocumentKindDetector.Detect(path, true)));
        Assert.Single(Directory.GetFiles(_dir)); // no temporary copy left behind
    }

    [Fact]
    public async Task Word_replacement_breaks_lines_reaches_text_boxes_and_matches_at_paragraph_end()
    {
        string path = Path.Combine(_dir, "box.docx");
        // The body paragraph holds Hello world and, in a second run, a VML text box whose own
        // paragraph holds world.
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            // The paragraph anchors a text box whose own paragraph also holds the word.
            var textBox = new W.Picture(new V.Shape(new V.TextBox(new W.TextBoxContent(
                new W.Paragraph(new W.Run(new W.Text("world")))))));
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text("Hello world")), new W.Run(textBox))));
        }

        // Patterns apply in order, so the second one, a regex anchored at $, sees the text as the
        // first one left it.
        var file = Assert.Single((await NewCoordinator().RunAsync([path],
            [new PatternEntry { Type = PatternType.Normal, Search = "world", Subst = "there\nfriend" },
             new PatternEntry { Type = PatternType.Regex, Search = "$", Subst = "!" }],
            ReplaceOptions.Default, ct: TestContext.Current.CancellationToken)).FileResults);

        Assert.Null(file.ErrorMessage);
        // There are four replacements: world in the body and in the text box gives 2, and $
        // matching once at the end of each of the two paragraphs gives 2 more. The \n inserted
        // inside a paragraph gets no !, so it is not treated as a paragraph end.
        Assert.Equal(4, file.ReplaceCount);
        Assert.Equal("Hello there\nfriend!\nthere\nfriend!", OfficeTextExtractor.Extract(path, DocumentKind.Docx));
        using var reopened = WordprocessingDocument.Open(path, false);
        // Each \n in the replacement becomes a Word break element, one per paragraph, so there are
        // two in total.
        Assert.Equal(2, reopened.MainDocumentPart!.Document!.Descendants<W.Break>().Count());
    }

    [Fact]
    public async Task Encrypted_document_is_refused_and_left_untouched()
    {
        // An encrypted OOXML file is an OLE compound file, not a zip.
        string path = Path.Combine(_dir, "secret.docx");
        // The compound-file signature is followed by the search word, so any text replacement
        // would change the bytes.
        byte[] bytes = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. "world"u8];
        File.WriteAllBytes(path, bytes);

        var file = Assert.Single((await ReplaceWorld(path)).FileResults);

        Assert.False(file.Changed);
        Assert.Contains("Word/Excel/PowerPoint", file.ErrorMessage);
        // A byte-for-byte comparison proves the refused file was not rewritten.
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task Broken_presentation_is_refused_and_left_untouched()
    {
        string path = Path.Combine(_dir, "broken.pptx");
        Build(path, "Hello world");
        // Update mode swaps presentation.xml for an unterminated root tag. The result is a
        // readable zip whose main part is not well-formed XML.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            zip.GetEntry("ppt/presentation.xml")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("ppt/presentation.xml").Open());
            w.Write("<p:presentation");
        }
        // These bytes are taken after the damage, so the check below compares against the broken
        // file and not the one Build wrote.
        byte[] before = File.ReadAllBytes(path);

        var file = Assert.Single((await ReplaceWorld(path)).FileResults);

        Assert.False(file.Changed);
        Assert.Contains("PowerPoint", file.ErrorMessage);
        Assert.Equal(before, File.ReadAllBytes(path));
        // The refused run also leaves no temporary copy behind.
        Assert.Single(Directory.GetFiles(_dir));
    }

    private static void Build(string path, string text)
    {
        // Creates a minimal package holding the text for .docx, .xlsx or .pptx, and any other
        // extension creates no file.
        switch (Path.GetExtension(path))
        {
            case ".docx":
                using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                {
                    doc.AddMainDocumentPart().Document =
                        new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
                }
                break;
            case ".xlsx":
                using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
                {
                    var wbPart = doc.AddWorkbookPart();
                    var wsPart = wbPart.AddNewPart<WorksheetPart>();
                    // The cell stores its text as an inline string, so the workbook needs no
                    // shared string part.
                    wsPart.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(new S.Cell
                    {
                        CellReference = "A1",
                        DataType = S.CellValues.InlineString,
                        InlineString = new S.InlineString(new S.Text(text)),
                    }) { RowIndex = 1 }));
                    // The sheet entry links to the worksheet through the relationship id of the
                    // worksheet's part.
                    wbPart.Workbook = new S.Workbook(new S.Sheets(new S.Sheet
                    {
                        Name = "Sheet1", SheetId = 1, Id = wbPart.GetIdOfPart(wsPart),
                    }));
                }
                break;
            case ".pptx":
                using (var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation))
                {
                    var presPart = doc.AddPresentationPart();
                    var slidePart = presPart.AddNewPart<SlidePart>();
                    // The shape tree begins with its own group properties and id 1, and the one
                    // shape, id 2, carries the text in a single run.
                    slidePart.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                        new P.NonVisualGroupShapeProperties(
                            new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                            new P.NonVisualGroupShapeDrawingProperties(),
                            new P.ApplicationNonVisualDrawingProperties()),
                        new P.GroupShapeProperties(),
                        new P.Shape(
                            new P.NonVisualShapeProperties(
                                new P.NonVisualDrawingProperties { Id = 2, Name = "Title" },
                                new P.NonVisualShapeDrawingProperties(),
                                new P.ApplicationNonVisualDrawingProperties()),
                            new P.ShapeProperties(),
                            new P.TextBody(new A.BodyProperties(), new A.ListStyle(),
                                new A.Paragraph(new A.Run(new A.RunProperties { Language = "en-US" }, new A.Text(text))))))));
                    // Slide ids start at 256 in the schema. Sizes are in EMUs, 9144000 by 6858000
                    // for the slide and the reverse for notes.
                    presPart.Presentation = new P.Presentation(
                        new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = presPart.GetIdOfPart(slidePart) }),
                        new P.SlideSize { Cx = 9144000, Cy = 6858000 },
                        new P.NotesSize { Cx = 6858000, Cy = 9144000 });
                }
                break;
        }
    }
}
