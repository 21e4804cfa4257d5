namespace S3Driver.Common.Models;

/// <summary>
/// Pauses the drive when more than MaxOperationsPerWindow destructive operations happen within
/// WindowSeconds.
/// </summary>
public sealed class DriveAnomalySettings
{
    public bool Enabled { get; set; }
    public int MaxOperationsPerWindow { get; set; } = 100;
    public int WindowSeconds { get; set; } = 60;
}
