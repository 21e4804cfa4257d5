namespace S3Driver.Common.Models;

public sealed class ServerSideEncryptionSettings
{
    public ServerSideEncryptionMode Mode { get; set; }
    public string? KmsKeyId { get; set; }
    /// <summary>
    /// The base64 AES-256 key sent with every request in SSE-C mode.
    /// </summary>
    public string? CustomerProvidedKeyBase64 { get; set; }
}
