using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Resources;

namespace VelriNor.Shared.Licensing;

/// <summary>
/// The signed answer of the licensing service to a license check.
/// </summary>
public sealed record LicenseCheckResponse
{
    /// <summary>
    /// The license the asker checked, echoed so the client can correlate an answer with its request.
    /// </summary>
    public required Guid LicenseId
    {
        get;
        init;
    }

    /// <summary>
    /// The check outcome, one of <see cref="LicenseCheckStatuses.All" />.
    /// </summary>
    public required string Status
    {
        get;
        init;
    }

    /// <summary>
    /// The replacement certificate, required for the status that announces a replacement.
    /// </summary>
    public string? ReplacementLicense
    {
        get;
        init;
    }

    /// <summary>
    /// The certificate, required for the status that delivers one.
    /// </summary>
    public string? License
    {
        get;
        init;
    }

    /// <summary>
    /// The nonce of the request this response answers.
    /// </summary>
    public required string Nonce
    {
        get;
        init;
    }

    /// <summary>
    /// The installation id of the request this response answers.
    /// </summary>
    public required Guid InstallationId
    {
        get;
        init;
    }

    /// <summary>
    /// When the service answered.
    /// </summary>
    public required DateTimeOffset CheckedAt
    {
        get;
        init;
    }

    /// <summary>
    /// Fingerprint of the signing key, if advertised.
    /// </summary>
    public string? Kid
    {
        get;
        init;
    }

    /// <summary>
    /// Checks the response's own consistency; returns the reason it is invalid, or <see langword="null" /> when it is valid.
    /// </summary>
    public string? Validate()
    {
        // Kid is optional, but a present one must have the exact fingerprint form, so a free-form
        // name is refused here.
        if (Kid is not null && !LicenseKeyId.IsValid(Kid))
        {
            return StringTable.StringAt31();
        }

        // The status must be known before the status-specific rules below run.
        if (!LicenseCheckStatuses.All.Contains(Status))
        {
            return StringTable.StringAt89() + Status + StringTable.StringAt24();
        }

        // Each of these two statuses needs its certificate, and whitespace alone counts as
        // missing.
        if (Status == StringTable.StringAt87() && string.IsNullOrWhiteSpace(ReplacementLicense))
        {
            return StringTable.StringAt90();
        }

        if (Status == StringTable.StringAt88() && string.IsNullOrWhiteSpace(License))
        {
            return StringTable.StringAt91();
        }

        // Only presence is checked here; matching the request's nonce happens in
        // LicenseServiceProtocol.
        if (string.IsNullOrWhiteSpace(Nonce))
        {
            return StringTable.StringAt92();
        }

        // Guid.Empty counts as unset, because required only forces assignment and not a meaningful
        // value.
        if (LicenseId == Guid.Empty || InstallationId == Guid.Empty)
        {
            return StringTable.StringAt93();
        }

        // Null means valid; any string is the rejection reason.
        return null;
    }
}
