using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>S12 — Pure license-application rules: does a verified document, bound to this installation, unlock the product (requirements §11.5.5, §11.6, §13).</summary>
public static class LicenseRules
{
    /// <summary>True unless the state was tampered with, the clock was rolled back, the license is revoked, or the license or trial no longer applies; an absent license (trial still in effect) is operational.</summary>
    public static bool IsOperational(LicenseInputs? inputs, LicensingOptions options, DateTimeOffset now)
    {
        // Null inputs return false instead of throwing.
        if (inputs is null || inputs.TamperDetected || inputs.ClockRollbackDetected)
        {
            return false;
        }
        var doc = inputs.Document;
        var licenseId = doc?.LicenseId ?? inputs.State.TrialLicenseId;
        if (inputs.State.RevokedLicenseId is { } revokedId && licenseId == revokedId)
        {
            return false;
        }
        if (doc is null)
        {
            // Strict less-than: at exactly start + TrialDays the trial is no longer operational,
            // the same instant LicenseEvaluator reports it Expired.
            return now < inputs.State.TrialStartedAt + TimeSpan.FromDays(Math.Max(0, options.TrialDays));
        }
        // A document with no InstallationId works on any installation; a non-perpetual document
        // without ExpiresAt is not operational here.
        return doc.Product == "velrinor"
            && (doc.InstallationId is not { } bound || bound == inputs.State.InstallationId)
            && (doc.Type == "perpetual" || doc.ExpiresAt is { } expiry && now < expiry);
    }

    /// <summary>Why <paramref name="doc"/> can't unlock this installation, or <c>null</c> when it can (verification and revocation are checked separately).</summary>
    public static string? CheckApplicable(LicenseDocument doc, Guid installationId, DateTimeOffset now)
    {
        if (doc.Product != "velrinor")
        {
            return $"This license is for another product ({doc.Product}).";
        }
        if (doc.InstallationId is { } bound && bound != installationId)
        {
            return $"This license is bound to another installation ({bound}). This server's installation id is {installationId}.";
        }
        // A non-perpetual document with no expiry passes this check.
        if (doc.Type != "perpetual" && doc.ExpiresAt is { } expiry && now >= expiry)
        {
            return $"This license expired on {expiry:yyyy-MM-dd}.";
        }
        return null;
    }
}
