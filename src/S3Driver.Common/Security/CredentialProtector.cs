/*
 * Encrypts credential strings with Windows DPAPI under the current user's key, adding fixed extra
 * entropy, and carries the ciphertext as Base64 text that Unprotect reverses.
 */
using System.Security.Cryptography;
using System.Text;

namespace S3Driver.Common.Security;

public static class CredentialProtector
{
    /// <summary>
    /// Protect and Unprotect must share this entropy, so changing it makes every stored value
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("S3Driver.CredentialProtector.v1");

    public static string Protect(string plainText)
    {
        byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public static string Unprotect(string protectedText)
    {
        byte[] bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }
}
