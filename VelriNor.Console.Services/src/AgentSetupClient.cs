/*
 * Streams the hub's agent installer into a stream the caller supplies, reporting fractional
 * progress along the way. It sends a GET with a bearer token when one is available. Not found,
 * forbidden and unauthorized responses become their own exceptions before the generic status
 * check. The body is then copied in 80 KB chunks.
 */
using System.Net;
using System.Net.Http.Headers;

namespace VelriNor.Console.Services;

/// <summary>Downloads the hub's agent installer over plain HTTP (GET /agent-setup).</summary>
public class AgentSetupClient : IAgentSetupClient
{
    private readonly IServerChannelProvider _channelProvider;
    private readonly IAuthTokenManager _tokens;

    public AgentSetupClient(IServerChannelProvider channelProvider, IAuthTokenManager tokens)
    {
        _channelProvider = channelProvider;
        _tokens = tokens;
    }

    public async Task DownloadSetupAsync(Stream destination, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var http = _channelProvider.CreateHttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, "/agent-setup");

        // Only attach a token if we have one.
        var token = await _tokens.GetAccessTokenAsync(ct);
        if (token is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // ResponseHeadersRead lets the status checks run, and copying begin, before the body is
        // buffered in full.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        if (resp.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("No agent setup has been published on the server yet.");
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("You don't have permission to download the agent.");
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("Your session expired — sign in again.");

        // Throws for any other non-success status not mapped above.
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength;
        await using var source = await resp.Content.ReadAsStreamAsync(ct);

        var buffer = new byte[1024 * 80];
        long copied = 0;
        int read;
        // The destination stream is neither flushed nor disposed here.
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            copied += read;
            // Progress is reported only when a positive Content-Length was sent; for example,
            // 40960 of 81920 bytes reports 0.5.
            if (total is > 0)
                progress?.Report((double)copied / total.Value);
        }
    }
}
