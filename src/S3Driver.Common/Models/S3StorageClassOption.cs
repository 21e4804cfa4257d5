namespace S3Driver.Common.Models;

/// <summary>
/// Storage class of uploads. Member order matches the drive dialog's ComboBox items.
/// </summary>
public enum S3StorageClassOption
{
    Standard,
    StandardInfrequentAccess,
    OneZoneInfrequentAccess,
    IntelligentTiering
}
