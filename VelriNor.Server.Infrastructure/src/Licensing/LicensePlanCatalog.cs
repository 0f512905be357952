using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using VelriNor.Server.Application.Licensing;
using Microsoft.Extensions.Logging;

namespace VelriNor.Server.Infrastructure.Licensing;

/// <summary>
/// The server's own plan list (ADR-049), pulled from the Licence Service rather than maintained in
/// a second copy here. It is allowed to fail: a server that cannot reach the Licence Service must
/// still be able to tell you what is wrong with your licence.
///
/// Anything fetched replaces the set wholesale.
/// </summary>
public sealed class LicensePlanCatalog : ILicensePlanCatalog
{
    /// <summary>
    /// Relative and without a leading slash, so it resolves under the configured base path as long
    /// as that base ends in '/'.
    /// </summary>
    public const string Route = "api/v1/packages?product=velrinor";

    /// <summary>Matches the Licence Service's own 50-package ceiling (ADR-045).</summary>
    private const int MaxPlans = 50;

    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(2);

    private readonly HttpClient _http;
    private readonly Uri? _uri;
    private readonly TimeProvider _time;
    private readonly ILogger<LicensePlanCatalog> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _hasLoaded;
    private IReadOnlyList<LicensePlan> _plans = [];
    private DateTimeOffset _nextFetch = DateTimeOffset.MinValue;

    public LicensePlanCatalog(
        HttpClient http, LicensingOptions options, TimeProvider time,
        ILogger<LicensePlanCatalog> logger)
    {
        _http = http;
        _time = time;
        _logger = logger;

        // https only: a catalogue fetched over an unauthenticated channel should not be able to
        // invent licence plans.
        var configured = options.OnlineCheckUrl?.Trim();
        if (!string.IsNullOrEmpty(configured))
        {
            var baseUri = configured.EndsWith('/') ? configured : configured + '/';
            if (Uri.TryCreate(baseUri, UriKind.Absolute, out Uri? parsed) && parsed.Scheme == Uri.UriSchemeHttps)
                _uri = new Uri(parsed, Route);
        }
    }

    public async Task<IReadOnlyList<LicensePlan>> GetAsync(CancellationToken ct = default)
    {
        // With no usable https URL the catalogue stays empty for the life of the instance. Inside
        // the freshness window the cached list is returned without any I/O.
        if (_uri is null || _time.GetUtcNow() < _nextFetch)
            return _plans;

        // Started before deciding whether to wait, so after the first load the fetch carries on in
        // the background while this caller gets the current list.
        var refresh = RefreshAsync();

        // A deploy's worth of node pickers must not sit on a spinner because the Licence Service is
        // mid-restart; only callers before the first load wait on the round trip.
        return _hasLoaded ? _plans : await refresh.WaitAsync(ct);
    }

    private async Task<IReadOnlyList<LicensePlan>> RefreshAsync()
    {
        // Once something has loaded, callers arriving during a fetch take whatever is already there
        // rather than stacking up.
        if (!await _gate.WaitAsync(0))
        {
            if (_hasLoaded) return _plans;

            // Before the first load, wait for the in-flight fetch to finish, then release at once
            // and return whatever it produced.
            await _gate.WaitAsync();
            _gate.Release();
            return _plans;
        }

        try
        {
            // Checked again under the gate, because a fetch that finished while this caller queued
            // has already moved _nextFetch.
            if (_time.GetUtcNow() < _nextFetch) return _plans;

            try
            {
                var dto = await _http.GetFromJsonAsync<CatalogDto>(_uri, JsonSerializerOptions.Web);

                // A missing or empty package list clears the catalogue. Take runs before Select,
                // so at most 50 entries are parsed.
                _plans = (dto?.Packages ?? [])
                         .Take(MaxPlans)
                         .Select(ToPlan)
                         .ToList();

                _nextFetch = _time.GetUtcNow() + FreshFor;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                           or System.Text.Json.JsonException or FormatException)
            {
                // Quiet on purpose: this runs on a picker, and a server that never reaches the
                // Licence Service (an air-gapped install, say) must not be logging every time someone
                // opens a dropdown. Retried soon, so connectivity coming back shows up soon after.
                _logger.LogInformation("Licence service plan list unavailable: {Message}", ex.Message);

                // A failed fetch keeps the previous list and tries again after 2 minutes instead
                // of 15.
                _nextFetch = _time.GetUtcNow() + RetryAfter;
            }

            // Set after a failure too, so once the first attempt ends no caller waits on a fetch
            // again, even if the list is empty.
            _hasLoaded = true;
            return _plans;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A price or tax that will not parse throws FormatException, which fails the whole fetch and
    /// keeps the previous list. NumberStyles.Number accepts "1,234.50" as 1234.50 but rejects
    /// exponents and currency symbols.
    /// </summary>
    private static LicensePlan ToPlan(PackageDto p) => new(
        Name: Clip(p.Name, 120),
        Tier: Clip(p.Tier, 64),
        Type: Clip(p.Type, 32),
        Seats: p.Seats,
        DurationDays: p.DurationDays,
        SupportMonths: p.SupportMonths,
        Price: decimal.Parse(p.Price ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture),
        Currency: Clip(p.Currency, 3),
        TaxPercent: decimal.Parse(p.TaxPercent ?? "0", NumberStyles.Number, CultureInfo.InvariantCulture),
        Note: string.IsNullOrWhiteSpace(p.Note) ? null : Clip(p.Note, 255),
        Features: (p.Features ?? []).Take(64).Select(f => Clip(f, 80)).ToList());

    /// <summary>
    /// Null becomes empty. Longer text is cut to max chars, so "abcdef" with max 3 gives "abc".
    /// </summary>
    private static string Clip(string? s, int max) => s is null ? string.Empty : s[..Math.Min(s.Length, max)];

    private sealed record CatalogDto(List<PackageDto> Packages);

    // Decimal-as-string: moving money as a number in JSON loses precision in some clients.
    private sealed record PackageDto(
        string Name, string Tier, string Type, int Seats, int? DurationDays, int SupportMonths,
        string Price, string Currency, string TaxPercent, string? Note, List<string> Features);
}
