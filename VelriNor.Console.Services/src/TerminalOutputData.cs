namespace VelriNor.Console.Services;

/// <summary>One chunk of a remote terminal's output; <paramref name="IsError"/> marks error output.</summary>
public sealed record TerminalOutputData(string Text, bool IsError);
