using System.Text.Json;

namespace S3Driver.Common.Sharing;

/// <summary>
/// One currently-active share link, tracked locally so the user can see
/// what's been shared and revoke it later. The local tracking list is
/// strictly our own bookkeeping — the real expiration is always
/// S3-enforced via the signed URL itself.
///
/// <see cref="IsDisabledLocally"/> marks a link the user has revoked.
/// We keep the row in local bookkeeping so the Manage Links dialog can
/// render it with a "Disabled" badge instead of just disappearing.
/// Legacy entries that predate this field deserialize as <c>false</c>.
/// </summary>
public sealed class ShareLinkEntry
{
    /// <summary>
    /// Callers normally leave this at its default. Remove and SetDisabled match only on this value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public required Guid DriveId { get; set; }
    public required string DriveDisplayName { get; set; }
    public required string Key { get; set; }
    public required string Url { get; set; }
    /// <summary>
    /// This is for display only. Expiry is enforced by the signed URL itself.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public bool IsDisabledLocally { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// JSON-backed persistence for locally-tracked share links. Stored under
/// %APPDATA%\GratiasLLC.\S3Driver\share-links.json.
///
/// All operations are serialized via an internal lock so concurrent
/// reads and writes don't clobber each other.
/// </summary>
public sealed class ShareLinkStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public ShareLinkStore(string? filePath = null)
    {
        // The default directory segment is the one passed here, not the one named in the class
        // summary.
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)!,
            "RenviNor.",
            "S3Driver",
            "share-links.json");
    }

    public List<ShareLinkEntry> LoadAll()
    {
        lock (_lock)
        {
            return LoadAllUnlocked();
        }
    }

    public void Add(ShareLinkEntry entry)
    {
        // Each mutation is a read, change and full rewrite under the lock, so two Adds cannot drop
        // each other's entries within one instance.
        lock (_lock)
        {
            var all = LoadAllUnlocked();
            // No duplicate check is done. Adding an entry with an existing Id yields two rows, and
            // Remove then deletes both.
            all.Add(entry);
            SaveUnlocked(all);
        }
    }

    public void Remove(Guid id)
    {
        lock (_lock)
        {
            var all = LoadAllUnlocked();
            // An unknown Id still rewrites the file unchanged.
            all.RemoveAll(e => e.Id == id);
            SaveUnlocked(all);
        }
    }

    /// <summary>
    /// Toggles the local <see cref="ShareLinkEntry.IsDisabledLocally"/>
    /// flag without removing the row, so the entry stays visible in
    /// Manage Links with a "Disabled" badge.
    /// </summary>
    public void SetDisabled(Guid id, bool disabled)
    {
        lock (_lock)
        {
            var all = LoadAllUnlocked();
            var entry = all.FirstOrDefault(e => e.Id == id);
            // An unknown Id is a silent no-op and does not touch the file.
            if (entry != null)
            {
                entry.IsDisabledLocally = disabled;
                SaveUnlocked(all);
            }
        }
    }

    private List<ShareLinkEntry> LoadAllUnlocked()
    {
        if (!File.Exists(_filePath))
        {
            return new List<ShareLinkEntry>();
        }

        try
        {
            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<List<ShareLinkEntry>>(json, JsonOptions)
                ?? new List<ShareLinkEntry>();
        }
        catch (JsonException)
        {
            return new List<ShareLinkEntry>();
        }
    }

    private void SaveUnlocked(List<ShareLinkEntry> all)
    {
        string? dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllText(_filePath, JsonSerializer.Serialize(all, JsonOptions));
    }
}
