using VelriNor.Shared.Licensing;

namespace VelriNor.Console.Services;

/// <summary>How to present <see cref="LicenseStatusData"/> — texts and tone tokens shared by the clients.</summary>
public static class LicenseDisplay
{
   /// <summary>
   /// The first match wins, so an expired trial shows "Expired" and an over-seats trial shows "Over
   /// seats". Keep this order in step with PillTone.
   /// </summary>
   public static string PillText(LicenseStatusData status)
      => status.IsExpired ? "Expired"
       : status.IsOverSeats ? "Over seats"
       : status.IsTrial ? "Trial"
       : status.IsExpiringSoon ? "Expiring"
       : "Valid";

   /// <summary>
   /// Same order as PillText, so the tone always belongs to the text shown beside it.
   /// </summary>
   public static string PillTone(LicenseStatusData status)
      => status.IsExpired ? "danger"
       : status.IsOverSeats ? "warning"
       : status.IsTrial ? "info"
       : status.IsExpiringSoon ? "warning"
       : "success";

   /// <summary>Tone token for seat usage. Nearing the limit is a warning; strictly over it is danger.</summary>
   public static string SeatsTone(LicenseStatusData status)
      => status.SeatsUsed <= status.Seats
         ? (status.UsagePercent < 90 ? "success" : "warning")
         : "danger";

   /// <summary>
   /// A null day count is checked before IsExpired, so a licence without one never reads "Expired"
   /// or "Revoked" here. "Revoked" appears only when the licence also counts as expired.
   /// </summary>
   public static string DaysLeftText(LicenseStatusData status)
      => status.DaysLeft switch
      {
         null => "Never expires",
         _ when status.IsExpired => status.Revoked ? "Revoked" : "Expired",
         0 => "Expires today",
         1 => "1 day left",
         var days => $"{days} days left",
      };

   /// <summary>Product edition with the licence type — "Professional edition", "Community trial".</summary>
   public static string EditionText(LicenseStatusData status)
      => status.TierLabel + (status.IsTrial ? " trial" : " edition");

   /// <summary>Which licence notice the console shows; none when the licence could not be read.</summary>
   public static LicenseBannerKind BannerKind(LicenseStatusData? status)
   {
      if (status is null) return LicenseBannerKind.None; // could not be read — the banner must not cry wolf
      // Expired is checked before trial, so an ended trial gets Danger; BannerText relies on this
      // for its "trial has ended" wording.
      if (status.IsExpired) return LicenseBannerKind.Danger;
      if (status.IsTrial) return LicenseBannerKind.Trial;
      // A valid licence that is not close to expiry shows no banner.
      return status.IsExpiringSoon ? LicenseBannerKind.Warning : LicenseBannerKind.None;
   }

   public static string BannerText(LicenseStatusData status)
   {
      // Revoked wins over an ended trial inside Danger. None maps to an empty string, so callers
      // should check BannerKind before showing anything.
      return BannerKind(status) switch
      {
         LicenseBannerKind.Danger => status.Revoked
            ? "This license was revoked. Remote control, deployments and other operations are paused until you apply a new license."
            : status.IsTrial
               ? "Your trial has ended. Apply a license to continue — your computers keep reporting in meanwhile."
               : "Your license has expired. Apply a new license to continue — your computers keep reporting in meanwhile.",
         LicenseBannerKind.Trial => $"Trial: {DaysPhrase(status)} left · Buy license",
         LicenseBannerKind.Warning => $"Your license expires in {DaysPhrase(status)}. Renew it to avoid interruption.",
         _ => string.Empty,
      };
   }

   /// <summary>
   /// Zero or negative reads as "less than a day", so on the last day the warning says "expires in
   /// less than a day", not "0 days".
   /// </summary>
   private static string DaysPhrase(LicenseStatusData status)
      => status.DaysLeft switch
      {
         null => "no time limit",
         <= 0 => "less than a day",
         1 => "1 day",
         var days => $"{days} days",
      };

   /// <summary>The text a blocked feature shows — names the edition the feature needs.</summary>
   public static string UpgradeText(string feature)
   {
      var label = VelriNor.Shared.Licensing.LicenseFeatures.Label(feature);
      // An exact, case-sensitive match; any other tier value reads as included in every edition.
      return VelriNor.Shared.Licensing.LicenseFeatures.MinimumTier(feature) switch
      {
         "professional" => $"{label} is available in the Professional and Enterprise editions.",
         "enterprise" => $"{label} is available in the Enterprise edition.",
         _ => $"{label} is included in every edition.",
      };
   }

   /// <summary>Plain-text tooltip naming the edition to upgrade to.</summary>
   public static string UpgradeTooltip(string feature)
      => "Upgrade to " + LicenseTiers.Label(VelriNor.Shared.Licensing.LicenseFeatures.MinimumTier(feature));

   /// <summary>Whether an explicitly named feature is locked on this licence; false while the licence
   ///  has not been read.</summary>
   public static bool IsLocked(LicenseStatusData status, string? feature)
      => feature is not null && status is not null && !status.Has(feature);
}
