/*
 * Wraps a stream so that a library which disposes what it is given cannot close the caller's
 * stream. Every member forwards to the inner stream, and disposing only flushes it.
 */
namespace GarbeNex.Core.Engine.Media.Containers;

/// <summary>
/// 内側のストリームへ処理をそのまま渡し、Dispose / Close では内側を閉じないラッパー。
/// ライブラリにストリームを渡しても呼び出し側が引き続き使えるようにする。
/// </summary>
internal sealed class NonClosingStream(Stream inner) : Stream
{
    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => inner.Length;

    public override long Position
    {
        get => inner.Position;
        set => inner.Position = value;
    }

    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => inner.Read(buffer);
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => inner.SetLength(value);
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override void Write(ReadOnlySpan<byte> buffer) => inner.Write(buffer);

    /// <summary>Flushes pending writes but leaves the inner stream open.</summary>
    protected override void Dispose(bool disposing)
    {
        // The flush happens only when the inner stream is writable, so a read-only inner stream is
        // never asked to flush. The inner stream is not disposed and stays usable afterwards,
        // including its Position.
        if (disposing && inner.CanWrite) inner.Flush();
        base.Dispose(disposing);
    }
}
