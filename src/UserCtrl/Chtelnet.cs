/*
 * Implements the Telnet layer over a TCP link. Outgoing data has each 0xFF byte doubled before it
 * is written to the socket. Incoming bytes pass through a swappable handler, m_FUNC_ProcessData.
 * It ignores data until OnConnected, then uses ProcessReceivedData_NORMAL, which forwards plain
 * text and hands control to ProcessReceivedData_IAC when an IAC byte arrives. The IAC handler
 * keeps its partial command in m_enIAC and m_LST_SubNegoIAC, so a command split across receive
 * buffers resumes on the next call. Option agreement is tracked in two flag sets, one for this
 * side (WILL) and one for the peer (DO), and Init resets that state on Connect and on socket
 * close.
 */
using System;
using System.Collections.Generic;

using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets.TELNET
{
    /// <summary>
    /// Interpret as Command를 처리하는 Telnet Protocol 구현
    /// </summary>
    public class IChTelnet : IChTcpLink
    {
        /// <summary>
        /// Interpret as Command
        /// </summary>
        protected enum EnumIAC : byte /* RFC 1123 */
        {
            /// <summary>
            /// These are internal parser states, not the wire command codes. Unknown means the byte
            /// after an IAC is still expected; the other states mean the command byte arrived and
            /// the option byte, or sub-negotiation data, comes next.
            /// </summary>
            Unknown = 0,

            WILL = 1, /* command negotiation */
            WONT = 2,
            DO = 3,
            DONT = 4,
            SB = 5, /* indicate that what follows is sub-negotiation of the indicated option */
        }

        /// <summary>
        /// Telnet Option Flags
        /// </summary>
        [Flags]
        protected enum EnumTelnetOptFlag : byte
        {
            /// <summary>
            /// These are private bit positions, not Telnet option numbers.
            /// ConvertTelnetOptByteToFlag maps option codes onto them, and an unmapped option
            /// becomes NONE, which every set, clear and test treats as a no-op or false.
            /// </summary>
            NONE = 0,
            BINARY = 1,
            ECHO = 2, /* Local Echo */
            SGA = 4,
            TERMTYPE = 8,
            NAWS = 16,/* Negotiate About Window Size (Screen Size) */
            TERMSPEED = 32,
            TFLOWCNTRL = 64,
        }

        /// <summary>
        /// Parser state kept between receive calls, so that IAC WILL at the end of one buffer and
        /// the option byte at the start of the next still pair up.
        /// </summary>
        protected EnumIAC m_enIAC = EnumIAC.Unknown;
        /// <summary>
        /// Options this side has announced or accepted with WILL; NAWS here gates every window-size
        /// report.
        /// </summary>
        protected EnumTelnetOptFlag m_enOptFlags_LOCAL = EnumTelnetOptFlag.NONE;
        /// <summary>
        /// Options requested of the peer with DO. IsBinaryMode needs the BINARY bit here and in the
        /// local set.
        /// </summary>
        protected EnumTelnetOptFlag m_enOptFlags_REMOTE = EnumTelnetOptFlag.NONE;
        /// <summary>
        /// Collects sub-negotiation bytes and is null when none is in progress. Index 0 is an
        /// escape marker: 0 while reading data, IAC after an IAC byte. Index 1 onward holds the
        /// option code and its parameters.
        /// </summary>
        private List<byte> m_LST_SubNegoIAC = null;

        /// <summary>
        /// Saved binary mode, restored by RestoreBinaryMode
        /// </summary>
        private bool m_bSavedBinaryMode = false;

        /// <summary>
        /// Link Type identity / display name
        /// </summary>
        public override string ConnectionTypeIdentName { get { return "Telnet"; } }
        public override string ConnectionTypeDisplayName { get { return "Telnet"; } }

        /// <summary>
        /// To avoid negotiation irrelevant with terminal_model 
        /// </summary>
        private bool m_bSendInitialTelnetOpts = true;

        // Ctor
        public IChTelnet(IIChTerminalScreen TerminalScreen) : base(TerminalScreen)/* Builder will call this */
        {
        }

        /// <summary>
        /// Construct a string 'Address:Port' thru the Telnet Protocol
        /// </summary>
        /// <param name="bLongText"></param>
        /// <returns></returns>
        public override string GetRemoteAddressCaption(bool bLongText = false)
        {
            // The default Telnet port is passed so the caption can reflect it against the
            // session's configured port.
            return GetTcpAddressCaption(bLongText, TelnetConst.DefaultPortNumber, null);
        }

        /// <summary>
        /// Returns the connection to its pre-connect state: no pending command, no agreed options,
        /// and the one-time WILL offers armed again.
        /// </summary>
        protected void Init()
        {
            m_enIAC = EnumIAC.Unknown;
            m_enOptFlags_LOCAL = EnumTelnetOptFlag.NONE;
            m_enOptFlags_REMOTE = EnumTelnetOptFlag.NONE;

            m_bSendInitialTelnetOpts = true;

            // Received bytes are dropped until OnConnected installs the normal handler.
            m_FUNC_ProcessData = IChLink.ProcessData_IGNORE;
        }

        public override void Connect(IChSessionToken SessionToken)
        {
            // The state is reset before the socket opens so nothing from an earlier session leaks
            // into this negotiation.
            Init();

            base.SOCKET_Connect(SessionToken.TCPIP.RemoteAddress, SessionToken.TCPIP.TELNET.RemotePort);
        }

        public override void SendData(byte[] ARR_btSend, int iOffset, int iSize)
        {
            // A null array or a non-positive size sends nothing.
            if (ARR_btSend == null || iSize <= 0) return;

            while (iSize > 0)
            {
                // The search is limited to the remaining window [iOffset, iOffset+iSize). It
                // returns -1 when no IAC remains.
                int iPosIAC = Array.IndexOf(ARR_btSend, TelnetProtocol.IAC, iOffset, iSize);

                // -1 and any result below iOffset both mean no more IAC bytes, so the tail is sent
                // after the loop.
                if (iPosIAC < iOffset)
                    break;

                // Converts the absolute index into the count of plain bytes before the IAC.
                // Example: bytes 41 FF 42 with offset 0 give 1, so 41 goes out first.
                iPosIAC -= iOffset;

                if (iPosIAC > 0)
                    base.SOCKET_SendData(ARR_btSend, iOffset, iPosIAC);

                // After this, iPosIAC counts the consumed bytes including the IAC. In the example
                // it becomes 2, leaving offset 2 and size 1 for the next search.
                iPosIAC++; // Step over 'IAC'

                // next iteration
                iOffset += iPosIAC;
                iSize -= iPosIAC;

                // Send the escaped sequence(IAC-IAC) for control code 0xff
                SendData_RawIAC();
            }

            // Sends whatever follows the last IAC. The example puts 41 FF FF 42 on the wire in
            // total.
            if (iSize > 0)
                base.SOCKET_SendData(ARR_btSend, iOffset, iSize);
        }

        /// <summary>
        /// Send 'IAC-IAC'
        /// </summary>
        private void SendData_RawIAC()
        {
            // Doubling 0xFF is the Telnet rule for sending a literal data byte that equals the IAC
            // command prefix.
            byte[] ARR_btIAC = { TelnetProtocol.IAC, TelnetProtocol.IAC };
            base.SOCKET_SendData(ARR_btIAC, 0, ARR_btIAC.Length);
        }

        /// <summary>
        /// Local Telnet Option Flag APIs
        /// </summary>
        /// <param name="enFlag"></param>
        private void LocalOptFlag_SET(EnumTelnetOptFlag enFlag)
        {
            m_enOptFlags_LOCAL |= enFlag;
        }

        private void LocalOptFlag_CLEAR(EnumTelnetOptFlag enFlag)
        {
            // Cast through byte so the complement works on the raw bits. Clearing NONE leaves the
            // set unchanged.
            m_enOptFlags_LOCAL = (EnumTelnetOptFlag)((byte)m_enOptFlags_LOCAL & ~(byte)enFlag);
        }

        private bool LocalOptFlag_ISSET(EnumTelnetOptFlag enFlag)
        {
            // True if any bit of enFlag is set; with NONE it is always false.
            return (m_enOptFlags_LOCAL & enFlag) != EnumTelnetOptFlag.NONE;
        }

        /// <summary>
        /// Remote Telnet Option Flag APIs
        /// </summary>
        /// <param name="enFlag"></param>
        private void RemoteOptFlag_SET(EnumTelnetOptFlag enFlag)
        {
            m_enOptFlags_REMOTE |= enFlag;
        }

        private void RemoteOptFlag_CLEAR(EnumTelnetOptFlag enFlag)
        {
            m_enOptFlags_REMOTE = (EnumTelnetOptFlag)((byte)m_enOptFlags_REMOTE & ~(byte)enFlag);
        }

        private bool RemoteOptFlag_ISSET(EnumTelnetOptFlag enFlag)
        {
            return (m_enOptFlags_REMOTE & enFlag) != EnumTelnetOptFlag.NONE;
        }

        /// <summary>
        /// Convert a telnet option code to its option flag
        /// </summary>
        /// <param name="btCmdOpt"></param>
        /// <returns></returns>
        private EnumTelnetOptFlag ConvertTelnetOptByteToFlag(byte btCmdOpt)
        {
            // The trailing comments give the standard Telnet option numbers for reference.
            switch (btCmdOpt)
            {
                case TelnetProtocol.OPT_BINARY: return EnumTelnetOptFlag.BINARY; //  0 : Transmit Binary
                case TelnetProtocol.OPT_ECHO: return EnumTelnetOptFlag.ECHO; //  1 : Echo < RFC857 >
                case TelnetProtocol.OPT_SGA: return EnumTelnetOptFlag.SGA; //  3 : Suppress Go Ahead < RFC858 >
                case TelnetProtocol.OPT_TERMTYPE: return EnumTelnetOptFlag.TERMTYPE; //		  : Terminal-Type
                case TelnetProtocol.OPT_NAWS: return EnumTelnetOptFlag.NAWS; /* 31 : Negotiate About Window Size (Screen Size) */
                case TelnetProtocol.OPT_TERMSPEED: return EnumTelnetOptFlag.TERMSPEED; /* 32 : Terminal Speed (Baudrate for data communication) - 'RFC 1079' 에 정의 됨 */
                case TelnetProtocol.OPT_TFLOWCNTRL: return EnumTelnetOptFlag.TFLOWCNTRL; /* 33 : Remote Flow Control */
                // Options without a local bit map to NONE, so flag updates for them change
                // nothing.
                default: return EnumTelnetOptFlag.NONE;
            }
        }

        protected override void OnConnected()
        {
            // From here on, incoming bytes go through Telnet parsing instead of being ignored.
            m_FUNC_ProcessData = ProcessReceivedData_NORMAL;

            base.SetLinkState(EnumLinkState.UserInteractionReady);
        }

        /// <summary>
        /// Implement : 'ReceiveDataIProcessor'
        /// </summary>
        /// <param name="ARR_btData"></param>
        /// <param name="iOffset"></param>
        /// <param name="iOffsetUpperBound"></param>
        private int ProcessReceivedData_NORMAL(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // Marks the start of the current run of plain bytes. The callback takes a start index
            // and an exclusive end index, not a length.
            int iOld = iOffset;

            for (; iOffset < iOffsetUpperBound; iOffset++)
            {
                if (ARR_btData[iOffset] == TelnetProtocol.IAC) // Received 'IAC' -> go to next-state
                {
                    // Plain bytes before the IAC are delivered first so that text and commands
                    // stay in order.
                    if (iOffset > iOld) // Process skiped normal chars
                        m_CALLBACK_OnReceiveData(ARR_btData, iOld, iOffset);

                    m_FUNC_ProcessData = ProcessReceivedData_IAC;
                    // Returns the offset just past the IAC. The rest of the buffer belongs to the
                    // IAC handler installed on the line above.
                    return (++iOffset); // Fall into next-state
                }
            }

            // Process the rest of data
            if (iOld < iOffsetUpperBound)
                m_CALLBACK_OnReceiveData(ARR_btData, iOld, iOffsetUpperBound);

            // With no IAC found, the whole range was delivered and consumed.
            return iOffsetUpperBound;
        }

        /// <summary>
        /// Implement : 'ReceiveDataIProcessor'
        /// </summary>
        /// <param name="ARR_btData"></param>
        /// <param name="iOffset"></param>
        /// <param name="iOffsetUpperBound"></param>
        private int ProcessReceivedData_IAC(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // Each call either finishes one command and switches back to the normal handler, or
            // uses up the buffer with m_enIAC still recording how far the command got.
            while (iOffset < iOffsetUpperBound)
            {
                switch (m_enIAC)
                {
                    // This is the byte right after IAC. A negotiation or SB command is noted and
                    // the loop moves to the next byte for its option.
                    case EnumIAC.Unknown:
                        switch (ARR_btData[iOffset])
                        {
                            case TelnetProtocol.CMD_OptWILL: m_enIAC = EnumIAC.WILL; break;
                            case TelnetProtocol.CMD_OptWONT: m_enIAC = EnumIAC.WONT; break;
                            case TelnetProtocol.CMD_OptDO: m_enIAC = EnumIAC.DO; break;
                            case TelnetProtocol.CMD_OptDONT: m_enIAC = EnumIAC.DONT; break;
                            case TelnetProtocol.CMD_SB: m_enIAC = EnumIAC.SB; break;
                            // IAC IAC is one literal 0xFF data byte, delivered as a one-byte
                            // range.
                            case TelnetProtocol.IAC: /* IAC, IAC  - escaped control code(0xff) */ m_CALLBACK_OnReceiveData(ARR_btData, iOffset, (iOffset + 1)); break; // IAC, IAC: Binary processing
                            case TelnetProtocol.CMD_DM: break; // RFC 854, Data Mark
                            default: break;
                        }

                        // Only a recognised negotiation or SB keeps the parser in command mode. A
                        // doubled IAC, a Data Mark or any other byte ends the command here.
                        if (m_enIAC != EnumIAC.Unknown)
                        {
                            iOffset++;
                            continue;
                        }
                        // Exits only the inner switch, so control reaches the return-to-normal
                        // step below.
                        break;
                    case EnumIAC.WILL:
                        ProcessIAC_WILL(ARR_btData[iOffset]);
                        break;
                    case EnumIAC.WONT:
                        ProcessIAC_WONT(ARR_btData[iOffset]);
                        break;
                    case EnumIAC.DO:
                        ProcessIAC_DO(ARR_btData[iOffset]);
                        break;
                    case EnumIAC.DONT:
                        ProcessIAC_DONT(ARR_btData[iOffset]);
                        break;
                    case EnumIAC.SB:
                        // A true result means the sub-negotiation did not reach IAC SE in this
                        // buffer. The loop then ends because the offset hit the bound, and the SB
                        // state survives for the next call.
                        if (ProcessIAC_SB(ARR_btData, ref iOffset, iOffsetUpperBound)) continue;
                        break;
                }

                // Return to NORMAL
                iOffset++;
                m_enIAC = EnumIAC.Unknown;
                m_FUNC_ProcessData = ProcessReceivedData_NORMAL;
                break;
            }

            /* first time to negotiate telnet option */
            if (m_enIAC == EnumIAC.Unknown && m_bSendInitialTelnetOpts)
            {
                // Runs once per connection, and only after the first command from the server is
                // complete. The offers are not sent at connect time but in answer to the server's
                // first IAC traffic.
                m_bSendInitialTelnetOpts = false;

                // Each offer is skipped if the option is already agreed, which happens when a DO
                // from the server was answered before this point. Setting the flag first also
                // suppresses a second WILL when the server later sends DO.
                if (!LocalOptFlag_ISSET(EnumTelnetOptFlag.NAWS))
                {
                    LocalOptFlag_SET(EnumTelnetOptFlag.NAWS);
                    SendData_IAC(TelnetProtocol.CMD_OptWILL, TelnetProtocol.OPT_NAWS);
                }

                if (!LocalOptFlag_ISSET(EnumTelnetOptFlag.SGA))
                {
                    LocalOptFlag_SET(EnumTelnetOptFlag.SGA);
                    SendData_IAC(TelnetProtocol.CMD_OptWILL, TelnetProtocol.OPT_SGA);
                }

                if (!LocalOptFlag_ISSET(EnumTelnetOptFlag.TERMTYPE))
                {
                    LocalOptFlag_SET(EnumTelnetOptFlag.TERMTYPE);
                    SendData_IAC(TelnetProtocol.CMD_OptWILL, TelnetProtocol.OPT_TERMTYPE);
                }
            }

            // The caller continues from here with whichever handler is now current.
            return iOffset;
        }

        private void ProcessIAC_DO(byte btCmdOpt)
        {
            // Options this side supports are accepted with WILL through SendData_ReplyToCmdOpt,
            // which sends nothing if the option is already on. This prevents endless DO/WILL
            // echoing.
            switch (btCmdOpt)
            {
                case TelnetProtocol.OPT_BINARY:
                case TelnetProtocol.OPT_SGA:
                case TelnetProtocol.OPT_TERMTYPE:
                case TelnetProtocol.OPT_TERMSPEED:
                case TelnetProtocol.OPT_TFLOWCNTRL:
                    SendData_ReplyToCmdOpt(TelnetProtocol.CMD_OptWILL, btCmdOpt);
                    break;
                // When the server asks this side to echo, the terminal screen is set to show typed
                // characters locally.
                case TelnetProtocol.OPT_ECHO: // 비표준
                    m_TerminalScreen.IsLocalEchoEnabled = true;
                    SendData_ReplyToCmdOpt(TelnetProtocol.CMD_OptWILL, btCmdOpt);
                    break;
                // The WILL reply sets the local NAWS flag before SendData_NAWS runs, so the size
                // report that follows is not blocked by its flag check.
                case TelnetProtocol.OPT_NAWS:
                    SendData_ReplyToCmdOpt(TelnetProtocol.CMD_OptWILL, btCmdOpt);
                    SendData_NAWS();
                    break;
                // Unsupported options are refused with WONT and sent directly, without the
                // duplicate check.
                default:
                    LocalOptFlag_CLEAR(ConvertTelnetOptByteToFlag(btCmdOpt));
                    SendData_IAC(TelnetProtocol.CMD_OptWONT, btCmdOpt);
                    break;
            }
        }

        private void ProcessIAC_WILL(byte btCmdOpt)
        {
            // Only BINARY and SGA, plus ECHO below, are accepted from the server. Any other WILL
            // is answered with DONT.
            switch (btCmdOpt)
            {
                case TelnetProtocol.OPT_BINARY:
                case TelnetProtocol.OPT_SGA:
                    SendData_ReplyToCmdOpt(TelnetProtocol.CMD_OptDO, btCmdOpt);
                    break;
                // The server will echo, so local echo is turned off to avoid showing each
                // character twice.
                case TelnetProtocol.OPT_ECHO:
                    m_TerminalScreen.IsLocalEchoEnabled = false;
                    SendData_ReplyToCmdOpt(TelnetProtocol.CMD_OptDO, btCmdOpt);
                    break;
                // Unmapped options become NONE here, so only the DONT reply has an effect for
                // them.
                default:
                    RemoteOptFlag_CLEAR(ConvertTelnetOptByteToFlag(btCmdOpt));
                    SendData_IAC(TelnetProtocol.CMD_OptDONT, btCmdOpt);
                    break;
            }
        }

        private void ProcessIAC_DONT(byte btCmdOpt)
        {
            // No reply is sent for DONT. Only the local echo and the local flag change.
            if (btCmdOpt == TelnetProtocol.OPT_ECHO)
                m_TerminalScreen.IsLocalEchoEnabled = false;

            LocalOptFlag_CLEAR(ConvertTelnetOptByteToFlag(btCmdOpt));
        }

        private void ProcessIAC_WONT(byte btCmdOpt)
        {
            // The server stops echoing, so local echo takes over. No reply is sent for WONT
            // either.
            if (btCmdOpt == TelnetProtocol.OPT_ECHO)
                m_TerminalScreen.IsLocalEchoEnabled = true;

            RemoteOptFlag_CLEAR(ConvertTelnetOptByteToFlag(btCmdOpt));
        }

        private bool ProcessIAC_SB(byte[] ARR_btRcvd, ref int iOffset, int iOffsetUpperBound)
        {
            // A fresh buffer starts with the escape marker at 0 (not after IAC). The buffer
            // persists across calls until IAC SE completes it.
            if (m_LST_SubNegoIAC == null)
                m_LST_SubNegoIAC = new List<byte> { 0 };

            while (iOffset < iOffsetUpperBound)
            {
                // Data bytes after SB, starting with the option code, are appended. An IAC only
                // arms the marker, because its meaning depends on the next byte.
                if (m_LST_SubNegoIAC[0] == 0) // For usual data
                {
                    if (ARR_btRcvd[iOffset] == TelnetProtocol.IAC)
                        m_LST_SubNegoIAC[0] = TelnetProtocol.IAC;
                    else
                        m_LST_SubNegoIAC.Add(ARR_btRcvd[iOffset]);
                }
                else if (m_LST_SubNegoIAC[0] == TelnetProtocol.IAC) // For end of data[IAC-SE]
                {
                    // The marker is cleared before the byte after IAC is examined. A byte not
                    // matched below is dropped and parsing of data resumes.
                    m_LST_SubNegoIAC[0] = 0; // Clear flag
                    switch (ARR_btRcvd[iOffset])
                    {
                        // Returns without moving the offset, so the caller's increment steps over
                        // SE.
                        case TelnetProtocol.CMD_SE: // End of sub-negotiation parameters 
                            // A bare IAC SB IAC SE with no option code gets no reply.
                            if (m_LST_SubNegoIAC.Count > 1)
                            {
                                switch (m_LST_SubNegoIAC[1])
                                {
                                    case TelnetProtocol.OPT_TFLOWCNTRL: break; // Remote Flow Control
                                    // The terminal answerback string is sent as the terminal name.
                                    // Nothing is sent if it is empty.
                                    case TelnetProtocol.OPT_TERMTYPE: // Terminal Type
                                        byte[] ARR_btTermName = ByteUtil.StringToAsciiByteArray(m_TerminalScreen.TERM.TerminalAnswerback);
                                        // Only a SEND request gets a reply, meaning parameter byte
                                        // 1 right after the option. For example, IAC SB TERMTYPE 1
                                        // IAC SE leaves the list as [0, TERMTYPE, 1] and
                                        // qualifies.
                                        if (ARR_btTermName.Length <= 0 || m_LST_SubNegoIAC.Count <= 2 || m_LST_SubNegoIAC[2] != 1) break;

                                        // The collected request is no longer needed, so the list
                                        // is reused to build the reply IAC SB TERMTYPE 0 name IAC
                                        // SE, where 0 is IS.
                                        m_LST_SubNegoIAC.Clear();

                                        m_LST_SubNegoIAC.Add(TelnetProtocol.IAC);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.CMD_SB);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.OPT_TERMTYPE);
                                        m_LST_SubNegoIAC.Add((byte)0);
                                        m_LST_SubNegoIAC.AddRange(ARR_btTermName);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.IAC);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.CMD_SE);

                                        base.SOCKET_SendData(m_LST_SubNegoIAC.ToArray());
                                        break;
                                    case TelnetProtocol.OPT_TERMSPEED: // Negotiate about Terminal-Speed
                                        // Same SEND check as for the terminal type. The reply
                                        // reports transmit and receive speed as a comma-separated
                                        // pair.
                                        if (m_LST_SubNegoIAC.Count <= 2 || m_LST_SubNegoIAC[2] != 1) break;

                                        byte[] ARR_btProperty = ByteUtil.StringToAsciiByteArray("115200,115200");

                                        if (ARR_btProperty == null) break;

                                        m_LST_SubNegoIAC.Clear();

                                        m_LST_SubNegoIAC.Add(TelnetProtocol.IAC);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.CMD_SB);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.OPT_TERMSPEED);
                                        m_LST_SubNegoIAC.Add((byte)0);
                                        m_LST_SubNegoIAC.AddRange(ARR_btProperty);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.IAC);
                                        m_LST_SubNegoIAC.Add(TelnetProtocol.CMD_SE);

                                        base.SOCKET_SendData(m_LST_SubNegoIAC.ToArray());
                                        break;
                                    // Any other option inside a completed sub-negotiation is
                                    // refused with WONT.
                                    default: // Unknown otpion code
                                        SendData_IAC(TelnetProtocol.CMD_OptWONT, m_LST_SubNegoIAC[1]);
                                        break;
                                }
                            }
                            // Setting the list to null marks that no sub-negotiation is in
                            // progress, so the next SB starts with a new list.
                            m_LST_SubNegoIAC = null; // clear telnet-data
                            return false;
                        // A negotiation command inside sub-negotiation data is skipped together
                        // with its option byte: this step passes the option and the shared
                        // increment below passes the command.
                        case TelnetProtocol.CMD_OptWILL:
                        case TelnetProtocol.CMD_OptWONT:
                        case TelnetProtocol.CMD_OptDO:
                        case TelnetProtocol.CMD_OptDONT:
                            iOffset++; // Step over the option code
                            break;
                        // A doubled IAC inside sub-negotiation data is kept as one 0xFF parameter
                        // byte.
                        case TelnetProtocol.IAC: // IAC, IAC - escaped control code(0xff)
                            m_LST_SubNegoIAC.Add(TelnetProtocol.IAC);
                            break;
                    }
                }
                // Advances over the byte just handled in every branch that did not return.
                iOffset++;
            }

            // The buffer ran out before IAC SE. The collected bytes and the marker stay in
            // m_LST_SubNegoIAC.
            return true;
        }

        private void SendData_ReplyToCmdOpt(byte btCmdType, byte btCmdOpt)
        {
            // Options without a mapped bit give NONE, for which the set checks below are always
            // false, so a reply is always sent for them.
            EnumTelnetOptFlag enFlag = ConvertTelnetOptByteToFlag(btCmdOpt);
            switch (btCmdType)
            {
                case TelnetProtocol.CMD_OptWILL:
                    // The reply is sent only when the flag changes from off to on. A repeated DO
                    // for an option already agreed gets no WILL back.
                    if (LocalOptFlag_ISSET(enFlag)) return;
                    {
                        LocalOptFlag_SET(enFlag);
                        SendData_IAC(btCmdType, btCmdOpt);
                    }
                    break;
                case TelnetProtocol.CMD_OptDO:
                    // Same rule for the peer's side: DO is sent only the first time the server
                    // offers the option.
                    if (RemoteOptFlag_ISSET(enFlag)) return;
                    {
                        RemoteOptFlag_SET(enFlag);
                        SendData_IAC(btCmdType, btCmdOpt);
                    }
                    break;
            }
        }

        /// <summary>
        /// Send 'IAC, command, option'
        /// </summary>
        /// <param name="btCmdType"></param>
        /// <param name="btCmdOpt"></param>
        protected void SendData_IAC(byte btCmdType, byte btCmdOpt)
        {
            // Builds the three-byte command IAC, command, option. Callers use it for offers and
            // refusals without the duplicate check.
            byte[] _arr_btIAC = { TelnetProtocol.IAC, btCmdType, btCmdOpt };
            base.SOCKET_SendData(_arr_btIAC);
        }

        /// <summary>
        /// Send changed screen size(NAWS)
        /// </summary>
        public void SendData_NAWS()
        {
            NotifyScreenSizeChange(this.m_TerminalScreen.WidthInChar, this.m_TerminalScreen.HeightInChar, this.m_TerminalScreen.WidthInPixel, this.m_TerminalScreen.HeightInPixel);
        }

        public override void NotifyScreenSizeChange(int iWidthInChar, int iHeightInChar, int iWidthInPixel = 0, int iHeightInPixel = 0)
        {
            // Nothing is sent until NAWS is agreed. Resizes before that are dropped rather than
            // queued.
            if (!LocalOptFlag_ISSET(EnumTelnetOptFlag.NAWS)) return;

            // Sizes are capped at 254 so the low byte never equals 0xFF, which would have to be
            // doubled. The high byte is always 0. Example: 300×100 is sent as width 254, height
            // 100. The pixel sizes are not used.
            if (iWidthInChar >= 0xFF) iWidthInChar = (0xFF - 1);
            if (iHeightInChar >= 0xFF) iHeightInChar = (0xFF - 1);

            /* IAC, SB, NAWS, WIDTH[1], WIDTH[0], HEIGHT[1], HEIGHT[0], IAC, SE = FF FA 1F 00 52 00 17 FF F0 */
            /* cf. FF FA 1F 00 50 00 18 FF F0 - 80X24 */
            byte[] _a_byNAWS_params = { TelnetProtocol.IAC, TelnetProtocol.CMD_SB, TelnetProtocol.OPT_NAWS, 0, (byte)iWidthInChar, 0, (byte)iHeightInChar, TelnetProtocol.IAC, TelnetProtocol.CMD_SE };

            // The whole sub-negotiation goes out in a single socket write.
            base.SOCKET_SendData(_a_byNAWS_params);
        }

        protected override void CleanupOnSocketClose()
        {
            // The reset happens before the base cleanup so no negotiated option survives into a
            // later reconnection.
            Init();

            base.CleanupOnSocketClose();
        }

        public bool IsBinaryMode()
        {
            // Binary mode counts only when both directions are on.
            return (LocalOptFlag_ISSET(EnumTelnetOptFlag.BINARY) && RemoteOptFlag_ISSET(EnumTelnetOptFlag.BINARY));
        }

        public bool EnableBinaryMode(bool bEnable, bool bSaveCurrentMode = false)
        {
            // The state before the change is returned, and saved when asked, so a caller can
            // switch modes briefly and return later with RestoreBinaryMode.
            bool bOldBinaryMode = IsBinaryMode();

            if (bSaveCurrentMode)
                m_bSavedBinaryMode = bOldBinaryMode;

            if (bEnable)
            {
                // The flags are set before the peer answers. Its later DO or WILL BINARY then
                // finds the flag set and gets no second reply from SendData_ReplyToCmdOpt.
                LocalOptFlag_SET(EnumTelnetOptFlag.BINARY);
                RemoteOptFlag_SET(EnumTelnetOptFlag.BINARY);

                byte[] ARR_btOpt = { TelnetProtocol.IAC, TelnetProtocol.CMD_OptWILL, TelnetProtocol.OPT_BINARY, TelnetProtocol.IAC, TelnetProtocol.CMD_OptDO, TelnetProtocol.OPT_BINARY };

                base.SOCKET_SendData(ARR_btOpt);
            }
            else
            {
                LocalOptFlag_CLEAR(EnumTelnetOptFlag.BINARY);
                RemoteOptFlag_CLEAR(EnumTelnetOptFlag.BINARY);

                byte[] ARR_btOpt = { TelnetProtocol.IAC, TelnetProtocol.CMD_OptWONT, TelnetProtocol.OPT_BINARY, TelnetProtocol.IAC, TelnetProtocol.CMD_OptDONT, TelnetProtocol.OPT_BINARY };

                base.SOCKET_SendData(ARR_btOpt);
            }

            // This is the combined state before any change.
            return bOldBinaryMode;
        }

        public void RestoreBinaryMode()
        {
            // Passes false so the restore does not overwrite the saved value; it stays false
            // unless an earlier call saved it.
            EnableBinaryMode(m_bSavedBinaryMode, false);
        }
    }
}
