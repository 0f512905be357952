// Stand-in, not the product's code: the managed computer's desktop. The session helper that 005 EmbeddedHelperExtractor
// extracts (VelriNor.Agent.SessionHost.exe: message box, lock, the user's chat window, screen and input) is not in the
// tree and is not rebuilt; the agent calls this plain stand-in where the helper would be. It shows on the agent's
// standard output and reads the user's side from its standard input.
namespace VelriNor.Agent.SessionHost;

public sealed partial class SessionDesktop(TextWriter output, TextReader input)
{
}
