using VelriNor.Console.Services;
using VelriNor.WebPortal.Auth;
using VelriNor.WebPortal.Remote;
using VelriNor.WebPortal.Services;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace VelriNor.WebPortal;

/// <summary>Registration and mapping for the web client portal, the browser companion to the console.</summary>
public static class WebPortalExtensions
{
    /// <summary>
    /// Content-Security-Policy for the portal. Blazor Server serves a fixed same-origin script
    /// and a style sheet; the portal ships only images that are embedded
    /// or same-origin, and needs no inline scripts, framing, or third-party origins of its own.
    /// </summary>
    private const string ContentSecurityPolicy =
        "default-src 'self'; " +
        "script-src 'self'; " +
        "style-src 'self'; " +
        "img-src 'self' data:; " +
        "font-src 'self'; " +
        "connect-src 'self'; " +
        "worker-src 'self'; " +
        "frame-ancestors 'none'; " +
        "base-uri 'self'; " +
        "form-action 'self'; " +
        "object-src 'none'";

    /// <summary>
    /// Wires up the portal's Razor Components host, its authorization and cookie-bound session services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Optional options configuration, typically binding a <c>WebPortal</c> configuration section.</param>
    public static IServiceCollection AddWebPortal(this IServiceCollection services, Action<WebPortalOptions>? configure = null)
    {
        var options = services.AddOptions<WebPortalOptions>();
        if (configure is not null)
            options.Configure(configure);

        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddHttpContextAccessor();
        services.TryAddSingleton(TimeProvider.System);
        services.AddAuthentication().AddCookie("BradanexWeb",
            options =>
            {
                options.Cookie.Name = "__Host-BradanexWeb";
                options.Cookie.HttpOnly = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
                options.Cookie.SameSite = SameSiteMode.Strict;
                options.Cookie.Path = "/";
                // The cookie carries only a lookup key, so refreshing it moves no trust;
                // the server-side expiry inside it is what is actually enforced.
                options.SlidingExpiration = true;
                options.LoginPath = "/account/login";
                options.LogoutPath = "/account/logout";
                options.AccessDeniedPath = "/account/login";

                // The principal inside the cookie is only a lookup key. Confirm that this session
                // still exists and has not expired before letting it reach any page.
                options.Events.OnValidatePrincipal = ValidateSessionAsync;

                // Blazor WebSocket, remote-socket and file-download requests are not navigations, so an
                // anonymous one gets a bare 401 rather than a redirect to an HTML login page.
                options.Events.OnRedirectToLogin = context =>
                {
                    var path = context.Request.Path;
                    if (path.StartsWithSegments("/_blazor") || path.StartsWithSegments("/portal/files")
                        || path.StartsWithSegments("/portal/ws"))
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    else
                        context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };
            });

        services
            .AddOptions<CookieAuthenticationOptions>("BradanexWeb")
            .Configure<IOptions<WebPortalOptions>>((cookie, portal) => cookie.ExpireTimeSpan = portal.Value.SessionLifetime);

        services.AddAuthorizationBuilder()
            .AddPolicy("BradanexWeb", policy =>
                policy.AddAuthenticationSchemes("BradanexWeb")
                      .RequireAuthenticatedUser());

        services.AddAntiforgery(options =>
        {
            options.Cookie.Name = "__Host-BradanexWeb.Af";
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            options.Cookie.SameSite = SameSiteMode.Strict;
        });

        services.AddSingleton<WebSessionStore>();
        services.AddScoped<PortalSignIn>();
        services.AddScoped<PortalUser>();
        services.AddScoped<ToastService>();

        services.AddScoped<IConsoleSettingsStore, WebConsoleSettingsStore>();

        // One session state per connection.
        services.AddScoped<WebSessionState>();
        services.AddScoped<ISessionState>(sp => sp.GetRequiredService<WebSessionState>());
        services.AddScoped(sp => new SessionRefreshClient(sp.GetRequiredService<AuthClient>(), sp.GetRequiredService<WebSessionState>()));
        services.AddScoped<IAuthTokenManager>(sp => new AuthTokenManager(
            sp.GetRequiredService<ISessionState>(),
            () => sp.GetRequiredService<SessionRefreshClient>()));

        // One client channel per circuit, so each Blazor tab gets its own operator token
        // and its own connection.
        services.AddScoped<ServerChannelProvider>();
        services.AddScoped<IServerChannelProvider>(sp => sp.GetRequiredService<ServerChannelProvider>());

        // Every client the portal offers is one the console already ships, registered
        // scoped because the channel is per-circuit.
        services.AddScoped<AuthClient>();
        services.AddScoped<IAuthClient>(sp => sp.GetRequiredService<AuthClient>());
        services.AddScoped<IComputerDirectoryClient, ComputerDirectoryClient>();
        services.AddScoped<IDashboardClient, DashboardClient>();
        services.AddScoped<IAlertClient, AlertClient>();
        services.AddScoped<IChatClient, ChatClient>();
        services.AddScoped<ChatInbox>();
        services.AddScoped<IDeploymentClient, DeploymentClient>();
        services.AddScoped<ILicenseClient, LicenseClient>();
        services.AddScoped<ILicenseStatusMonitor>(sp => new LicenseStatusMonitor(sp.GetRequiredService<ILicenseClient>()));
        services.AddScoped<IUserClient, UserClient>();
        services.AddScoped<IUserAdminClient, UserAdminClient>();
        services.AddScoped<IAgentCommandClient, AgentCommandClient>();
        services.AddScoped<IThumbnailClient, ThumbnailClient>();
        services.AddScoped<IServerSettingsClient, ServerSettingsClient>();
        services.AddScoped<IRemoteSessionClient, RemoteSessionClient>();
        services.AddScoped<IFileTransferClient, FileTransferClient>();
        services.AddScoped<ITerminalClient, TerminalClient>();
        services.AddScoped<IAgentSetupClient, AgentSetupClient>();

        return services;
    }

    /// <summary>Hardening headers for every HTML and fallback response; gRPC-Web bytes are left untouched.</summary>
    public static IApplicationBuilder UseWebPortalSecurityHeaders(this IApplicationBuilder app) =>
        app.Use((context, next) =>
        {
            // The CSP and its companions protect the portal's HTML document and forms. The
            // gRPC-Web bytes are binary RPC messages, not documents, so they pass through
            // untouched rather than being wrapped in an HTML-document policy.
            if (context.Request.ContentType?.StartsWith("application/grpc", StringComparison.OrdinalIgnoreCase) != true)
            {
                var headers = context.Response.Headers;
                headers.ContentSecurityPolicy = ContentSecurityPolicy;
                headers.XContentTypeOptions = "nosniff";
                headers.XFrameOptions = "DENY";
                headers["Referrer-Policy"] = "no-referrer";
                headers["Cross-Origin-Opener-Policy"] = "same-origin";
                headers["Permissions-Policy"] = "camera=(), microphone=(self), geolocation=()";
            }

            return next(context);
        });

    /// <summary>
    /// Maps the pages and the sign-out form post.
    /// Every page requires an operator unless a page opts out with <c>@attribute [AllowAnonymous]</c>,
    /// except the Blazor framework's own scripts, which must load to render those very pages.
    /// </summary>
    public static IEndpointRouteBuilder MapWebPortal(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapRazorComponents<Components.App>()
            .AddInteractiveServerRenderMode()
            .RequireAuthorization("BradanexWeb")
            .Add(endpoint =>
            {
                // The framework's own routes under _framework/ serve the Blazor boot script and
                // its assets, which anonymous pages need too, so only those admit anonymous requests.
                if (endpoint is RouteEndpointBuilder { RoutePattern.RawText: { } rawPath }
                    && rawPath.TrimStart('/').StartsWith("_framework/", StringComparison.OrdinalIgnoreCase))
                {
                    endpoint.Metadata.Add(new AllowAnonymousAttribute());
                }
            });

        endpoints.MapPost("/account/logout", PortalSignIn.SignOutAsync)
            .RequireAuthorization("BradanexWeb");

        // Downloads and WebSocket channels are ordinary endpoints rather than Razor components.
        endpoints.MapPortalDownloads();
        endpoints.MapPortalRemote();
        return endpoints;
    }

    /// <summary>Drops the principal when its session is missing or expired.</summary>
    private static async Task ValidateSessionAsync(CookieValidatePrincipalContext context)
    {
        var store = context.HttpContext.RequestServices.GetRequiredService<WebSessionStore>();
        if (store.Get(context.Principal?.FindFirst("bradanex_sid")?.Value) is null)
        {
            context.RejectPrincipal();
            await context.HttpContext.SignOutAsync("BradanexWeb");
        }
    }
}
