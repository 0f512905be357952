using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using NSubstitute;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;
using VelriNor.Tests.Support;
using VelriNor.WebPortal;
using VelriNor.WebPortal.Components.Pages;

namespace VelriNor.Tests.Portal;

/// <summary>
/// Each portal page rendered in an interactive circuit with the portal's own registrations and an
/// operator's session, its data coming from the server's services over the loopback channel.
/// </summary>
public class PortalPageTests(PortalServerHost host) : IClassFixture<PortalServerHost>, IAsyncLifetime
{
    private const string Hostname = PortalServerHost.Hostname;
    private readonly BunitContext _ctx = new();
    private string _computerId = string.Empty;

    private sealed class NoAntiforgery : AntiforgeryStateProvider
    {
        public override AntiforgeryRequestToken? GetAntiforgeryToken() => null;
    }

    public async Task InitializeAsync()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddLogging();
        _ctx.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        var environment = Substitute.For<IWebHostEnvironment>();
        environment.EnvironmentName.Returns("Testing");
        _ctx.Services.AddSingleton(environment);
        // The test renderer's own browser doubles win over the ones the server registrations bring.
        var doubles = _ctx.Services.Where(d => d.ServiceType.Namespace is "Microsoft.JSInterop" or "Microsoft.AspNetCore.Components"
            or "Microsoft.AspNetCore.Components.Routing").ToList();
        _ctx.Services.AddWebPortal(o =>
        {
            o.ServerAddress = $"https://localhost:{host.BaseAddress.Port}";
            o.ServerCertificatePin = host.Pin;
        });
        foreach (var descriptor in doubles)
            _ctx.Services.Add(descriptor);
        var session = new SessionState();
        _ctx.Services.AddSingleton<ISessionState>(session);
        _ctx.Services.AddSingleton<AntiforgeryStateProvider>(new NoAntiforgery());
        _ctx.Renderer.SetRendererInfo(new RendererInfo("Server", isInteractive: true));

        (var tokens, _computerId) = await host.OperatorAsync();
        session.SetSession(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt, tokens.DisplayName);
    }

    public async Task DisposeAsync() => await _ctx.DisposeAsync();

    /// <summary>Renders the page and waits until one of <paramref name="texts"/>, which only the server's answer brings, shows.</summary>
    private void Shows<TPage>(Action<ComponentParameterCollectionBuilder<TPage>>? parameters, params string[] texts) where TPage : IComponent
    {
        using var cut = parameters is null ? _ctx.Render<TPage>() : _ctx.Render(parameters);
        cut.WaitForAssertion(() => Assert.Contains(texts, t => cut.Markup.Contains(t)), TimeSpan.FromSeconds(15));
        Assert.DoesNotContain("alert-danger", cut.Markup);
    }

    private void Shows<TPage>(params string[] texts) where TPage : IComponent => Shows<TPage>(null, texts);

    [Fact]
    public void Fleet_pages_show_the_enrolled_computer()
    {
        Shows<Computers>(Hostname);
        Shows<ComputerDetail>(p => p.Add(c => c.Id, _computerId), "1.2.3");
        Shows<Monitoring>(Hostname);
        Shows<Chat>(Hostname);
        Shows<RemoteSession>(p => p.Add(c => c.Id, _computerId), Hostname);
        _ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("inventory?computer=" + _computerId);
        Shows<Inventory>("10.0.0.7");
        Shows<Deployments>("No deployments yet");
        Shows<Dashboard>("Updated just now");
    }

    [Fact]
    public void Account_and_administration_pages_show_the_server_data()
    {
        Shows<Users>(PostgresDatabase.AdminEmail);
        Shows<Roles>("Admins");
        Shows<Settings>(PostgresDatabase.AdminEmail);
        Shows<VelriNor.WebPortal.Components.Pages.Support>(PostgresDatabase.AdminEmail);
        Shows<VelriNor.WebPortal.Components.Pages.Licensing>(" edition", " trial");
        Shows<Policies>("Alert when", "No policies yet");
        Shows<Reports>("Export computers");
        Shows<ServerSettings>("Enrollment token");
        _ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("remote-sessions");
        Shows<ComingSoon>("Start a session from a computer");
    }
}
