namespace VelriNor.Server.Application.Users;

/// <summary>A user/role administration request that can't go ahead; the message is safe to show the admin.</summary>
public sealed class UserAdminException(UserAdminError error, string message) : Exception(message)
{
    public UserAdminError Error { get; } = error;
}
