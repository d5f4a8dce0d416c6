namespace WelmeRo;

/// <summary>
/// Settings of the "Proxy" section: where the proxy listens, the venue it signs for and the
/// header names it writes.
/// </summary>
public sealed class ProxyOptions
{
    /// <summary>
    /// IP address to listen on, parsed with <see cref="System.Net.IPAddress.Parse(string)"/>.
    /// </summary>
    public string ListenAddress { get; set; }

    /// <summary>
    /// Port to listen on.
    /// </summary>
    public int ListenPort { get; set; }

    /// <summary>
    /// Venue id sent and signed with every forwarded request.
    /// </summary>
    public string VenueId { get; set; }

    /// <summary>
    /// Name of the header that carries the signature.
    /// </summary>
    public string ApiKeyHeaderName { get; set; }

    /// <summary>
    /// Name of the header that carries the venue id.
    /// </summary>
    public string VenueIdHeaderName { get; set; }

    /// <summary>
    /// Name of the header that carries the Unix-seconds timestamp.
    /// </summary>
    public string TimestampHeaderName { get; set; }

    /// <summary>
    /// Base64 of the LocalMachine DPAPI blob whose plain text is the base64 venue key.
    /// </summary>
    public string ProtectedVenueKey { get; set; }

    /// <summary>
    /// Returns the venue key text (base64) decrypted from <see cref="ProtectedVenueKey"/>.
    /// </summary>
    public string ResolveVenueKey()
    {
        return DpapiSecretProtector.Unprotect(ProtectedVenueKey);
    }
}
