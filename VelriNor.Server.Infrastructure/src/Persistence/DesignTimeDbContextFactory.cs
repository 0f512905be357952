using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace VelriNor.Server.Infrastructure.Persistence;

/// <summary>
/// Lets the EF tools build the context without running the server's Program.cs (which needs the
/// JWT and enrollment secrets and writes TLS files). The connection string comes from the
/// <c>ConnectionStrings__VelriNor</c> environment variable, else the local development database.
/// </summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<VelriNorDbContext>
{
    public VelriNorDbContext CreateDbContext(string[] args)
    {
        var connection = Environment.GetEnvironmentVariable("ConnectionStrings__VelriNor")
                         ?? "Host=localhost;Port=5432;Database=velrinor;Username=velrinor;Password=velrinor";
        return new VelriNorDbContext(new DbContextOptionsBuilder<VelriNorDbContext>().UseNpgsql(connection).Options);
    }
}
