/*
 * Proxy for the drive's S3 client; credentials are set only when Username is non-empty.
 */
namespace S3Driver.Common.Models;

public sealed class ProxySettings
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}
