namespace S3Driver.Common.Models;

public sealed class TransferSettings
{
    public bool TransferAccelerationEnabled { get; set; }
    public bool VerifyMd5Integrity { get; set; }
    /// <summary>
    /// Same-region EC2 traffic is not billed for transfer out, so the cost estimate skips it.
    /// </summary>
    public bool SameRegionEc2Enabled { get; set; }
    public bool MultipartUploadEnabled { get; set; }
    public int MultipartThresholdMB { get; set; } = 100;
    public int MaxConcurrentUploads { get; set; } = 4;
    public int MaxConcurrentDownloads { get; set; } = 4;
}
