using GarbeNex.Core.Models;
using System.Collections.Generic;

namespace GarbeNex.Core.Engine
{
    public enum DocumentKind { Text, Docx, Xlsx, UnsupportedOffice, EncryptedOffice, Pptx, Pdf, UnreadableBinary }
    /// <summary>v6.2 per-document replacer. Text delegates to TextFileReplacer; .docx uses textual zip-entry replacement;
    /// .xlsx/encrypted offices are detected but not byte-replaced (no binary patterns ever match .docx raw bytes).</summary>
    public interface IDocumentReplacer
    {
        /// <summary>
        /// Text patterns and binary patterns arrive as separate lists so a reader can apply only
        /// the set that fits the detected document kind.
        /// </summary>
        FileReplaceResult Replace(string path, IReadOnlyList<PatternEntry> textPatterns, IReadOnlyList<PatternEntry> binaryPatterns, ReplaceOptions options);
    }
}
