using FileInfo = Fsp.Interop.FileInfo;

namespace S3Driver.DriveEngine;

/// <summary>
/// One open handle of the drive: the key it names, its metadata as last reported to Windows,
/// and, once read or written, its content in memory or in a local file.
/// </summary>
internal sealed class S3FileDesc
{
    public required string Key { get; set; }
    public bool IsDirectory { get; init; }
    /// <summary>
    /// A field, so the file system can fill it in place by reference.
    /// </summary>
    public FileInfo Info;
    public Stream? ContentStream { get; set; }
    public bool Materialized { get; set; }
    /// <summary>
    /// Content changed since it was last uploaded; Cleanup uploads it.
    /// </summary>
    public bool Dirty { get; set; }
    /// <summary>
    /// The object's ETag when it was opened, or after this handle's own upload, for conflict
    /// detection.
    /// </summary>
    public string? OpenETag { get; set; }
    public object SyncRoot { get; } = new();
    public string? LocalCachePath { get; set; }
    /// <summary>
    /// False when the local file is the content cache's copy, which stays behind for the cache.
    /// </summary>
    public bool OwnsLocalCacheFile { get; set; }

    /// <summary>
    /// Closes the content so a later read materializes it again; a local file that belongs to
    /// this handle is deleted.
    /// </summary>
    public void ReleaseContentStream()
    {
        ContentStream?.Dispose();
        ContentStream = null;
        Materialized = false;
        if (OwnsLocalCacheFile && LocalCachePath is not null)
        {
            File.Delete(LocalCachePath);
        }
        LocalCachePath = null;
        OwnsLocalCacheFile = false;
    }
}
