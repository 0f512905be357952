/*
 * Exposes the agent-facing gRPC calls by turning protobuf requests into mediator commands and
 * turning handler outcomes into gRPC status codes. Enroll returns a computer id and agent token.
 * The other calls parse the computer id, pass the agent token and payload to a handler that
 * returns a bool, and report false as Unauthenticated. A heartbeat that is accepted also reads
 * server settings and sends back a policy built from them. Only Enroll and Heartbeat pass the peer
 * address on.
 */
using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Net;

namespace VelriNor.Server.Grpc;

/// <summary>
///     gRPC AgentRegistry service: the enroll/heartbeat/inventory/user-message surface agents use. The peer IP
///     comes from the server-side HTTP connection (never trusted from clients); per-computer calls carry the
///     agent token to the application handlers. Every heartbeat returns the agent policy with the server
///     certificate pins.
/// </summary>
public class AgentRegistryServiceImpl(
    IMediator mediator,
    IServerSettingsStore settings,
    ServerRuntimeInfo runtime,
    ILogger<AgentRegistryServiceImpl> logger) : AgentRegistryService.AgentRegistryServiceBase
{
    private static string? GetPeerIp(ServerCallContext context)
    {
        IPAddress? remoteIp = context.GetHttpContext().Connection.RemoteIpAddress;
        return remoteIp is null ? null : (remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp).ToString();
    }

    public override async Task<EnrollResponse> Enroll(EnrollRequest request, ServerCallContext context)
    {
        try
        {
            EnrollAgentResult result = await mediator.Send(new EnrollAgentCommand(
                request.Hostname,
                request.OsName,
                request.OsVersion,
                request.EnrollmentToken,
                GetPeerIp(context)));

            return new EnrollResponse { ComputerId = result.ComputerId.ToString(), AgentToken = result.AgentToken };
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only UnauthorizedAccessException is translated, and the handler's message goes to
            // the client as is; any other exception from enrollment propagates unchanged.
            throw new RpcException(new Status(StatusCode.Unauthenticated, ex.Message));
        }
    }

    public override async Task<HeartbeatResponse> Heartbeat(HeartbeatRequest request, ServerCallContext context)
    {
        // A malformed id fails before any handler runs, with InvalidArgument rather than
        // Unauthenticated, so a client can tell bad input from a bad token.
        if (!Guid.TryParse(request.ComputerId, out Guid computerId))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Invalid computer_id."));
        }

        bool ok = await mediator.Send(new HeartbeatCommand(
            computerId,
            request.AgentToken,
            request.CpuPct,
            request.RamPct,
            request.AgentVersion,
            GetPeerIp(context)));

        if (!ok)
        {
            logger.LogWarning(
                "Heartbeat rejected for computer-id {ComputerId}: invalid or stale agent token.",
                request.ComputerId);
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token or unknown computer."));
        }

        // Settings are read only after the heartbeat is accepted, so rejected agents cause no
        // lookup; the call's cancellation token ends the read if the client goes away.
        ServerSetting s = await settings.GetAsync(context.CancellationToken);
        AgentPolicy policy = new()
        {
            AutoUpdateEnabled = s.AgentAutoUpdateEnabled,
            UpdateCheckIntervalMinutes = s.AgentUpdateCheckIntervalMinutes,
            DeploymentTimeoutMinutes = s.AgentDeploymentTimeoutMinutes
        };
        // The pins are built again on every heartbeat from the settings read just above.
        policy.ServerCertificatePins.AddRange(ServerAdministrationService.AgentPins(runtime, s));

        return new HeartbeatResponse { Acknowledged = true, Policy = policy };
    }

    public override async Task<Ack> ReportInventory(InventoryReport request, ServerCallContext context)
    {
        if (!Guid.TryParse(request.ComputerId, out Guid computerId))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Invalid computer_id."));
        }
        // An absent protobuf message field arrives as null, so this check must come before the
        // dereferences below; repeated fields such as Disks and Software are never null and may be
        // empty.
        if (request.Hardware is null)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Missing hardware."));
        }

        List<Domain.DiskInfo> disks = request.Hardware.Disks
            .Select(d => new Domain.DiskInfo(d.Name, d.SizeGb, d.FreeGb)).ToList();
        // An installed date that does not parse, including an empty string, becomes null for that
        // entry instead of failing the whole report; parsing follows the current culture.
        List<SoftwareEntryInput> software = request.Software.Select(s => new SoftwareEntryInput(
            s.Name,
            s.Version,
            s.Publisher,
            DateOnly.TryParse(s.InstalledDate, out DateOnly d) ? d : null)).ToList();

        bool ok = await mediator.Send(new ReportInventoryCommand(
            computerId,
            request.AgentToken,
            request.Hardware.CpuModel,
            request.Hardware.CpuCores,
            request.Hardware.RamTotalMb,
            disks,
            request.Hardware.Gpu,
            software));

        // Unlike Heartbeat and SendUserMessage, a rejected inventory report is not logged.
        if (!ok)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token or unknown computer."));
        }
        return new Ack { Success = true };
    }

    public override async Task<Ack> SendUserMessage(UserMessageRequest request, ServerCallContext context)
    {
        if (!Guid.TryParse(request.ComputerId, out Guid computerId))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Invalid computer_id."));
        }
        // Empty or whitespace-only text is refused before the token is checked, so a bad message
        // with a bad token still gets InvalidArgument.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Missing text."));
        }

        bool ok = await mediator.Send(
            new SubmitUserMessageCommand(computerId, request.AgentToken, request.Text));

        if (!ok)
        {
            logger.LogWarning(
                "SendUserMessage rejected for computer-id {ComputerId}: invalid or stale agent token.",
                request.ComputerId);
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token or unknown computer."));
        }
        return new Ack { Success = true };
    }
}
