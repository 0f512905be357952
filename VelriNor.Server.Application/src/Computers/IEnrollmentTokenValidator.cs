namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Abstraction over however enrollment tokens are checked. Returns the tenant id the token
/// authenticates to enroll under, or <c>null</c> if it isn't recognised.
/// </summary>
public interface IEnrollmentTokenValidator
{
    /// <summary>
    /// A null result must stop enrollment: there is no tenant to enroll under.
    /// </summary>
    Guid? Validate(string enrollmentToken);
}
