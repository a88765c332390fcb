namespace ValvoVia.Sockets.TELNET
{
    public static class TelnetProtocol
    {
        // Commands (Shared)
        // https://www.ietf.org/rfc/rfc854.txt - Appendix B
        public const byte IAC = 255;     // IAC
        // The Telnet RFCs doesn't specify the code points of the following EOF, SUSP and ABORT.
        // The following setting is a common setting found in other telnet clients and the sytsem manpage for TELNET.
        public const byte CMD_EOF = 236;    // Check manpage on system: EOF = 236;
        public const byte CMD_SUSP = 237;    // Check manpage on system: SUSP = 237;
        public const byte CMD_ABORT = 238;    // Check manpage on system: ABORT = 238;
        public const byte CMD_SE = 240;    // SE (subnegotiation end)
        public const byte CMD_NOP = 241;    // NOP (no op)
        public const byte CMD_DM = 242;    // DM (data mark)
        public const byte CMD_BREAK = 243;    // BREAK (break)
        public const byte CMD_IP = 244;    // IP (interrupt process)
        public const byte CMD_AO = 245;    // AO (abort output)
        public const byte CMD_AYT = 246;    // AYT (are you there)
        public const byte CMD_EC = 247;    // EC (erase character)
        public const byte CMD_EL = 248;    // EL (erase line)
        public const byte CMD_GOAHEAD = 249;    // GOAHEAD (GA command)
        public const byte CMD_SB = 250;    // SB (subnegotiation begin)
        public const byte CMD_OptWILL = 251;    // WILL <OPTION-CODE>
        public const byte CMD_OptWONT = 252;    // WONT <OPTION-CODE>
        public const byte CMD_OptDO = 253;    // DO <OPTION-CODE>
        public const byte CMD_OptDONT = 254;    // DONT <OPTION-CODE>

        // Options
        // https://www.iana.org/assignments/telnet-options/telnet-options.xhtml#telnet-options-1
        public const byte OPT_BINARY = 0;    // Binary Transmission
        public const byte OPT_ECHO = 1;    // Echo
        public const byte OPT_RECONNECT = 2;    // Reconnection
        public const byte OPT_SGA = 3;    // Suppress Go Ahead
        public const byte OPT_AMSN = 4;    // Approx Message Size Negotiation
        public const byte OPT_STATUS = 5;    // Status
        public const byte OPT_TIMING = 6;    // Timing Mark
        public const byte OPT_RCTAN = 7;    // Remote Controlled Trans and Echo
        public const byte OPT_OLW = 8;    // Output Line Width
        public const byte OPT_OPS = 9;    // Output Page Size
        public const byte OPT_OCRD = 10;    // Output Carriage-Return Disposition
        public const byte OPT_OHTS = 11;    // Output Horizontal Tab Stop
        public const byte OPT_OHTD = 12;    // Output Horizontal Tab Disposition
        public const byte OPT_OFFD = 13;    // Output FormFeed Disposition
        public const byte OPT_OVTS = 14;    // Output Vertical Tabstops
        public const byte OPT_OVTD = 15;    // Output Vertical Tab Disposition
        public const byte OPT_OLFD = 16;    // Output Linefeed Disposition
        public const byte OPT_XASCII = 17;    // Extended ASCII
        public const byte OPT_LOGOUT = 18;    // Logout
        public const byte OPT_BYTEM = 19;    // Byte Macro
        public const byte OPT_DET = 20;    // Data Entry Terminal
        public const byte OPT_SUPDUP = 21;    // SUPDUP
        public const byte OPT_SUPDUPOUT = 22;    // SUPDUP Output
        public const byte OPT_SENDLOC = 23;    // Send Location
        public const byte OPT_TERMTYPE = 24;    // Terminal Type
        public const byte OPT_EOR = 25;    // End of Recode
        public const byte OPT_TACACSUID = 26;    // TACACS User Identification
        public const byte OPT_OUTPUTMARK = 27;    // Output Marking
        public const byte OPT_TERMLOCNUM = 28;    // Terminal Location Number
        public const byte OPT_REGIME3270 = 29;    // Telnet 3270 Regime
        public const byte OPT_X3PAD = 30;    // X.3 PAD
        public const byte OPT_NAWS = 31;    // Negotiate About Window Size
        public const byte OPT_TERMSPEED = 32;    // Terminal Speed
        public const byte OPT_TFLOWCNTRL = 33;    // Remote Flow Control
        public const byte OPT_LINEMODE = 34;    // Linemode

        // Linemode Sub Commands
        public const byte OPT_LM_MODE = 1;  // Mode
        public const byte OPT_LM_MODE_EDIT = 0x01;
        public const byte OPT_LM_MODE_TRAPSIG = 0x02;
        public const byte OPT_LM_MODE_ACK = 0x04;
        public const byte OPT_LM_MODE_SOFT_TAB = 0x08;
        public const byte OPT_LM_MODE_LIT_ECHO = 0x10;
        public const byte OPT_LM_FORWARDMASK = 2;  // Forwardmask

        public const byte OPT_LM_SLC = 3;  // SLC
        public const byte OPT_LM_SLC_DEFAULT = 3;
        public const byte OPT_LM_SLC_VALUE = 2;
        public const byte OPT_LM_SLC_CANTCHANGE = 1;
        public const byte OPT_LM_SLC_NOSUPPORT = 0;
        public const byte OPT_LM_SLC_LEVELBITS = 3;
        public const byte OPT_LM_SLC_ACK = 0x80;
        public const byte OPT_LM_SLC_FLUSHIN = 0x40;
        public const byte OPT_LM_SLC_FLUSHOUT = 0x20;

        public const byte OPT_LM_SLC_SYNCH = 1;
        public const byte OPT_LM_SLC_BRK = 2;
        public const byte OPT_LM_SLC_IP = 3;
        public const byte OPT_LM_SLC_AO = 4;
        public const byte OPT_LM_SLC_AYT = 5;
        public const byte OPT_LM_SLC_EOR = 6;
        public const byte OPT_LM_SLC_ABORT = 7;
        public const byte OPT_LM_SLC_EOF = 8;
        public const byte OPT_LM_SLC_SUSP = 9;
        public const byte OPT_LM_SLC_EC = 10;
        public const byte OPT_LM_SLC_EL = 11;
        public const byte OPT_LM_SLC_EW = 12;
        public const byte OPT_LM_SLC_RP = 13;
        public const byte OPT_LM_SLC_LNEXT = 14;
        public const byte OPT_LM_SLC_XON = 15;
        public const byte OPT_LM_SLC_XOFF = 16;
        public const byte OPT_LM_SLC_FORW1 = 17;
        public const byte OPT_LM_SLC_FORW2 = 18;
        public const byte OPT_LM_SLC_MCL = 19;
        public const byte OPT_LM_SLC_MCR = 20;
        public const byte OPT_LM_SLC_MCWL = 21;
        public const byte OPT_LM_SLC_MCWR = 22;
        public const byte OPT_LM_SLC_MCBOL = 23;
        public const byte OPT_LM_SLC_MCEOL = 24;
        public const byte OPT_LM_SLC_INSRT = 25;
        public const byte OPT_LM_SLC_OVER = 26;
        public const byte OPT_LM_SLC_ECR = 27;
        public const byte OPT_LM_SLC_EWR = 28;
        public const byte OPT_LM_SLC_EBOL = 29;
        public const byte OPT_LM_SLC_EEOL = 30;

        public const byte OPT_XDISPLOC = 35;   // X Display Location
        public const byte OPT_ENVIRONMENT = 36;   // Environment Option
        public const byte OPT_AUTHENTICATION = 37;   // Authentication Option
        public const byte OPT_DATA_ENCRYPTION = 38;   // Data Encryption Option

        public const byte OPT_XOPTIONS = 255;  // Extended-Options-List
    }
}
