namespace S3Driver.Common.Licensing;

/// <summary>
/// The license as the service sees it now. ExpiresAt is the end of the trial, the license or the
/// grace period, whichever applies.
/// </summary>
public sealed class LicenseInfo
{
    public LicenseStatus Status { get; init; }
    public int RemainingDays { get; init; }
    public bool IsGraceLicense { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public string? LicenseKey { get; init; }
}
