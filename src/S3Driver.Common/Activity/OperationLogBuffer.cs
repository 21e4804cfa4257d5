namespace S3Driver.Common.Activity;

/// <summary>
/// In-memory queue of file operations shared by all drives, drained in batches by the periodic
/// license check that reports them.
/// </summary>
public sealed class OperationLogBuffer
{
    private readonly Queue<OperationEvent> _events = new();
    private readonly object _lock = new();

    public void Record(Guid driveId, OperationEventType type, string detail)
    {
        lock (_lock)
        {
            _events.Enqueue(new OperationEvent(driveId, type, detail, DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Removes and returns up to <paramref name="max"/> events, oldest first.
    /// </summary>
    public List<OperationEvent> DrainBatch(int max)
    {
        lock (_lock)
        {
            var batch = new List<OperationEvent>(Math.Min(max, _events.Count));
            while (batch.Count < max && _events.TryDequeue(out var next))
            {
                batch.Add(next);
            }
            return batch;
        }
    }
}
