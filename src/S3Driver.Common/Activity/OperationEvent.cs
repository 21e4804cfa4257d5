namespace S3Driver.Common.Activity;

/// <summary>
/// One file operation on a drive, as reported to the license server.
/// </summary>
public sealed record OperationEvent(Guid DriveId, OperationEventType Type, string Detail, DateTime OccurredAtUtc);
