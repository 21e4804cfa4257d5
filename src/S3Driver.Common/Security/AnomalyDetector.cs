namespace S3Driver.Common.Security;

/// <summary>
/// Sliding-window anomaly detector for suspicious S3 client activity
/// patterns. Records operation timestamps and counts how many have
/// happened within the last <see cref="_window"/>. When the count exceeds
/// <see cref="_maxOperations"/> the call to <see cref="RecordOperation"/>
/// returns true so the caller can log or alert.
///
/// Designed to be lightweight: an in-memory queue of DateTimes, no
/// external state, no AWS-side cost. Pruning happens on every record so
/// the memory footprint stays bounded by the operations in one window.
///
/// Use cases this is meant to flag:
///   - Bulk deletion (compromised credentials deleting many objects fast)
///   - Mass-list enumeration (recon against the bucket)
///   - Pathological read pattern (storage exfiltration)
///
/// What this DOES NOT do:
///   - Block requests. The detector is for diagnostics, not enforcement.
///   - Distinguish between drives. Each drive should have its own
///     detector instance so global thresholds don't punish legitimate
///     high-volume drives.
/// </summary>
public sealed class AnomalyDetector
{
    /// <summary>
    /// The comparison is strict, so with a threshold of 100 the 101st operation inside the window
    /// is the first to return true.
    /// </summary>
    private readonly int _maxOperations;
    private readonly TimeSpan _window;
    private readonly object _lock;
    private readonly Queue<DateTime> _recentOperations;

    /// <summary>
    /// <paramref name="maxOperationsPerWindow"/> is the threshold of
    /// operations allowed within <paramref name="window"/>.
    /// </summary>
    public AnomalyDetector(int maxOperationsPerWindow, TimeSpan window)
    {
        _maxOperations = maxOperationsPerWindow;
        _window = window;
        // A private lock object keeps outside code from locking on this instance.
        _lock = new object();
        _recentOperations = new Queue<DateTime>();
    }

    /// <summary>
    /// Records one operation and returns true if the rolling window count
    /// is above the threshold (i.e. an anomaly detected). Safe under
    /// concurrent calls — uses a lock around the queue mutation.
    /// </summary>
    public bool RecordOperation()
    {
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;
            // The new timestamp is enqueued before pruning, so it always counts toward the result.
            _recentOperations.Enqueue(now);

            // Drop timestamps that have aged out of the window.
            while (_recentOperations.Count > 0 && now - _recentOperations.Peek() > _window)
            {
                _recentOperations.Dequeue();
            }

            return _recentOperations.Count > _maxOperations;
        }
    }

    /// <summary>Current count in the rolling window — useful for diagnostics.</summary>
    public int CurrentCount
    {
        get
        {
            lock (_lock)
            {
                // This count can include aged-out entries, because pruning only runs inside
                // RecordOperation.
                return _recentOperations.Count;
            }
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _recentOperations.Clear();
        }
    }
}
