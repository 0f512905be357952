namespace VelriNor.Server.Application.FileTransfer;

/// <summary>
/// Creates and resolves file-transfer relay sessions.
/// </summary>
public interface IFileTransferRelayStore
{
    /// <summary>Registers a pending session for the computer, owned by the controller user.</summary>
    FileTransferRelay CreateSession(string computerId, Guid ownerUserId);

    /// <summary>
    /// Resolves a live session by token, without consuming it — both halves must be able to look
    /// the session up independently (the controller's own half and the agent's separate connection).
    /// </summary>
    bool TryGet(string sessionToken, out FileTransferRelay relay);

    /// <summary>Removes a session.</summary>
    void Remove(string sessionToken);
}
