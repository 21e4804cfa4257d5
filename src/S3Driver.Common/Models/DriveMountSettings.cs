namespace S3Driver.Common.Models;

/// <summary>
/// One configured drive, as saved in drives.json and handed to the mount manager.
/// </summary>
public sealed class DriveMountSettings
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public char DriveLetter { get; set; }
    public bool ReadOnly { get; set; }
    public bool ShowAsFixedDisk { get; set; }
    public bool MountOnStartup { get; set; }
    public S3ConnectionSettings Connection { get; set; } = new();
    public BandwidthLimitSettings Bandwidth { get; set; } = new();
    public DriveCacheSettings Cache { get; set; } = new();
    public ClientEncryptionSettings ClientEncryption { get; set; } = new();
    public DriveAnomalySettings Anomaly { get; set; } = new();
}
