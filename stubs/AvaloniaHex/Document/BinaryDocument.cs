// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// the document interface the hex view reads and writes, its change notice, and a document over a memory block.

namespace AvaloniaHex.Document;

/// <summary>What a change did to a document.</summary>
public enum BinaryDocumentChangeType
{
    Modify,
    Insert,
    Remove,
}

/// <summary>Describes one change to a binary document: its kind and the bytes it touched.</summary>
public sealed class BinaryDocumentChange(BinaryDocumentChangeType type, BitRange affectedRange) : EventArgs
{
    public BinaryDocumentChangeType Type { get; } = type;

    public BitRange AffectedRange { get; } = affectedRange;
}

/// <summary>A sequence of bytes shown and edited by a hex view.</summary>
public interface IBinaryDocument : IDisposable
{
    event EventHandler<BinaryDocumentChange>? Changed;

    ulong Length { get; }

    bool IsReadOnly { get; }

    bool CanInsert { get; }

    bool CanRemove { get; }

    /// <summary>The parts of the document that can be read.</summary>
    IReadOnlyBitRangeUnion ValidRanges { get; }

    void ReadBytes(ulong offset, Span<byte> buffer);

    void WriteBytes(ulong offset, ReadOnlySpan<byte> buffer);

    void InsertBytes(ulong offset, ReadOnlySpan<byte> buffer);

    void RemoveBytes(ulong offset, ulong length);
}

/// <summary>
/// A document over a caller-owned memory block. Writes land in that block in place; its size is fixed, so bytes
/// can be overwritten but not inserted or removed.
/// </summary>
public sealed class MemoryBinaryDocument : IBinaryDocument
{
    private readonly Memory<byte> _memory;
    private bool _disposed;

    public MemoryBinaryDocument(Memory<byte> memory, bool isReadOnly)
    {
        _memory = memory;
        IsReadOnly = isReadOnly;
        ValidRanges = new BitRangeUnion([new BitRange(0, (ulong)memory.Length)]).AsReadOnly();
    }

    public event EventHandler<BinaryDocumentChange>? Changed;

    public ulong Length => (ulong)_memory.Length;

    public bool IsReadOnly { get; }

    public bool CanInsert => false;

    public bool CanRemove => false;

    public IReadOnlyBitRangeUnion ValidRanges { get; }

    public void ReadBytes(ulong offset, Span<byte> buffer)
    {
        CheckRange(offset, (ulong)buffer.Length);
        _memory.Span.Slice((int)offset, buffer.Length).CopyTo(buffer);
    }

    public void WriteBytes(ulong offset, ReadOnlySpan<byte> buffer)
    {
        if (IsReadOnly)
            throw new InvalidOperationException("Document is read-only.");
        CheckRange(offset, (ulong)buffer.Length);
        buffer.CopyTo(_memory.Span.Slice((int)offset));
        Changed?.Invoke(this, new BinaryDocumentChange(BinaryDocumentChangeType.Modify,
            new BitRange(offset, offset + (ulong)buffer.Length)));
    }

    public void InsertBytes(ulong offset, ReadOnlySpan<byte> buffer)
        => throw new NotSupportedException("A memory document has a fixed size; bytes cannot be inserted.");

    public void RemoveBytes(ulong offset, ulong length)
        => throw new NotSupportedException("A memory document has a fixed size; bytes cannot be removed.");

    public void Dispose()
    {
        // The memory belongs to the caller; disposing only ends this document's use of it.
        _disposed = true;
        Changed = null;
    }

    private void CheckRange(ulong offset, ulong count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (offset > Length || count > Length - offset)
            throw new ArgumentOutOfRangeException(nameof(offset), "The range lies outside the document.");
    }
}
