using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

public class DatabaseTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    [Fact]
    public async Task Migrations_create_the_schema_and_seeding_again_adds_nothing()
    {
        await using (var scope = database.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<VelriNorDbContext>();
            // No pending migrations means the fixture applied all of them.
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // Seeding runs a second time here. The single-row checks below hold only if seeding
            // adds nothing on a repeat.
            await PostgresDatabase.SeedAsync(scope.ServiceProvider);
        }

        await using var check = database.CreateScope();
        var ctx = check.ServiceProvider.GetRequiredService<VelriNorDbContext>();
        Assert.Equal(PostgresDatabase.TenantId, Assert.Single(await ctx.Tenants.ToListAsync()).Id);
        Assert.Equal(PermissionCodes.All.Order(), (await ctx.Permissions.Select(p => p.Code).ToListAsync()).Order());
        var admins = Assert.Single(await ctx.Roles.Include(r => r.RolePermissions).ToListAsync());
        Assert.True(admins.IsSystem);
        // The system role carries every permission code.
        Assert.Equal(PermissionCodes.All.Count, admins.RolePermissions.Count);
        var admin = Assert.Single(await ctx.Users.ToListAsync());
        Assert.Equal(PostgresDatabase.AdminEmail, admin.Email);
        Assert.True(admin.MustChangePassword);
        Assert.Equal(admins.Id, Assert.Single(await ctx.UserRoles.ToListAsync()).RoleId);
    }

    [Fact]
    public async Task Scheduled_task_next_run_is_set_once_by_the_given_sql()
    {
        // The cron expression fires daily at 02:00.
        var task = new ScheduledTask { TenantId = PostgresDatabase.TenantId, Name = "nightly", CronExpression = "0 2 * * *", TaskType = "script" };
        await database.With<VelriNorDbContext, int>(db => { db.ScheduledTasks.Add(task); return db.SaveChangesAsync(); });
        var first = new DateTimeOffset(2030, 1, 1, 2, 0, 0, TimeSpan.Zero);

        await database.With<IScheduledTaskRepository, bool>(async r => { await r.SetNextRunAsync(task.Id, first); return true; });
        // A second, later value must not overwrite the first.
        await database.With<IScheduledTaskRepository, bool>(async r => { await r.SetNextRunAsync(task.Id, first.AddDays(1)); return true; });

        // Due at the first time, the task still has the first value as NextRunAt.
        var due = await database.With<IScheduledTaskRepository, IReadOnlyList<ScheduledTask>>(r => r.GetDueTasksAsync(first));
        Assert.Equal(first, Assert.Single(due, t => t.Id == task.Id).NextRunAt);
    }
}
