/*
 * Turns a .docx, .xlsx or .pptx file into plain text. Each format is first checked by
 * OfficeZipGuard, then opened read-only from a file stream. The text is joined with fixed
 * separators: Word paragraphs with "\n"; Excel sheets with "\n\n", rows with "\n" and cells with
 * "\t"; PowerPoint slides with "\n\n" and paragraphs with "\n". A missing main part, or a
 * presentation that fails to parse, becomes an InvalidDataException with a localized "unreadable"
 * message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using GarbeNex.Core.Localization;
using W = DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;

namespace GarbeNex.Core.Engine.Office
{
    public static class OfficeTextExtractor
    {
        private static string UnreadableMessage()
        {
            return UiLocaleHelper.Pick(
                "ファイルが壊れているか、拡張子と中身が違うため読み取れませんでした。",
                "This file could not be read: it may be corrupted, or its contents may not match its extension.");
        }

        /// <summary>
        /// Unknown kinds yield an empty string rather than an exception.
        /// </summary>
        public static string Extract(string path, DocumentKind kind)
        {
            return kind switch
            {
                DocumentKind.Docx => ExtractDocx(path),
                DocumentKind.Xlsx => ExtractXlsx(path),
                DocumentKind.Pptx => ExtractPptx(path),
                _ => string.Empty
            };
        }

        public static string ExtractDocx(string path)
        {
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            using (FileStream fileStream = File.OpenRead(path))
            using (WordprocessingDocument doc = WordprocessingDocument.Open(fileStream, false))
            {
                // A package with no main document part, or no body, is treated as unreadable
                // instead of returning empty text.
                Body body = (doc.MainDocumentPart ?? throw new InvalidDataException(UnreadableMessage())).Document?.Body
                    ?? throw new InvalidDataException(UnreadableMessage());
                StringBuilder builder = new StringBuilder();
                bool first = true;
                // Descendants finds paragraphs at every depth, including ones nested in tables or
                // other containers, so each one is visited on its own.
                foreach (Paragraph p in body.Descendants<Paragraph>())
                {
                    if (!first)
                    {
                        builder.Append('\n');
                    }
                    first = false;
                    foreach (Run r in p.Descendants<Run>())
                    {
                        // A run under a nested paragraph is also a descendant of the outer one; it
                        // is skipped here and emitted only when its closest paragraph is visited,
                        // which stops text from appearing twice.
                        if (!ReferenceEquals(r.Ancestors<Paragraph>().FirstOrDefault(), p))
                        {
                            continue;
                        }
                        // Only text, tab, break and carriage-return children produce output; a
                        // break becomes "\n" inside the paragraph, alongside the separator added
                        // between paragraphs.
                        foreach (OpenXmlElement child in r.ChildElements)
                        {
                            if (child is W.Text text)
                            {
                                builder.Append(text.Text);
                                continue;
                            }
                            if (child is TabChar)
                            {
                                builder.Append('\t');
                                continue;
                            }
                            if (child is Break || child is CarriageReturn)
                            {
                                builder.Append('\n');
                            }
                        }
                    }
                }
                return builder.ToString();
            }
        }

        public static string ExtractXlsx(string path)
        {
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            using (FileStream fileStream = File.OpenRead(path))
            using (XLWorkbook workbook = new XLWorkbook(fileStream))
            {
                StringBuilder builder = new StringBuilder();
                bool firstSheet = true;
                foreach (IXLWorksheet worksheet in workbook.Worksheets)
                {
                    if (!firstSheet)
                    {
                        builder.Append("\n\n");
                    }
                    firstSheet = false;
                    bool firstRow = true;
                    // Only rows with content in use are visited, so blank rows leave no empty
                    // lines between used ones.
                    foreach (IXLRow row in worksheet.RowsUsed(XLCellsUsedOptions.AllContents))
                    {
                        if (!firstRow)
                        {
                            builder.Append('\n');
                        }
                        firstRow = false;
                        bool firstCell = true;
                        // Only used cells are joined, so gaps are not kept: A1="x" and C1="y" give
                        // "x\ty", not "x\t\ty".
                        foreach (IXLCell cell in row.CellsUsed())
                        {
                            if (!firstCell)
                            {
                                builder.Append('\t');
                            }
                            firstCell = false;
                            builder.Append(cell.GetString());
                        }
                    }
                }
                return builder.ToString();
            }
        }

        public static string ExtractPptx(string path)
        {
            OfficeZipGuard.ThrowIfDecompressionBomb(path);
            using (FileStream fileStream = File.OpenRead(path))
            using (PresentationDocument doc = PresentationDocument.Open(fileStream, false))
            {
                PresentationPart presentationPart = doc.PresentationPart ?? throw new InvalidDataException(UnreadableMessage());
                try
                {
                    // Reading the property forces the presentation part to be parsed; any parse
                    // error except cancellation is turned into the unreadable-file error.
                    _ = presentationPart.Presentation;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new InvalidDataException(UnreadableMessage(), ex);
                }
                StringBuilder builder = new StringBuilder();
                bool firstSlide = true;
                foreach (SlidePart slidePart in presentationPart.SlideParts)
                {
                    // The separator is added before the null check, so a slide without content
                    // still adds "\n\n" and keeps slide boundaries.
                    if (!firstSlide)
                    {
                        builder.Append("\n\n");
                    }
                    firstSlide = false;
                    P.Slide? slide = slidePart.Slide;
                    if (slide == null)
                    {
                        continue;
                    }
                    bool firstParagraph = true;
                    // Collects paragraphs from every shape and table on the slide in document
                    // order, each separated by "\n".
                    foreach (A.Paragraph p in slide.Descendants<A.Paragraph>())
                    {
                        if (!firstParagraph)
                        {
                            builder.Append('\n');
                        }
                        firstParagraph = false;
                        // Only direct children are read: a run's text, a line break as "\n", and a
                        // field's first text child.
                        foreach (OpenXmlElement child in p.ChildElements)
                        {
                            if (child is A.Run run)
                            {
                                A.Text? text = run.Text;
                                if (text != null)
                                {
                                    builder.Append(text.Text);
                                }
                                continue;
                            }
                            if (child is A.Break)
                            {
                                builder.Append('\n');
                                continue;
                            }
                            if (child is A.Field field)
                            {
                                A.Text? text = field.GetFirstChild<A.Text>();
                                if (text != null)
                                {
                                    builder.Append(text.Text);
                                }
                            }
                        }
                    }
                }
                return builder.ToString();
            }
        }
    }
}
