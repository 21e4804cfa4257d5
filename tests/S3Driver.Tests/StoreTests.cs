/*
 * Round-trips the drive list and the app-wide settings through their JSON files, reading back each
 * time through a new store instance so the values come from disk. The drive test fills every
 * settings section and requires that no secret text appears in the file; the app test saves each
 * part separately and checks that none overwrites another.
 */
using S3Driver.Common.Configuration;
using S3Driver.Common.Models;

namespace S3Driver.Tests;

public class StoreTests
{
    [Fact]
    public void SettingsStore_RoundTripsADriveWithEverySectionSet_WithoutPlainSecretsInTheFile()
    {
        using var dir = new TempDir();
        // Every secret value contains the word "secret": the S3 secret key, the proxy password and
        // the client-encryption passphrase. This lets one DoesNotContain check cover all three.
        var drive = new DriveMountSettings
        {
            Id = Guid.NewGuid(), DisplayName = "Work", DriveLetter = 'S', ReadOnly = true, ShowAsFixedDisk = true, MountOnStartup = true,
            Connection = new S3ConnectionSettings
            {
                EndpointUrl = "minio.local:9000", BucketName = "b", AccessKey = "ak", SecretKey = "sk-secret", Region = "eu-west-1",
                SignatureVersion = SignatureVersion.V2, UseTls = false, StorageClass = S3StorageClassOption.IntelligentTiering,
                Encryption = new ServerSideEncryptionSettings { Mode = ServerSideEncryptionMode.SseKms, KmsKeyId = "kms-1" },
                Transfer = new TransferSettings { MultipartUploadEnabled = true, MultipartThresholdMB = 50, MaxConcurrentUploads = 3, VerifyMd5Integrity = true },
                Proxy = new ProxySettings { Enabled = true, Host = "proxy", Port = 3128, Username = "u", Password = "proxy-secret" }
            },
            Bandwidth = new BandwidthLimitSettings { UploadLimitKBps = 100, DownloadLimitKBps = 200 },
            Cache = new DriveCacheSettings { Enabled = true, MaxSizeMB = 64 },
            ClientEncryption = new ClientEncryptionSettings { Enabled = true, Passphrase = "pass-secret", SaltBase64 = "c2FsdA==", EscrowEnabled = true },
            Anomaly = new DriveAnomalySettings { Enabled = true, MaxOperationsPerWindow = 5, WindowSeconds = 10 }
        };

        new SettingsStore(dir.File("drives.json")).Save([drive]);
        var loaded = new SettingsStore(dir.File("drives.json")).Load().Single();

        var json = File.ReadAllText(dir.File("drives.json"));
        Assert.DoesNotContain("secret", json);
        // Saving must leave the caller's object untouched: its secret key is still plain text
        // after Save.
        Assert.Equal("sk-secret", drive.Connection.SecretKey);
        // Serializing both objects with default System.Text.Json compares every public property of
        // every section at once, secrets included. Any field that is lost, or that stays encoded
        // after load, fails the test.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(drive), System.Text.Json.JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void AppSettingsStore_SavingOnePartKeepsTheOthers()
    {
        using var dir = new TempDir();
        var store = new AppSettingsStore(dir.File("app-settings.json"));
        // Before anything is saved, the file does not exist yet, and the UI language reads as an
        // empty string.
        Assert.Equal("", store.LoadUiLanguage());

        store.SaveUiLanguage("en");
        store.SaveLogging(new LoggingSettings { LogFolder = "/logs", VerboseLogging = true, RetainedFileCountLimit = 3 });
        store.SaveLicenseServerUrl("http://127.0.0.1:1");
        store.SaveDepartment("Sales");
        store.SavePricing(new S3PricingSettings { PutRequestPricePer1000 = 1m });
        // Saving null for the department clears it, which the reread below checks with
        // Assert.Null.
        store.SaveDepartment(null);

        var reread = new AppSettingsStore(dir.File("app-settings.json"));
        Assert.Equal("en", reread.LoadUiLanguage());
        Assert.Equal(("/logs", true, 3), (reread.LoadLogging().LogFolder, reread.LoadLogging().VerboseLogging, reread.LoadLogging().RetainedFileCountLimit));
        Assert.Equal("http://127.0.0.1:1", reread.LoadLicenseServerUrl());
        Assert.Null(reread.LoadDepartment());
        Assert.Equal(1m, reread.LoadPricing().PutRequestPricePer1000);
    }
}
