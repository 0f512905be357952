namespace VelriNor.Server.Application.Sessions;

/// <summary>Base of the console→agent control messages of a remote-control session.</summary>
public abstract record ControlMessageDto;
