/*
 * Checks an Office zip package before it is parsed by summing the compressed and uncompressed
 * sizes of its entries. It throws OfficeDecompressionBombException when the total exceeds 128 MiB
 * or the ratio exceeds 200. A file that cannot be opened as a zip is passed on to the real parser,
 * which reports the error.
 */
using System.IO;
using System.IO.Compression;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Office
{
    public sealed class OfficeDecompressionBombException : System.Exception
    {
        public OfficeDecompressionBombException(string message) : base(message)
        {
        }
    }

    public static class OfficeZipGuard
    {
        private const long MaxUncompressedBytes = 128L * 1024 * 1024;
        /// <summary>
        /// The ratio is compared with integer division, so 200.9 truncates to 200 and passes.
        /// </summary>
        private const long MaxCompressionRatio = 200L;

        public static void ThrowIfDecompressionBomb(string path)
        {
            long total = 0;
            long totalCompressed = 0;
            try
            {
                using ZipArchive archive = ZipFile.OpenRead(path);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    total += entry.Length;
                    totalCompressed += entry.CompressedLength;
                }
            }
            catch (System.Exception ex) when (ex is InvalidDataException or IOException or System.UnauthorizedAccessException)
            {
                return; // OpenXML/ClosedXML carry the detailed handling
            }

            // The compressed total must be above zero to avoid dividing by zero. Example: 100 KiB
            // compressed expanding to 30 MiB gives 30720 / 100 = 307, which throws even though the
            // 128 MiB cap is not reached.
            if (total > MaxUncompressedBytes || (totalCompressed > 0 && total / totalCompressed > MaxCompressionRatio))
            {
                long mb = MaxUncompressedBytes / (1024 * 1024);
                throw new OfficeDecompressionBombException(UiLocaleHelper.Pick(
                    $"解凍後のサイズが大きすぎるため開けません（上限: 展開後 {mb}MB／圧縮率 {MaxCompressionRatio}倍）",
                    $"Cannot open: the decompressed size is too large (limit: {mb} MB uncompressed / {MaxCompressionRatio}x ratio)."));
            }
        }
    }
}
