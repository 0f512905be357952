using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Host;

/// <summary>
/// The server as Program.cs builds it (settings from the environment, migration and seeding at start,
/// the gRPC services behind both interceptors), on a database of its own.
/// </summary>
public class ServerStartTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    [Fact]
    public async Task The_seeded_admin_signs_in_over_grpc_and_the_token_is_accepted()
    {
        // Program.cs reads its settings from the environment, so each is set as a process
        // variable, with "__" as the environment form of the ":" section separator. Every
        // directory sits under this fixture's data directory, so runs do not share files.
        var settings = new Dictionary<string, string>
        {
            ["ConnectionStrings__VelriNor"] = database.ConnectionString,
            ["Jwt__SigningKey"] = PostgresDatabase.SigningKey,
            ["Enrollment__SharedToken"] = PostgresDatabase.EnrollmentToken,
            ["Enrollment__DefaultTenantId"] = PostgresDatabase.TenantId.ToString(),
            ["Seed__AdminEmail"] = PostgresDatabase.AdminEmail,
            ["Seed__AdminPassword"] = PostgresDatabase.AdminPassword,
            ["Licensing__OnlineCheckUrl"] = "",
            ["ServerSettings__BackupsDirectory"] = Path.Combine(database.DataDirectory, "backups"),
            ["ServerSettings__AgentKitDirectory"] = Path.Combine(database.DataDirectory, "agent-kit"),
            ["Packages__RootDirectory"] = Path.Combine(database.DataDirectory, "packages"),
            ["AgentUpdate__BuildsDirectory"] = Path.Combine(database.DataDirectory, "agent-builds"),
        };
        // These variables are process-wide and must be set before the factory builds the host.
        foreach (var (key, value) in settings)
            Environment.SetEnvironmentVariable(key, value);
        try
        {
            await using var server = new WebApplicationFactory<Program>();
            // The channel goes through the test server's in-memory handler, so no network port is
            // opened.
            using var channel = GrpcChannel.ForAddress(server.Server.BaseAddress,
                new GrpcChannelOptions { HttpHandler = server.Server.CreateHandler() });

            var auth = new AuthService.AuthServiceClient(channel);
            // A wrong password has to reach the client as a gRPC Unauthenticated status, not as
            // some other failure.
            var wrong = await Assert.ThrowsAsync<RpcException>(() => auth.LoginAsync(
                new LoginRequest { Email = PostgresDatabase.AdminEmail, Password = "not-the-password" }).ResponseAsync);
            Assert.Equal(StatusCode.Unauthenticated, wrong.StatusCode);

            var login = await auth.LoginAsync(new LoginRequest { Email = PostgresDatabase.AdminEmail, Password = PostgresDatabase.AdminPassword });
            // The seeded admin is always flagged to change the password at first sign-in.
            Assert.True(login.MustChangePassword);

            // The access token travels as a bearer value in the Authorization metadata.
            var me = await new UserService.UserServiceClient(channel).GetCurrentUserAsync(new GetCurrentUserRequest(),
                new Metadata { { "Authorization", "Bearer " + login.AccessToken } });
            Assert.Equal(PostgresDatabase.AdminEmail, me.Email);
        }
        finally
        {
            // The variables are cleared even on failure so they cannot leak into later tests in
            // the same process.
            foreach (var key in settings.Keys)
                Environment.SetEnvironmentVariable(key, null);
        }
    }
}
