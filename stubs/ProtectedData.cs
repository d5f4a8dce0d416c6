// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist off
// Windows. It holds no machine key: the "protected" blob is the plain bytes, returned as they are.
// src/WelmeRo.csproj compiles it only when not building on Windows; on Windows the real package is used.
namespace System.Security.Cryptography;

/// <summary>
/// Scope of a DPAPI blob; the stand-in ignores it.
/// </summary>
internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

/// <summary>
/// Stand-in for DPAPI's decryption.
/// </summary>
internal static class ProtectedData
{
    /// <summary>
    /// Returns the blob unchanged, since the stand-in never encrypts.
    /// </summary>
    public static byte[] Unprotect(byte[] pEncryptedData, byte[] optionalEntropy, DataProtectionScope pScope)
    {
        return pEncryptedData;
    }
}
