/*
 * License status kinds, with fixed integer values from 0 to 3.
 */
namespace VelriNor.Server.Application.Licensing;

public enum LicenseStatusKind
{
    Valid = 0,
    ExpiringSoon = 1,
    Expired = 2,
    OverSeats = 3,
}
