/*
 * A TCP transport for a terminal link. SOCKET_Connect records the remote host and port, creates a
 * stream socket with Nagle disabled, sets the Connecting state and starts ClientLoop on a
 * thread-pool task. ClientLoop connects, moves to Connected, calls OnConnected and then blocks in
 * DoReceiveData, handing each received chunk to m_FUNC_ProcessData until the peer closes or the
 * socket fails. Sending and closing share m_AccessLock, and m_bIsClosed lets the loop tell a
 * deliberate close from a failure. Static helpers classify address strings as loopback or private.
 */
using System.Net;
using System.Net.Sockets;
using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

#nullable disable

namespace ValvoVia.Sockets
{
    public class IChTcpLink : IChLink
    {
        protected Socket m_SOCKET;
        protected int m_iRemotePort;
        protected string m_strRemoteHostName = string.Empty;

        /// <summary>
        /// Size in bytes of the buffer each Receive call fills; it is read when DoReceiveData
        /// allocates that buffer.
        /// </summary>
        protected int m_iReceiveDataBufferSize = 8192;

        public IChTcpLink(IIChTerminalScreen TerminalScreen) : base(TerminalScreen) { }

        protected string GetTcpAddressCaption(bool bAlwaysAddPortNumber, int iDefaultPortNumber, string strUserName = null)
        {
            // The raw-if-port-empty option is passed only when there is no user name.
            string strAddress = IChConnectUrl.FormatHostInfo(
                this.m_strRemoteHostName
                , this.m_iRemotePort, iDefaultPortNumber
                , bAlwaysAddPortNumber: bAlwaysAddPortNumber
                , bReturnRawIfPortEmpty: string.IsNullOrEmpty(strUserName));

            // With a user name the caption becomes that name, an at sign, then the formatted
            // address, for example "root@" followed by the address.
            if (!string.IsNullOrEmpty(strUserName))
                return (strUserName + "@" + strAddress);

            return strAddress;
        }

        public override Task<string> GetConnectionInfoAsync()
        {
            string strInfo = this.FormatAsConnectionInfoLine("Protocol", this.ConnectionTypeDisplayName, bStartNewLine: false);

            // The remote host line is shown only while a socket exists, and is placed above the
            // protocol line with a blank line between them.
            if (this.m_SOCKET != null)
            {
                string strRemote = this.m_strRemoteHostName ?? string.Empty;

                // The port is appended only to a non-empty host with a positive port, for example
                // "srv (PORT: 23)".
                if (!string.IsNullOrEmpty(strRemote) && this.m_iRemotePort > 0)
                    strRemote += $" (PORT: {this.m_iRemotePort})";

                strInfo = this.FormatAsConnectionInfoLine("Remote Host", strRemote, bStartNewLine: false)
                    + "\n\n" + strInfo;
            }

            return Task.FromResult(strInfo);
        }

        protected bool IsConnected() => this.m_SOCKET?.Connected == true;

        protected void SOCKET_Connect(string strRemoteHostName, int iRemotePort)
        {
            try
            {
                // Cleared first so that a close from an earlier session does not make the new
                // ClientLoop stop after connecting.
                this.m_bIsClosed = false;
                this.m_strRemoteHostName = strRemoteHostName;
                this.m_iRemotePort = iRemotePort;

                this.m_SOCKET = new Socket(
                    SocketType.Stream, ProtocolType.Tcp
                )
                { NoDelay = true }; // Important to disable "Nagle's Algorithm"

                this.SetLinkState(EnumLinkState.Connecting);
                // The blocking connect runs on a background task so the caller returns at once;
                // connect failures reach ClientLoop's catch, not the one below.
                Task.Run(this.ClientLoop);
            }
            catch (Exception exError)
            {
                this.PostErrorEvent(EnumErrorCode.ErrorMsg, exError);
            }
        }

        protected virtual void DoConnect()
        {
            this.m_SOCKET.Connect(this.m_strRemoteHostName, this.m_iRemotePort);
        }

        protected virtual void ClientLoop()
        {
            try
            {
                ArgumentNullException.ThrowIfNull(this.m_SOCKET, nameof(this.m_SOCKET));

                this.DoConnect();

                // Close may have run while Connect was blocking; in that case the Connected state
                // and OnConnected are skipped.
                if (this.m_bIsClosed)
                    return;

                this.SetLinkState(EnumLinkState.Connected);
                this.OnConnected();

                this.DoReceiveData();
            }
            catch (Exception exError)
            {
                // An error is posted unless the link was already closed or the inner exception is
                // a ConnectionAborted socket error. After posting, the method returns without
                // reaching Close below.
                if (!this.m_bIsClosed
                    && (exError.InnerException is not SocketException exSocekt
                        || exSocekt.SocketErrorCode != SocketError.ConnectionAborted))
                {
                    this.PostErrorEvent(EnumErrorCode.ErrorMsg, exError);
                    return;
                }
            }

            // Reached after Receive returns 0, after an early return is not taken, or after a
            // suppressed error.
            this.Close();
        }

        protected virtual void DoReceiveData()
        {
            int iReceived, iIndex;
            byte[] ARR_btData = new byte[this.m_iReceiveDataBufferSize];

            // The loop ends when Receive returns 0 on a graceful shutdown or when Close has set
            // m_SOCKET to null; a Receive interrupted by Close throws into ClientLoop's catch.
            while (this.m_SOCKET != null
                && (iReceived = this.m_SOCKET.Receive(ARR_btData, SocketFlags.None)) > 0)
            {
                // The processor returns the next index to read from. With 100 bytes received and a
                // first call returning 40, it is called again starting at 40 until the index
                // reaches 100.
                for (iIndex = 0; iIndex < iReceived;)
                    iIndex = this.m_FUNC_ProcessData.Invoke(ARR_btData, iIndex, iReceived);
            }
        }

        public override void SendData(byte[] ARR_btSend, int iOffset, int iSize)
        {
            this.SOCKET_SendData(ARR_btSend, iOffset, iSize);
        }

        protected void SOCKET_SendData(byte[] ARR_btSend)
            => this.SOCKET_SendData(ARR_btSend, 0, ARR_btSend.Length);

        protected void SOCKET_SendData(byte[] ARR_btSend, int iOffset, int iSize)
        {
            // The lock makes a send and SOCKET_Close run one after the other, and the socket is
            // read into a local so a concurrent null cannot affect the Send call.
            using (this.m_AccessLock.EnterScope())
            {
                this.ResetIdleCounter();

                Socket SOCKET = this.m_SOCKET;

                if (SOCKET != null)
                    SOCKET.Send(
                        ARR_btSend, iOffset, iSize, SocketFlags.None);
            }
        }

        protected void SOCKET_Close()
        {
            using (this.m_AccessLock.EnterScope())
            {
                // Set before the socket is torn down so the exception this causes in a blocked
                // Receive is treated as deliberate.
                this.m_bIsClosed = true;
                Socket SOCKET = this.m_SOCKET;
                this.m_SOCKET = null;

                if (SOCKET != null)
                {
                    // Errors from Shutdown and Close are ignored so that CleanupOnSocketClose and
                    // base.Close still run.
                    try { SOCKET.Shutdown(SocketShutdown.Both); } catch { }
                    try { SOCKET.Close(); SOCKET.Dispose(); } catch { }

                    this.CleanupOnSocketClose();
                }

                // Runs even when no socket existed, so a repeated Close still reaches the base
                // class.
                base.Close();
            }
        }

        public override void Close() => this.SOCKET_Close();

        protected virtual void CleanupOnSocketClose() { }

        protected override void CoreDispose(bool bDirectDispose) => base.CoreDispose(bDirectDispose);

        //
        // STATIC MEMBER FUNCTIONS: UTILITIES
        //
        public static bool IsLoopbackAddress(string strAddress)
        {
            // Null becomes empty. Only the text is checked, with no lookup, so any string
            // beginning "127." counts.
            strAddress = strAddress?.Trim().ToLowerInvariant() ?? string.Empty;

            if (strAddress == "localhost" || strAddress == "::1")
                return true;

            if (strAddress.StartsWith("127."))
                return true;

            return false;
        }

        public static bool IsPrivateIpAddress(string strAddress, bool bIncludeIpV6 = false)
        {
            strAddress = strAddress?.Trim().ToLowerInvariant();

            if (string.IsNullOrEmpty(strAddress))
                return false;

            try
            {
                // Blocks the caller on a DNS lookup. Any lookup failure is swallowed and yields
                // false. The method returns true if any resolved address is private.
                Task<IPAddress[]> EnumIpAddressTask = Dns.GetHostAddressesAsync(strAddress);
                EnumIpAddressTask.Wait();

                byte[] ARR_btAddress;
                foreach (IPAddress ipAddr in EnumIpAddressTask.Result)
                {
                    if (ipAddr.AddressFamily == AddressFamily.InterNetwork)  // IPv4
                    {
                        ARR_btAddress = ipAddr.GetAddressBytes();
                        if (ARR_btAddress == null || ARR_btAddress.Length != 4)
                            continue;

                        switch (ARR_btAddress[0])
                        {
                            case 10: // 10.x.x.x
                                return true;

                            case 172: // 172.16.x.x ~ 172.31.x.x
                                if (ARR_btAddress[1] >= 16 && ARR_btAddress[1] <= 31)
                                    return true;
                                break;

                            case 192: // 192.168.x.x
                                if (ARR_btAddress[1] == 168)
                                    return true;
                                break;
                        }
                    }
                    else if (bIncludeIpV6
                        && ipAddr.AddressFamily == AddressFamily.InterNetworkV6) // IPv6
                    {
                        ARR_btAddress = ipAddr.GetAddressBytes();

                        // Only the first byte is tested, and only when IPv6 checking was
                        // requested.
                        if (ARR_btAddress != null && ARR_btAddress.Length == 16
                            && ARR_btAddress[0] == 0xFD) // Unique Local (fd00::/8)
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
