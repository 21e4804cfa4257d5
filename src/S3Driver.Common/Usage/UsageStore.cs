using System.Text.Json;

namespace S3Driver.Common.Usage;

/// <summary>
/// JSON-backed persistence for per-drive usage totals. Stores under
/// %APPDATA%\GratiasLLC.\S3Driver\usage.json.
///
/// Writes are immediate; the calling code is expected to throttle how
/// often it persists (continuous disk I/O on every S3 operation would
/// be wasteful). The typical pattern is a background timer that drains
/// meter deltas periodically and merges them via <see cref="MergeDelta"/>.
///
/// All operations are serialized via an internal lock so concurrent
/// merges from multiple drives don't clobber each other.
/// </summary>
public sealed class UsageStore
{
    /// <summary>
    /// These options are shared for both reading and writing. Their default case-sensitive property
    /// names match what Serialize writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public UsageStore(string? filePath = null)
    {
        // The default directory segment is the one passed here, not the one named in the class
        // summary.
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)!,
            "RenviNor.",
            "S3Driver",
            "usage.json");
    }

    /// <summary>
    /// Reads all per-drive usage totals. Returns an empty dictionary if the
    /// file is missing or not valid JSON; the in-memory meter continues
    /// accumulating from zero.
    /// </summary>
    public Dictionary<Guid, DriveUsageStats> LoadAll()
    {
        lock (_lock)
        {
            return LoadAllUnlocked();
        }
    }

    /// <summary>
    /// Adds a delta (e.g. the result of <see cref="UsageMeter.DrainDelta"/>)
    /// to the persisted total for one drive. Creates the entry if missing.
    /// </summary>
    public void MergeDelta(Guid driveId, DriveUsageStats delta)
    {
        // An empty delta returns before the lock is taken, so idle drains never read or rewrite
        // the file.
        if (delta.GetRequests == 0 && delta.PutRequests == 0 &&
            delta.ListRequests == 0 && delta.DeleteRequests == 0 &&
            delta.HeadRequests == 0 && delta.BytesUploaded == 0 &&
            delta.BytesDownloaded == 0)
        {
            return;
        }

        lock (_lock)
        {
            // Each merge reloads the file inside the lock, so writes between merges from other
            // code paths are picked up. Only this instance's lock serializes access.
            var all = LoadAllUnlocked();
            if (!all.TryGetValue(driveId, out DriveUsageStats? existing))
            {
                // A drive's first merge starts its period now, not at the time the delta began.
                existing = new DriveUsageStats { SinceUtc = DateTime.UtcNow };
                all[driveId] = existing;
            }

            existing.GetRequests += delta.GetRequests;
            existing.PutRequests += delta.PutRequests;
            existing.ListRequests += delta.ListRequests;
            existing.DeleteRequests += delta.DeleteRequests;
            existing.HeadRequests += delta.HeadRequests;
            existing.BytesUploaded += delta.BytesUploaded;
            existing.BytesDownloaded += delta.BytesDownloaded;

            // The whole file is rewritten on every non-empty merge.
            SaveUnlocked(all);
        }
    }

    /// <summary>
    /// Wipes the usage totals for one drive (e.g. user clicked "reset
    /// statistics") and re-stamps <see cref="DriveUsageStats.SinceUtc"/>
    /// to now.
    /// </summary>
    public void Reset(Guid driveId)
    {
        lock (_lock)
        {
            var all = LoadAllUnlocked();
            // This replaces the entry even if the drive was absent, so Reset also creates it.
            all[driveId] = new DriveUsageStats { SinceUtc = DateTime.UtcNow };
            SaveUnlocked(all);
        }
    }

    private Dictionary<Guid, DriveUsageStats> LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new Dictionary<Guid, DriveUsageStats>();
        }

        // If the file is corrupt, it is treated as empty, and the next save overwrites every
        // drive's totals with that empty state.
        try
        {
            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<Dictionary<Guid, DriveUsageStats>>(json, JsonOptions)
                ?? new Dictionary<Guid, DriveUsageStats>();
        }
        catch (JsonException)
        {
            return new Dictionary<Guid, DriveUsageStats>();
        }
    }

    private void SaveUnlocked(Dictionary<Guid, DriveUsageStats> all)
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(_filePath, JsonSerializer.Serialize(all, JsonOptions));
    }
}
