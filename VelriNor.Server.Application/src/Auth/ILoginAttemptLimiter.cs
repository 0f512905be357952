namespace VelriNor.Server.Application.Auth;

/// <summary>
/// Bounds repeated sign-in attempts against one email+client IP pair. A
/// successful login clears it (<see cref="Reset"/>).
/// </summary>
public interface ILoginAttemptLimiter
{
    /// <summary>
    /// Keyed by email and IP together, so the same email from another IP counts separately.
    /// </summary>
    bool IsLockedOut(string email, string clientIp);

    void RecordFailure(string email, string clientIp);

    void Reset(string email, string clientIp);
}
