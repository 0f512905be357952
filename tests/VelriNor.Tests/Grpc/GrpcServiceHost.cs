using Microsoft.Extensions.DependencyInjection;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Grpc;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Grpc;

/// <summary>
/// The server's registrations over a throw-away database (<see cref="PostgresDatabase"/>) plus the runtime
/// info Program.cs registers, without the gRPC interceptors and the MediatR licence behaviour: each service
/// is built per call from a scope, as the gRPC host builds it, and reached behind the gate. (This install's
/// licence fails verification, so the gate itself refuses; the interceptor tests cover it.)
/// </summary>
public sealed class GrpcServiceHost() : PostgresDatabase(null, services =>
    {
        services.AddSingleton(new ServerRuntimeInfo([5295], 5295, 5295, 8, null, false, "Testing", TenantId));
        services.Remove(services.Single(d => d.ImplementationType == typeof(LicensePipelineBehavior<,>)));
    }), IAsyncLifetime
{
    public Guid AdminId { get; private set; }

    public new async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var login = await Call<AuthServiceImpl, LoginResponse>(s => s.Login(
            new LoginRequest { Email = AdminEmail, Password = AdminPassword }, Anonymous("/velrinor.v1.AuthService/Login")));
        AdminId = Guid.Parse(new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(login.AccessToken).Subject);
    }

    /// <summary>Builds the service in a fresh scope and runs one call on it.</summary>
    public async Task<TResult> Call<TService, TResult>(Func<TService, Task<TResult>> call) where TService : class
    {
        await using var scope = CreateScope();
        return await call(ActivatorUtilities.CreateInstance<TService>(scope.ServiceProvider));
    }

    public async Task Run<TService>(Func<TService, Task> call) where TService : class
    {
        await using var scope = CreateScope();
        await call(ActivatorUtilities.CreateInstance<TService>(scope.ServiceProvider));
    }

    public static TestCallContext Anonymous(string method, params (string, string)[] headers)
        => new(method, null, default, headers);

    /// <summary>The seeded administrator, holding every permission.</summary>
    public TestCallContext Admin(string method, CancellationToken ct = default, params (string, string)[] headers)
        => new(method, TestCallContext.Operator(TenantId, AdminId, [.. PermissionCodes.All]), ct, headers);

    /// <summary>A computer as enrolment stores it (enrolment itself holds to the failing licence).</summary>
    public async Task<(string ComputerId, string AgentToken)> EnrollAsync(string hostname)
    {
        var (id, token) = await Infrastructure.ComputerTests.AddComputerAsync(this, hostname);
        return (id.ToString(), token);
    }
}
