namespace S3Driver.Common.Usage;

/// <summary>
/// A snapshot of the operation counts and byte totals a single drive has
/// performed since its usage counters were last reset. Plain data — the
/// live counter lives in <see cref="UsageMeter"/>; this is the value you
/// read from it.
/// </summary>
public sealed class DriveUsageStats
{
    /// <summary>
    /// Every counter starts at zero, so a new instance is a valid empty delta as well as a valid
    /// watermark.
    /// </summary>
    public long GetRequests { get; set; }
    public long PutRequests { get; set; }
    public long ListRequests { get; set; }
    public long DeleteRequests { get; set; }
    public long HeadRequests { get; set; }
    public long BytesUploaded { get; set; }
    public long BytesDownloaded { get; set; }
    /// <summary>
    /// This defaults to the moment of construction, so any code that reads the start of a period
    /// must set it explicitly.
    /// </summary>
    public DateTime SinceUtc { get; set; } = DateTime.UtcNow;
}
