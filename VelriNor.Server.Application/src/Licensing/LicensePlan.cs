namespace VelriNor.Server.Application.Licensing;

/// <summary>
/// One row of the vendor's licensing catalog matrix — a tier + type + seat combination
/// with its price/tax/feature data.
/// </summary>
public sealed record LicensePlan(
    string Name,
    /// <summary>Starter | Professional | Enterprise</summary>
    string Tier,
    /// <summary>Perpetual | Subscription | Enterprise</summary>
    string Type,
    int Seats,
    int? DurationDays,
    int SupportMonths,
    decimal Price,
    string Currency,
    decimal TaxPercent,
    string? Note,
    IReadOnlyList<string> Features);
