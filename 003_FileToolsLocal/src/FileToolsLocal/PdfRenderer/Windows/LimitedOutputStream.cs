namespace FileToolsLocal.PdfRenderer.Windows;

/// <summary>
/// Wraps an output stream and fails once a write would take it past the allowed number of bytes.
/// Reads and seeks pass through, since image encoders may seek back in what they wrote. Disposing it
/// disposes the inner stream.
/// </summary>
public sealed class LimitedOutputStream : Stream
{
    private readonly Stream _inner;
    private readonly long _maximumBytes;

    public LimitedOutputStream(Stream inner, long maximumBytes)
    {
        _inner = inner;
        _maximumBytes = maximumBytes;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;

    public override long Position
    {
        get => _inner.Position;
        set => _inner.Position = value;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        EnsureWithinLimit(_inner.Position + buffer.Length);
        _inner.Write(buffer);
    }

    public override void SetLength(long value)
    {
        EnsureWithinLimit(value);
        _inner.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void Flush() => _inner.Flush();

    private void EnsureWithinLimit(long length)
    {
        if (length > _maximumBytes)
            throw new InvalidOperationException("Rendered PDF pages exceed the output size limit of " + _maximumBytes.ToString() + " bytes. Lower the OCR resolution or split the source document.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }
}
