/*
 * Creates read-only binary documents for the hex preview, either from a file or from a byte array.
 * Files of zero length, or whose length cannot be read, get an empty in-memory document; other
 * files are memory-mapped for reading.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using AvaloniaHex.Document;

namespace GarbeNex.App.Services
{
    /// <summary>
    /// AvaloniaHex の IBinaryDocument を生成するファクトリ。
    /// ファイルパス入力時は MemoryMappedFile 経由の ReadOnlyMemoryMappedBinaryDocument を使う。
    /// </summary>
    public static class BinaryPreviewDocumentFactory
    {
        public static IBinaryDocument OpenReadOnlyFile(string path)
        {
            long mapSize;
            // Any failure reading the length, such as a missing file, is treated as length 0 and
            // falls through to the empty document.
            try { mapSize = new FileInfo(path).Length; }
            catch { mapSize = 0; }
            // An empty file cannot be memory-mapped with a capacity of 0, so this case never
            // reaches CreateFromFile.
            if (mapSize == 0)
            {
                return new MemoryBinaryDocument(Array.Empty<byte>(), true);
            }
            // Capacity 0 maps the whole file at its current size, with read-only access.
            var mmf = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            try
            {
                // If the document constructor throws, the map is disposed below and the error is
                // passed on; on success it is not disposed here.
                return new ReadOnlyMemoryMappedBinaryDocument(mmf, (ulong)mapSize);
            }
            catch
            {
                mmf.Dispose();
                throw;
            }
        }

        public static IBinaryDocument FromBytes(byte[] bytes)
        {
            return new MemoryBinaryDocument(bytes, true);
        }
    }
}
