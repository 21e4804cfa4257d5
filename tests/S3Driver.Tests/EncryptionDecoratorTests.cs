using System.Text;
using S3Driver.Common.Encryption;
using S3Driver.Common.Models;
using S3Driver.Common.S3;
using S3Driver.Crypto;

namespace S3Driver.Tests;

public class EncryptionDecoratorTests
{
    private static async Task<byte[]> ReadAll(Stream stream)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    [Fact]
    public async Task Decorator_StoresEnvelopes_ReadsThemBack_AndBlocksWithoutAPassphrase()
    {
        using var s3 = new S3StorageClient(S3TestServer.NewBucket());
        var salt = EncryptionKeyDerivation.GenerateSalt();
        var settings = new ClientEncryptionSettings { Enabled = true, Passphrase = "pass", SaltBase64 = Convert.ToBase64String(salt) };
        var encrypting = new EncryptingS3StorageClient(s3, settings);
        var progress = new List<(string Key, long Sent, long Total)>();
        encrypting.UploadProgress += (key, sent, total) => progress.Add((key, sent, total));
        var plain = Encoding.UTF8.GetBytes("top secret plan");

        await encrypting.PutObjectAsync("plan.txt", new MemoryStream(plain));

        var stored = await ReadAll(await s3.GetObjectStreamAsync("plan.txt"));
        Assert.True(FileEncryptor.IsEncrypted(stored));
        Assert.Equal(salt, FileEncryptor.ExtractSalt(stored));
        Assert.Equal(plain, await ReadAll(await encrypting.GetObjectStreamAsync("plan.txt")));
        Assert.Equal(("plan.txt", (long)stored.Length, (long)stored.Length), progress.Last());

        var otherSalt = EncryptionKeyDerivation.GenerateSalt();
        await s3.PutObjectAsync("old.txt", new MemoryStream(
            FileEncryptor.Encrypt(plain, EncryptionKeyDerivation.DeriveKey("pass", otherSalt), otherSalt)));
        Assert.Equal(plain, await ReadAll(await encrypting.GetObjectStreamAsync("old.txt")));

        var noPassphrase = new EncryptingS3StorageClient(s3, new ClientEncryptionSettings());
        await Assert.ThrowsAsync<EncryptedContentBlockedException>(() => noPassphrase.GetObjectStreamAsync("plan.txt"));
        await noPassphrase.PutObjectAsync("plain.txt", new MemoryStream(plain));
        Assert.Equal(plain, await ReadAll(await s3.GetObjectStreamAsync("plain.txt")));
        Assert.Equal(plain, await ReadAll(await noPassphrase.GetObjectStreamAsync("plain.txt")));
    }
}
