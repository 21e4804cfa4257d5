// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only where
// Windows is not: it hands on to ASP.NET Core Data Protection with a key ring kept per user under
// LocalApplicationData, so Protect/Unprotect really round-trip. Not the Windows implementation.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(() => DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNor.", "S3Driver", "DataProtection-Keys"))));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => Protector(optionalEntropy, scope).Unprotect(encryptedData);

    // The entropy and scope become purposes, so data protected under other ones does not unprotect.
    private static IDataProtector Protector(byte[]? entropy, DataProtectionScope scope)
        => Provider.Value.CreateProtector("ProtectedData", scope.ToString(), Convert.ToBase64String(entropy ?? []));
}
