using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Application.Deployments;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

/// <summary>Chat, alerts and deployments over the database, as the handlers and repositories the host registers do them.</summary>
public class OperationsTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    private static readonly Guid Tenant = PostgresDatabase.TenantId;
    /// <summary>
    /// A new operator id per test run. It is never a stored user.
    /// </summary>
    private static readonly Guid Operator = Guid.NewGuid();

    [Fact]
    public async Task Chat_send_and_reply_then_mark_read_clears_the_unread_count()
    {
        var (id, token) = await ComputerTests.AddComputerAsync(database, "pc-chat");
        // The outgoing text is trimmed: "  Hello there " is stored as "Hello there".
        var sent = await database.Send(new SendChatMessageCommand(Tenant, Operator, "Dana", id, "  Hello there ", (_, _) => []));
        Assert.Equal(("out", "Hello there", "Dana"), (sent.Direction, sent.Text, sent.SenderName));
        Assert.True(await database.Send(new SubmitUserMessageCommand(id, token, "My screen is frozen")));
        // The computer is unknown under another tenant, so sending fails with
        // KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => database.Send(new SendChatMessageCommand(Guid.NewGuid(), Operator, null, id, "hi", (_, _) => [])));

        var before = Assert.Single(await Conversations(), c => c.ComputerId == id);
        // Only the user's inbound message counts as unread. The operator's own outbound message
        // does not.
        Assert.Equal((1, "My screen is frozen"), (before.UnreadCount, before.LastMessage?.Text));
        // MarkRead returns how many messages it marked: here the single inbound one.
        Assert.Equal(1, await database.With<IChatRepository, int>(r => r.MarkReadAsync(Tenant, id, Operator)));

        Assert.Equal(0, Assert.Single(await Conversations(), c => c.ComputerId == id).UnreadCount);
        var history = await database.With<IChatRepository, IReadOnlyList<VelriNor.Server.Domain.ChatMessage>>(r => r.GetHistoryAsync(Tenant, id, null, 10));
        // History is in sending order: the operator's message, then the user's.
        Assert.Equal(["out", "in"], history.Select(m => m.Direction));
        // The reader is recorded on the inbound message.
        Assert.Equal(Operator, history[1].ReadByUserId);
    }

    [Fact]
    public async Task Alert_is_acknowledged_only_within_its_tenant()
    {
        var (id, token) = await ComputerTests.AddComputerAsync(database, "pc-alert");
        // A user message from the agent also raises an alert for that computer.
        Assert.True(await database.Send(new SubmitUserMessageCommand(id, token, "Printer is on fire")));
        var alert = Assert.Single(await database.With<IAlertRepository, IReadOnlyList<AlertDto>>(r => r.ListRecentAsync(Tenant, 50)), a => a.ComputerId == id);

        // Under another tenant the acknowledgement returns false instead of throwing.
        Assert.False(await database.With<IAlertRepository, bool>(r => r.AcknowledgeAsync(Guid.NewGuid(), alert.Id, Operator)));
        Assert.True(await database.With<IAlertRepository, bool>(r => r.AcknowledgeAsync(Tenant, alert.Id, Operator)));

        Assert.DoesNotContain(await database.With<IAlertRepository, IReadOnlyList<AlertDto>>(r => r.ListRecentAsync(Tenant, 50, unacknowledgedOnly: true)), a => a.Id == alert.Id);
    }

    [Fact]
    public async Task Deployment_is_queued_for_its_targets_and_their_results_are_counted()
    {
        var (first, _) = await ComputerTests.AddComputerAsync(database, "pc-deploy-1");
        var (second, _) = await ComputerTests.AddComputerAsync(database, "pc-deploy-2");

        // Behind the licence gate: the handler as the container builds it.
        var deploymentId = await database.Handle<CreateDeploymentCommand, Guid>(new CreateDeploymentCommand(
            "Install agent tools", "powershell", "Write-Output ok", [first, second], Tenant, Operator, null, null));
        var queued = await database.With<IDeploymentRepository, IReadOnlyList<DeploymentJobDto>>(r => r.ListQueuedJobsAsync(first));
        Assert.Equal("Write-Output ok", Assert.Single(queued).Script);

        // Output "step 1\nall done\n" is kept as its last non-empty line, "all done".
        await database.Send(new ReportDeploymentResultCommand(deploymentId, first, true, "step 1\nall done\n", 0));
        await database.Send(new ReportDeploymentResultCommand(deploymentId, second, false, "boom", 3));

        var summary = Assert.Single(await database.Send(new ListDeploymentsQuery(Tenant)), d => d.DeploymentId == deploymentId);
        // After both results: 0 queued, 0 running, 1 succeeded, 1 failed.
        Assert.Equal((0, 0, 1, 1), (summary.Queued, summary.Running, summary.Succeeded, summary.Failed));
        var target = Assert.Single(summary.Targets!, t => t.ComputerId == first);
        Assert.Equal(("pc-deploy-1", "succeeded", 0, "all done"), (target.Hostname, target.Status, target.ExitCode, target.Message));
        // A job with a reported result is no longer queued.
        Assert.Empty(await database.With<IDeploymentRepository, IReadOnlyList<DeploymentJobDto>>(r => r.ListQueuedJobsAsync(first)));
    }

    private Task<IReadOnlyList<ChatConversationDto>> Conversations()
        => database.With<IChatRepository, IReadOnlyList<ChatConversationDto>>(r => r.ListConversationsAsync(Tenant));
}
