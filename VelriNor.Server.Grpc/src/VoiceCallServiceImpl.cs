/*
 * Relays call audio between an agent and an operator console through a relay object that both
 * sides look up by the same session token. The agent side authenticates with its computer id and
 * agent token, while the console side needs authorization and ownership of the relay. Each side
 * copies its incoming chunks into one channel of the relay and drains the other channel into its
 * response stream. Cancelling the relay's teardown token from either side ends the other side's
 * pumps. Only the console side writes the audit entry and records the call.
 */
using System.Threading.Channels;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.VoiceCalls;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using MediatR;
using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

/// <summary>
/// Relays voice-call audio in both directions between the agent and the operator console of one session.
/// </summary>
public class VoiceCallServiceImpl(IMediator mediator, IVoiceCallRelayStore relayStore, IAuditLogger auditLogger)
    : VoiceCallService.VoiceCallServiceBase
{
    public override async Task PublishAudio(IAsyncStreamReader<AudioChunk> requestStream,
        IServerStreamWriter<AudioChunk> responseStream, ServerCallContext context)
    {
        // validate the agent token and bind the publisher to its session id.
        var sessionId = RelayCalls.RequireHeader(context, "session-token");
        var computerIdText = RelayCalls.RequireHeader(context, "computer-id");
        var agentToken = RelayCalls.RequireHeader(context, "agent-token");
        // The Guid parse short-circuits, so a malformed computer id is rejected as unauthenticated
        // without querying token validation.
        if (!Guid.TryParse(computerIdText, out var computerKey) ||
            !await mediator.Send(new ValidateAgentTokenQuery(computerKey, agentToken)))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token."));

        // Binds the agent to the relay created for its own computer, comparing against the Guid's
        // default hyphenated lowercase text form.
        if (!relayStore.TryGet(sessionId, out var relay) || relay.ComputerId != computerKey.ToString())
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown or expired session."));

        relay.MarkAgentJoined();
        // The gate fires when this client disconnects or when the console side cancels teardown.
        using var gate = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, relay.Teardown.Token);
        try
        {
            await RelayCalls.PumpUntilEitherEndsAsync(gate.Token,
                async ct =>
                {
                    // The TryWrite result is ignored, so a chunk the channel refuses is dropped
                    // rather than awaited.
                    await foreach (var chunk in requestStream.ReadAllAsync(ct))
                        relay.ToConsole.Writer.TryWrite(new AudioChunkDto(chunk.PcmData.ToByteArray(), chunk.SampleRate, chunk.Channels));
                },
                async ct =>
                {
                    await foreach (var chunk in relay.ToAgent.Reader.ReadAllAsync(ct))
                        await responseStream.WriteAsync(ToProto(chunk), ct);
                });
        }
        finally
        {
            // Removing the session stops further lookups, cancelling teardown stops the console's
            // pumps, and completing both writers lets any pending ReadAllAsync loops finish.
            relayStore.Remove(sessionId);
            relay.Teardown.Cancel();
            relay.ToConsole.Writer.TryComplete();
            relay.ToAgent.Writer.TryComplete();
        }

        // Reached only when pumping returned without throwing, after cleanup has run.
        RelayCalls.ThrowIfExpired(relay);
    }

    [Authorize]
    public override async Task StreamAudio(IAsyncStreamReader<AudioChunk> requestStream,
        IServerStreamWriter<AudioChunk> responseStream, ServerCallContext context)
    {
        var sessionId = RelayCalls.RequireHeader(context, "session-token");
        if (!relayStore.TryGet(sessionId, out var relay))
            throw new RpcException(new Status(StatusCode.NotFound, "Unknown or expired session."));
        RelayCalls.RequireOwner(relay, context);

        relay.MarkConsoleJoined();
        using var gate = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, relay.Teardown.Token);
        // The fault is held so teardown, the audit entry and the call record still happen before
        // it is rethrown.
        Exception? pumpFault = null;
        try
        {
            await RelayCalls.PumpUntilEitherEndsAsync(gate.Token,
                async ct =>
                {
                    await foreach (var chunk in requestStream.ReadAllAsync(ct))
                        relay.ToAgent.Writer.TryWrite(new AudioChunkDto(chunk.PcmData.ToByteArray(), chunk.SampleRate, chunk.Channels));
                },
                async ct =>
                {
                    await foreach (var chunk in relay.ToConsole.Reader.ReadAllAsync(ct))
                        await responseStream.WriteAsync(ToProto(chunk), ct);
                });
        }
        catch (Exception ex)
        {
            pumpFault = ex;
        }

        // Cancelling teardown ends the agent's gate, whose finally block removes the session and
        // completes the channels.
        relay.Teardown.Cancel();
        await RelayCalls.LogSessionEndAsync(auditLogger, context, relay, "voice_call");
        await RecordCallAsync(relay, context);

        if (pumpFault is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pumpFault).Throw();
        RelayCalls.ThrowIfExpired(relay);
    }

    private async Task RecordCallAsync(VoiceCallRelay relay, ServerCallContext context)
    {
        var agentId = RelayCalls.ComputerGuid(relay);
        // Without a computer Guid no call is recorded.
        if (agentId is null) return;
        // Duration counts from the agent's join and is truncated, so 90.7 seconds becomes 90; if
        // the agent never joined it is 0.
        var durationSec = relay.AgentJoinedAt is { } joinedAt ? (int)(DateTimeOffset.UtcNow - joinedAt).TotalSeconds : 0;
        try
        {
            await mediator.Send(new RecordVoiceCallCommand(OperatorContext.TenantId(context),
                OperatorContext.DisplayName(context), agentId.Value, durationSec));
        }
        catch
        {
            // the relay is already torn down; a failed breadcrumb must not surface to the caller
        }
    }

    /// <summary>
    /// CopyFrom copies the bytes into the message's immutable ByteString.
    /// </summary>
    private static AudioChunk ToProto(AudioChunkDto dto) => new()
    {
        PcmData = Google.Protobuf.ByteString.CopyFrom(dto.PcmData),
        SampleRate = dto.SampleRate,
        Channels = dto.Channels,
    };
}
