/*
 * Checks that EncryptingS3StorageClient, wrapped around a plain S3StorageClient, can read an
 * envelope written under a salt other than the one in its settings.
 */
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
    public async Task Decorator_ReadsAnEnvelopeMadeUnderAnotherSalt_WithTheSamePassphrase()
    {
        using var s3 = new S3StorageClient(S3TestServer.NewBucket());
        var settings = new ClientEncryptionSettings
        {
            Enabled = true, Passphrase = "pass", SaltBase64 = Convert.ToBase64String(EncryptionKeyDerivation.GenerateSalt())
        };
        var encrypting = new EncryptingS3StorageClient(s3, settings);
        var plain = Encoding.UTF8.GetBytes("top secret plan");

        var otherSalt = EncryptionKeyDerivation.GenerateSalt();
        // The object is written through the raw client with a different salt. Decrypting it on
        // read therefore cannot rely on the salt held in the settings, and only the passphrase
        // matches.
        await s3.PutObjectAsync("old.txt", new MemoryStream(
            FileEncryptor.Encrypt(plain, EncryptionKeyDerivation.DeriveKey("pass", otherSalt), otherSalt)));
        Assert.Equal(plain, await ReadAll(await encrypting.GetObjectStreamAsync("old.txt")));
    }
}
