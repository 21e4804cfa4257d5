namespace S3Driver.Common.S3;

/// <summary>
/// One version of an S3 object, as returned by a version listing.
/// </summary>
public sealed class S3ObjectVersionSummary
{
    public required string VersionId { get; init; }
    public long Size { get; init; }
    public DateTime LastModified { get; init; }
    public bool IsLatest { get; init; }
}
