namespace S3Driver.Common.Io;

/// <summary>
/// A rate limit shared by all streams of one drive and direction: each chunk books the next
/// free slot of time at the limit, and its reader waits until that slot has passed.
/// </summary>
public sealed class SharedBandwidthLimiter
{
    private readonly long _bytesPerSecond;
    private readonly object _lock = new();
    private DateTime _nextFreeUtc = DateTime.MinValue;

    /// <summary>
    /// <paramref name="limitKBps"/> of 0 or less means unlimited.
    /// </summary>
    public SharedBandwidthLimiter(int limitKBps)
    {
        _bytesPerSecond = limitKBps * 1024L;
    }

    /// <summary>
    /// The largest chunk one read should take, a quarter second's worth, so that streams sharing
    /// the limit take turns.
    /// </summary>
    public int MaxChunkBytes => _bytesPerSecond <= 0 ? int.MaxValue : (int)Math.Max(1024, _bytesPerSecond / 4);

    public void WaitFor(int bytes)
    {
        if (_bytesPerSecond <= 0 || bytes <= 0)
        {
            return;
        }

        TimeSpan wait;
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var start = _nextFreeUtc > now ? _nextFreeUtc : now;
            _nextFreeUtc = start + TimeSpan.FromSeconds((double)bytes / _bytesPerSecond);
            wait = _nextFreeUtc - now;
        }
        Thread.Sleep(wait);
    }
}
