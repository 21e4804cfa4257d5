using System.Security.Cryptography;
using System.Text.Json;
using S3Driver.Common.Models;
using S3Driver.Common.Security;

namespace S3Driver.Common.Configuration;

/// <summary>
/// JSON-backed list of configured drives, stored under
/// %APPDATA%\RenviNor.\S3Driver\drives.json. The secret key, the proxy password and the
/// encryption passphrase are written through <see cref="CredentialProtector"/>, so the file never
/// holds them in plain text.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _lock = new();

    public SettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenviNor.",
            "S3Driver",
            "drives.json");
    }

    /// <summary>
    /// A missing or corrupt file gives an empty list. A credential that cannot be unprotected, for
    /// example one written by another Windows user, comes back empty and must be entered again.
    /// </summary>
    public List<DriveMountSettings> Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_filePath))
            {
                return new List<DriveMountSettings>();
            }

            List<DriveMountSettings> drives;
            try
            {
                drives = JsonSerializer.Deserialize<List<DriveMountSettings>>(File.ReadAllText(_filePath), JsonOptions)
                    ?? new List<DriveMountSettings>();
            }
            catch (JsonException)
            {
                return new List<DriveMountSettings>();
            }

            foreach (var drive in drives)
            {
                TransformCredentials(drive, Unprotect);
            }
            return drives;
        }
    }

    /// <summary>
    /// Overwrites the file with exactly the given drives. The caller's objects keep their plain
    /// values; only the written copy is protected.
    /// </summary>
    public void Save(List<DriveMountSettings> drives)
    {
        lock (_lock)
        {
            var copy = JsonSerializer.Deserialize<List<DriveMountSettings>>(
                JsonSerializer.Serialize(drives, JsonOptions), JsonOptions)!;
            foreach (var drive in copy)
            {
                TransformCredentials(drive, CredentialProtector.Protect);
            }

            string? dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_filePath, JsonSerializer.Serialize(copy, JsonOptions));
        }
    }

    private static void TransformCredentials(DriveMountSettings drive, Func<string, string> transform)
    {
        // Empty values stay empty, so a drive without a secret does not gain one.
        string? Apply(string? value) => string.IsNullOrEmpty(value) ? value : transform(value);

        drive.Connection.SecretKey = Apply(drive.Connection.SecretKey) ?? string.Empty;
        drive.ClientEncryption.Passphrase = Apply(drive.ClientEncryption.Passphrase);
        if (drive.Connection.Proxy is { } proxy)
        {
            proxy.Password = Apply(proxy.Password);
        }
    }

    private static string Unprotect(string protectedText)
    {
        try
        {
            return CredentialProtector.Unprotect(protectedText);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
