using System.Text.Json;
using S3Driver.Common.Models;

namespace S3Driver.Common.Licensing;

public static class LicensePolicyEnforcer
{
    public static bool IsBucketAllowed(string bucketName, LicensePolicy policy) =>
        policy.AllowedBuckets.Count == 0 || policy.AllowedBuckets.Contains(bucketName, StringComparer.Ordinal);

    /// <summary>
    /// Returns the settings a mount should use under the policy, as a copy: the saved settings
    /// stay as they are. A bucket the policy does not allow cannot be mounted.
    /// </summary>
    public static DriveMountSettings ApplyPolicy(DriveMountSettings settings, LicensePolicy policy)
    {
        if (!IsBucketAllowed(settings.Connection.BucketName, policy))
        {
            throw new UnauthorizedAccessException(
                $"Bucket \"{settings.Connection.BucketName}\" is not allowed by the administrator's policy.");
        }

        var effective = JsonSerializer.Deserialize<DriveMountSettings>(JsonSerializer.Serialize(settings))!;
        effective.ReadOnly |= policy.ForceReadOnly;
        return effective;
    }
}
