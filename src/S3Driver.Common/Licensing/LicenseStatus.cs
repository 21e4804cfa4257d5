/*
 * A license's state: Trial, or Active during a license or grace period, and Expired once that has
 * ended.
 */
namespace S3Driver.Common.Licensing;

public enum LicenseStatus
{
    Trial,
    Active,
    Expired
}
