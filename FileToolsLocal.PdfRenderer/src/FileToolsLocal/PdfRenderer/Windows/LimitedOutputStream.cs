namespace FileToolsLocal.PdfRenderer.Windows;

/// <summary>
/// Wraps an output stream and fails once a write would take it past the allowed number of bytes.
/// Reads and seeks pass through, since image encoders may seek back in what they wrote. The write
/// that would pass the limit, and every one after it, is refused and the failure is thrown when the
/// stream is disposed: thrown inside an image encoder's native write callback it would not reach the
/// caller everywhere (under libgdiplus it ends the process). Disposing it disposes the inner stream.
/// </summary>
public sealed class LimitedOutputStream : Stream
{
    private readonly Stream _inner;
    private readonly long _maximumBytes;
    private bool _exceeded;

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
        if (_exceeded || _inner.Position + buffer.Length > _maximumBytes)
        {
            _exceeded = true;
            return;
        }
        _inner.Write(buffer);
    }

    public override void SetLength(long value)
    {
        if (value > _maximumBytes)
            _exceeded = true;
        else
            _inner.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void Flush() => _inner.Flush();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing)
            return;
        _inner.Dispose();
        if (_exceeded)
            throw new InvalidOperationException("Rendered PDF pages exceed the output size limit of " + _maximumBytes.ToString() + " bytes. Lower the OCR resolution or split the source document.");
    }
}
