using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace S3Driver.Common.Caching;

/// <summary>
/// Thread-safe in-memory map whose entries count as absent once they are older than the TTL.
/// </summary>
public sealed class TtlCache<TKey, TValue> where TKey : notnull
{
    private readonly TimeSpan _ttl;
    private readonly ConcurrentDictionary<TKey, (TValue Value, DateTime ExpiresAtUtc)> _entries = new();

    public TtlCache(TimeSpan ttl)
    {
        _ttl = ttl;
    }

    public bool TryGet(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
        if (_entries.TryGetValue(key, out var entry))
        {
            if (entry.ExpiresAtUtc > DateTime.UtcNow)
            {
                value = entry.Value;
                return true;
            }
            // Only this exact expired entry is dropped, not one set again meanwhile.
            _entries.TryRemove(new KeyValuePair<TKey, (TValue, DateTime)>(key, entry));
        }
        value = default;
        return false;
    }

    public void Set(TKey key, TValue value) => _entries[key] = (value, DateTime.UtcNow + _ttl);

    public void Invalidate(TKey key) => _entries.TryRemove(key, out _);
}
