/*
 * Turns a URL scheme, or a full URL, into a display name, a connection type or a TCP/IP protocol,
 * and turns a TCP/IP protocol back into its scheme string. GetScheme takes everything before the
 * first "://" (or the whole string when there is none) and lowercases it. The other string-taking
 * methods pass their input through GetScheme and then switch on the scheme constants. Any scheme
 * with no case in a switch falls through to an empty string or UNKNOWN.
 */
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets
{
    public static class IChUrlScheme
    {
        public const string AddressBook = "ab";
        public const string SSH = "ssh";
        public const string TELNET = "telnet";
        public const string TCPDirect = "tcp";
        public const string SerialDevice = "serial";
        public const string BluetoothRfcomm = "btrf";
        public const string DockerTTY = "docker";
        public const string WinPTY = "winpty";

        public static string GetScheme(string strSchemeOrUrl)
        {
            int iColonIndex = strSchemeOrUrl.IndexOf("://");
            string strScheme = iColonIndex < 0 ? strSchemeOrUrl : strSchemeOrUrl[..iColonIndex];

            return strScheme.ToLowerInvariant();
        }

        public static string ToDisplayName(string strSchemeOrUrl)
        {
            switch (GetScheme(strSchemeOrUrl))
            {
                case AddressBook: return "Address Book";
                case SSH: return "SSH";
                case TELNET: return "Telnet";
                case TCPDirect: return "TCP Direct";
                case SerialDevice: return "Serial";
                case WinPTY: return "Windows PTY";
            }

            return string.Empty;
        }

        public static EnumConnectionType ToConnectionType(string strSchemeOrUrl)
        {
            switch (GetScheme(strSchemeOrUrl))
            {
                // Address book entries resolve to UNKNOWN, the same result as an unrecognised
                // scheme.
                case AddressBook: return EnumConnectionType.UNKNOWN;
                // SSH, Telnet and TCP all share the TcpIp connection type, and only
                // ToTcpIpProtocol tells them apart.
                case SSH:
                case TELNET:
                case TCPDirect: return EnumConnectionType.TcpIp;
                case SerialDevice: return EnumConnectionType.SerialDevice;
                case WinPTY: return EnumConnectionType.WinPTY;
            }

            return EnumConnectionType.UNKNOWN;
        }

        public static EnumTcpIpProtocol ToTcpIpProtocol(string strSchemeOrUrl)
        {
            switch (GetScheme(strSchemeOrUrl))
            {
                case SSH: return EnumTcpIpProtocol.SSH;
                case TELNET: return EnumTcpIpProtocol.TELNET;
                case TCPDirect: return EnumTcpIpProtocol.TCPDirect;

                case AddressBook:
                case SerialDevice:
                case WinPTY:
                    return EnumTcpIpProtocol.UNKNOWN;
            }

            return EnumTcpIpProtocol.UNKNOWN;
        }

        /// <summary>
        /// This reverses ToTcpIpProtocol for the three TCP protocols; every other enum value
        /// returns an empty string.
        /// </summary>
        public static string ToAddressBookUrlPort(EnumTcpIpProtocol enTcpIpProtocol)
        {
            switch (enTcpIpProtocol)
            {
                case EnumTcpIpProtocol.SSH: return SSH;
                case EnumTcpIpProtocol.TELNET: return TELNET;
                case EnumTcpIpProtocol.TCPDirect: return TCPDirect;
            }

            return string.Empty;
        }
    }
}
