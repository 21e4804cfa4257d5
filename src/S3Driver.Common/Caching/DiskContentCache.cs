using System.Security.Cryptography;
using System.Text;

namespace S3Driver.Common.Caching;

/// <summary>
/// Local copies of object contents, one file per key and validation token (an ETag, or size and
/// time), so a copy is only found again while the object is unchanged. The files themselves are
/// the index, so the cache survives a restart; a file's last write time records its last use,
/// and copies past the size limit are evicted least recently used first.
/// </summary>
public sealed class DiskContentCache
{
    private readonly string _root;
    private readonly long _maxBytes;
    private readonly object _lock = new();
    private long _hits;
    private long _misses;
    private long _bytesServed;

    public DiskContentCache(string root, long maxBytes)
    {
        _root = root;
        _maxBytes = maxBytes;
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// Path of the copy stored under this token, or null. Counts a hit with the copy's size, or a
    /// miss.
    /// </summary>
    public string? TryGet(string key, string validationToken)
    {
        lock (_lock)
        {
            var path = PathFor(key, validationToken);
            if (!File.Exists(path))
            {
                Interlocked.Increment(ref _misses);
                return null;
            }
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            Interlocked.Increment(ref _hits);
            Interlocked.Add(ref _bytesServed, new FileInfo(path).Length);
            return path;
        }
    }

    /// <summary>
    /// Stores the stream from its current position under this token, drops the key's copies
    /// under other tokens, evicts past the size limit and returns the copy's path. The stream may
    /// be one opened on a cached file itself.
    /// </summary>
    public string Put(string key, string validationToken, Stream content)
    {
        lock (_lock)
        {
            // The folder may have been cleared from the drive dialog while the drive is mounted.
            Directory.CreateDirectory(_root);
            var path = PathFor(key, validationToken);
            // Content read from this very file is already what the file holds.
            if (content is not FileStream { Name: var source } || Path.GetFullPath(source) != Path.GetFullPath(path))
            {
                var temp = path + ".tmp";
                using (var file = File.Create(temp))
                {
                    content.CopyTo(file);
                }
                File.Move(temp, path, overwrite: true);
            }
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);

            foreach (var stale in Directory.GetFiles(_root, Hash(key) + "-*").Where(p => p != path))
            {
                TryDelete(stale);
            }
            Evict(path);
            return path;
        }
    }

    public void Remove(string key)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_root);
            foreach (var path in Directory.GetFiles(_root, Hash(key) + "-*"))
            {
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// Hits, misses and bytes served since the last drain; the counters restart at zero.
    /// </summary>
    public CacheStatsDelta DrainStatsDelta() => new(
        Interlocked.Exchange(ref _hits, 0),
        Interlocked.Exchange(ref _misses, 0),
        Interlocked.Exchange(ref _bytesServed, 0));

    private void Evict(string keep)
    {
        var files = new DirectoryInfo(_root).GetFiles().Where(f => f.Extension != ".tmp").ToList();
        long total = files.Sum(f => f.Length);
        foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
        {
            if (total <= _maxBytes)
            {
                break;
            }
            if (file.FullName != keep && TryDelete(file.FullName))
            {
                total -= file.Length;
            }
        }
    }

    /// <summary>
    /// A copy still open by a file handle cannot be deleted on Windows; it stays until a later
    /// eviction or removal.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private string PathFor(string key, string validationToken) =>
        Path.Combine(_root, Hash(key) + "-" + Hash(validationToken));

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)), 0, 16);
}
