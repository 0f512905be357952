using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Licensing;

namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// The licensing lifecycle: apply a license, accept an online trial, and make the regular
/// online check. Refreshes the <see cref="ILicenseState"/> the administration pages read.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>How far the trusted time may differ from the local clock before it is believed.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

    private readonly ILicenseStore store;
    private readonly ILicenseState state;
    private readonly ILicenseVendorClient vendor;
    private readonly ILicenseIntegrity integrity;
    private readonly ILicenseLocalMarkerStore markers;
    private readonly IMachineFingerprint fingerprint;
    private readonly LicensingOptions options;
    private readonly LicensingHostInfo host;
    private readonly IAuditLogger audit;
    private readonly TimeProvider time;

    public LicenseManager(
        ILicenseStore store,
        ILicenseState state,
        ILicenseVendorClient vendor,
        ILicenseIntegrity integrity,
        ILicenseLocalMarkerStore markers,
        IMachineFingerprint fingerprint,
        LicensingOptions options,
        LicensingHostInfo host,
        IAuditLogger audit,
        TimeProvider time)
    {
        this.store = store;
        this.state = state;
        this.vendor = vendor;
        this.integrity = integrity;
        this.markers = markers;
        this.fingerprint = fingerprint;
        this.options = options;
        this.host = host;
        this.audit = audit;
        this.time = time;
    }

    /// <summary>
    /// This list is rebuilt from the trusted keys on every use.
    /// </summary>
    private IReadOnlyList<string> PublicKeys => integrity.TrustedKeys.Select(k => k.PublicKeySpki).ToList();

    private LicenseTrustedKey? KeyById(string? keyId) => integrity.TrustedKeys.FirstOrDefault(k => k.KeyId == keyId);

    /// <summary>
    /// Reads the inputs the evaluator needs, updating tamper detection, the trusted clock's
    /// high-water mark, and the local marker.
    /// </summary>
    public async Task<LicenseInputs> LoadAsync(CancellationToken ct = default)
    {
        var now = time.GetUtcNow();
        var row = await store.GetStateAsync(ct);
        if (row is null)
        {
            row = await CreateStateAsync(now, ct);
        }

        string? tamper = integrity.Problem;
        LicenseDocument? document = null;
        string? signingKeyId = null;
        var current = await store.GetCurrentAsync(ct);
        if (current is not null)
        {
            if (!LicenseCodec.TryDecode(current.LicenseText, PublicKeys, out var decoded, out var keyId, out _))
            {
                // ??= keeps the first problem found, so a problem reported by integrity always
                // takes precedence.
                tamper ??= "the stored license key's signature is invalid";
            }
            else if (decoded.LicenseId != current.LicenseId ||
                     LicenseRules.CheckApplicable(decoded, row.InstallationId, DateTimeOffset.MinValue) is not null)
            {
                tamper ??= "the stored license does not belong to this installation";
            }
            else
            {
                document = decoded;
                signingKeyId = keyId;
            }
        }

        // The trusted clock's high-water mark: what this installation has ever believed the
        // date to be. Stored in the database, with an out-of-database copy to fall back on.
        DateTimeOffset? high = null;
        if (row.ClockHighWater is { } stored)
        {
            if (LicenseMac.Verify(row.InstallationId, row.ClockHighWaterMac, "clock", stored))
            {
                high = stored;
            }
            else
            {
                tamper ??= "the clock record was modified";
            }
        }
        else
        {
            // Without a clock record in the database, the latest mark from this computer's markers
            // is used. Max over no markers gives null, which means no mark at all.
            high = ValidMarkers().Select(m => (DateTimeOffset?)m.ClockHighWater).Max();
        }

        // Rollback means the local clock is more than 24 hours behind the mark. With a mark of 10
        // June 12:00, a clock reading 9 June 11:00 is a rollback. A reading of 9 June 13:00 is not
        // a rollback, but it does not raise the mark either.
        var rollback = high is { } mark && now < mark - ClockTolerance;
        // The mark only ever advances here, and only when nothing looks tampered or rolled back. A
        // suspect clock therefore cannot push the mark forward.
        if (!rollback && (high is null || now > high) && tamper is null)
        {
            SetHighWater(row, now);
        }

        // The state is saved before the marker is written, so the marker copies the persisted row.
        await store.SaveStateAsync(row, ct);
        WriteMarker(row);

        // The signing key is looked up only when the stored license verified. Otherwise it is
        // null.
        var inputs = new LicenseInputs(row, document, await store.CountSeatsUsedAsync(ct), tamper is not null, tamper, rollback, document is null ? null : KeyById(signingKeyId));
        // The tamper event is logged only on the change from not-tampered to tampered, which
        // includes the first load, when no inputs exist yet. Repeated loads while tampered write
        // no further entries.
        if (inputs.TamperDetected && state.Inputs?.TamperDetected != true)
        {
            await audit.LogAsync(host.DefaultTenantId, null, "licence.tamper_detected", "license", metadata: new { reason = tamper }, ct: ct);
        }
        return inputs;
    }

    public async Task<IReadOnlyList<LicenseHistoryRow>> GetHistoryAsync(CancellationToken ct = default)
        => (await store.ListAsync(ct))
            .Select(r => LicenseCodec.TryDecode(r.LicenseText, PublicKeys, out var doc, out var keyId, out _)
                ? new LicenseHistoryRow(r, doc, KeyById(keyId))
                : new LicenseHistoryRow(r, null, null))
            .ToList();

    /// <summary>
    /// Applies a pasted license: explains whether it can be used here, verifies it with the
    /// licence service when one is configured, and makes it the current license.
    /// </summary>
    public async Task<ApplyLicenseOutcome> ApplyAsync(string licenseText, Guid? userId, string? appliedBy, Guid tenantId, CancellationToken ct = default)
    {
        // The normalized text is decoded, sent to the service and stored, so all three see the
        // same bytes.
        var text = SignedText.Normalize(licenseText);
        if (!LicenseCodec.TryDecode(text, PublicKeys, out var document, out _, out var error))
        {
            throw new LicenseRejectedException(error);
        }
        var now = time.GetUtcNow();
        var row = await store.GetStateAsync(ct) ?? await CreateStateAsync(now, ct);
        var problem = LicenseRules.CheckApplicable(document, row.InstallationId, now);
        if (problem is not null)
        {
            throw new LicenseRejectedException(problem);
        }

        var activated = false;
        var outcome = "License applied.";
        var licence = document;
        var raw = text;
        if (vendor.IsConfigured)
        {
            var request = new ActivateRequest
            {
                Product = "velrinor",
                LicenseKey = text,
                InstallationId = row.InstallationId,
                ServerVersion = host.ServerVersion,
                MachineName = host.MachineName,
                MachineFingerprint = fingerprint.Value,
                Nonce = LicenseServiceProtocol.NewNonce(),
                RequestedAt = now
            };
            var reply = await vendor.ActivateAsync(request, ct);
            switch (reply.Outcome)
            {
                // The guarded case must stay above the plain Ok case. When the answer does not
                // verify, control falls through to the plain case, and the pasted license is
                // applied as it was, without an online binding.
                case VendorOutcome.Ok when TryReadIssued(reply.Text, request, row.InstallationId, now, out var bound, out var boundText, out var checkedAt):
                    licence = bound;
                    raw = boundText;
                    activated = true;
                    outcome = "License activated online and bound to this installation.";
                    ApplyTrustedTime(row, checkedAt, now);
                    await store.SaveStateAsync(row, ct);
                    break;
                case VendorOutcome.Ok:
                    outcome = "License applied offline (the licence service's answer could not be verified); it will be checked online later.";
                    break;
                case VendorOutcome.Rejected:
                    // A refusal throws before anything is stored or audited.
                    throw new LicenseRejectedException($"The licence service refused this license: {reply.Error}");
                default:
                    outcome = "License applied offline (the licence service could not be reached); it will be checked online later.";
                    break;
            }
        }

        // The previous license is read before the new one is added, so the audit can tell an apply
        // from a replace.
        var previous = await store.GetCurrentAsync(ct);
        await store.AddCurrentAsync(ToRow(licence, raw, userId, appliedBy, activated ? LicenseSources.Activated : LicenseSources.Manual, now), ct);
        await audit.LogAsync(tenantId, userId, previous is null ? "license.apply" : "license.replace", "license",
            metadata: new { licence.LicenseId, licence.Type, licence.Tier, licence.Seats, licence.ExpiresAt, previous = previous?.LicenseId, activated }, ct: ct);

        // Reloading re-verifies the newly stored license and publishes the result.
        var loaded = await LoadAsync(ct);
        state.Set(loaded);
        return new ApplyLicenseOutcome(LicenseEvaluator.Evaluate(loaded, options, time.GetUtcNow()), activated, outcome);
    }

    /// <summary>
    /// Begins a 30-day trial with the licence service when the installation has none and can
    /// reach the service. Returns a sentence describing what happened, or <c>null</c> when
    /// there is nothing to say. Never throws: a service that cannot be reached changes nothing.
    /// </summary>
    public async Task<string?> TryVendorTrialAsync(string? email = null, CancellationToken ct = default)
    {
        if (!vendor.IsConfigured)
        {
            return null;
        }
        var inputs = await LoadAsync(ct);
        // A trial is requested only when no license is on record. Otherwise nothing happens.
        if (await store.GetCurrentAsync(ct) is not null)
        {
            return null;
        }
        // This local shadows the field of the same name, so the field is reached through
        // this.state below.
        var state = inputs.State;
        var now = time.GetUtcNow();
        var request = new TrialRequest
        {
            Product = "velrinor",
            InstallationId = state.InstallationId,
            ServerVersion = host.ServerVersion,
            MachineName = host.MachineName,
            MachineFingerprint = fingerprint.Value,
            Nonce = LicenseServiceProtocol.NewNonce(),
            RequestedAt = now,
            Email = string.IsNullOrWhiteSpace(email) ? null : SignedText.Normalize(email),
            HasWebsite = false
        };
        var reply = await vendor.RequestTrialAsync(request, ct);
        // Any reply that is not issued or does not verify leaves the installation unchanged.
        if (reply.Outcome != VendorOutcome.Ok ||
            !TryReadIssued(reply.Text, request, state.InstallationId, now, out var document, out var raw, out var checkedAt))
        {
            return null;
        }
        await store.AddCurrentAsync(ToRow(document, raw, null, null, LicenseSources.VendorTrial, now), ct);
        ApplyTrustedTime(state, checkedAt, now);
        await store.SaveStateAsync(state, ct);
        await audit.LogAsync(host.DefaultTenantId, null, "license.trial_online", "license",
            metadata: new { document.LicenseId, document.ExpiresAt }, ct: ct);

        var loaded = await LoadAsync(ct);
        this.state.Set(loaded);
        return "The 30-day trial was started with the licence service and bound to this installation.";
    }

    /// <summary>The regular online check. Returns a sentence suited to the administration page.</summary>
    public async Task<string> RunOnlineCheckAsync(CancellationToken ct = default)
    {
        if (!vendor.IsConfigured)
        {
            return "licence service not configured";
        }
        var inputs = await LoadAsync(ct);
        var state = inputs.State;
        var now = time.GetUtcNow();
        var status = LicenseEvaluator.Evaluate(inputs, options, now);
        var request = new LicenseCheckRequest
        {
            Product = "velrinor",
            LicenseId = status.LicenseId,
            InstallationId = state.InstallationId,
            ServerVersion = host.ServerVersion,
            SeatsUsed = inputs.SeatsUsed,
            MachineName = host.MachineName,
            MachineFingerprint = fingerprint.Value,
            TamperDetected = inputs.TamperDetected,
            ClockRollbackDetected = inputs.ClockRollbackDetected,
            Nonce = LicenseServiceProtocol.NewNonce(),
            RequestedAt = now,
            KeyId = inputs.SigningKey?.KeyId
        };
        var reply = await vendor.CheckAsync(request, ct);
        // A failed or invalid reply still publishes the freshly loaded inputs, so tamper and
        // rollback findings show up. No check time is recorded in that case.
        if (reply.Outcome != VendorOutcome.Ok)
        {
            this.state.Set(inputs);
            return $"licence service unavailable ({reply.Error})";
        }
        if (!TryReadCheck(reply.Text, request, out var answer, out var error))
        {
            this.state.Set(inputs);
            return $"ignored an invalid answer ({error})";
        }

        // The trusted time is applied before the status is handled and is persisted by the single
        // save below.
        ApplyTrustedTime(state, answer.CheckedAt, now);
        string result;
        switch (answer.Status)
        {
            case "revoked":
                // Only the first revocation of a given license ID is audited. Repeated revoked
                // answers just keep the flag set.
                if (state.RevokedLicenseId != answer.LicenseId)
                {
                    await audit.LogAsync(host.DefaultTenantId, null, "license.revoked", "license", metadata: new { licenseId = answer.LicenseId }, ct: ct);
                }
                state.RevokedLicenseId = answer.LicenseId;
                result = "revoked";
                break;
            case "replaced":
                // The current license changes only when the replacement decodes against a trusted
                // key and is applicable here. Otherwise the old license stays current.
                if (LicenseCodec.TryDecode(answer.ReplacementLicense, PublicKeys, out var replacement, out _, out _)
                    && LicenseRules.CheckApplicable(replacement, state.InstallationId, now) is null)
                {
                    await store.AddCurrentAsync(ToRow(replacement, SignedText.Normalize(answer.ReplacementLicense!), null, "online check", LicenseSources.ReplacedOnline, now), ct);
                    await audit.LogAsync(host.DefaultTenantId, null, "license.replace_online", "license",
                        metadata: new { answer.LicenseId, replacementId = replacement.LicenseId, replacement.Tier, replacement.Seats, replacement.ExpiresAt }, ct: ct);
                    result = "replaced";
                }
                else
                {
                    result = "replacement license invalid (ignored)";
                }
                break;
            default:
                // Any status other than revoked or replaced counts as valid here, including
                // unexpected values. Such an answer clears a revocation of the same license.
                if (state.RevokedLicenseId == answer.LicenseId)
                {
                    state.RevokedLicenseId = null; // the licence service has lifted the revocation
                }
                result = "valid";
                break;
        }
        // The check time recorded is the local clock, not the service's CheckedAt.
        state.LastOnlineCheckAt = now;
        state.LastOnlineCheckResult = result;
        await store.SaveStateAsync(state, ct);
        this.state.Set(await LoadAsync(ct));
        return result;
    }

    /// <summary>
    /// Reads an answer the licence service returned for a request. It must carry a license
    /// that decodes, is applicable, and, when bound, is bound to this installation; anything
    /// else ignores the answer.
    /// </summary>
    private bool TryReadIssued(string? replyText, ILicenseServiceRequest request, Guid installationId, DateTimeOffset now,
        out LicenseDocument document, out string text, out DateTimeOffset checkedAt)
    {
        document = null!;
        text = string.Empty;
        checkedAt = default;
        if (LicenseServiceProtocol.TryVerifyResponse(replyText, PublicKeys, request, out var response, out _) &&
            response.Status == "issued" &&
            LicenseCodec.TryDecode(response.License, PublicKeys, out var decoded, out _, out _) &&
            (decoded.InstallationId is null || decoded.InstallationId == installationId) &&
            LicenseRules.CheckApplicable(decoded, installationId, now) is null)
        {
            document = decoded;
            text = SignedText.Normalize(response.License!);
            checkedAt = response.CheckedAt;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads an answer to a check. It is accepted unless it is fabricated: it must verify
    /// against a key this program trusts and name the license that was asked about.
    /// </summary>
    private bool TryReadCheck(string? replyText, LicenseCheckRequest request, out LicenseCheckResponse answer, out string error)
    {
        answer = null!;
        // A reply that fails the protocol check is still accepted when it is a signed revocation
        // carrying this request's nonce and installation. Any other unverifiable reply is ignored.
        if (!LicenseServiceProtocol.TryVerifyResponse(replyText, PublicKeys, request, out var response, out error))
        {
            // A signed revocation answering this very request is still accepted.
            if (LicenseCheckCodec.TryDecode(replyText, PublicKeys, out var signed, out _, out _) &&
                signed.Status == "revoked" && signed.Nonce == request.Nonce && signed.InstallationId == request.InstallationId)
            {
                answer = signed;
            }
            else
            {
                return false;
            }
        }
        else
        {
            answer = response;
        }
        // Both sides must name the same license. If the evaluator reported no license ID, the
        // answer must carry none either.
        if (answer.LicenseId != request.LicenseId)
        {
            error = "the answer is for another license";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Records a time the licence service vouches for. Close to the local clock, the later of
    /// the two becomes the high-water mark; otherwise the trusted time is only used when it
    /// raises the mark.
    /// </summary>
    private static void ApplyTrustedTime(LicensingState row, DateTimeOffset trusted, DateTimeOffset now)
    {
        // Within 24 hours of the local clock, the later of the two times wins. If the service says
        // 13:00 and the local clock says 12:00, the mark becomes 13:00. A trusted time further
        // away is used only when it raises the mark or when no mark exists yet.
        if ((trusted - now).Duration() <= ClockTolerance)
        {
            SetHighWater(row, trusted > now ? trusted : now);
        }
        else if (row.ClockHighWater is null || trusted > row.ClockHighWater)
        {
            SetHighWater(row, trusted);
        }
    }

    private static void SetHighWater(LicensingState row, DateTimeOffset value)
    {
        // Drops the ticks below a whole microsecond (10 ticks) before the MAC is computed, so a
        // store that keeps only microseconds returns exactly the value the MAC covers. For
        // example, UtcTicks ending in ...4567 become ...4560.
        value = value.AddTicks(-(value.UtcTicks % 10L));
        row.ClockHighWater = value;
        row.ClockHighWaterMac = LicenseMac.HighWaterMac(row.InstallationId, value);
    }

    /// <summary>Valid local markers written on this computer's hardware.</summary>
    private IEnumerable<LocalLicensingMarker> ValidMarkers()
    {
        var current = fingerprint.Value;
        // Markers from other hardware or with a bad MAC are ignored.
        return markers.ReadAll().Where(m => m.Fingerprint == current && LicenseMac.IsValid(m));
    }

    /// <summary>
    /// The state starts from the trial clock the first time this installation runs an evaluation.
    /// A signed local marker, if one is readable, carries over the identity and trial start of an
    /// installation whose database was restored or recreated.
    /// </summary>
    private async Task<LicensingState> CreateStateAsync(DateTimeOffset now, CancellationToken ct)
    {
        // The marker with the earliest trial start supplies both the identity and the trial start,
        // so a restored or recreated database cannot restart the trial.
        var best = ValidMarkers().OrderBy(m => m.TrialStartedAt).FirstOrDefault();
        var row = new LicensingState
        {
            InstallationId = best?.InstallationId ?? Guid.NewGuid(),
            TrialStartedAt = best is null || best.TrialStartedAt > now ? now : best.TrialStartedAt
        };
        // The row is saved at once, so the next read finds it instead of creating another
        // identity.
        await store.SaveStateAsync(row, ct);
        return row;
    }

    /// <summary>
    /// Persists the identity and trial clock where a database restore cannot reach them. The
    /// marker keeps the earliest trial start of any valid marker.
    /// </summary>
    private void WriteMarker(LicensingState row)
    {
        var fingerprint = this.fingerprint.Value;
        // Append guarantees Min has at least one value. The trial start kept in the marker never
        // moves later.
        var trial = ValidMarkers().Select(m => m.TrialStartedAt).Append(row.TrialStartedAt).Min();
        // With no high-water mark, the marker records the current local time.
        var clock = row.ClockHighWater ?? time.GetUtcNow();
        markers.Write(new LocalLicensingMarker(
            row.InstallationId, fingerprint, trial, clock,
            LicenseMac.MarkerMac(row.InstallationId, fingerprint, trial, clock)));
    }

    private static License ToRow(LicenseDocument d, string text, Guid? userId, string? appliedBy, string source, DateTimeOffset now) => new()
    {
        LicenseId = d.LicenseId,
        LicenseText = text,
        Product = d.Product,
        Customer = d.Customer,
        Email = d.Email,
        Type = d.Type,
        Tier = d.Tier,
        Seats = d.Seats,
        IssuedAt = d.IssuedAt,
        ExpiresAt = d.ExpiresAt,
        SupportUntil = d.SupportUntil,
        InstallationId = d.InstallationId,
        AppliedAt = now,
        AppliedByUserId = userId,
        AppliedBy = appliedBy ?? string.Empty,
        Source = source,
        IsCurrent = true
    };
}
