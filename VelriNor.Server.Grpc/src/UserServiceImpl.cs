using System.Reflection;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Application.Users;
using VelriNor.Shared.Contracts.Grpc;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Grpc.Core;

namespace VelriNor.Server.Grpc;

/// <summary>
/// User administration server: the admin's user/role management plus
/// the caller's own account operations — current-user read and change-password. Reads need
/// <c>users.manage</c>; every mutation again goes through
/// <see cref="UserAdministrationService"/>, so the last-admin guard and the built-in-role rules
/// apply regardless of caller. Changing one's own password is self-scoped and needs no permission —
/// the same exception the HTTP <c>POST /auth/change-password</c> endpoint makes.
/// </summary>
[Authorize]
public class UserServiceImpl(
    IUserRepository repository,
    UserAdministrationService admin,
    IMediator mediator,
    IServerSettingsStore serverSettings) : UserService.UserServiceBase
{
    // The server build version, reported on CurrentUserResponse for the About screen. The gateway also
    // reports its own version (the master decision: independent binaries); this is the server half.
    private static readonly string ServerVersion = System.Reflection.Assembly.GetEntryAssembly()
        ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0] ?? string.Empty;

    public override async Task<ListUsersResponse> ListUsers(ListUsersRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "users.manage");
        var tenantId = OperatorContext.TenantId(context);

        var users = await admin.ListUsersAsync(tenantId);
        var roleNames = (await admin.ListRolesAsync(tenantId)).ToDictionary(r => r.Role.Id, r => r.Role.Name);

        var response = new ListUsersResponse();
        response.Users.AddRange(users.Select(u => new UserSummary
        {
            UserId = u.Id.ToString(),
            Email = u.Email,
            DisplayName = u.DisplayName,
            IsActive = u.IsActive,
            // A user holds exactly one role at a time (the assignment grid is single-select); the
            // single RoleId stays for compatibility, RoleNames is the full set.
            RoleId = u.RoleIds.Count > 0 ? u.RoleIds[0].ToString() : string.Empty,
            LastLoginUnixMs = u.LastLoginAt?.ToUnixTimeMilliseconds() ?? 0,
            MustChangePassword = u.MustChangePassword,
            RoleNames = { u.RoleIds.Where(roleNames.ContainsKey).Select(id => roleNames[id]) },
        }));
        return response;
    }

    public override async Task<ListRolesResponse> ListRoles(ListRolesRequest request, ServerCallContext context)
    {
        // Any authenticated operator may list roles (a read-only Administrator is read-only
        // regardless), but the permission grid — the mutable part — stays behind
        // users.manage: a plain role list carries no grid.
        var detailed = OperatorContext.HasPermission(context, "users.manage");

        var roles = await admin.ListRolesAsync(OperatorContext.TenantId(context));
        var response = new ListRolesResponse();
        response.Roles.AddRange(roles.Select(r =>
        {
            var summary = new RoleSummary
            {
                RoleId = r.Role.Id.ToString(),
                Name = r.Role.Name,
                IsBuiltin = r.Role.IsBuiltin,
            };
            // Description/UserCount/PermissionCodes are the grid's data — never sent without it.
            if (detailed)
            {
                summary.Description = r.Role.Description;
                summary.UserCount = r.UserCount;
                summary.PermissionCodes.AddRange(r.Role.PermissionCodes);
            }
            return summary;
        }));
        return response;
    }

    public override Task<CreateUserResponse> CreateUser(CreateUserRequest request, ServerCallContext context) =>
        Admin(context, async (tenantId, actor) =>
        {
            var created = await admin.CreateUserAsync(
                tenantId, actor, request.Email, request.DisplayName,
                request.Password, request.GeneratePassword,
                OperatorContext.ParseId(request.RoleId, "role_id"),
                request.MustChangePassword);
            return new CreateUserResponse
            {
                UserId = created.UserId.ToString(),
                TemporaryPassword = created.TemporaryPassword ?? string.Empty,
            };
        });

    public override async Task<ListPermissionsResponse> ListPermissions(ListPermissionsRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "users.manage");
        var roleId = OperatorContext.ParseId(request.RoleId, "role_id");

        // One role's fixed code set against its grants — the matrix is the static vocabulary
        // crossed with the role's ticks, so no (role x code) join table is ever stored.
        var roles = await admin.ListRolesAsync(OperatorContext.TenantId(context));
        var role = roles.FirstOrDefault(r => r.Role.Id == roleId)
            ?? throw new RpcException(new Status(StatusCode.NotFound, "Role not found."));

        var response = new ListPermissionsResponse();
        response.Permissions.AddRange(PermissionCodes.All.Select(code => new PermissionItem
        {
            Code = code,
            Granted = role.Role.PermissionCodes.Contains(code),
        }));
        return response;
    }

    public override Task<Ack> SetRolePermission(SetRolePermissionRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.SetRolePermissionAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.RoleId, "role_id"),
            request.PermissionCode, request.Granted));

    // The permission vocabulary itself — code, group, human label — so the admin's matrix is data-driven
    // instead of re-typing the codes on every client. users.manage gated, like the grants.
    public override Task<ListPermissionCatalogResponse> ListPermissionCatalog(ListPermissionCatalogRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "users.manage");

        var response = new ListPermissionCatalogResponse();
        response.Permissions.AddRange(PermissionCatalog.All.Select(p => new VelriNor.Shared.Contracts.Grpc.PermissionCatalogEntry
        {
            Code = p.Code,
            Group = p.Group,
            DisplayName = p.DisplayName,
            Description = p.Description,
        }));
        return Task.FromResult(response);
    }

    public override Task<RoleIdResponse> CreateRole(CreateRoleRequest request, ServerCallContext context) =>
        Admin(context, async (tenantId, actor) => new RoleIdResponse
        {
            RoleId = (await admin.CreateRoleAsync(
                    tenantId, actor, request.Name, request.Description, request.PermissionCodes))
                .ToString(),
        });

    public override Task<Ack> UpdateRole(UpdateRoleRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.UpdateRoleAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.RoleId, "role_id"),
            request.Name, request.Description));

    public override Task<RoleIdResponse> DuplicateRole(DuplicateRoleRequest request, ServerCallContext context) =>
        Admin(context, async (tenantId, actor) => new RoleIdResponse
        {
            RoleId = (await admin.DuplicateRoleAsync(
                    tenantId, actor,
                    OperatorContext.ParseId(request.RoleId, "role_id"), request.Name))
                .ToString(),
        });

    public override Task<Ack> DeleteRole(DeleteRoleRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.DeleteRoleAsync(
            tenantId, actor, OperatorContext.ParseId(request.RoleId, "role_id")));

    public override Task<Ack> SetRolePermissions(SetRolePermissionsRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.SetRolePermissionsAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.RoleId, "role_id"),
            request.PermissionCodes));

    public override Task<Ack> UpdateUser(UpdateUserRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.UpdateUserAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.UserId, "user_id"),
            request.Email, request.DisplayName,
            string.IsNullOrEmpty(request.RoleId)
                ? null
                : OperatorContext.ParseId(request.RoleId, "role_id")));

    public override Task<Ack> UpdateUserRole(UpdateUserRoleRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.UpdateUserRoleAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.UserId, "user_id"),
            OperatorContext.ParseId(request.RoleId, "role_id")));

    public override Task<Ack> SetUserActive(SetUserActiveRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.SetUserActiveAsync(
            tenantId, actor,
            OperatorContext.ParseId(request.UserId, "user_id"), request.Active));

    public override Task<ResetUserPasswordResponse> ResetUserPassword(ResetUserPasswordRequest request, ServerCallContext context) =>
        Admin(context, async (tenantId, actor) => new ResetUserPasswordResponse
        {
            TemporaryPassword = await admin.ResetUserPasswordAsync(
                tenantId, actor, OperatorContext.ParseId(request.UserId, "user_id")),
        });

    public override Task<Ack> DeleteUser(DeleteUserRequest request, ServerCallContext context) =>
        AdminAck(context, (tenantId, actor) => admin.DeleteUserAsync(
            tenantId, actor, OperatorContext.ParseId(request.UserId, "user_id")));

    // The caller's own account. No permission — you may always look at yourself — but it does need the
    // authenticated subject, hence the user-scoped interceptor chain.
    public override async Task<CurrentUserResponse> GetCurrentUser(GetCurrentUserRequest request, ServerCallContext context)
    {
        var user = await repository.FindByIdAsync(OperatorContext.UserId(context))
            ?? throw new RpcException(new Status(StatusCode.NotFound, "User not found."));

        // Belt-and-braces: a token's tid is the user's own tenant, but never hand back a row from
        // another tenant's store.
        if (user.TenantId != OperatorContext.TenantId(context))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "User not found."));
        }

        return new CurrentUserResponse
        {
            UserId = user.Id.ToString(),
            Email = user.Email,
            DisplayName = user.DisplayName,
            OrganizationName = (await serverSettings.GetAsync(context.CancellationToken)).OrganizationName,
            ServerVersion = ServerVersion,
        };
    }

    // change_password authenticates by password, not by a session jti — so it revokes nothing itself;
    // ChangePasswordCommand revokes the account's sessions in its own transaction.
    public override async Task<ChangePasswordResponse> ChangePassword(ChangePasswordRequest request, ServerCallContext context)
    {
        try
        {
            var outcome = await mediator.Send(new ChangePasswordCommand(
                OperatorContext.UserId(context),
                OperatorContext.TenantId(context),
                request.CurrentPassword,
                request.NewPassword));

            // The caller's own tokens were just revoked with the rest — hand back the fresh pair so
            // the session carries on without a forced re-login.
            return new ChangePasswordResponse
            {
                AccessToken = outcome.AccessToken,
                RefreshToken = outcome.RefreshToken,
                AccessTokenExpiresUnixMs = outcome.AccessTokenExpiresAt.ToUnixTimeMilliseconds(),
            };
        }
        catch (PasswordChangeRejectedException e)
        {
            // InvalidArgument covers both "wrong current password" and the disallowed-new-password
            // cases; the message stays the same for both.
            throw new RpcException(new Status(StatusCode.InvalidArgument, e.Message));
        }
        catch (UnauthorizedAccessException e)
        {
            // The caller's account has since been deactivated.
            throw new RpcException(new Status(StatusCode.PermissionDenied, e.Message));
        }
    }

    private static async Task<T> Admin<T>(ServerCallContext context, Func<Guid, Guid, Task<T>> action)
    {
        OperatorContext.RequirePermission(context, "users.manage");
        try
        {
            return await action(OperatorContext.TenantId(context), OperatorContext.UserId(context));
        }
        catch (UserAdminException e)
        {
            throw new RpcException(new Status(e.Error switch
            {
                UserAdminError.NotFound => StatusCode.NotFound,
                UserAdminError.AlreadyExists => StatusCode.AlreadyExists,
                UserAdminError.FailedPrecondition => StatusCode.FailedPrecondition,
                _ => StatusCode.InvalidArgument,
            }, e.Message));
        }
    }

    private static Task<Ack> AdminAck(ServerCallContext context, Func<Guid, Guid, Task> action) =>
        Admin(context, async (tenantId, actor) =>
        {
            await action(tenantId, actor);
            return new Ack { Success = true };
        });
}
