using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;

namespace VelriNor.WebPortal;

/// <summary>File downloads the portal serves as plain HTTP rather than over the circuit.</summary>
public static class PortalDownloads
{
    public const string AgentSetupFileName = "VelriNor-Agent-Setup.exe";

    /// <summary>
    /// Maps <c>GET /portal/files/{computerId}?path=</c> (a file from a managed PC, streamed through
    /// the file-transfer session) and <c>GET /portal/agent-setup</c> (the server's agent installer).
    /// </summary>
    public static IEndpointRouteBuilder MapPortalDownloads(this IEndpointRouteBuilder endpoints)
    {
        // Both routes sit behind the same authorization policy as the rest of the portal.
        endpoints.MapGet("/portal/files/{computerId}", DownloadFileAsync).RequireAuthorization("BradanexWeb");
        endpoints.MapGet("/portal/agent-setup", DownloadAgentSetupAsync).RequireAuthorization("BradanexWeb");
        return endpoints;
    }

    private static async Task DownloadFileAsync(HttpContext http, string computerId, string? path)
    {
        // A missing or blank path is rejected before any service is resolved.
        if (string.IsNullOrWhiteSpace(path))
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        PortalRequest.BindOperator(http);
        var files = http.RequestServices.GetRequiredService<IFileTransferClient>();
        // The saved name is the last path segment under either separator, for example
        // "C:\Users\a\report.pdf" gives "report.pdf". A path made only of separators falls back to
        // "download".
        var name = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "download";
        await StreamAsync(http, name, body => files.DownloadFileAsync(computerId, path, body, http.RequestAborted));
    }

    private static async Task DownloadAgentSetupAsync(HttpContext http)
    {
        PortalRequest.BindOperator(http);
        var setup = http.RequestServices.GetRequiredService<IAgentSetupClient>();
        await StreamAsync(http, AgentSetupFileName, body => setup.DownloadSetupAsync(body, null, http.RequestAborted));
    }

    /// <summary>Streams a download; a failure before the first byte becomes a plain status and message.</summary>
    private static async Task StreamAsync(HttpContext http, string fileName, Func<Stream, Task> download)
    {
        // Headers are set before streaming, because they cannot change once the body has started.
        http.Response.ContentType = "application/octet-stream";
        var disposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
        disposition.SetHttpFileName(fileName);
        http.Response.Headers.ContentDisposition = disposition.ToString();
        try
        {
            await download(http.Response.Body);
        }
        catch (Exception ex) when (!http.RequestAborted.IsCancellationRequested)
        {
            // Once bytes have been sent the status is fixed, so the connection is cut. The client
            // then sees a broken download rather than a short file that looks complete.
            if (http.Response.HasStarted)
            {
                http.Abort();
                return;
            }

            // Clear drops the attachment headers too, so the error reaches the client as a plain
            // response body.
            http.Response.Clear();
            http.Response.StatusCode = ex switch
            {
                RpcException { StatusCode: StatusCode.PermissionDenied } or UnauthorizedAccessException => StatusCodes.Status403Forbidden,
                RpcException { StatusCode: StatusCode.NotFound } => StatusCodes.Status404NotFound,
                InvalidOperationException => StatusCodes.Status404NotFound,
                _ => StatusCodes.Status502BadGateway,
            };
            await http.Response.WriteAsync(ex is RpcException rpc ? rpc.Status.Detail : ex.Message);
        }
    }
}
