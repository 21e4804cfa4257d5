namespace S3Driver.Common.Licensing;

/// <summary>
/// Whether the machine-wide key saved for image deployment matches the key in use.
/// </summary>
public enum ImageDeploymentKeyState
{
    Missing,
    Stale,
    LocalSeat
}
