namespace WelmeRo;

/// <summary>
/// Provides the VenueId value for outgoing proxy requests.
/// </summary>
public sealed class VenueIdProvider
{
    /// <summary>
    /// Set once and never changed, so one instance can serve concurrent requests.
    /// </summary>
    private readonly string mVenueId;

    /// <summary>
    /// Initializes a new <see cref="VenueIdProvider"/>.
    /// </summary>
    public VenueIdProvider(string pVenueId)
    {
        // Stored as given; null is not rejected here.
        mVenueId = pVenueId;
    }

    /// <summary>
    /// Returns the configured VenueId value.
    /// </summary>
    public string GetVenueId()
    {
        return mVenueId;
    }
}
