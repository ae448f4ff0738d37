// Replacement for the AvaloniaHex package (not served by any registry here), written from GarbeNex's callers:
// byte positions, byte ranges and sets of ranges used by the hex documents and the hex view.

using System.Collections;

namespace AvaloniaHex.Document;

/// <summary>A position in a binary document. This replacement addresses whole bytes.</summary>
public readonly record struct BitLocation(ulong ByteIndex);

/// <summary>A half-open range of bytes [Start, End).</summary>
public readonly record struct BitRange
{
    public BitRange(ulong start, ulong end)
    {
        if (end < start)
            throw new ArgumentOutOfRangeException(nameof(end), "The end of a range lies before its start.");
        Start = new BitLocation(start);
        End = new BitLocation(end);
    }

    public BitLocation Start { get; }

    public BitLocation End { get; }

    public ulong ByteLength => End.ByteIndex - Start.ByteIndex;

    public bool IsEmpty => ByteLength == 0;

    public bool Contains(BitLocation location)
        => location.ByteIndex >= Start.ByteIndex && location.ByteIndex < End.ByteIndex;

    public bool Contains(BitRange other)
        => other.Start.ByteIndex >= Start.ByteIndex && other.End.ByteIndex <= End.ByteIndex;
}

/// <summary>A read-only view of a set of byte ranges.</summary>
public interface IReadOnlyBitRangeUnion : IReadOnlyCollection<BitRange>
{
    bool Contains(BitLocation location);

    bool IsSuperSetOf(BitRange range);
}

/// <summary>A set of byte ranges kept sorted, with touching or overlapping ranges merged.</summary>
public sealed class BitRangeUnion : IReadOnlyBitRangeUnion
{
    private readonly List<BitRange> _ranges = [];

    public BitRangeUnion(IEnumerable<BitRange> ranges)
    {
        foreach (var range in ranges)
            Add(range);
    }

    public int Count => _ranges.Count;

    public void Add(BitRange range)
    {
        if (range.IsEmpty)
            return;

        ulong start = range.Start.ByteIndex;
        ulong end = range.End.ByteIndex;
        int i = 0;
        while (i < _ranges.Count && _ranges[i].End.ByteIndex < start)
            i++;
        // Every range from i on that touches [start, end) is folded into the new one.
        while (i < _ranges.Count && _ranges[i].Start.ByteIndex <= end)
        {
            start = Math.Min(start, _ranges[i].Start.ByteIndex);
            end = Math.Max(end, _ranges[i].End.ByteIndex);
            _ranges.RemoveAt(i);
        }
        _ranges.Insert(i, new BitRange(start, end));
    }

    public bool Contains(BitLocation location) => FindEnclosing(location.ByteIndex) is { } r && r.Contains(location);

    public bool IsSuperSetOf(BitRange range)
        => range.IsEmpty || (FindEnclosing(range.Start.ByteIndex) is { } r && r.Contains(range));

    public IReadOnlyBitRangeUnion AsReadOnly() => new ReadOnlyView(this);

    public IEnumerator<BitRange> GetEnumerator() => _ranges.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private BitRange? FindEnclosing(ulong index)
    {
        int lo = 0, hi = _ranges.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            var r = _ranges[mid];
            if (index < r.Start.ByteIndex) hi = mid - 1;
            else if (index >= r.End.ByteIndex) lo = mid + 1;
            else return r;
        }
        return null;
    }

    private sealed class ReadOnlyView(BitRangeUnion owner) : IReadOnlyBitRangeUnion
    {
        public int Count => owner.Count;

        public bool Contains(BitLocation location) => owner.Contains(location);

        public bool IsSuperSetOf(BitRange range) => owner.IsSuperSetOf(range);

        public IEnumerator<BitRange> GetEnumerator() => owner.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
