// Stand-in for Windows DPAPI (stubs/), compiled into the test build only: Linux has no DPAPI, so
// ASP.NET Core Data Protection protects the bytes instead.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create("PhoenixUltra3");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.CreateProtector(scope.ToString()).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.CreateProtector(scope.ToString()).Unprotect(encryptedData);
}
