namespace VelriNor.Server.Application.AgentCommands;

// The wire "types" for AgentCommand rows. The enum lives on the AgentCommand entity
// as a string (provider-agnostic across SQL Server / Postgres / MySQL; the SQLite test DB
// stores it as TEXT too). The agent matches on these same string values in its dispatch switch
// — changing one side without the other silently adds a new "unknown command type" branch.
public static class AgentCommandTypes {
    /// Show an in-session popup message box.
    public const string ShowMessage = "show_message";

    /// Shut down, log off or restart a computer.
    public const string PowerAction = "power_action";

    /// Enable/clear a restriction. Payload is a JSON
    /// <c>{ "restriction": "...", "enabled": true|false }</c>.
    public const string Restriction = "restriction";

    /// List the computer's running processes.
    public const string ListProcesses = "list_processes";

    /// Kill a process by PID or by image name.
    public const string KillProcess = "kill_process";

    /// Start a program from the configured approved folder.
    public const string StartProgram = "start_program";

    /// Open a page in the user's browser. The agent rejects anything that is
    /// not an absolute http(s) URL — a payload is operator text, and it must never be able to
    /// become a command interpreter.
    public const string OpenUrl = "open_url";

    /// <summary>
    /// The permission that gates each command type. The remote-control commands are the
    /// ordinary "operate a computer" set; process management and LAN programs are the separate,
    /// more dangerous "run things on it" exceptions an administrator grants case by case.
    /// </summary>
    public static string RequiredPermission(string commandType) {
	// Matching is an exact, case-sensitive string compare. Anything not listed in the first arm
	// needs computers.execute_command. That includes KillProcess, StartProgram, null and unknown
	// types, so a new type gets the stricter permission until it is added here.
	return commandType switch {
	    ShowMessage or PowerAction or Restriction or OpenUrl or ListProcesses =>
		"computers.remote_control",
	    _ => "computers.execute_command"
	};
    }
}
