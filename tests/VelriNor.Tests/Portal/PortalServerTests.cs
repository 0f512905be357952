using System.Net;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Server.Application.Licensing;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Portal;

/// <summary>The portal as a browser meets it, served by the server (behind the licence gate).</summary>
public class PortalServerTests(PortalServerHost host) : IClassFixture<PortalServerHost>
{
    private const string NewPassword = "Portal-Test-Passw0rd!";

    private static string Location(HttpResponseMessage response) => response.Headers.Location?.OriginalString ?? "";

    [Fact]
    public async Task Sign_in_change_the_initial_password_and_sign_out_through_the_cookie()
    {
        using var browser = host.OpenBrowser();

        var anonymous = await browser.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Contains("/account/login", Location(anonymous));
        var file = $"/portal/files/{Guid.NewGuid()}?path=C%3A%5Cboot.ini";
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync(file)).StatusCode);

        var wrong = await browser.SubmitAsync("/account/login", "/account/login", "login",
            ("Input.Email", PostgresDatabase.AdminEmail), ("Input.Password", "wrong-password"));
        Assert.Contains("Invalid email or password.", await wrong.Content.ReadAsStringAsync());

        var signIn = await browser.SubmitAsync("/account/login", "/account/login", "login",
            ("Input.Email", PostgresDatabase.AdminEmail), ("Input.Password", PostgresDatabase.AdminPassword));
        Assert.EndsWith("/account/change-password", Location(signIn));
        Assert.Contains(browser.Cookies.GetAllCookies(), c => c.Name == "__Host-BradanexWeb");

        // The seeded administrator must replace the initial password before any page opens.
        Assert.Contains("/account/change-password", Location(await browser.GetAsync("/settings")));
        var changed = await browser.SubmitAsync("/account/change-password", "/account/change-password", "change-password",
            ("Input.CurrentPassword", PostgresDatabase.AdminPassword),
            ("Input.NewPassword", NewPassword), ("Input.ConfirmPassword", NewPassword));
        Assert.True(changed.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.OK, changed.StatusCode.ToString());

        // Support is open whatever the licence; Settings is behind the licence gate, which follows the
        // server's own licence state.
        var support = await browser.GetAsync("/support");
        Assert.Equal(HttpStatusCode.OK, support.StatusCode);
        Assert.Contains(PostgresDatabase.AdminEmail, await support.Content.ReadAsStringAsync());
        var expired = (await host.Services.GetRequiredService<ILicenseState>().GetAsync()).IsExpired;
        var settings = await (await browser.GetAsync("/settings")).Content.ReadAsStringAsync();
        Assert.Contains(expired ? "License expired" : "Backup &amp; restore", settings);

        // A download is a plain request: it acts with the cookie's session (the server answers for
        // that operator, here that the computer doesn't exist).
        var download = await browser.GetAsync(file);
        Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
        Assert.Equal("Computer not found.", await download.Content.ReadAsStringAsync());

        var signOut = await browser.SubmitAsync("/settings", "/account/logout", "");
        Assert.EndsWith("/account/login", Location(signOut));
        Assert.Contains("/account/login", Location(await browser.GetAsync("/settings")));
    }
}
