namespace S3Driver.Common.S3;

/// <summary>
/// One entry of an S3 listing: either an object or a common prefix.
/// </summary>
public sealed class S3ObjectSummary
{
    /// <summary>
    /// For a prefix entry, this holds the common prefix and the remaining fields stay at their
    /// defaults.
    /// </summary>
    public required string Key { get; init; }
    public long Size { get; init; }
    public DateTime LastModified { get; init; }
    public bool IsPrefix { get; init; }
    /// <summary>
    /// This is null for prefixes, or when the listing returned no ETag.
    /// </summary>
    public string? ETag { get; init; }
}
