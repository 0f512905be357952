namespace VelriNor.Server.Application.Sessions;

/// <summary>
/// An invite for a computer's agent to join a session. <paramref name="SessionType"/> is
/// <c>remote_control</c>, <c>file_transfer</c>, <c>terminal</c> or <c>voice_call</c>.
/// </summary>
public record SessionInviteDto(string SessionToken, string SessionType);
