namespace S3Driver.Common.Licensing;

/// <summary>
/// The administrator's policy, fetched from the license server and cached. The default allows
/// every bucket and forces nothing.
/// </summary>
public sealed class LicensePolicy
{
    /// <summary>
    /// Empty allows every bucket.
    /// </summary>
    public List<string> AllowedBuckets { get; set; } = new();
    public bool ForceReadOnly { get; set; }
    public string? PurchaseUrl { get; set; }
}
