using System.Security.Cryptography;
using System.Text;

namespace WelmeRo;

/// <summary>
/// HMAC-SHA256 signer for the venue access token. Signature covers
/// "{VenueId}\n{Timestamp}" using the raw venue key bytes.
/// </summary>
public static class VenueSignature
{
    /// <summary>
    /// Returns the base64-encoded HMAC-SHA256 over the (venue, timestamp) pair.
    /// </summary>
    public static string Sign(byte[] pVenueKey, string pVenueId, string pTimestamp)
    {
        // The newline separator keeps venue "ab" with timestamp "1" distinct from venue "a" with
        // timestamp "b1".
        byte[] lMessage = Encoding.UTF8.GetBytes(pVenueId + "\n" + pTimestamp);
        byte[] lHash = HMACSHA256.HashData(pVenueKey, lMessage);
        // A SHA-256 HMAC is 32 bytes, so the result is always 44 base64 characters.
        return Convert.ToBase64String(lHash);
    }
}
