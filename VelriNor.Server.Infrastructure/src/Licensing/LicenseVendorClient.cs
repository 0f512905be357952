using System.Net.Http;
using System.Text;
using System.Text.Json;
using VelriNor.Server.Application.Licensing;
using VelriNor.Shared.Licensing;
using Microsoft.Extensions.Logging;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// Calls the vendor's licence service at <c>Licensing:OnlineCheckUrl</c>. Requests go out as JSON in the
/// licensing contract's layout (<see cref="LicenseJson.Options"/>); a 2xx answer is the service's signed
/// text, which the caller verifies. A 4xx answer carrying a <see cref="LicenseServiceError"/> body is a
/// refusal; anything else (no answer, a timeout, a 5xx) leaves the service unavailable.
/// </summary>
public sealed class LicenseVendorClient : ILicenseVendorClient
{
    public const string CheckRoute = "api/v1/licenses/check";
    public const string TrialRoute = "api/v1/trials";
    public const string ActivateRoute = "api/v1/licenses/activate";

    private readonly HttpClient _http;
    private readonly ILogger<LicenseVendorClient> _logger;
    private readonly Uri? _baseUri;

    public LicenseVendorClient(HttpClient http, LicensingOptions options, ILogger<LicenseVendorClient> logger)
    {
        _http = http;
        _logger = logger;
        var configured = options.OnlineCheckUrl?.Trim();
        if (!string.IsNullOrEmpty(configured)
            && Uri.TryCreate(configured.EndsWith('/') ? configured : configured + '/', UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            _baseUri = parsed;
        }
    }

    public bool IsConfigured => _baseUri is not null;

    public Task<VendorReply> CheckAsync(LicenseCheckRequest request, CancellationToken ct = default)
        => PostAsync(CheckRoute, request, ct);

    public Task<VendorReply> RequestTrialAsync(TrialRequest request, CancellationToken ct = default)
        => PostAsync(TrialRoute, request, ct);

    public Task<VendorReply> ActivateAsync(ActivateRequest request, CancellationToken ct = default)
        => PostAsync(ActivateRoute, request, ct);

    private async Task<VendorReply> PostAsync<TRequest>(string route, TRequest request, CancellationToken ct)
    {
        if (_baseUri is null)
            return VendorReply.Unavailable("the licence service is not configured");

        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request, LicenseJson.Options), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(new Uri(_baseUri, route), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return new VendorReply(VendorOutcome.Ok, body.Trim(), null);

            var code = (int)response.StatusCode;
            if (code is >= 400 and < 500 && ReadError(body) is { } error)
            {
                _logger.LogInformation("The licence service refused {Route}: {Error}", route, error);
                return new VendorReply(VendorOutcome.Rejected, null, error);
            }
            return VendorReply.Unavailable($"the licence service answered HTTP {code}");
        }
        catch (HttpRequestException e)
        {
            _logger.LogInformation("The licence service could not be reached: {Message}", e.Message);
            return VendorReply.Unavailable(e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return VendorReply.Unavailable("the licence service did not answer in time");
        }
    }

    private static string? ReadError(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseServiceError>(body, LicenseJson.Options)?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
