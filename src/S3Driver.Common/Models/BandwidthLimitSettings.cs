namespace S3Driver.Common.Models;

/// <summary>
/// Per-drive limits in KB per second; 0 means unlimited.
/// </summary>
public sealed class BandwidthLimitSettings
{
    public int UploadLimitKBps { get; set; }
    public int DownloadLimitKBps { get; set; }
}
