/*
 * Gives SSH2Protocol's message and code numbers the other names that code elsewhere uses for them,
 * as byte enums and const fields. Each name here only refers to an SSH2Protocol constant, so a
 * number is defined in one place only. Some numbers have more than one name: the userauth request
 * and failure codes appear in both MessageId and SshMessageCodes, and
 * SSH_MSG_UserAuthSpecial.MsgID is the info-request number. Const and enum values are built into
 * the code that uses them when it compiles.
 */
namespace ValvoVia.Sockets.SSH2
{
    // Other names that parts of the code use for SSH2Protocol's message numbers.

    public enum EnumSSH_MSG_ID : byte
    {
        /// <summary>
        /// Enum members need constants that fit in a byte, so each SSH2Protocol value used here has
        /// to be one.
        /// </summary>
        KEXDH_INIT = SSH2Protocol.MSG_KEXDH_INIT,
        KEXDH_REPLY = SSH2Protocol.MSG_KEXDH_REPLY,
        KEXDH_GEX_GROUP = SSH2Protocol.MSG_KEX_DH_GEX_GROUP,
        KEXDH_GEX_INIT = SSH2Protocol.MSG_KEX_DH_GEX_INIT,
        KEXDH_GEX_REPLY = SSH2Protocol.MSG_KEX_DH_GEX_REPLY,
        /// <summary>
        /// Takes the plain group-exchange request number; the SHA256 suffix does not select a
        /// different message.
        /// </summary>
        KEXDH_GEX_REQUEST_SHA256 = SSH2Protocol.MSG_KEX_DH_GEX_REQUEST
    }

    public enum EnumPacketType : byte
    {
        /// <summary>
        /// NEWKEYS is the only packet type defined here.
        /// </summary>
        NEWKEYS = SSH2Protocol.MSG_NEWKEYS
    }

    public static class MessageId
    {
        /// <summary>
        /// The same two numbers as the matching fields of SshMessageCodes, under a second class
        /// name.
        /// </summary>
        public const byte SSH_MSG_USERAUTH_REQUEST = SSH2Protocol.MSG_USERAUTH_REQUEST;
        public const byte SSH_MSG_USERAUTH_FAILURE = SSH2Protocol.MSG_USERAUTH_FAILURE;
        public const byte SSH_MSG_USERAUTH_SUCCESS = SSH2Protocol.MSG_USERAUTH_SUCCESS;
        public const byte SSH_MSG_USERAUTH_BANNER = SSH2Protocol.MSG_USERAUTH_BANNER;
    }

    public static class SshMessageCodes
    {
        public const byte SSH_MSG_USERAUTH_REQUEST = SSH2Protocol.MSG_USERAUTH_REQUEST;
        public const byte SSH_MSG_USERAUTH_FAILURE = SSH2Protocol.MSG_USERAUTH_FAILURE;
        /// <summary>
        /// The password-change request and the info request stay as two separate names here,
        /// whatever numbers SSH2Protocol gives them.
        /// </summary>
        public const byte SSH_MSG_USERAUTH_PASSWD_CHANGEREQ = SSH2Protocol.MSG_USERAUTH_PASSWD_CHANGEREQ;
        public const byte SSH_MSG_USERAUTH_INFO_REQUEST = SSH2Protocol.MSG_USERAUTH_INFO_REQUEST;
        public const byte SSH_MSG_USERAUTH_INFO_RESPONSE = SSH2Protocol.MSG_USERAUTH_INFO_RESPONSE;
    }

    public static class IChSSHUtil
    {
        /// <summary>
        /// Typed int, unlike the byte message numbers around it.
        /// </summary>
        public const int SSH2_DISCONNECT_BY_APPLICATION = SSH2Protocol.DISCONNECT_BY_APPLICATION;
    }

    public static class IChSSH_AgentMsg
    {
        /// <summary>
        /// Agent request numbers, taken from SSH2Protocol's agent constants rather than its
        /// transport messages.
        /// </summary>
        public const byte SSH2_AGENTC_REQUEST_IDENTITIES = SSH2Protocol.SSH_AGENTC_REQUEST_IDENTITIES;
        public const byte SSH2_AGENTC_SIGN_REQUEST = SSH2Protocol.SSH_AGENTC_SIGN_REQUEST;
    }

    // SSH_MSG_<X>.MsgID: the message number of each message the transport and channels handle.
    public static class SSH_MSG_Disconnect { public const byte MsgID = SSH2Protocol.MSG_DISCONNECT; }
    public static class SSH_MSG_Ignore { public const byte MsgID = SSH2Protocol.MSG_IGNORE; }
    public static class SSH_MSG_ServiceRequest { public const byte MsgID = SSH2Protocol.MSG_SERVICE_REQUEST; }
    public static class SSH_MSG_ServiceAccept { public const byte MsgID = SSH2Protocol.MSG_SERVICE_ACCEPT; }
    public static class SSH_MSG_ExtInfo { public const byte MsgID = SSH2Protocol.MSG_EXT_INFO; }
    public static class SSH_MSG_KexInit { public const byte MsgID = SSH2Protocol.MSG_KEXINIT; }
    public static class SSH_MSG_NewKeys { public const byte MsgID = SSH2Protocol.MSG_NEWKEYS; }
    public static class SSH_MSG_KexDhReply { public const byte MsgID = SSH2Protocol.MSG_KEXDH_REPLY; }
    public static class SSH_MSG_UserAuthFailure { public const byte MsgID = SSH2Protocol.MSG_USERAUTH_FAILURE; }
    public static class SSH_MSG_UserAuthSuccess { public const byte MsgID = SSH2Protocol.MSG_USERAUTH_SUCCESS; }
    public static class SSH_MSG_UserAuthBanner { public const byte MsgID = SSH2Protocol.MSG_USERAUTH_BANNER; }
    /// <summary>
    /// The "Special" authentication message is the keyboard-interactive info request.
    /// </summary>
    public static class SSH_MSG_UserAuthSpecial { public const byte MsgID = SSH2Protocol.MSG_USERAUTH_INFO_REQUEST; }
    public static class SSH_MSG_ChannelOpen { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_OPEN; }
    public static class SSH_MSG_ChannelOpenConfirmation { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_OPEN_CONFIRMATION; }
    public static class SSH_MSG_ChannelOpenFailure { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_OPEN_FAILURE; }
    public static class SSH_MSG_ChannelWindowAdjust { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_WINDOW_ADJUST; }
    public static class SSH_MSG_ChannelData { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_DATA; }
    public static class SSH_MSG_ChannelExtendedData { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_EXTENDED_DATA; }
    public static class SSH_MSG_ChannelEOF { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_EOF; }
    public static class SSH_MSG_ChannelClose { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_CLOSE; }
    public static class SSH_MSG_ChannelRequest { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_REQUEST; }
    public static class SSH_MSG_ChannelRequestSuccess { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_SUCCESS; }
    /// <summary>
    /// Success and failure replies to channel requests, with the same numbers as SSH2Protocol's
    /// channel success and failure.
    /// </summary>
    public static class SSH_MSG_ChannelRequestFailure { public const byte MsgID = SSH2Protocol.MSG_CHANNEL_FAILURE; }
}
