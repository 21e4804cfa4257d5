namespace S3Driver.Common.Models;

/// <summary>
/// Member order matches the drive dialog's ComboBox items.
/// </summary>
public enum SignatureVersion
{
    V4,
    V2
}
