namespace S3Driver.Common.Models;

/// <summary>
/// A burst of destructive operations that paused a drive.
/// </summary>
public sealed record AnomalyDetectedInfo(Guid DriveId, string DriveDisplayName, int OperationCount, DateTime DetectedAtUtc);
