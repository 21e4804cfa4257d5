namespace S3Driver.Common.Offline;

/// <summary>
/// One write kept while the bucket could not be reached; its content is a file in the queue's
/// folder.
/// </summary>
public sealed class PendingWriteEntry
{
    public required string Key { get; set; }
    public required string FileName { get; set; }
    public int Attempts { get; set; }
}
