using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// Raw vendor reply at the application boundary.
/// </summary>
/// <param name="Outcome">Transport result.</param>
/// <param name="Text">The vendor's lines.</param>
/// <param name="Error">Failure detail for unavailable/rejected outcomes.</param>
public sealed record VendorReply(VendorOutcome Outcome, string? Text, string? Error)
{
    /// <summary>No vendor configured, or the call did not reach a verdict.</summary>
    /// <param name="reason">Why the call could not be made.</param>
    /// <returns>An unavailable reply with no text and the reason as error.</returns>
    public static VendorReply Unavailable(string reason) =>
        new(VendorOutcome.Unavailable, Text: null, Error: reason);
}

/// <summary>
/// Persisted snapshot of the local licensing markers.
/// </summary>
/// <param name="InstallationId">The installation identifier.</param>
/// <param name="Fingerprint">Installation fingerprint.</param>
/// <param name="TrialStartedAt">When the built-in trial began.</param>
/// <param name="ClockHighWater">Newest wall-clock time observed.</param>
/// <param name="Mac">Message authentication code over the marker.</param>
public sealed record LocalLicensingMarker(
    System.Guid InstallationId,
    string Fingerprint,
    System.DateTimeOffset TrialStartedAt,
    System.DateTimeOffset ClockHighWater,
    string Mac);

/// <summary>
/// Thrown when the effective license is expired.
/// </summary>
public sealed class LicenseExpiredException : System.Exception
{
    /// <summary>Default message.</summary>
    public const string DefaultMessage = "License expired — apply a new license";

    /// <summary>Initializes a new instance of the <see cref="LicenseExpiredException"/> class.</summary>
    /// <param name="message">Log / response message text.</param>
    public LicenseExpiredException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when a license limit is exceeded.
/// </summary>
public sealed class LicenseLimitException : System.Exception
{
    /// <summary>Initializes a new instance of the <see cref="LicenseLimitException"/> class.</summary>
    /// <param name="message">Log / response message text.</param>
    public LicenseLimitException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when a license is rejected.
/// </summary>
public sealed class LicenseRejectedException : System.Exception
{
    /// <summary>Initializes a new instance of the <see cref="LicenseRejectedException"/> class.</summary>
    /// <param name="message">Log / response message text.</param>
    public LicenseRejectedException(string message) : base(message)
    {
    }
}
