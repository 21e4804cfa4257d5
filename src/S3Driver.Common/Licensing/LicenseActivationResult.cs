/*
 * Outcomes of asking the license server to activate a key; a server error (status 500 or above)
 * counts as Unreachable.
 */
namespace S3Driver.Common.Licensing;

public enum LicenseActivationResult
{
    Success,
    InvalidKey,
    NoSeatsAvailable,
    Unreachable
}
