/*
 * Telnet connection constants: the standard port 23, plus the type's identifier and display name.
 */
namespace ValvoVia.Sockets.TELNET
{
    public static class TelnetConst
    {
        // Connection Setting Constants
        public const int DefaultPortNumber = 23;
        public const string ConnectionTypeIdentName = "Telnet";
        public const string ConnectionTypeDisplayName = "Telnet";
    }
}
