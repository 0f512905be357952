using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace VelriNor.Server.Grpc;

/// <summary>
/// Gates the gRPC surface on the resolved license: expiry and the per-tier feature set.
/// Agents are never refused. Their reports pass straight through, and their dispatch
/// streams wait on <see cref="Application.Licensing.ILicenseState.WaitUntilOperationalAsync"/>,
/// so an expired license holds those streams rather than severing them. Rules are an
/// exhaustive per-method table — a new RPC defaults to operator-gated, the fail-closed direction.
/// </summary>
public sealed class LicenseEnforcementInterceptor(Application.Licensing.ILicenseState state) : Interceptor
{
    /// <summary>
    /// Exempt and AgentReport behave the same in CheckAsync. Both skip every license check; they
    /// are kept apart only to label the traffic.
    /// </summary>
    private enum Kind { Exempt, AgentReport, AgentDispatch, Operator }
    private sealed record Rule(Kind Kind, string? Feature = null);

    /// <summary>
    /// Only the feature-free rules are shared instances. Operator rules carry a feature and are
    /// built per entry or per lookup.
    /// </summary>
    private static readonly Rule Exempt = new(Kind.Exempt);
    private static readonly Rule AgentReport = new(Kind.AgentReport);
    private static readonly Rule AgentDispatch = new(Kind.AgentDispatch);

    /// <summary>
    /// This text is sent as the status detail for both the gate's refusal and a clash with the
    /// "expired" trailer. Clients that match on the trailer do not depend on this wording.
    /// </summary>
    public const string ExpiredMessage =
        "License expired — apply a new license";

    // Methods of ServerSettingsService that are not in the table need the
    // server_settings feature, except GetOrganization, which only needs an
    // unexpired license. Every other method still takes the operator default:
    // an RPC added to that service tomorrow is gated, not silently ungated.
    private const string ServerSettingsPrefix = "/velrinor.v1.ServerSettingsService/";

    /// <summary>
    /// Keys are the full "/package.Service/Method" path, compared ordinally and case-sensitively. A
    /// misspelt key never matches, so that RPC falls to the operator default.
    /// </summary>
    private static readonly Dictionary<string, Rule> Rules = new(StringComparer.Ordinal)
    {
        // Auth + personal surface: reachable while expired so the operator can see / replace the license.
        ["/velrinor.v1.AuthService/Login"] = Exempt,
        ["/velrinor.v1.AuthService/Refresh"] = Exempt,
        ["/velrinor.v1.UserService/GetCurrentUser"] = Exempt,
        ["/velrinor.v1.UserService/ChangePassword"] = Exempt,
        ["/velrinor.v1.LicenseService/GetLicenseStatus"] = Exempt,
        ["/velrinor.v1.LicenseService/ApplyLicense"] = Exempt,
        ["/velrinor.v1.LicenseService/GetLicenseHistory"] = Exempt,
        ["/velrinor.v1.LicenseService/GetInstallationId"] = Exempt,

        // Agent traffic: never refused. Dispatch streams wait until the license is
        // operational instead.
        ["/velrinor.v1.AgentRegistryService/Enroll"] = AgentReport,
        ["/velrinor.v1.AgentRegistryService/Heartbeat"] = AgentReport,
        ["/velrinor.v1.AgentRegistryService/ReportInventory"] = AgentReport,
        ["/velrinor.v1.AgentRegistryService/SendUserMessage"] = AgentReport,
        ["/velrinor.v1.AgentCommandService/ReportCommandResult"] = AgentReport,
        ["/velrinor.v1.DeploymentService/ReportDeploymentResult"] = AgentReport,
        ["/velrinor.v1.ThumbnailService/PublishThumbnails"] = AgentReport,
        ["/velrinor.v1.AgentCommandService/WatchCommands"] = AgentDispatch,
        ["/velrinor.v1.DeploymentService/WatchDeployments"] = AgentDispatch,
        ["/velrinor.v1.SessionBrokerService/WatchSessionRequests"] = AgentDispatch,
        ["/velrinor.v1.SessionBrokerService/PublishScreen"] = AgentDispatch,
        ["/velrinor.v1.FileTransferService/PublishFileOps"] = AgentDispatch,
        ["/velrinor.v1.TerminalService/PublishTerminal"] = AgentDispatch,
        ["/velrinor.v1.VoiceCallService/PublishAudio"] = AgentDispatch,

        ["/velrinor.v1.ComputerDirectoryService/ListComputers"] = new(Kind.Operator, "monitoring"),
        ["/velrinor.v1.ComputerDirectoryService/WatchComputerEvents"] = new(Kind.Operator, "monitoring"),
        ["/velrinor.v1.ComputerDirectoryService/GetComputerDetail"] = new(Kind.Operator, "inventory"),
        ["/velrinor.v1.DashboardService/GetSummary"] = new(Kind.Operator, "monitoring"),
        ["/velrinor.v1.DashboardService/GetFleetTrend"] = new(Kind.Operator, "monitoring"),
        ["/velrinor.v1.ThumbnailService/WatchThumbnail"] = new(Kind.Operator, "monitoring"),
        ["/velrinor.v1.SessionBrokerService/StreamScreen"] = new(Kind.Operator, "remote_control"),
        ["/velrinor.v1.FileTransferService/StreamFileOps"] = new(Kind.Operator, "file_transfer"),
        ["/velrinor.v1.TerminalService/StreamTerminal"] = new(Kind.Operator, "terminal"),
        ["/velrinor.v1.VoiceCallService/StreamAudio"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.ChatService/ListConversations"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.ChatService/GetHistory"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.ChatService/SendMessage"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.ChatService/MarkRead"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.ChatService/WatchChat"] = new(Kind.Operator, "chat_calls"),
        ["/velrinor.v1.DeploymentService/CreateDeployment"] = new(Kind.Operator, "deployments"),
        ["/velrinor.v1.DeploymentService/ListDeployments"] = new(Kind.Operator, "deployments"),
        ["/velrinor.v1.DeploymentService/UploadPackage"] = new(Kind.Operator, "deployments"),
        ["/velrinor.v1.AlertService/ListAlerts"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.AlertService/AcknowledgeAlert"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.AlertService/ListAlertRules"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.AlertService/CreateAlertRule"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.AlertService/UpdateAlertRule"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.AlertService/DeleteAlertRule"] = new(Kind.Operator, "policies_alerts"),
        ["/velrinor.v1.UserService/CreateRole"] = new(Kind.Operator, "roles_custom"),
        ["/velrinor.v1.UserService/UpdateRole"] = new(Kind.Operator, "roles_custom"),
        ["/velrinor.v1.UserService/DuplicateRole"] = new(Kind.Operator, "roles_custom"),
        ["/velrinor.v1.UserService/DeleteRole"] = new(Kind.Operator, "roles_custom"),
        ["/velrinor.v1.UserService/SetRolePermissions"] = new(Kind.Operator, "roles_custom"),
        ["/velrinor.v1.UserService/SetRolePermission"] = new(Kind.Operator, "roles_custom"),
    };

    /// <summary>Methods missing from the table are operator-gated — new RPCs stay
    /// gated until someone decides otherwise, the fail-closed direction.</summary>
    private static Rule RuleFor(string method) =>
        Rules.TryGetValue(method, out var rule) ? rule
        : method.StartsWith(ServerSettingsPrefix, StringComparison.Ordinal)
            ? method.EndsWith("/GetOrganization", StringComparison.Ordinal)
                ? new Rule(Kind.Operator, // expiry only, no feature
                    null)
                :
                    new Rule(Kind.Operator, "server_settings")
            : new Rule(Kind.Operator);

    /// <summary>Feature requests live in the message, not the method name: a single-target
    /// dispatch stays usable on any tier; selecting a GROUP is the paid capability.</summary>
    private static string? FeatureFor(object? request) => request switch
    {
        Shared.Contracts.Grpc.SendCommandRequest c =>
            c.Command?.KindCase is Shared.Contracts.Grpc.AgentCommand.KindOneofCase.KillProcess
                or Shared.Contracts.Grpc.AgentCommand.KindOneofCase.StopProcess
                ? "processes"
                : c.ComputerIds is { Count: > 1 } ? "bulk_commands" : null,
        Shared.Contracts.Grpc.SessionRequest s => s.SessionType switch
        {
            "file_transfer" => "file_transfer",
            "terminal" => "terminal",
            "voice_call" => "chat_calls",
            _ => "remote_control",
        },
        _ => null,
    };

    /// <summary>Shared gate for all RPC shapes. <paramref name="request"/> is null for
    /// client-streaming and duplex calls, which get only the method's own feature check.</summary>
    public async Task CheckAsync(string method, object? request, CancellationToken ct)
    {
        // Exempt and AgentReport calls return without reading license state at all. Their rules
        // carry no feature, so nothing here can refuse them.
        var rule = RuleFor(method);
        switch (rule.Kind)
        {
            case Kind.Exempt:
                return;
            case Kind.AgentReport:
                return;
            case Kind.AgentDispatch:
                // Dispatch streams are held here rather than refused. The call's cancellation
                // token is passed on, so a departing agent can end the wait.
                await state.WaitUntilOperationalAsync(ct);
                return;
        }

        // Only operator rules reach this point, so license status is read only for operator calls.
        var status = await state.GetAsync(ct);
        // Expiry is checked before any feature, so an expired license always reports "expired",
        // even when the tier also lacks the feature.
        if (status.IsExpired)
            throw new RpcException(new Status(StatusCode.FailedPrecondition, ExpiredMessage), Trailer("expired"));
        // The method's own feature is checked before the one implied by the request, and the first
        // missing feature is the one named in the trailer. For example, a SessionRequest of type
        // "terminal" sent to a method whose rule requires "monitoring" is refused as
        // feature:monitoring when both are missing.
        foreach (var feature in new[] { rule.Feature, FeatureFor(request) })
            if (feature is not null && !status.Has(feature))
                throw new RpcException(new Status(StatusCode.FailedPrecondition,
                        $"Not included in your {Shared.Licensing.LicenseTiers.Label(status.Tier)} edition"),
                    Trailer($"feature:{feature}"));
    }

    /// <summary>Carries the reason for a license refusal in the bradanex-license trailer.</summary>
    private static Metadata Trailer(string value) => [new("bradanex-license", value)];

    /// <summary>License failures thrown by the services themselves are turned into the same
    /// FailedPrecondition + bradanex-license refusal the gate gives.</summary>
    private static RpcException Translate(Exception ex) => ex switch
    {
        Application.Licensing.LicenseExpiredException e =>
            new RpcException(new Status(StatusCode.FailedPrecondition, e.Message), Trailer("expired")),
        Application.Licensing.LicenseLimitException e =>
            new RpcException(new Status(StatusCode.FailedPrecondition, e.Message), Trailer("seats")),
        _ => throw new InvalidOperationException() // unreachable: caller filters first
    };

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // The gate runs before the handler and outside the try, so a refused call never reaches
        // the service. The gate's own RpcException is not caught by the filter below.
        await CheckAsync(context.Method, request, context.CancellationToken);
        try
        {
            return await continuation(request, context);
        }
        // License failures raised inside the service are reported as license refusals.
        catch (Exception ex) when (ex is Application.Licensing.LicenseExpiredException
            or Application.Licensing.LicenseLimitException)
        {
            // Only the two license exception types reach Translate, because the when-filter lets
            // every other exception propagate unchanged.
            throw Translate(ex);
        }
    }
    public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // With no single request to inspect, FeatureFor(null) yields null, so only the method's
        // own rule is enforced. A SendCommandRequest arriving on a client stream is never checked
        // for bulk_commands or processes.
        await CheckAsync(context.Method, null, context.CancellationToken);
        try
        {
            return await continuation(requestStream, context);
        }
        // License failures raised inside the service are reported as license refusals.
        catch (Exception ex) when (ex is Application.Licensing.LicenseExpiredException
            or Application.Licensing.LicenseLimitException)
        {
            throw Translate(ex);
        }
    }
    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        await CheckAsync(context.Method, request, context.CancellationToken);
        try
        {
            // A license failure raised after some responses were written still ends the stream
            // with the FailedPrecondition status.
            await continuation(request, responseStream, context);
        }
        // License failures raised inside the service are reported as license refusals.
        catch (Exception ex) when (ex is Application.Licensing.LicenseExpiredException
            or Application.Licensing.LicenseLimitException)
        {
            throw Translate(ex);
        }
    }
    public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        // As with client streaming, a duplex call is checked only once, before any message is
        // read. Messages read later on the stream are never re-checked against the license.
        await CheckAsync(context.Method, null, context.CancellationToken);
        try
        {
            await continuation(requestStream, responseStream, context);
        }
        // License failures raised inside the service are reported as license refusals.
        catch (Exception ex) when (ex is Application.Licensing.LicenseExpiredException
            or Application.Licensing.LicenseLimitException)
        {
            throw Translate(ex);
        }
    }
}
