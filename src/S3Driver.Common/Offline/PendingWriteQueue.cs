using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace S3Driver.Common.Offline;

/// <summary>
/// Writes of one drive that could not be uploaded, kept on disk under
/// %LOCALAPPDATA%\RenviNor.\S3Driver\PendingWrites\{driveId:N} (queue.json and one content file
/// per key) so that they survive a restart and are synced by a later retry. A key queued again
/// replaces its earlier content.
/// </summary>
public sealed class PendingWriteQueue
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _root;
    private readonly string _indexPath;
    private readonly object _lock = new();

    public PendingWriteQueue(Guid driveId, string? rootOverride = null)
    {
        _root = rootOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNor.", "S3Driver", "PendingWrites", driveId.ToString("N"));
        _indexPath = Path.Combine(_root, "queue.json");
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return LoadUnlocked().Count;
            }
        }
    }

    /// <summary>
    /// Copies the stream from its current position into the queue.
    /// </summary>
    public void Enqueue(string key, Stream content)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_root);
            var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16) + ".bin";
            var path = Path.Combine(_root, fileName);
            using (var file = File.Create(path + ".tmp"))
            {
                content.CopyTo(file);
            }
            File.Move(path + ".tmp", path, overwrite: true);

            var entries = LoadUnlocked();
            entries.RemoveAll(e => e.Key == key);
            entries.Add(new PendingWriteEntry { Key = key, FileName = fileName });
            SaveUnlocked(entries);
        }
    }

    /// <summary>
    /// Entries in the order they were queued.
    /// </summary>
    public List<PendingWriteEntry> GetAll()
    {
        lock (_lock)
        {
            return LoadUnlocked();
        }
    }

    public string GetLocalPath(PendingWriteEntry entry) => Path.Combine(_root, entry.FileName);

    public void Remove(string key)
    {
        lock (_lock)
        {
            var entries = LoadUnlocked();
            foreach (var entry in entries.Where(e => e.Key == key))
            {
                File.Delete(GetLocalPath(entry));
            }
            entries.RemoveAll(e => e.Key == key);
            SaveUnlocked(entries);
        }
    }

    /// <summary>
    /// Counts a failed sync attempt of the key.
    /// </summary>
    public void MarkAttempt(string key)
    {
        lock (_lock)
        {
            var entries = LoadUnlocked();
            foreach (var entry in entries.Where(e => e.Key == key))
            {
                entry.Attempts++;
            }
            SaveUnlocked(entries);
        }
    }

    private List<PendingWriteEntry> LoadUnlocked()
    {
        if (!File.Exists(_indexPath))
        {
            return new List<PendingWriteEntry>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<PendingWriteEntry>>(File.ReadAllText(_indexPath), JsonOptions)
                ?? new List<PendingWriteEntry>();
        }
        catch (JsonException)
        {
            return new List<PendingWriteEntry>();
        }
    }

    private void SaveUnlocked(List<PendingWriteEntry> entries)
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(_indexPath, JsonSerializer.Serialize(entries, JsonOptions));
    }
}
