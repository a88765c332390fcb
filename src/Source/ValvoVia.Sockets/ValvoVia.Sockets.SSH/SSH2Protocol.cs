/*
 * Numeric and string constants of the SSH version 2 protocol. They cover message type bytes for
 * the transport, user authentication and connection layers, and the disconnect and channel-open
 * failure reason codes. They also hold service, channel-type, channel-request and global-request
 * names, plus the message codes and signature flags of the authentication agent protocol. Several
 * message bytes share a value because the protocol reuses number ranges per key exchange or
 * authentication method. Code that reads a packet's first byte must therefore also know which
 * method is active before picking a name for it.
 */
namespace ValvoVia.Sockets.SSH2
{
    public static class SSH2Protocol
    {
        // Transport Layer Protocol
        // Generic Numbers
        public const byte MSG_DISCONNECT = 1;
        public const byte MSG_IGNORE = 2;
        public const byte MSG_UNIMPLEMENTED = 3;
        public const byte MSG_DEBUG = 4;
        public const byte MSG_SERVICE_REQUEST = 5;
        public const byte MSG_SERVICE_ACCEPT = 6;
        public const byte MSG_EXT_INFO = 7;

        // Algorithm Negotiation
        public const byte MSG_KEXINIT = 20;
        /// <summary>
        /// NEWKEYS ends a key exchange; after it each side switches to the newly derived keys.
        /// </summary>
        public const byte MSG_NEWKEYS = 21;

        // Numbers chosen from specific ranges to not conflict with other methods.
        // Key Exchange Method Specific Numbers
        public const byte MSG_KEXDH_INIT = 30;
        /// <summary>
        /// Same value, 31, as MSG_KEX_DH_GEX_GROUP and MSG_KEX_ECDH_REPLY: the 30 to 49 range means
        /// different things per key exchange method, so the active method decides which name
        /// applies.
        /// </summary>
        public const byte MSG_KEXDH_REPLY = 31;
        public const byte MSG_KEX_DH_GEX_GROUP = 31;
        public const byte MSG_KEX_DH_GEX_INIT = 32;
        public const byte MSG_KEX_DH_GEX_REPLY = 33;
        public const byte MSG_KEX_DH_GEX_REQUEST = 34;
        /// <summary>
        /// ECDH reuses 30 and 31, the same bytes as MSG_KEXDH_INIT and MSG_KEXDH_REPLY, so a C#
        /// switch cannot list both names as separate case labels.
        /// </summary>
        public const byte MSG_KEX_ECDH_INIT = 30;
        public const byte MSG_KEX_ECDH_REPLY = 31;

        // User Authentication Protocol
        // User Authentication Generic Numbers
        public const byte MSG_USERAUTH_REQUEST = 50;
        public const byte MSG_USERAUTH_FAILURE = 51;
        public const byte MSG_USERAUTH_SUCCESS = 52;
        public const byte MSG_USERAUTH_BANNER = 53;

        // User Authentication Method Specific Numbers
        public const byte MSG_USERAUTH_PK_OK = 60;
        public const byte MSG_USERAUTH_PASSWD_CHANGEREQ = 60;
        public const byte MSG_USERAUTH_INFO_REQUEST = 60;
        public const byte MSG_USERAUTH_INFO_RESPONSE = 61;

        // Connection Protocol

        // Connection Protocol Generic Numbers
        public const byte MSG_GLOBAL_REQUEST = 80;
        public const byte MSG_REQUEST_SUCCESS = 81;
        public const byte MSG_REQUEST_FAILURE = 82;

        // Channel Related Messages
        public const byte MSG_CHANNEL_OPEN = 90;
        public const byte MSG_CHANNEL_OPEN_CONFIRMATION = 91;
        public const byte MSG_CHANNEL_OPEN_FAILURE = 92;
        public const byte MSG_CHANNEL_WINDOW_ADJUST = 93;
        public const byte MSG_CHANNEL_DATA = 94;
        public const byte MSG_CHANNEL_EXTENDED_DATA = 95;
        public const byte MSG_CHANNEL_EOF = 96;
        public const byte MSG_CHANNEL_CLOSE = 97;
        public const byte MSG_CHANNEL_REQUEST = 98;
        public const byte MSG_CHANNEL_SUCCESS = 99;
        public const byte MSG_CHANNEL_FAILURE = 100;

        // Group defintions in draft-ietf-secsh-dh-group-exchange
        public const int KEX_DH_GEX_MINGROUP = 1024;
        /// <summary>
        /// Group sizes in bits for a group exchange request: minimum 1024, preferred 1536, maximum
        /// 2048, so min &lt;= preferred &lt;= max holds.
        /// </summary>
        public const int KEX_DH_GEX_OPTGROUP = 1536;
        public const int KEX_DH_GEX_MAXGROUP = 2048;


        //
        // assigned Numbers (names)
        //
        public const int DISCONNECT_HOST_NOT_ALLOWED_TO_CONNECT = 1;
        /// <summary>
        /// Reason codes carried in a MSG_DISCONNECT message; they are int here, while the message
        /// types above are byte.
        /// </summary>
        public const int DISCONNECT_PROTOCOL_ERROR = 2;
        public const int DISCONNECT_KEY_EXCHANGE_FAILED = 3;
        public const int DISCONNECT_RESERVED = 4;
        public const int DISCONNECT_MAC_ERROR = 5;
        public const int DISCONNECT_COMPRESSION_ERROR = 6;
        public const int DISCONNECT_SERVICE_NOT_AVAILABLE = 7;
        public const int DISCONNECT_PROTOCOL_VERSION_NOT_SUPPORTED = 8;
        public const int DISCONNECT_HOST_KEY_NOT_VERIFIABLE = 9;
        public const int DISCONNECT_CONNECTION_LOST = 10;
        public const int DISCONNECT_BY_APPLICATION = 11;
        public const int DISCONNECT_TOO_MANY_CONNECTIONS = 12;
        public const int DISCONNECT_AUTH_CANCELLED_BY_USER = 13;
        public const int DISCONNECT_NO_MORE_AUTH_METHODS_AVAILABLE = 14;
        public const int DISCONNECT_ILLEGAL_USER_NAME = 15;

        //
        // channel open failure reason codes, per RFC 4254 5.1
        //
        public const int OPEN_ADMINISTRATIVELY_PROHIBITED = 1;    // maximum number of channels reached.
        public const int OPEN_CONNECT_FAILED = 2;
        public const int OPEN_UNKNOWN_CHANNEL_TYPE = 3;
        public const int OPEN_RESOURCE_SHORTAGE = 4;

        //
        // extended channel "type" codes, per RFC 4254 5.2
        //
        public const int CHANNEL_EXTENDED_DATA_TYPE_STDERR = 1;


        //
        // General Service names
        //
        public const string SERVICE_NAME_userauth = "ssh-userauth";
        /// <summary>
        /// Names sent in MSG_SERVICE_REQUEST and echoed in MSG_SERVICE_ACCEPT; user authentication
        /// is requested first, and the connection service is named inside it.
        /// </summary>
        public const string SERVICE_NAME_ssh_connection = "ssh-connection";

        //
        // Channel Open Type String
        //
        public const string CHANNEL_OPEN_TYPE_STR_session = "session";
        public const string CHANNEL_OPEN_TYPE_STR_x11 = "x11";
        public const string CHANNEL_OPEN_TYPE_STR_forwarded_tcpip = "forwarded-tcpip";
        public const string CHANNEL_OPEN_TYPE_STR_direct_tcpip = "direct-tcpip";
        public const string CHANNEL_OPEN_TYPE_STR_auth_agent_openssh = "auth-agent@openssh.com";
        /// <summary>
        /// Same text as GLOBAL_REQUEST_NAME_preset_direct_tcpip below; a name containing an at-sign
        /// marks a vendor extension rather than a standard name.
        /// </summary>
        public const string CHANNEL_OPEN_TYPE_STR_preset_direct_tcpip = "preset-direct-tcpip@vendor.example";

        //
        // Channel Request Name
        //
        public const string CHANNEL_REQUEST_NAME_pty_req = "pty-req";
        /// <summary>
        /// Request names sent in MSG_CHANNEL_REQUEST on an open channel; exit-status comes from the
        /// server, while the others here are requested by the client.
        /// </summary>
        public const string CHANNEL_REQUEST_NAME_x11_req = "x11-req";
        public const string CHANNEL_REQUEST_NAME_env = "env";
        public const string CHANNEL_REQUEST_NAME_shell = "shell";
        public const string CHANNEL_REQUEST_NAME_exec = "exec";
        public const string CHANNEL_REQUEST_NAME_subsystem = "subsystem";
        public const string CHANNEL_REQUEST_NAME_window_change = "window-change";
        public const string CHANNEL_REQUEST_NAME_exit_status = "exit-status";
        public const string CHANNEL_REQUEST_NAME_auth_agent_openssh = "auth-agent-req@openssh.com";

        //
        // Global Request Name
        //
        public const string GLOBAL_REQUEST_NAME_tcpip_forward = "tcpip-forward";
        /// <summary>
        /// Names used with MSG_GLOBAL_REQUEST, which applies to the whole connection rather than
        /// one channel.
        /// </summary>
        public const string GLOBAL_REQUEST_NAME_cancel_tcpip_forward = "cancel-tcpip-forward";
        public const string GLOBAL_REQUEST_NAME_preset_direct_tcpip = "preset-direct-tcpip@vendor.example";

        //
        // for authentication agent access (ssh-userauth)
        //
        public const string OpenSSHAgentPipeName = "openssh-ssh-agent";

        //
        // Authentication Agent Protocol App Messages
        //
        public const byte SSH_AGENTC_REQUEST_IDENTITIES = 11;
        /// <summary>
        /// Requests from client to agent, each with its reply below: 11 is answered by 12, 13 by
        /// 14, and 27 by 29 or 28, with 5 and 6 as generic failure and success.
        /// </summary>
        public const byte SSH_AGENTC_SIGN_REQUEST = 13;
        public const byte SSH_AGENTC_ADD_IDENTITY = 17;
        public const byte SSH_AGENTC_REMOVE_IDENTITY = 18;
        public const byte SSH_AGENTC_REMOVE_ALL_IDENTITIES = 19;

        public const byte SSH_AGENTC_ADD_SMARTCARD_KEY = 20;
        public const byte SSH_AGENTC_REMOVE_SMARTCARD_KEY = 21;

        public const byte SSH_AGENTC_LOCK = 22;
        public const byte SSH_AGENTC_UNLOCK = 23;

        public const byte SSH_AGENTC_ADD_ID_CONSTRAINED = 25;
        public const byte SSH_AGENTC_ADD_SMARTCARD_KEY_CONSTRAINED = 26;

        public const byte SSH_AGENTC_EXTENSION = 27;

        public const byte SSH_AGENT_FAILURE = 5;
        public const byte SSH_AGENT_SUCCESS = 6;

        public const byte SSH_AGENT_IDENTITIES_ANSWER = 12;

        public const byte SSH_AGENT_SIGN_RESPONSE = 14;

        public const byte SSH_AGENT_EXTENSION_FAILURE = 28;
        public const byte SSH_AGENT_EXTENSION_RESPONSE = 29;
        
        //
        // sign flags
        //
        public const byte SSH_AGENT_OLD_SIGNATURE = 0x01;
        /// <summary>
        /// Flag bits OR-ed into a sign request: 0x02 asks for an RSA signature over SHA-256 and
        /// 0x04 over SHA-512, so each is tested with a bitwise AND.
        /// </summary>
        public const byte SSH_AGENT_RSA_SHA2_256 = 0x02;
        public const byte SSH_AGENT_RSA_SHA2_512 = 0x04;
    }
}
