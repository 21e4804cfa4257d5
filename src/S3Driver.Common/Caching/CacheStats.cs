namespace S3Driver.Common.Caching;

/// <summary>
/// Persisted content-cache totals of one drive.
/// </summary>
public sealed class CacheStats
{
    public long Hits { get; set; }
    public long Misses { get; set; }
    public long BytesServedFromCache { get; set; }

    /// <summary>
    /// Share of lookups served from the cache; 0 before any lookup.
    /// </summary>
    public double HitRatePercent => Hits + Misses == 0 ? 0 : Hits * 100.0 / (Hits + Misses);
}
