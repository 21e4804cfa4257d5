namespace S3Driver.Common.Encryption;

/// <summary>
/// An object is a client-side encryption envelope, and the drive has no passphrase to open it.
/// </summary>
public sealed class EncryptedContentBlockedException : Exception
{
    public EncryptedContentBlockedException(string key)
        : base($"'{key}' is encrypted and this drive has no passphrase.")
    {
    }
}
