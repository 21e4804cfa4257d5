using System.Threading;

namespace S3Driver.Common.Usage;

/// <summary>
/// Thread-safe live counter for one drive's S3 operations. Designed to be
/// called from inside S3-layer wrappers (one wrapper per drive's client),
/// so attribution to the correct drive is automatic — the wrapper just
/// calls the meter associated with the client that's making the call.
///
/// Counters update atomically. Snapshots are diff-based: <see cref="DrainDelta"/>
/// returns what's accumulated since the last drain and resets to zero, so
/// the persistence layer can periodically merge deltas into historical totals
/// without losing operations that happened between snapshot and reset.
/// </summary>
public sealed class UsageMeter
{
    /// <summary>
    /// These fields are only read or written through Interlocked calls, which lets recording
    /// proceed without a lock.
    /// </summary>
    private long _getRequests;
    private long _putRequests;
    private long _listRequests;
    private long _deleteRequests;
    private long _headRequests;
    private long _bytesUploaded;
    private long _bytesDownloaded;

    public void RecordGet() => Interlocked.Increment(ref _getRequests);
    public void RecordPut(long bytes)
    {
        Interlocked.Increment(ref _putRequests);
        // Zero or negative byte counts still count as one request but add no bytes. Copy and
        // restore rely on this by passing 0.
        if (bytes > 0)
        {
            Interlocked.Add(ref _bytesUploaded, bytes);
        }
    }

    /// <summary>
    /// Adds PUT requests without counting bytes — used to record extra
    /// PUTs that <c>UploadAsync</c> emits internally and that we won't see
    /// at the per-call wrapper layer (e.g. each multipart part-upload gets
    /// its own PUT request that the SDK fires after we've already recorded
    /// the original PUT for the same logical write).
    /// </summary>
    public void RecordExtraPutRequests(int count)
    {
        // Zero or negative counts are ignored, so a caller can pass a computed part count minus
        // one without checking it first.
        if (count > 0)
        {
            Interlocked.Add(ref _putRequests, count);
        }
    }

    public void RecordList() => Interlocked.Increment(ref _listRequests);
    public void RecordDelete() => Interlocked.Increment(ref _deleteRequests);
    public void RecordHead() => Interlocked.Increment(ref _headRequests);

    /// <summary>
    /// Records bytes downloaded by a stream wrapper — call once per
    /// <c>Read</c> with the number of bytes that actually flowed through
    /// (which can be less than the requested count for partial reads).
    /// </summary>
    public void RecordDownloadBytes(long bytes)
    {
        // A Read that returns 0 at end of stream adds nothing.
        if (bytes > 0)
        {
            Interlocked.Add(ref _bytesDownloaded, bytes);
        }
    }

    /// <summary>
    /// Returns the operation counts accumulated since the last drain and
    /// resets the internal counters to zero. Safe under concurrent calls
    /// thanks to <c>Interlocked.Exchange</c>.
    /// </summary>
    public DriveUsageStats DrainDelta()
    {
        // Each counter is exchanged separately, not as one unit. A record that lands between two
        // exchanges goes either into this delta or into the next one, so it is never lost, though
        // a single snapshot may split one PUT from its bytes.
        return new DriveUsageStats
        {
            GetRequests = Interlocked.Exchange(ref _getRequests, 0),
            PutRequests = Interlocked.Exchange(ref _putRequests, 0),
            ListRequests = Interlocked.Exchange(ref _listRequests, 0),
            DeleteRequests = Interlocked.Exchange(ref _deleteRequests, 0),
            HeadRequests = Interlocked.Exchange(ref _headRequests, 0),
            BytesUploaded = Interlocked.Exchange(ref _bytesUploaded, 0),
            BytesDownloaded = Interlocked.Exchange(ref _bytesDownloaded, 0)
        };
    }
}
