/*
 * Implements IUserClient over the gRPC UserService. Each method builds a fresh client on the call
 * invoker from the channel provider, sends one request, and maps the protobuf response into the
 * console's own data records. Only ChangePasswordAsync touches the shared session state: it
 * replaces the stored tokens with the pair the server returns and keeps the existing display name.
 * Cancellation goes straight to each gRPC call, and server errors are not caught here, so they
 * reach the caller.
 */
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Net.Client;

namespace VelriNor.Console.Services;

public class UserClient : IUserClient
{
    /// <summary>
    /// Source of the call invoker; it is asked again on every method call rather than cached.
    /// </summary>
    private readonly IServerChannelProvider _channelProvider;
    /// <summary>
    /// Written only by ChangePasswordAsync, which also reads the current display name from it.
    /// </summary>
    private readonly ISessionState _session;

    /// <summary>
    /// Both dependencies are stored as given, with no checks.
    /// </summary>
    public UserClient(IServerChannelProvider channelProvider, ISessionState session)
    {
        _channelProvider = channelProvider;
        _session = session;
    }

    public async Task<IReadOnlyList<UserRowData>> ListUsersAsync(CancellationToken ct = default)
    {
        // A new generated client per call uses whatever invoker the provider returns at that
        // moment.
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ListUsersAsync(new ListUsersRequest(), cancellationToken: ct);
        // RoleNames is copied with ToList so the record holds its own list rather than the
        // protobuf repeated field.
        return response.Users.Select(u => new UserRowData(
            u.UserId, u.Email, u.DisplayName, u.IsActive,
            u.RoleNames.ToList())).ToList();
    }

    public async Task<IReadOnlyList<RoleData>> ListRolesAsync(CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ListRolesAsync(new ListRolesRequest(), cancellationToken: ct);
        // Only each role's id and name are kept.
        return response.Roles.Select(r => new RoleData(r.RoleId, r.Name)).ToList();
    }

    public async Task CreateUserAsync(string email, string displayName, string password, string roleId, CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        // No response is read; a failed call surfaces as an RpcException from the gRPC client.
        await client.CreateUserAsync(new CreateUserRequest
        {
            Email = email, DisplayName = displayName, Password = password, RoleId = roleId
        }, cancellationToken: ct);
    }

    public async Task<IReadOnlyList<PermissionData>> ListPermissionsAsync(string roleId, CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        // Maps each permission code to whether this role currently has it granted.
        var response = await client.ListPermissionsAsync(new ListPermissionsRequest { RoleId = roleId }, cancellationToken: ct);
        return response.Permissions.Select(p => new PermissionData(p.Code, p.Granted)).ToList();
    }

    public async Task SetRolePermissionAsync(string roleId, string permissionCode, bool granted, CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        // Changes one code per request, so a caller toggling several codes makes one call for
        // each.
        await client.SetRolePermissionAsync(new SetRolePermissionRequest
        {
            RoleId = roleId, PermissionCode = permissionCode, Granted = granted
        }, cancellationToken: ct);
    }

    /// <summary>
    /// Reads the signed-in user's profile along with the optional server version and organization
    /// name.
    /// </summary>
    public async Task<CurrentUserData> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.GetCurrentUserAsync(new GetCurrentUserRequest(), cancellationToken: ct);
        // Protobuf strings arrive empty rather than null when unset, so blank or whitespace
        // ServerVersion and OrganizationName become null here. A server that sends no version
        // therefore yields null, not a blank string.
        return new CurrentUserData(
            response.UserId,
            response.Email,
            response.DisplayName,
            string.IsNullOrWhiteSpace(response.ServerVersion) ? null : response.ServerVersion,
            string.IsNullOrWhiteSpace(response.OrganizationName) ? null : response.OrganizationName);
    }

    /// <summary>
    /// Self-service password change. The server returns a fresh token pair
    /// and we adopt it so the caller stays signed in. The password is
    /// only ever in memory here; it is never persisted.
    /// </summary>
    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var client = new UserService.UserServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.ChangePasswordAsync(
            new ChangePasswordRequest { CurrentPassword = currentPassword, NewPassword = newPassword },
            cancellationToken: ct);

        // Runs only after the RPC succeeds; if it throws, the old tokens stay. Expiry comes from
        // AccessTokenExpiresUnixMs when it is positive. A zero (the protobuf default) or negative
        // value falls back to fifteen minutes from now, so a response without a timestamp still
        // gets a short-lived expiry. The display name carries over from the current session, or
        // becomes empty if there is none.
        _session.SetSession(
            response.AccessToken,
            response.RefreshToken,
            response.AccessTokenExpiresUnixMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(response.AccessTokenExpiresUnixMs)
                : DateTimeOffset.UtcNow.AddMinutes(15),
            _session.DisplayName ?? string.Empty);
    }
}
