namespace VelriNor.Server.Application.Chat;

/// <summary>
/// Fans chat events out to the tenant's live operator conversation streams. Single-instance
/// in-memory — like <see cref="VelriNor.Server.Application.Deployments.IDeploymentNotifier"/>,
/// a multi-instance deployment would need a backplane.
/// </summary>
public interface IChatNotifier
{
    void Publish(ChatEventDto chatEvent);

    /// <summary>
    /// Scoped to one tenant; cancel ct to end the subscription.
    /// </summary>
    IAsyncEnumerable<ChatEventDto> Subscribe(Guid tenantId, CancellationToken ct);
}
