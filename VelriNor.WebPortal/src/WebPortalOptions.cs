namespace VelriNor.WebPortal;

/// <summary>Options for the embedded web portal, bound from the host's configuration.</summary>
public sealed class WebPortalOptions
{
    /// <summary>Address of the server the portal talks to. Defaults to the local host.</summary>
    public string ServerAddress { get; set; } = "https://localhost:5295";

    /// <summary>How long a portal session lives in the browser cookie.</summary>
    public TimeSpan SessionLifetime { get; set; } = TimeSpan.FromHours(8);

    /// <summary>
    /// The pin of the certificate the server presents (the host knows it), so the portal's own
    /// channel to <see cref="ServerAddress"/> trusts it; without it every call is refused as untrusted.
    /// </summary>
    public string? ServerCertificatePin { get; set; }
}
