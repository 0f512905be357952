namespace VelriNor.Shared.Licensing;

/// <summary>
/// One entry of a verifying agent's configured trust set: a key's advertised name together with its public half. The
/// <see cref="KeyId" /> is always derived, never assigned — a name alone identifies nothing.
/// </summary>
public sealed record LicenseTrustedKey(string Name, string PublicKeySpki)
{
    /// <summary>
    /// This key's fingerprint — <see cref="LicenseKeyId.Of" /> over <see cref="PublicKeySpki" />.
    /// </summary>
    public string KeyId
    {
        // Computed once when the record is constructed, so invalid Base64 in PublicKeySpki throws
        // at creation.
        get;
    } = LicenseKeyId.Of(PublicKeySpki);
}
