namespace VelriNor.Server.Application.Licensing;

using VelriNor.Shared.Licensing;

/// <summary>
/// The vendor's online licensing service, as the VelriNor server sees it.
/// </summary>
public interface ILicenseVendorClient
{
    /// <summary>
    /// Whether a Vendor Server endpoint is configured at all. <c>true</c> doesn't promise reachability.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>Re-checks a server's own entitlement.</summary>
    Task<VendorReply> CheckAsync(LicenseCheckRequest request, CancellationToken ct = default);

    /// <summary>
    /// Asks the vendor for a trial. The caller sees a rejection reason if the vendor refuses or
    /// is unreachable.
    /// </summary>
    Task<VendorReply> RequestTrialAsync(TrialRequest request, CancellationToken ct = default);

    /// <summary>
    /// Asks the vendor to activate this server with a license key. The caller sees the vendor's reason
    /// if it is not accepted.
    /// </summary>
    Task<VendorReply> ActivateAsync(ActivateRequest request, CancellationToken ct = default);
}
