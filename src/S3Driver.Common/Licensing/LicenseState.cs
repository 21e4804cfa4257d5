namespace S3Driver.Common.Licensing;

/// <summary>
/// What the license service keeps between runs, in app-settings.json, plus the flags that stop
/// the app from repeating its license warnings.
/// </summary>
public sealed class LicenseState
{
    /// <summary>
    /// The first run; the trial is counted from here.
    /// </summary>
    public DateTime? TrialStartedUtc { get; set; }
    /// <summary>
    /// The key the server last activated on this machine, and the expiry it gave.
    /// </summary>
    public string? LicenseKey { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    /// <summary>
    /// When the server was first found unreachable since it last confirmed the license.
    /// </summary>
    public DateTime? GraceStartedUtc { get; set; }
    public bool GraceModeWarningShown { get; set; }
    public DateTime? ExpiryWarningShownForExpiresAt { get; set; }
}
