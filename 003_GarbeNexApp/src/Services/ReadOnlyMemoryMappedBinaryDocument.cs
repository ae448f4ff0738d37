/*
 * Exposes a memory-mapped file to the hex editor as a fixed-length, read-only byte source. The
 * constructor opens one read view over the whole mapping, and ReadBytes copies through it; every
 * mutating call throws, and Flush does nothing. The document owns both the mapping and the view
 * and releases them together in Dispose.
 */
using System;
using System.IO.MemoryMappedFiles;
using AvaloniaHex.Document;

namespace GarbeNex.App.Services;

// Read-only hex document backed by a memory-mapped file.
internal sealed class ReadOnlyMemoryMappedBinaryDocument : IBinaryDocument
{
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _accessor;

    public ReadOnlyMemoryMappedBinaryDocument(MemoryMappedFile file, ulong length)
    {
        _file = file;
        // A size of 0 maps the view from offset 0 to the end of the mapping.
        _accessor = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        Length = length;
        ValidRanges = new BitRangeUnion([new BitRange(0, Length)]).AsReadOnly();
    }

    public event EventHandler<BinaryDocumentChange>? Changed;

    public ulong Length { get; }

    public bool IsReadOnly => true;

    public bool CanInsert => false;

    public bool CanRemove => false;

    public IReadOnlyBitRangeUnion ValidRanges { get; }

    public void ReadBytes(ulong offset, Span<byte> buffer)
    {
        if (buffer.Length == 0)
            return;

        // Reads go through a temporary array because the accessor's ReadArray takes arrays, not
        // spans.
        var bytes = new byte[buffer.Length];
        _accessor.ReadArray((long)offset, bytes, 0, bytes.Length);
        bytes.CopyTo(buffer);
    }

    public void WriteBytes(ulong offset, ReadOnlySpan<byte> buffer)
        => throw new InvalidOperationException("Document is read-only.");

    public void InsertBytes(ulong offset, ReadOnlySpan<byte> buffer)
        => throw new InvalidOperationException("Document is read-only.");

    public void RemoveBytes(ulong offset, ulong length)
        => throw new InvalidOperationException("Document is read-only.");

    public void Flush()
    {
    }

    public void Dispose()
    {
        _accessor.Dispose();
        _file.Dispose();
    }
}
