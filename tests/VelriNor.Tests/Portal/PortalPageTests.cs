using System.Net;
using System.Net.WebSockets;
using System.Text;
using Bunit;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using NSubstitute;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.Support;
using VelriNor.WebPortal.Remote;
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
    /// <summary>
    /// Empty until InitializeAsync enrols the operator and reads the computer's id.
    /// </summary>
    private string _computerId = string.Empty;

    private sealed class NoAntiforgery : AntiforgeryStateProvider
    {
        public override AntiforgeryRequestToken? GetAntiforgeryToken() => null;
    }

    public async Task InitializeAsync()
    {
        // Loose mode lets unplanned JS calls return defaults instead of failing the render.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddLogging();
        _ctx.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        var environment = Substitute.For<IWebHostEnvironment>();
        environment.EnvironmentName.Returns("Testing");
        _ctx.Services.AddSingleton(environment);
        // The test renderer's own browser doubles win over the ones the server registrations bring.
        var doubles = _ctx.Services.Where(d => d.ServiceType.Namespace is "Microsoft.JSInterop" or "Microsoft.AspNetCore.Components"
            or "Microsoft.AspNetCore.Components.Routing").ToList();
        // AddWebPortal brings its own browser services. The captured doubles are added after it
        // because the last registration of a type is the one resolved.
        _ctx.Services.AddWebPortal(o =>
        {
            // The portal reaches the test server on its real port and checks it against the host's
            // certificate pin.
            o.ServerAddress = $"https://localhost:{host.BaseAddress.Port}";
            o.ServerCertificatePin = host.Pin;
        });
        foreach (var descriptor in doubles)
            _ctx.Services.Add(descriptor);
        var session = new SessionState();
        // Registered after AddWebPortal, so this session wins over the portal's own.
        _ctx.Services.AddSingleton<ISessionState>(session);
        _ctx.Services.AddSingleton<AntiforgeryStateProvider>(new NoAntiforgery());
        // An interactive server circuit, so pages load their data after the first render.
        _ctx.Renderer.SetRendererInfo(new RendererInfo("Server", isInteractive: true));

        (var tokens, _computerId) = await host.OperatorAsync();
        session.SetSession(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt, tokens.DisplayName);
    }

    public async Task DisposeAsync() => await _ctx.DisposeAsync();

    /// <summary>Renders the page and waits until one of <paramref name="texts"/>, which only the server's answer brings, shows.</summary>
    private void Shows<TPage>(Action<ComponentParameterCollectionBuilder<TPage>>? parameters, params string[] texts) where TPage : IComponent
    {
        // Each rendered page is disposed after its check, so its calls stop before the next page
        // renders.
        using var cut = parameters is null ? _ctx.Render<TPage>() : _ctx.Render(parameters);
        // Any one of the texts is enough. Fifteen seconds covers the round trips to the server.
        cut.WaitForAssertion(() => Assert.Contains(texts, t => cut.Markup.Contains(t)), TimeSpan.FromSeconds(15));
        // No error alert may show even once the data has arrived.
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
        // Inventory takes its computer from the query string, so the address is set before
        // rendering.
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
        // Either text passes, whichever edition or trial state the server reports.
        Shows<VelriNor.WebPortal.Components.Pages.Licensing>(" edition", " trial");
        // Either the rule form or the empty state passes.
        Shows<Policies>("Alert when", "No policies yet");
        Shows<Reports>("Export computers");
        Shows<ServerSettings>("Enrollment token");
        // The placeholder page reads the address, so it is set first.
        _ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("remote-sessions");
        Shows<ComingSoon>("Start a session from a computer");
    }

    /// <summary>
    /// A signed-in browser opens one of the portal's remote sockets while the computer's half waits
    /// for the invite, as an agent does; returns the socket and the invite's session token.
    /// </summary>
    private async Task<(ClientWebSocket Socket, string SessionToken)> OpenRemoteSocketAsync(
        SessionBrokerService.SessionBrokerServiceClient broker, string path, string sessionType, CancellationToken ct)
    {
        await host.OperatorAsync();
        using var browser = host.OpenBrowser();
        // A redirect after the form post means the sign-in succeeded, and the browser keeps the
        // cookie the socket needs.
        var signIn = await browser.SubmitAsync("/account/login", "/account/login", "login",
            ("Input.Email", PostgresDatabase.AdminEmail), ("Input.Password", PortalServerHost.OperatorPassword));
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);

        using var invites = broker.WatchSessionRequests(new WatchSessionRequestsRequest
        {
            ComputerId = _computerId, AgentToken = PortalServerHost.AgentToken,
        }, cancellationToken: ct);
        // Gives the watch call time to reach the server before the socket asks for a session.
        await Task.Delay(500, ct);

        var socket = new ClientWebSocket();
        // The socket is authorised by the signed-in browser's cookies.
        socket.Options.Cookies = browser.Cookies;
        socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        await socket.ConnectAsync(new Uri(RemoteEndpoints.SocketUrl(host.BaseAddress.AbsoluteUri, path, _computerId)), ct);

        // Opening the socket must send exactly this invite to the waiting computer half.
        Assert.True(await invites.ResponseStream.MoveNext(ct));
        Assert.Equal(sessionType, invites.ResponseStream.Current.SessionType);
        return (socket, invites.ResponseStream.Current.SessionToken);
    }

    private Metadata AgentHeaders(string sessionToken) => new()
    {
        { "session-token", sessionToken }, { "computer-id", _computerId }, { "agent-token", PortalServerHost.AgentToken },
    };

    private static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // A single receive of up to 4096 bytes. Test messages are a few bytes, so one call holds
        // each whole message.
        var buffer = new byte[4096];
        var message = await socket.ReceiveAsync(buffer, ct);
        return (message.MessageType, buffer[..message.Count]);
    }

    [Fact]
    public async Task Remote_screen_socket_carries_frames_to_the_browser_and_keys_to_the_computer()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var channel = host.AgentChannel();
        var broker = new SessionBrokerService.SessionBrokerServiceClient(channel);
        var (socket, token) = await OpenRemoteSocketAsync(broker, RemoteEndpoints.ScreenPath, "remote_control", timeout.Token);
        using var _ = socket;
        using var screen = broker.PublishScreen(AgentHeaders(token), cancellationToken: timeout.Token);

        // The browser is told it is connected once the computer starts publishing.
        Assert.Equal("{\"t\":\"connected\"}", Encoding.UTF8.GetString((await ReceiveAsync(socket, timeout.Token)).Data));
        await screen.RequestStream.WriteAsync(new ScreenFrame { JpegData = ByteString.CopyFrom(1, 2, 3), Width = 1, Height = 1 });
        // Frame bytes reach the browser unchanged as one binary message.
        Assert.Equal((WebSocketMessageType.Binary, "010203"), await ReceiveAsync(socket, timeout.Token) is var (type, data) ? (type, Convert.ToHexString(data)) : default);

        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"t":"key","code":"KeyA","down":true}"""), WebSocketMessageType.Text, true, timeout.Token);
        Assert.True(await screen.ResponseStream.MoveNext(timeout.Token));
        // KeyA arrives at the computer as virtual key 0x41, pressed.
        Assert.Equal((0x41, true), (screen.ResponseStream.Current.Keyboard.VkCode, screen.ResponseStream.Current.Keyboard.KeyDown));

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", timeout.Token);
    }

    [Fact]
    public async Task Call_socket_carries_audio_both_ways()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var channel = host.AgentChannel();
        var (socket, token) = await OpenRemoteSocketAsync(
            new SessionBrokerService.SessionBrokerServiceClient(channel), RemoteEndpoints.CallPath, "voice_call", timeout.Token);
        using var _ = socket;
        using var agent = new VoiceCallService.VoiceCallServiceClient(channel).PublishAudio(AgentHeaders(token), cancellationToken: timeout.Token);

        // The browser is told the call is live once the computer joins.
        Assert.Equal("{\"t\":\"oncall\"}", Encoding.UTF8.GetString((await ReceiveAsync(socket, timeout.Token)).Data));
        await socket.SendAsync(new byte[] { 7, 8 }, WebSocketMessageType.Binary, true, timeout.Token);
        Assert.True(await agent.ResponseStream.MoveNext(timeout.Token));
        // Browser audio reaches the computer byte for byte as 16 kHz mono PCM.
        Assert.Equal(("0708", 16000, 1), (Convert.ToHexString(agent.ResponseStream.Current.PcmData.ToByteArray()),
            agent.ResponseStream.Current.SampleRate, agent.ResponseStream.Current.Channels));

        await agent.RequestStream.WriteAsync(new AudioChunk { PcmData = ByteString.CopyFrom(5, 6), SampleRate = 16000, Channels = 1 });
        // Audio from the computer reaches the browser unchanged as binary.
        Assert.Equal((WebSocketMessageType.Binary, "0506"), await ReceiveAsync(socket, timeout.Token) is var (type, data) ? (type, Convert.ToHexString(data)) : default);

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", timeout.Token);
    }
}
