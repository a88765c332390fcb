namespace ValvoVia.Sockets.SSH2
{
    public static class SSHConst
    {
        // SSH Library Version Info Msg
        public const string ValvoVia_SSH2_LibVersion = "2.0";

        // Connection Setting Constants
        public const int DefaultPortNumber = 22;
        public const string ConnectionTypeIdentName = "SSH";
        public const string ConnectionTypeDisplayName = "SSH";

        // Protocol Constants
        public const string SoftwareIdentStart = "SSH-";
        public const int MaxSoftwareIdentLength = 255 - 2;

        public const int KeyExCookieSize = 16;

        public const byte ByteForTrue = 0x01;       // True value according to SSH2 specs
        public const byte ByteForFalse = 0x00;      // False value according to SSH2 specs

        // Channel Settings
        public const int ChannelMaxPacketSize_SESSION = 0x8000; // 32768
        public const int ChannelInitWindowSize_SESSION = 0x200000; // 2097152

        public const int ChannelMaxPacketSize_TCP = 0x8000; // 32768
        public const int ChannelInitWindowSize_TCP = 0x200000; // 2097152

        public const int ChannelMaxPacketSize_X11 = 0x8000; // 32768
        public const int ChannelInitWindowSize_X11 = 0x200000; // 2097152

        public const int ChannelMaxPacketSize_AUTH_AGENT = 0x4000; // 16384
        public const int ChannelInitWindowSize_AUTH_AGENT = 0x10000; // 65536

        // Preference Separator
        public const char PrefSepChar = ',';

        // X11 Forwarding Constants
        public const int X11ServerBasePortNumber = 6000;
    }
}
