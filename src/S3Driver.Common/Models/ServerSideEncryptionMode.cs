namespace S3Driver.Common.Models;

/// <summary>
/// Member order matches the drive dialog's ComboBox items.
/// </summary>
public enum ServerSideEncryptionMode
{
    None,
    SseS3,
    SseKms,
    SseCustomerKey
}
