namespace S3Driver.Common.Models;

/// <summary>
/// Where and how a drive reaches its bucket.
/// </summary>
public sealed class S3ConnectionSettings
{
    /// <summary>
    /// An endpoint without a scheme takes https or http from <see cref="UseTls"/>.
    /// </summary>
    public string EndpointUrl { get; set; } = string.Empty;
    public string BucketName { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    /// <summary>
    /// Null or empty means us-east-1.
    /// </summary>
    public string? Region { get; set; }
    public SignatureVersion SignatureVersion { get; set; }
    public bool UseTls { get; set; } = true;
    public S3StorageClassOption StorageClass { get; set; }
    public ServerSideEncryptionSettings Encryption { get; set; } = new();
    public TransferSettings Transfer { get; set; } = new();
    public ProxySettings? Proxy { get; set; }
}
