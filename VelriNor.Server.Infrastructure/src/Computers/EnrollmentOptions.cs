/*
 * Holds the shared enrollment token and the tenant a match grants.
 */
namespace VelriNor.Server.Infrastructure.Computers;

public class EnrollmentOptions
{
    public const string SectionName = "Enrollment";
    public required string SharedToken { get; set; }
    public required Guid DefaultTenantId { get; set; }
}
