using System.Security.Cryptography;
using System.Text;

namespace WelmeRo;

/// <summary>
/// Decrypts a DPAPI-protected secret blob in the local machine scope and
/// returns the decoded UTF-8 text.
/// </summary>
public static class DpapiSecretProtector
{
    /// <summary>
    /// Returns the plain text encoded inside the DPAPI blob.
    /// </summary>
    public static string Unprotect(string pProtectedBase64)
    {
        // Input must be base64 of the raw DPAPI blob.
        byte[] lProtected = Convert.FromBase64String(pProtectedBase64);
        // LocalMachine scope means any account on this machine can decrypt the blob, while other
        // machines cannot; a blob made elsewhere throws.
        byte[] lPlain = ProtectedData.Unprotect(lProtected, optionalEntropy: null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(lPlain);
    }
}
