/*
 * Outcomes of a vendor call, with fixed values from 0 to 2.
 */
namespace VelriNor.Server.Application.Licensing;

public enum VendorOutcome
{
    Ok = 0,
    Rejected = 1,
    Unavailable = 2,
}
