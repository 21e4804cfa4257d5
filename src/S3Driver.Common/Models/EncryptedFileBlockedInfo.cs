namespace S3Driver.Common.Models;

/// <summary>
/// An encrypted object opened on a drive that has no passphrase to read it.
/// </summary>
public sealed record EncryptedFileBlockedInfo(Guid DriveId, string DriveDisplayName, string Key, DateTime DetectedAtUtc);
