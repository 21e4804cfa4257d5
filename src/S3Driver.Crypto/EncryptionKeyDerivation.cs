using System.Security.Cryptography;
using System.Text;

namespace S3Driver.Crypto;

/// <summary>
/// Derives symmetric encryption keys from user passphrases using PBKDF2-HMAC-SHA256.
/// </summary>
public static class EncryptionKeyDerivation
{
    /// <summary>
    /// Changing Iterations or KeySizeBytes changes every derived key, so envelopes written before
    /// the change no longer decrypt with the same passphrase.
    /// </summary>
    private const int Iterations = 210_000;
    private const int KeySizeBytes = 32; // AES-256

    /// <summary>
    /// Derives a 256-bit key from a passphrase and salt.
    /// </summary>
    public static byte[] DeriveKey(string passphrase, byte[] salt)
    {
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase),
            salt,
            Iterations,
            HashAlgorithmName.SHA256,
            KeySizeBytes);
    }

    /// <summary>
    /// Generates a cryptographically random 16-byte salt for key derivation.
    /// </summary>
    public static byte[] GenerateSalt()
    {
        // Sixteen bytes matches the envelope's salt slot; FileEncryptor.Encrypt rejects any other
        // length.
        return RandomNumberGenerator.GetBytes(16);
    }
}
