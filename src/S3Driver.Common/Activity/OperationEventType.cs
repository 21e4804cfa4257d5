/*
 * Kinds of file operation that an OperationEvent records for the license server's activity report.
 */
namespace S3Driver.Common.Activity;

public enum OperationEventType
{
    FileUploaded,
    FileDownloaded,
    FileDeleted,
    DirectoryDeleted,
    FileRenamed
}
