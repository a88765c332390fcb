namespace ValvoVia.Sockets.SSH2
{
    // Other names that parts of the code use for SSH2Protocol's message numbers.

    public enum EnumSSH_MSG_ID : byte
    {
        KEXDH_INIT = SSH2Protocol.MSG_KEXDH_INIT,
        KEXDH_REPLY = SSH2Protocol.MSG_KEXDH_REPLY,
        KEXDH_GEX_GROUP = SSH2Protocol.MSG_KEX_DH_GEX_GROUP,
        KEXDH_GEX_INIT = SSH2Protocol.MSG_KEX_DH_GEX_INIT,
        KEXDH_GEX_REPLY = SSH2Protocol.MSG_KEX_DH_GEX_REPLY,
        KEXDH_GEX_REQUEST_SHA256 = SSH2Protocol.MSG_KEX_DH_GEX_REQUEST
    }

    public enum EnumPacketType : byte
    {
        NEWKEYS = SSH2Protocol.MSG_NEWKEYS
    }

    public static class MessageId
    {
        public const byte SSH_MSG_USERAUTH_REQUEST = SSH2Protocol.MSG_USERAUTH_REQUEST;
        public const byte SSH_MSG_USERAUTH_FAILURE = SSH2Protocol.MSG_USERAUTH_FAILURE;
        public const byte SSH_MSG_USERAUTH_SUCCESS = SSH2Protocol.MSG_USERAUTH_SUCCESS;
        public const byte SSH_MSG_USERAUTH_BANNER = SSH2Protocol.MSG_USERAUTH_BANNER;
    }

    public static class SshMessageCodes
    {
        public const byte SSH_MSG_USERAUTH_REQUEST = SSH2Protocol.MSG_USERAUTH_REQUEST;
        public const byte SSH_MSG_USERAUTH_FAILURE = SSH2Protocol.MSG_USERAUTH_FAILURE;
        public const byte SSH_MSG_USERAUTH_PASSWD_CHANGEREQ = SSH2Protocol.MSG_USERAUTH_PASSWD_CHANGEREQ;
        public const byte SSH_MSG_USERAUTH_INFO_REQUEST = SSH2Protocol.MSG_USERAUTH_INFO_REQUEST;
        public const byte SSH_MSG_USERAUTH_INFO_RESPONSE = SSH2Protocol.MSG_USERAUTH_INFO_RESPONSE;
    }

    public static class IChSSHUtil
    {
        public const int SSH2_DISCONNECT_BY_APPLICATION = SSH2Protocol.DISCONNECT_BY_APPLICATION;
    }

    public static class IChSSH_AgentMsg
    {
        public const byte SSH2_AGENTC_REQUEST_IDENTITIES = SSH2Protocol.SSH_AGENTC_REQUEST_IDENTITIES;
        public const byte SSH2_AGENTC_SIGN_REQUEST = SSH2Protocol.SSH_AGENTC_SIGN_REQUEST;
    }
}
