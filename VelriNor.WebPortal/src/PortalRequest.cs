using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace VelriNor.WebPortal;

/// <summary>
/// Lets a plain endpoint (a download, a WebSocket) act as the signed-in operator: outside a circuit
/// nobody sets the authentication state that <see cref="Auth.WebSessionState"/> reads the session
/// id from, so it is set here from the request's cookie principal.
/// </summary>
internal static class PortalRequest
{
    public static void BindOperator(HttpContext http)
    {
        if (http.RequestServices.GetService<AuthenticationStateProvider>() is IHostEnvironmentAuthenticationStateProvider host)
        {
            host.SetAuthenticationState(Task.FromResult(new AuthenticationState(http.User)));
        }
    }
}
