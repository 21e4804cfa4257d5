/*
 * Checks the file envelope and credential protection as a caller sees them. A payload encrypted
 * under a passphrase-derived key must decrypt again only with that key and only while unchanged.
 * Protected credential text must differ from the original and restore to it.
 */
using System.Security.Cryptography;
using System.Text;
using S3Driver.Common.Security;
using S3Driver.Crypto;

namespace S3Driver.Tests;

public class CryptoTests
{
    private static readonly byte[] Plain = Encoding.UTF8.GetBytes("quarterly figures");

    [Fact]
    public void Envelope_RoundTripsWithDerivedKey_AndRefusesWrongPassphraseOrChangedByte()
    {
        var salt = EncryptionKeyDerivation.GenerateSalt();
        var blob = FileEncryptor.Encrypt(Plain, EncryptionKeyDerivation.DeriveKey("right", salt), salt);

        Assert.True(FileEncryptor.IsEncrypted(blob));
        // The envelope adds a fixed number of bytes, so the 17-byte plaintext gives a blob of 17 +
        // Overhead bytes.
        Assert.Equal(Plain.Length + FileEncryptor.Overhead, blob.Length);
        var key = EncryptionKeyDerivation.DeriveKey("right", FileEncryptor.ExtractSalt(blob));
        Assert.Equal(Plain, FileEncryptor.Decrypt(blob, key));

        Assert.ThrowsAny<CryptographicException>(() =>
            FileEncryptor.Decrypt(blob, EncryptionKeyDerivation.DeriveKey("wrong", salt)));
        var tampered = (byte[])blob.Clone();
        // Flipping a single bit of the stored bytes must make decryption fail rather than return
        // altered text.
        tampered[FileEncryptor.Overhead] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => FileEncryptor.Decrypt(tampered, key));
    }

    [Fact]
    public void CredentialProtector_RoundTrips()
    {
        var protectedText = CredentialProtector.Protect("secret-key");
        Assert.NotEqual("secret-key", protectedText);
        Assert.Equal("secret-key", CredentialProtector.Unprotect(protectedText));
    }
}
