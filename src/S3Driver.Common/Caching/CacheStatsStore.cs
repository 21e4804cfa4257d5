using System.Text.Json;

namespace S3Driver.Common.Caching;

/// <summary>
/// JSON-backed per-drive content-cache totals, stored under
/// %LOCALAPPDATA%\RenviNor.\S3Driver\cache-stats.json next to the caches they describe.
/// The mount manager merges each drive's drained deltas; the drive dialog reads them back.
/// </summary>
public sealed class CacheStatsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public CacheStatsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNor.",
            "S3Driver",
            "cache-stats.json");
    }

    public Dictionary<Guid, CacheStats> LoadAll()
    {
        lock (_lock)
        {
            return LoadAllUnlocked();
        }
    }

    /// <summary>
    /// Adds a drained delta to one drive's totals, creating the entry if missing. An empty delta
    /// leaves the file untouched.
    /// </summary>
    public void MergeDelta(Guid driveId, CacheStatsDelta delta)
    {
        if (delta == default)
        {
            return;
        }

        lock (_lock)
        {
            var all = LoadAllUnlocked();
            if (!all.TryGetValue(driveId, out CacheStats? existing))
            {
                existing = new CacheStats();
                all[driveId] = existing;
            }

            existing.Hits += delta.Hits;
            existing.Misses += delta.Misses;
            existing.BytesServedFromCache += delta.BytesServedFromCache;

            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_filePath, JsonSerializer.Serialize(all, JsonOptions));
        }
    }

    private Dictionary<Guid, CacheStats> LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new Dictionary<Guid, CacheStats>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<Guid, CacheStats>>(File.ReadAllText(_filePath), JsonOptions)
                ?? new Dictionary<Guid, CacheStats>();
        }
        catch (JsonException)
        {
            return new Dictionary<Guid, CacheStats>();
        }
    }
}
