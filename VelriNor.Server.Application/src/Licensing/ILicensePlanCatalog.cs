namespace VelriNor.Server.Application.Licensing;

/// <summary>The license plans on offer.</summary>
public interface ILicensePlanCatalog
{
    /// <summary>
    /// Returns the full plan list, with no tenant or license filter in the signature.
    /// </summary>
    Task<IReadOnlyList<LicensePlan>> GetAsync(CancellationToken ct = default);
}
