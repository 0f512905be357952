namespace VelriNor.Shared.Licensing;

/// <summary>
/// Why the service refused a request outright — the body of an HTTP error response.
/// </summary>
public sealed record LicenseServiceError
{
    /// <summary>
    /// Required, so a body without it fails to deserialize.
    /// </summary>
    public required string Error
    {
        get;
        init;
    }
}
