/*
 * Constants for Windows pseudo-terminal sessions: the default command-line executable, its display
 * label, and the connection type's identifier and display name.
 */
namespace ValvoVia.Sockets.WinPTY
{
    public static class WinPTYConst
    {
        // Connection Setting Constants
        public const string CommandLineInterpreterDisplayName = "Command-line Interpreter";
        public const string DefaultCommandLineExecutable = "cmd.exe";
        public const string ConnectionTypeIdentName = "WinPTY";
        public const string ConnectionTypeDisplayName = "Windows PTY";
    }
}
