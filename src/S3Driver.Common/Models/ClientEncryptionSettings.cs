namespace S3Driver.Common.Models;

/// <summary>
/// Client-side encryption of a drive's content. The salt is made once and kept, so the same
/// passphrase keeps deriving the same key.
/// </summary>
public sealed class ClientEncryptionSettings
{
    public bool Enabled { get; set; }
    public string? Passphrase { get; set; }
    public string? SaltBase64 { get; set; }
    public bool EscrowEnabled { get; set; }
}
