/*
 * Wraps the generated gRPC licence service client for the console tools. Each public method sends
 * one request and turns the protobuf reply into the shared record types. Small helpers hold the
 * conversion rules: timestamps of zero or less become null, empty strings become null, and price
 * text is parsed with the invariant culture, falling back to zero. ToData also converts the status
 * carried inside an apply reply.
 */
using System.Globalization;
using Grpc.Core;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>gRPC calls to the Server's licence service for the client tools.</summary>
public class LicenseClient : ILicenseClient
{
   private IServerChannelProvider _channelProvider;

   public LicenseClient(IServerChannelProvider channelProvider) => _channelProvider = channelProvider;

   /// <summary>
   /// A new generated client is built on every access, so each call uses whatever call invoker the
   /// provider returns at that moment.
   /// </summary>
   private LicenseService.LicenseServiceClient Client => new LicenseService.LicenseServiceClient(_channelProvider.GetCallInvoker());

   public async Task<LicenseStatusData> GetStatusAsync(CancellationToken ct = default)
      => ToData(await Client.GetLicenseStatusAsync(new GetLicenseStatusRequest(), cancellationToken: ct));

   public async Task<ApplyLicenseResult> ApplyAsync(string licenseText, CancellationToken ct = default)
   {
      var response = await Client.ApplyLicenseAsync(new ApplyLicenseRequest { LicenseText = licenseText }, cancellationToken: ct);
      // The apply reply carries a full status, so the caller gets the updated licence without a
      // second GetStatusAsync round trip.
      return new ApplyLicenseResult(ToData(response.Status), response.ActivatedOnline, response.Message);
   }

   public async Task<IReadOnlyList<LicenseHistoryItem>> GetHistoryAsync(CancellationToken ct = default)
   {
      var response = await Client.GetLicenseHistoryAsync(new GetLicenseHistoryRequest(), cancellationToken: ct);
      // Issued and expiry times stay null when unset, but an unset applied time becomes
      // DateTimeOffset.MinValue.
      return response.Entries.Select(e => new LicenseHistoryItem(
         e.LicenseId, e.Type, e.Tier, e.Seats, e.Customer,
         FromMs(e.IssuedAtUnixMs), FromMs(e.ExpiresAtUnixMs), FromMs(e.AppliedAtUnixMs) ?? DateTimeOffset.MinValue,
         e.AppliedBy, e.Source, e.IsCurrent, NullIfEmpty(e.SigningKeyId), NullIfEmpty(e.SigningKeyName))).ToList();
   }

   public async Task<string> GetInstallationIdAsync(CancellationToken ct = default)
      => (await Client.GetInstallationIdAsync(new GetInstallationIdRequest(), cancellationToken: ct)).InstallationId;

   public async Task<IReadOnlyList<LicensePlanItem>> GetPlansAsync(CancellationToken ct = default)
   {
      var response = await Client.GetLicensePlansAsync(new GetLicensePlansRequest(), cancellationToken: ct);
      // A duration of 0 or less days becomes null, so 365 is kept and 0 yields null.
      return response.Plans.Select(p => new LicensePlanItem(p.Name, p.Tier, p.Type, p.Seats,
         p.DurationDays > 0 ? p.DurationDays : null, p.SupportMonths,
         ParseDecimal(p.Price), p.Currency, ParseDecimal(p.TaxPercent), NullIfEmpty(p.Note), p.Features.ToList())).ToList();
   }

   /// <summary>
   /// Null or unparsable text such as "abc" yields 0 instead of throwing, so one bad price does not
   /// fail the whole plan list.
   /// </summary>
   private static decimal ParseDecimal(string? s)
      => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;

   /// <summary>Maps the gRPC licence status to <see cref="LicenseStatusData"/>.</summary>
   public static LicenseStatusData ToData(LicenseStatusInfo info)
      => new LicenseStatusData(
         info.Status, info.Type, info.Tier,
         info.Features.ToList(), info.Seats, info.SeatsUsed,
         FromMs(info.IssuedAtUnixMs), FromMs(info.ExpiresAtUnixMs),
         info.DaysLeft >= 0 ? info.DaysLeft : null, FromMs(info.SupportUntilUnixMs),
         info.Customer, info.Email, info.LicenseId,
         string.IsNullOrEmpty(info.InstallationId) ? null : info.InstallationId, info.IsBuiltInTrial, info.Revoked,
         info.Message, string.IsNullOrWhiteSpace(info.SupportEmail) ? "info@vendor.example" : info.SupportEmail,
         FromMs(info.LastOnlineCheckUnixMs), string.IsNullOrEmpty(info.LastOnlineCheckResult) ? null : info.LastOnlineCheckResult,
         string.IsNullOrEmpty(info.ServerVersion) ? null : info.ServerVersion,
         NullIfEmpty(info.SigningKeyId), NullIfEmpty(info.SigningKeyName));

   private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

   /// <summary>
   /// Zero or negative means unset and gives null; 1000 gives one second after the Unix epoch.
   /// </summary>
   private static DateTimeOffset? FromMs(long ms) => ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
}
