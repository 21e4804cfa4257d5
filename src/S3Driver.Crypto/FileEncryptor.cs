using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace S3Driver.Crypto;

/// <summary>
/// AES-256-GCM file encryption and decryption with a 48-byte envelope overhead.
/// </summary>
/// <remarks>
/// Envelope layout (48 bytes overhead):
/// [4B magic "S3DE"][16B salt][12B GCM nonce][... ciphertext][16B GCM tag]
/// </remarks>
public static class FileEncryptor
{
    private static readonly byte[] Magic = "S3DE"u8.ToArray();
    private const int MagicSize = 4;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Total envelope overhead in bytes: magic + salt + nonce + tag = 48.
    /// </summary>
    public const int Overhead = MagicSize + SaltSize + NonceSize + TagSize;

    /// <summary>
    /// Returns true if the blob starts with the encryption magic bytes.
    /// </summary>
    public static bool IsEncrypted(byte[] blob)
    {
        // A blob shorter than 48 bytes is never reported as encrypted, even when it starts with
        // the magic.
        return blob.Length >= Overhead
            && blob.AsSpan(0, MagicSize).SequenceEqual(Magic);
    }

    /// <summary>
    /// Encrypts plaintext using AES-256-GCM and wraps it in the envelope format.
    /// </summary>
    /// <param name="plaintext">Raw file bytes to encrypt.</param>
    /// <param name="key">32-byte AES-256 key.</param>
    /// <param name="salt">16-byte salt used for key derivation (stored in envelope).</param>
    /// <returns>Encrypted envelope bytes.</returns>
    public static byte[] Encrypt(byte[] plaintext, byte[] key, byte[] salt)
    {
        if (salt.Length != SaltSize)
            throw new ArgumentException($"Salt must be exactly {SaltSize} bytes.", nameof(salt));

        // A fresh random nonce per call matters because the same passphrase and salt reproduce the
        // same key, and GCM must never reuse a nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        using var aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // GCM ciphertext is as long as the plaintext, so 1000 plaintext bytes give a 1048-byte
        // envelope.
        var result = new byte[Overhead + ciphertext.Length];
        Buffer.BlockCopy(Magic, 0, result, 0, MagicSize);
        Buffer.BlockCopy(salt, 0, result, MagicSize, SaltSize);
        Buffer.BlockCopy(nonce, 0, result, MagicSize + SaltSize, NonceSize);
        Buffer.BlockCopy(ciphertext, 0, result, MagicSize + SaltSize + NonceSize, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, result, MagicSize + SaltSize + NonceSize + ciphertext.Length, TagSize);

        return result;
    }

    /// <summary>
    /// Extracts the embedded salt from an encrypted envelope without decrypting.
    /// </summary>
    /// <param name="blob">Encrypted envelope.</param>
    /// <returns>The 16-byte salt value stored at bytes 4-19.</returns>
    public static byte[] ExtractSalt(byte[] blob)
    {
        if (blob.Length < Overhead)
            throw new CryptographicException("Encrypted blob is smaller than the minimum envelope overhead.");
        return blob[MagicSize..(MagicSize + SaltSize)];
    }

    /// <summary>
    /// Decrypts an AES-256-GCM envelope back to plaintext.
    /// </summary>
    /// <param name="blob">Encrypted envelope with magic header.</param>
    /// <param name="key">32-byte AES-256 key (derived from passphrase + embedded salt).</param>
    /// <returns>Decrypted plaintext bytes.</returns>
    public static byte[] Decrypt(byte[] blob, byte[] key)
    {
        if (blob.Length < Overhead)
            throw new CryptographicException("Encrypted blob is smaller than the minimum envelope overhead.");

        var nonce = blob[(MagicSize + SaltSize)..(MagicSize + SaltSize + NonceSize)];
        // Everything between the nonce and the trailing tag is ciphertext; a 48-byte blob yields
        // an empty plaintext.
        var ciphertext = blob[(MagicSize + SaltSize + NonceSize)..^TagSize];
        var tag = blob[^TagSize..];

        var plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, TagSize);
        // Throws CryptographicException if the key is wrong or any nonce, ciphertext or tag byte
        // changed; plaintext is returned only after the tag verifies.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);

        return plaintext;
    }
}
