namespace VelriNor.Shared.Licensing;

/// <summary>
/// What every request to the licensing service carries for the anti-replay binding of its signed answer
/// (see <see cref="LicenseServiceProtocol.TryVerifyResponse(string, IReadOnlyList{string}, ILicenseServiceRequest, out LicenseCheckResponse?, out string?)" />).
/// </summary>
public interface ILicenseServiceRequest
{
    /// <summary>Fresh per request, from <see cref="LicenseServiceProtocol.NewNonce" />; the answer must echo it.</summary>
    string Nonce { get; }

    /// <summary>The asking installation; the answer must echo it.</summary>
    Guid InstallationId { get; }

    /// <summary>When the request was made; an answer checked more than <see cref="LicenseServiceProtocol.MaxResponseAge" /> before it is refused.</summary>
    DateTimeOffset RequestedAt { get; }
}
