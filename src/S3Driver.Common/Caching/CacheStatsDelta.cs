/*
 * Bundles three long counters into an immutable value compared by value.
 */
namespace S3Driver.Common.Caching
{
    public readonly record struct CacheStatsDelta(
        long Hits,
        long Misses,
        long BytesServedFromCache);
}
