namespace S3Driver.Common.Io;

/// <summary>
/// Passes reads through a <see cref="SharedBandwidthLimiter"/>; everything else, length and
/// seeking included, goes straight to the inner stream. Disposes the inner stream unless
/// <c>leaveInnerOpen</c>.
/// </summary>
public sealed class ThrottledStream : Stream
{
    private readonly Stream _inner;
    private readonly SharedBandwidthLimiter _limiter;
    private readonly bool _leaveInnerOpen;

    public ThrottledStream(Stream inner, SharedBandwidthLimiter limiter, bool leaveInnerOpen = false)
    {
        _inner = inner;
        _limiter = limiter;
        _leaveInnerOpen = leaveInnerOpen;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Span and async reads of the Stream base end here too.
        int read = _inner.Read(buffer, offset, Math.Min(count, _limiter.MaxChunkBytes));
        _limiter.WaitFor(read);
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
    public override void Flush() => _inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    public override void SetLength(long value) => _inner.SetLength(value);

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveInnerOpen)
        {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
