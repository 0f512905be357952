using VelriNor.Server.Application.Auth;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Computers;
using VelriNor.Shared.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelriNor.Server.Infrastructure.Persistence;

/// <summary>
/// First-run data, safe to run on every start: the default tenant, the permission list, the
/// built-in roles, and the first administrator from <c>Seed:AdminEmail</c> / <c>Seed:AdminPassword</c>.
/// Each step only adds what is missing.
/// </summary>
public static class DbSeeder
{
    public const string AdminsRoleName = "Admins";
    public const string DefaultAdminEmail = "admin@portal.example";

    public static async Task SeedAsync(
        VelriNorDbContext db,
        IOptions<EnrollmentOptions> enrollment,
        IPasswordHasher hasher,
        IConfiguration configuration,
        ILogger logger,
        CancellationToken ct = default)
    {
        var tenantId = enrollment.Value.DefaultTenantId;
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId, ct);
        if (tenant is null)
        {
            tenant = new Tenant { Id = tenantId, Name = "Default" };
            db.Tenants.Add(tenant);
            logger.LogInformation("Seeded the default tenant {TenantId}.", tenantId);
        }

        var known = await db.Permissions.Select(p => p.Code).ToListAsync(ct);
        foreach (var code in PermissionCodes.All.Except(known))
        {
            db.Permissions.Add(new Permission { Code = code });
        }
        await db.SaveChangesAsync(ct);

        if (tenant.DefaultRolesSeededAt is null)
        {
            var admins = new Role
            {
                TenantId = tenantId,
                Name = AdminsRoleName,
                Description = "Full access to every part of the server.",
                IsSystem = true,
            };
            foreach (var permission in await db.Permissions.ToListAsync(ct))
            {
                admins.RolePermissions.Add(new RolePermission { RoleId = admins.Id, PermissionId = permission.Id });
            }
            db.Roles.Add(admins);
            tenant.DefaultRolesSeededAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Seeded the built-in roles.");
        }

        if (await db.Users.AnyAsync(u => u.TenantId == tenantId, ct))
        {
            return;
        }

        var email = configuration["Seed:AdminEmail"];
        var password = configuration["Seed:AdminPassword"];
        if (string.IsNullOrWhiteSpace(password))
        {
            logger.LogWarning("No users exist and Seed:AdminPassword is not set: no administrator was created.");
            return;
        }

        var adminsRole = await db.Roles.FirstAsync(r => r.TenantId == tenantId && r.IsSystem && r.Name == AdminsRoleName, ct);
        var user = new User
        {
            TenantId = tenantId,
            Email = string.IsNullOrWhiteSpace(email) ? DefaultAdminEmail : email.Trim(),
            DisplayName = "Administrator",
            PasswordHash = hasher.Hash(password),
            IsActive = true,
            MustChangePassword = true,
        };
        db.Users.Add(user);
        db.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = adminsRole.Id });
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Seeded the first administrator {Email}.", user.Email);
    }
}
