/*
 * Lower-case snake_case string codes for the four license status kinds.
 */
namespace VelriNor.Console.Services;

public static class LicenseStatusKinds
{
    public const string Valid = "valid";
    public const string ExpiringSoon = "expiring_soon";
    public const string Expired = "expired";
    public const string OverSeats = "over_seats";
}
