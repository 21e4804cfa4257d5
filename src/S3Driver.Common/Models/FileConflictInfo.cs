namespace S3Driver.Common.Models;

/// <summary>
/// A save that found the object changed since it was opened, and was kept under ConflictKey.
/// </summary>
public sealed record FileConflictInfo(string DriveDisplayName, string OriginalKey, string ConflictKey, DateTime DetectedAtUtc);
