/*
 * Immutable records carry license history entries, apply outcomes and catalog plans, each exposing
 * computed text properties that format raw fields for display.
 */
using VelriNor.Shared.Licensing;

namespace VelriNor.Console.Services;

public sealed record LicenseHistoryItem(
    string? LicenseId,
    string? Type,
    string? Tier,
    int Seats,
    string? Customer,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset AppliedAt,
    string AppliedBy,
    string Source,
    bool IsCurrent,
    string? SigningKeyId = null,
    string? SigningKeyName = null)
{
    /// <summary>
    /// An em dash marks a missing key id; otherwise the name, or "vendor" when null, precedes the
    /// id.
    /// </summary>
    public string SigningKeyLabel
        => SigningKeyId is null ? "—" : (SigningKeyName ?? "vendor") + " " + SigningKeyId;
}

/// <summary>Outcome of applying a license: the decoded status plus whether online activation also ran.</summary>
public sealed record ApplyLicenseResult(LicenseStatusData Status, bool ActivatedOnline, string Message);

/// <summary>One sellable plan from the transparency catalog (the vendor's current, read-only price book).</summary>
public sealed record LicensePlanItem(
    string Name,
    string? Tier,
    string? Type,
    int Seats,
    int? DurationDays,
    int SupportMonths,
    decimal Price,
    string Currency,
    decimal TaxPercent,
    string? Note,
    IReadOnlyList<string>? Features)
{
    /// <summary>
    /// Matching ignores case, so "usd" maps to "$"; unknown codes fall back to the code plus a
    /// space.
    /// </summary>
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INR"] = "₹", ["USD"] = "$", ["EUR"] = "€", ["GBP"] = "£",
    };

    public bool HasPrice => Price > 0m;
    /// <summary>
    /// For example, 1234.5 USD renders "$1,234.5"; a zero or negative price renders "Contact us".
    /// </summary>
    public string PriceText => HasPrice
        ? (Symbols.TryGetValue(Currency, out var sym) ? sym : Currency + " ")
          + Price.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)
        : "Contact us";
    public string TaxText => HasPrice && TaxPercent > 0m
        ? "+ " + TaxPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "% tax"
        : string.Empty;
    /// <summary>
    /// Years are tested before months, so 730 gives "2 years", 360 gives "12 months" and 45 gives
    /// "45 days"; a null or non-positive duration means perpetual.
    /// </summary>
    public string TermText => DurationDays is null or <= 0
        ? "Perpetual"
        : DurationDays % 365 == 0 ? (DurationDays / 365) + (DurationDays == 365 ? " year" : " years")
        : DurationDays % 30 == 0 ? (DurationDays / 30) + (DurationDays == 30 ? " month" : " months")
        : $"{DurationDays} days";
    public string SeatsText => Seats == 1 ? "1 computer" : $"{Seats:N0} computers";
    public string TierLabel => LicenseTiers.Label(Tier);
    public string SupportText => SupportMonths > 0 ? $"{SupportMonths} months support" : string.Empty;
}
