using Grpc.Core;
using Grpc.Core.Interceptors;
using Grpc.Net.Client;
using VelriNor.Shared.Security;

namespace VelriNor.Console.Services;

/// <summary>
/// One HTTPS gRPC channel to <see cref="ConsoleSettings.ServerAddress"/>. The server's certificate is
/// accepted only when its pin is in <see cref="ConsoleSettings.TrustedServerPins"/>; a refused pin is kept
/// for the trust prompt (<see cref="TakeUnpinnedServerPin"/>). The bearer token is attached on every call
/// attempt, so a call replayed by <see cref="AuthRetryInterceptor"/> carries the refreshed token.
/// </summary>
public sealed class ServerChannelProvider : IServerChannelProvider, IDisposable
{
    private const string AuthServiceName = "velrinor.v1.AuthService";

    private readonly IConsoleSettingsStore _settings;
    private readonly ISessionState _session;
    private readonly IAuthTokenManager _tokens;
    private readonly object _gate = new();
    private GrpcChannel? _channel;
    private CallInvoker? _invoker;
    private string? _address;
    private string? _unpinnedPin;

    public ServerChannelProvider(IConsoleSettingsStore settings, ISessionState session, IAuthTokenManager tokens)
    {
        _settings = settings;
        _session = session;
        _tokens = tokens;
    }

    /// <summary>True for the sign-in service, whose calls carry no token and are never retried.</summary>
    public static bool IsAuthService(string serviceName) => serviceName == AuthServiceName;

    public CallInvoker GetCallInvoker()
    {
        var address = _settings.Load().ServerAddress;
        lock (_gate)
        {
            if (_invoker is null || _address != address)
            {
                _channel?.Dispose();
                _channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
                {
                    HttpHandler = CreateHandler(),
                    // Callers stop their calls with a token and expect OperationCanceledException then.
                    ThrowOperationCanceledOnCancellation = true,
                    Credentials = ChannelCredentials.Create(ChannelCredentials.SecureSsl,
                        CallCredentials.FromInterceptor(AttachTokenAsync)),
                });
                _invoker = _channel.Intercept(new AuthRetryInterceptor(_tokens, _session));
                _address = address;
            }

            return _invoker;
        }
    }

    public HttpClient CreateHttpClient()
        => new(CreateHandler(), disposeHandler: true) { BaseAddress = new Uri(_settings.Load().ServerAddress) };

    public string? TakeUnpinnedServerPin() => Interlocked.Exchange(ref _unpinnedPin, null);

    // The pins are read on every handshake, so a pin trusted after a refusal counts at the next call.
    private HttpMessageHandler CreateHandler()
        => ServerCertificatePin.CreateHandler(
            () => _settings.Load().TrustedServerPins,
            pin => Volatile.Write(ref _unpinnedPin, pin));

    private async Task AttachTokenAsync(AuthInterceptorContext context, Metadata metadata)
    {
        if (IsAuthService(ServiceName(context.ServiceUrl)))
        {
            return;
        }

        var token = await _tokens.GetAccessTokenAsync(context.CancellationToken);
        if (token is not null)
        {
            metadata.Add("authorization", "Bearer " + token);
        }
    }

    // ServiceUrl is the address followed by "/package.Service".
    private static string ServiceName(string serviceUrl) => serviceUrl[(serviceUrl.LastIndexOf('/') + 1)..];

    public void Dispose()
    {
        lock (_gate)
        {
            _channel?.Dispose();
            _channel = null;
            _invoker = null;
        }
    }
}
