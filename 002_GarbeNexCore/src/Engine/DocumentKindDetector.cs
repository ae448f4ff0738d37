/*
 * Classifies a file by extension and, for .docx, .xlsx and .pptx, also by its first eight bytes. A
 * ZIP local header keeps the Office kind, the OLE compound file signature means EncryptedOffice,
 * other content falls back to Text, and a file that cannot be opened is UnreadableBinary.
 * IsForcedBinary marks those last two kinds so they can be kept out of text reading.
 */
namespace GarbeNex.Core.Engine;

/// <summary>v7.13.0: 拡張子と先頭バイトの 2 段判定。</summary>
/// <remarks>
/// 拡張子だけでは「OLE CFB 外装の暗号化 OOXML」と「改名したフォルダ」を回復不能に誤扱いするため、
/// 拡張子が OOXML 系の場合にのみ先頭 8 バイトを読む（race-safety のため <see cref="FileShare.ReadWrite"/> で開く）。
/// </remarks>
public static class DocumentKindDetector
{
    /// <summary>
    /// Extensions are compared ignoring case, and with verifyZipSignature false no file is opened.
    /// Macro-enabled extensions are UnsupportedOffice with no content check, and any other or
    /// missing extension, .doc included, is Text.
    /// </summary>
    public static DocumentKind Detect(string path, bool verifyZipSignature = true)
    {
        string ext = Path.GetExtension(path);
        if (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase))
            return verifyZipSignature ? ClassifyOfficeByContent(path, DocumentKind.Docx) : DocumentKind.Docx;
        if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            return verifyZipSignature ? ClassifyOfficeByContent(path, DocumentKind.Xlsx) : DocumentKind.Xlsx;
        if (ext.Equals(".pptx", StringComparison.OrdinalIgnoreCase))
            return verifyZipSignature ? ClassifyOfficeByContent(path, DocumentKind.Pptx) : DocumentKind.Pptx;
        if (ext.Equals(".docm", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".pptm", StringComparison.OrdinalIgnoreCase))
            return DocumentKind.UnsupportedOffice;
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return DocumentKind.Pdf;
        return DocumentKind.Text;
    }

    private static DocumentKind ClassifyOfficeByContent(string path, DocumentKind zipKind)
    {
        // Eight bytes hold the longer signature; a shorter file yields a smaller len, which fails
        // the length test of each check.
        Span<byte> head = stackalloc byte[8];
        int len = ReadSignature(path, head);
        if (len < 0) return DocumentKind.UnreadableBinary;   // open 失敗（ロック・消失など）
        if (HasZipLocalHeader(head, len)) return zipKind;
        if (HasCompoundFileHeader(head, len)) return DocumentKind.EncryptedOffice;
        // ZIP でも CFB でもない（改名したテキストなど）。
        return DocumentKind.Text;
    }

    /// <summary>バイナリ種別（テキスト読み込み経路に入れると破損する種別）。</summary>
    public static bool IsForcedBinary(DocumentKind kind)
        => kind is DocumentKind.EncryptedOffice or DocumentKind.UnreadableBinary;

    /// <summary>
    /// CFB マジックを持つか（拡張子非依存）。暗号化 OOXML と旧 .doc/.xls/.ppt の区別に使う。
    /// 呼び出し側が「想定外の拡張子」と組み合わせて判定する。
    /// </summary>
    public static bool IsEncryptedOfficeContainer(string path)
    {
        Span<byte> head = stackalloc byte[8];
        int len = ReadSignature(path, head);
        return HasCompoundFileHeader(head, len);
    }

    /// <summary>先頭バイトを読む。戻り値は読めたバイト数（失敗時 -1）。</summary>
    private static int ReadSignature(string path, Span<byte> buffer)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite);
            // With throwOnEndOfStream false, a file shorter than the buffer returns its real
            // length instead of throwing. Any open or read failure returns -1, which both header
            // checks treat as no match.
            return fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        }
        catch
        {
            return -1;
        }
    }

    private static bool HasZipLocalHeader(ReadOnlySpan<byte> head, int len)
        => len >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04;

    private static bool HasCompoundFileHeader(ReadOnlySpan<byte> head, int len)
        => len >= 8 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0
                    && head[4] == 0xA1 && head[5] == 0xB1 && head[6] == 0x1A && head[7] == 0xE1;
}
