/*
 * A per-drive cache switch and a size in MB, default 1024.
 */
namespace S3Driver.Common.Models;

public sealed class DriveCacheSettings
{
    public bool Enabled { get; set; }
    public int MaxSizeMB { get; set; } = 1024;
}
