namespace S3Driver.Common.Offline;

/// <summary>
/// A write that was queued offline, or that a later retry synced.
/// </summary>
public sealed record OfflineWriteInfo(string DriveDisplayName, string Key);
