/*
 * Turns the stored license inputs into a status for a given instant, with no side effects. With no
 * document, the type, tier, seats, id and dates fall back to a trial built from stored state and
 * the options. Checks run in a fixed order (tamper, clock rollback, revocation, expiry, seat
 * overuse, nearing expiry), and the first match sets the kind and message. Features come from
 * LicenseFeatures.For, using the resolved type and tier.
 */
using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>S07 — Pure functions turning <see cref="LicenseInputs"/> into a <see cref="LicenseStatus"/> (requirements §11.1–§11.3).</summary>
public static class LicenseEvaluator
{
    /// <summary>A license close to expiry by this much is flagged <see cref="LicenseStatusKind.ExpiringSoon"/>.</summary>
    public static readonly TimeSpan ExpiringSoonWindow = TimeSpan.FromDays(30);

    /// <summary>Evaluates <paramref name="inputs"/> at <paramref name="now"/>.</summary>
    public static LicenseStatus Evaluate(LicenseInputs inputs, LicensingOptions options, DateTimeOffset now)
    {
        var state = inputs.State;
        var doc = inputs.Document;

        // This is true only for the built-in trial: a tampered state with no document still uses
        // trial values, but reports IsBuiltInTrial false and an empty customer.
        var unlicensed = doc is null && !inputs.TamperDetected;
        string type = doc?.Type ?? "trial";
        string tier = doc?.Tier ?? "enterprise";
        // Trial seats are clamped to at least one, so TrialSeats 0 gives 1.
        int seats = doc?.Seats ?? Math.Max(1, options.TrialSeats);
        Guid licenseId = doc?.LicenseId ?? state.TrialLicenseId;
        DateTimeOffset issuedAt = doc?.IssuedAt ?? state.TrialStartedAt;
        // The trial expiry is its start plus TrialDays, and a negative value clamps to 0, so the
        // trial ends at its start. A document's expiry may be null.
        DateTimeOffset? expiresAt = doc is not null ? doc.ExpiresAt : state.TrialStartedAt.AddDays(Math.Max(0, options.TrialDays));
        // A trial's support ends together with the trial.
        DateTimeOffset? supportUntil = doc is not null ? doc.SupportUntil : expiresAt;

        // Revocation matches the resolved id, so a revoked trial id also counts.
        bool revoked = state.RevokedLicenseId is { } revokedId && licenseId == revokedId;
        // Days left are rounded up and floored at 0. For example, 2.1 days left gives 3, and a
        // past expiry gives 0. Perpetual licenses and licenses with no expiry get null.
        int? daysRemaining = type != "perpetual" && expiresAt is { } exp
            ? Math.Max(0, (int)Math.Ceiling((exp - now).TotalDays))
            : null;

        LicenseStatusKind kind;
        string detail;

        // Branch order sets precedence. For example, an expired license that is also over seats
        // reports Expired, not OverSeats.
        if (inputs.TamperDetected)
        {
            kind = LicenseStatusKind.Expired;
            detail = "The license data failed verification (" + (inputs.TamperReason ?? "tampering detected") + "). Apply a valid license.";
            daysRemaining = 0;
        }
        else if (inputs.ClockRollbackDetected)
        {
            // Unlike the tamper and revoked branches, this keeps the computed days left.
            kind = LicenseStatusKind.Expired;
            detail = "System clock was moved back. Correct the date and time of the server (or let it reach the licence service).";
        }
        else if (revoked)
        {
            kind = LicenseStatusKind.Expired;
            detail = "This license was revoked by BRADANEX Techno. Apply a new license.";
            daysRemaining = 0;
        }
        else if (expiresAt is { } exp2 && type != "perpetual" && now >= exp2)
        {
            // The check uses >=, so the exact expiry instant already counts as expired.
            kind = LicenseStatusKind.Expired;
            detail = type == "trial" ? "The trial has ended. Apply a license to continue." : "The license has expired. Apply a new license.";
        }
        else if (inputs.SeatsUsed > seats)
        {
            // Enrolment equal to the seat count is still valid; only exceeding it flags.
            kind = LicenseStatusKind.OverSeats;
            detail = $"{inputs.SeatsUsed} computers are enrolled but the license covers {seats}. New computers can't enroll.";
        }
        else if (expiresAt is { } exp3 && type != "perpetual" && exp3 - now <= ExpiringSoonWindow)
        {
            // A license with exactly 30 days left qualifies. A license that is over seats and near
            // expiry reports OverSeats instead.
            kind = LicenseStatusKind.ExpiringSoon;
            detail = type == "trial" ? $"Trial: {daysRemaining} day(s) left." : $"The license expires in {daysRemaining} day(s).";
        }
        else
        {
            kind = LicenseStatusKind.Valid;
            detail = type == "perpetual" ? "Perpetual license." : "The license is valid.";
        }

        // The returned record gathers the resolved values, the inputs and the stored state.
        return new LicenseStatus(
            Kind: kind,
            Type: type,
            Tier: tier,
            Features: LicenseFeatures.For(type, tier, doc?.Features),
            Seats: seats,
            SeatsUsed: inputs.SeatsUsed,
            IssuedAt: issuedAt,
            ExpiresAt: expiresAt,
            DaysLeft: daysRemaining,
            SupportUntil: supportUntil,
            Customer: doc?.Customer ?? (unlicensed ? "Trial" : string.Empty),
            Email: doc?.Email ?? string.Empty,
            LicenseId: licenseId,
            InstallationId: state.InstallationId,
            IsBuiltInTrial: unlicensed,
            Revoked: revoked,
            TamperDetected: inputs.TamperDetected,
            ClockRollbackDetected: inputs.ClockRollbackDetected,
            Message: detail,
            LastOnlineCheckAt: state.LastOnlineCheckAt,
            LastOnlineCheckResult: state.LastOnlineCheckResult,
            // Trial / unlicensed carries no signed document, so there is no signing key to show.
            SigningKey: doc is null ? null : inputs.SigningKey);
    }
}
