/*
 * Shared expiry check and message: a license counts as expired only when its status is Expired,
 * regardless of remaining days.
 */
using S3Driver.Common.Licensing;
using S3Driver.SettingsApp.Localization;

namespace S3Driver.SettingsApp;

internal static class LicenseGate
{
    public static string ExpiredMessage => Strings.Get("LicenseExpiredMessage");

    public static bool IsExpired(ILicenseService licenseService) => IsExpired(licenseService.GetInfo());

    public static bool IsExpired(LicenseInfo info) => info.Status == LicenseStatus.Expired;
}
