/*
 * Constants for direct TCP connections: default ports 80, and 443 for TLS, plus the type's
 * identifier and display name.
 */
namespace ValvoVia.Sockets.TCPDirect
{
    public static class TCPDirectConst
    {
        // Connection Setting Constants
        public const int DefaultPortNumber = 80;            // HTTP
        public const int TlsDefaultPortNumber = 443;        // HTTPS
        public const string ConnectionTypeIdentName = "TCPDirect";
        public const string ConnectionTypeDisplayName = "TCP Direct";
    }
}
