namespace S3Driver.Common.Licensing;

/// <summary>
/// Result of taking a one-seat license back from the machine that holds it.
/// </summary>
public sealed record ReclaimSeatOutcome(bool Success, string? ReleasedMachineName);
