namespace S3Driver.Common.Licensing;

public interface ILicenseService
{
    LicenseInfo GetInfo();

    ImageDeploymentKeyState ImageDeploymentKey { get; }

    /// <summary>
    /// Empty when no purchase page is known.
    /// </summary>
    string PurchaseUrl { get; }

    LicenseActivationResult Activate(string licenseKey);

    /// <summary>
    /// Releases the seat of a one-seat license from the machine holding it.
    /// </summary>
    ReclaimSeatOutcome ReclaimSingleSeat(string licenseKey);

    /// <summary>
    /// Removes the license from this machine; true when the server confirmed the release.
    /// </summary>
    bool Deactivate();
}
