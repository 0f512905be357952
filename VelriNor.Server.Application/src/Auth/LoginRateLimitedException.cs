/*
 * Raised by the login handler when the attempt limiter reports a lockout.
 */
namespace VelriNor.Server.Application.Auth;

public class LoginRateLimitedException : Exception
{
    public LoginRateLimitedException()
        : base("Too many failed sign-in attempts. Try again in a few minutes.")
    {
    }
}
