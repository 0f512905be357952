using VelriNor.Server.Domain;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Persistence;

/// <summary>
/// The server's PostgreSQL model. Tables and columns are snake_case (the raw SQL in the repositories
/// names them so); relations other than Role.RolePermissions are joins by id.
/// </summary>
public class VelriNorDbContext(DbContextOptions<VelriNorDbContext> options) : DbContext(options)
{
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<Computer> Computers => Set<Computer>();
    public DbSet<HardwareInventory> HardwareInventories => Set<HardwareInventory>();
    public DbSet<SoftwareInventoryItem> SoftwareInventoryItems => Set<SoftwareInventoryItem>();
    public DbSet<Alert> Alerts => Set<Alert>();
    public DbSet<AlertRule> AlertRules => Set<AlertRule>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ChatMessage> ChatMessages => Set<ChatMessage>();
    public DbSet<Deployment> Deployments => Set<Deployment>();
    public DbSet<DeploymentTarget> DeploymentTargets => Set<DeploymentTarget>();
    public DbSet<DeploymentPackage> DeploymentPackages => Set<DeploymentPackage>();
    public DbSet<ScheduledTask> ScheduledTasks => Set<ScheduledTask>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<LicensingState> LicensingStates => Set<LicensingState>();
    public DbSet<ServerSetting> ServerSettings => Set<ServerSetting>();

    /// <summary>
    /// The snake_case convention derives every table and column name from the C# name, so renaming
    /// a property or DbSet renames its column or table.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.UseSnakeCaseNamingConvention();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Tenant>(e => e.HasKey(x => x.Id));

        b.Entity<User>(e =>
        {
            e.HasKey(x => x.Id);
            // Logins are case-insensitive: one account per lower-cased email.
            e.HasIndex(x => x.Email).IsUnique();
            e.HasIndex(x => x.TenantId);
        });

        b.Entity<Role>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.TenantId);
            // Deleting a role deletes its RolePermissions rows with it; this is the only
            // navigation in the model.
            e.HasMany(x => x.RolePermissions).WithOne().HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<Permission>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<RolePermission>(e =>
        {
            // The composite key allows a permission to be granted to a role at most once, so
            // inserting a duplicate grant fails.
            e.HasKey(x => new { x.RoleId, x.PermissionId });
            // Deleting a permission removes its grant from every role.
            e.HasOne<Permission>().WithMany().HasForeignKey(x => x.PermissionId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<UserRole>(e =>
        {
            // A user holds a role at most once, and deleting either the user or the role removes
            // the link.
            e.HasKey(x => new { x.UserId, x.RoleId });
            e.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Role>().WithMany().HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<RefreshToken>(e =>
        {
            e.HasKey(x => x.Id);
            // IsActive is not a column, so a query that filters on it cannot be translated to SQL.
            e.Ignore(x => x.IsActive);
            e.HasIndex(x => x.TokenHash).IsUnique();
            e.HasIndex(x => x.UserId);
            // Deleting a user deletes all of their refresh tokens.
            e.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<Computer>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.TenantId);
        });
        b.Entity<HardwareInventory>(e =>
        {
            // Keyed by ComputerId, so a computer has at most one hardware row.
            e.HasKey(x => x.ComputerId);
            // Disks are stored as a JSON column inside that row, not as a separate table, so they
            // have no ids of their own.
            e.ComplexCollection(x => x.Disks, d => d.ToJson());
        });
        b.Entity<SoftwareInventoryItem>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.ComputerId);
        });

        b.Entity<Alert>(e =>
        {
            e.HasKey(x => x.Id);
            // RuleId leads this index, so it serves lookups by rule, or by rule and computer.
            e.HasIndex(x => new { x.RuleId, x.ComputerId });
        });
        b.Entity<AlertRule>(e => e.HasKey(x => x.Id));
        b.Entity<AuditLog>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.OccurredAt);
        });
        b.Entity<ChatMessage>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => new { x.TenantId, x.ComputerId, x.CreatedAt });
        });

        b.Entity<Deployment>(e => e.HasKey(x => x.Id));
        b.Entity<DeploymentTarget>(e =>
        {
            e.HasKey(x => new { x.DeploymentId, x.ComputerId });
            e.HasIndex(x => new { x.ComputerId, x.Status });
        });
        b.Entity<DeploymentPackage>(e => e.HasKey(x => x.Id));
        b.Entity<ScheduledTask>(e =>
        {
            e.HasKey(x => x.Id);
            // IsEnabled leads this index, so it serves the search for enabled tasks ordered or
            // filtered by NextRunAt.
            e.HasIndex(x => new { x.IsEnabled, x.NextRunAt });
        });

        b.Entity<License>(e => e.HasKey(x => x.Id));
        // Singleton rows: Id is always 1, never generated.
        b.Entity<LicensingState>(e => e.Property(x => x.Id).ValueGeneratedNever());
        b.Entity<ServerSetting>(e => e.Property(x => x.Id).ValueGeneratedNever());
    }
}
