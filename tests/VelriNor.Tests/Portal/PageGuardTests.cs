using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Components;
using VelriNor.WebPortal.Components.Pages;
using VelriNor.WebPortal.Components.Shared;
using VelriNor.WebPortal.Services;

namespace VelriNor.Tests.Portal;

/// <summary>
/// The portal's per-page decision (<see cref="PageGuard"/>) rendered with a signed-in operator whose
/// token and licence the test chooses: sign-in redirects, permission refusals and the licence gate.
/// </summary>
public class PageGuardTests
{
    /// <summary>
    /// Returns no token, so forms in the layout render without antiforgery data.
    /// </summary>
    private sealed class NoAntiforgery : AntiforgeryStateProvider
    {
        public override AntiforgeryRequestToken? GetAntiforgeryToken() => null;
    }

    /// <summary>
    /// Builds a portal whose sign-in state follows the token. A null token means an anonymous
    /// visitor, and a null licence means the monitor has nothing yet.
    /// </summary>
    private static BunitContext Portal(string? token, LicenseStatusData? license)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var session = Substitute.For<ISessionState>();
        session.AccessToken.Returns(token);
        session.IsAuthenticated.Returns(token is not null);
        session.DisplayName.Returns("Ann Lee");
        var monitor = Substitute.For<ILicenseStatusMonitor>();
        monitor.Current.Returns(license);
        // The null-forgiving operator only quiets the compiler; a null licence is still returned
        // as null.
        monitor.GetAsync(Arg.Any<TimeSpan>(), Arg.Any<CancellationToken>()).Returns(license!);

        ctx.Services.AddSingleton(session);
        ctx.Services.AddSingleton(monitor);
        // PortalUser is built over the substituted session, so the token's claims decide the
        // permissions.
        ctx.Services.AddSingleton(new PortalUser(session));
        ctx.Services.AddSingleton(new ChatInbox(Substitute.For<IChatClient>()));
        ctx.Services.AddSingleton(new ToastService());
        ctx.Services.AddSingleton(Substitute.For<IUserClient>());
        ctx.Services.AddSingleton(Substitute.For<IAuthTokenManager>());
        ctx.Services.AddSingleton(Substitute.For<IComputerDirectoryClient>());
        ctx.Services.AddSingleton<AntiforgeryStateProvider>(new NoAntiforgery());
        // A static, non-interactive render, so the guard decides on the first render.
        ctx.Renderer.SetRendererInfo(new RendererInfo("Static", isInteractive: false));
        return ctx;
    }

    /// <summary>
    /// Only the page type goes in with no route values. The guard decides from the type and the
    /// current address.
    /// </summary>
    private static IRenderedComponent<PageGuard> Open(BunitContext ctx, Type page) =>
        ctx.Render<PageGuard>(p => p.Add(g => g.RouteData, new RouteData(page, new Dictionary<string, object?>())));

    private static string Operator(params string[] permissions) =>
        PortalRulesTests.Jwt(new Dictionary<string, object> { ["sub"] = "u1", ["permission"] = permissions });

    private static readonly LicenseStatusData Full =
        PortalRulesTests.License("active", "web_portal", "monitoring", "deployments", "inventory");

    [Fact]
    public void Page_without_its_permission_shows_access_denied_in_the_layout()
    {
        using var ctx = Portal(Operator("computers.view"), Full);
        var cut = Open(ctx, typeof(Users));

        Assert.Contains("You don't have access to this page", cut.Markup);
        Assert.Contains("class=\"sidebar\"", cut.Markup);
        Assert.DoesNotContain("href=\"users\"", cut.Markup); // the menu hides what the role can't open
    }

    public static TheoryData<LicenseStatusData, Type> Gates => new()
    {
        { PortalRulesTests.License("active", "monitoring", "deployments"), typeof(WebPortalUpsell) },
        { PortalRulesTests.License("expired", "web_portal", "deployments"), typeof(LicenseExpiredNotice) },
        { PortalRulesTests.License("active", "web_portal", "monitoring"), typeof(UpgradeExplainer) },
    };

    [Theory]
    [MemberData(nameof(Gates))]
    public void Licence_gate_replaces_the_page_with_its_prompt(LicenseStatusData license, Type prompt)
    {
        using var ctx = Portal(Operator("deployments.execute"), license);
        // The gate also reads the address, so it must match the page being opened.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("deployments");
        var cut = Open(ctx, typeof(Deployments));

        // The operator holds deployments.execute, so any prompt comes from the licence and not
        // from permissions.
        Assert.True(cut.FindComponents<AccessDenied>().Count == 0);
        Assert.Contains(cut.FindComponents<ComponentBase>(), c => c.Instance.GetType() == prompt);
        if (prompt == typeof(UpgradeExplainer))
            Assert.Equal("deployments", cut.FindComponent<UpgradeExplainer>().Instance.Feature);
    }

    [Fact]
    public void No_page_starts_before_its_licence_is_read()
    {
        var expired = PortalRulesTests.License("expired", "web_portal", "deployments");
        // Holds the licence read open so the test can look at the page before the licence arrives.
        var read = new TaskCompletionSource<LicenseStatusData?>();
        using var ctx = Portal(Operator("deployments.execute"), null);
        var monitor = ctx.Services.GetRequiredService<ILicenseStatusMonitor>();
        monitor.GetAsync(Arg.Any<TimeSpan>(), Arg.Any<CancellationToken>()).Returns(read.Task);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("deployments");
        var cut = Open(ctx, typeof(Deployments));
        Assert.Empty(cut.FindComponents<Deployments>());

        // Current is set before the read completes, so whatever reads Current afterwards sees the
        // expired licence.
        monitor.Current.Returns(expired);
        read.SetResult(expired);

        cut.WaitForAssertion(() => Assert.Single(cut.FindComponents<LicenseExpiredNotice>()));
        Assert.Empty(cut.FindComponents<Deployments>());
    }

    [Fact]
    public void Anonymous_visitor_is_sent_to_sign_in_with_the_page_to_return_to()
    {
        using var ctx = Portal(null, Full);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("inventory?computer=7");
        Open(ctx, typeof(Inventory));

        // The whole relative address, query included, is escaped into ReturnUrl.
        Assert.EndsWith("/account/login?ReturnUrl=%2Finventory%3Fcomputer%3D7", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void Initial_password_must_be_changed_before_any_page()
    {
        // The token has the page's permission but no sub. The password-change flag still wins over
        // the page.
        var token = PortalRulesTests.Jwt(new Dictionary<string, object> { ["permission"] = "users.manage", ["pwd_change_required"] = "true" });
        using var ctx = Portal(token, Full);
        Open(ctx, typeof(Users));

        Assert.EndsWith("/account/change-password", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }
}
