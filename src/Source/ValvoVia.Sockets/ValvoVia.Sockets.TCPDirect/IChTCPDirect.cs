using System.Net.Security;
using System.Net.Sockets;

using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets.TCPDirect
{
    /// <summary>
    /// Raw TCP link: the bytes go to the screen and back as they are, optionally inside a TLS session.
    /// </summary>
    public class IChTCPDirect : IChTcpLink
    {
        private const string _CONST_strUrlArg_EnableTls = "tls";
        private const string _CONST_strUrlArg_TlsRemoteValidationHostName = "tlshost";

        public override string ConnectionTypeIdentName => TCPDirectConst.ConnectionTypeIdentName;
        public override string ConnectionTypeDisplayName => TCPDirectConst.ConnectionTypeDisplayName;

        private bool m_bEnableTls;
        private string m_strTlsRemoteValidationHostName = string.Empty;
        private SslStream m_STREAM_Tls;

        public IChTCPDirect(IIChTerminalScreen TerminalScreen) : base(TerminalScreen) { }

        /// <summary>
        /// The port counted as the default in the caption depends on whether TLS is on.
        /// </summary>
        public override string GetRemoteAddressCaption(bool bLongText = false)
            => this.GetTcpAddressCaption(bLongText, this.m_bEnableTls ? TCPDirectConst.TlsDefaultPortNumber : TCPDirectConst.DefaultPortNumber);

        public override void Connect(IChSessionToken SessionToken)
        {
            // Stored before the connection starts, because DoConnect reads these fields.
            this.m_bEnableTls = SessionToken.TCPIP.TCPDirect.EnableTls;
            this.m_strTlsRemoteValidationHostName = SessionToken.TCPIP.TCPDirect.TlsRemoteValidationHostName ?? string.Empty;

            this.SOCKET_Connect(SessionToken.TCPIP.RemoteAddress, SessionToken.TCPIP.TCPDirect.RemotePort);
        }

        protected override void DoConnect()
        {
            base.DoConnect();

            if (this.m_bEnableTls)
            {
                // With ownsSocket false, disposing the TLS stream leaves the socket to the base
                // link to close.
                SslStream STREAM_Tls = new SslStream(new NetworkStream(this.m_SOCKET, ownsSocket: false));
                // An empty validation name falls back to the remote host name for the certificate
                // check. The handshake blocks and throws on failure, and m_STREAM_Tls is set only
                // after it succeeds.
                STREAM_Tls.AuthenticateAsClient(string.IsNullOrEmpty(this.m_strTlsRemoteValidationHostName)
                    ? this.m_strRemoteHostName : this.m_strTlsRemoteValidationHostName);
                this.m_STREAM_Tls = STREAM_Tls;
            }
        }

        protected override void DoReceiveData()
        {
            if (this.m_STREAM_Tls == null)
            {
                base.DoReceiveData();
                return;
            }

            int iReceived, iIndex;
            byte[] ARR_btData = new byte[this.m_iReceiveDataBufferSize];
            SslStream STREAM_Tls = this.m_STREAM_Tls;

            // Read returns 0 when the stream ends, which ends the loop; errors from Read go to the
            // caller.
            while ((iReceived = STREAM_Tls.Read(ARR_btData, 0, ARR_btData.Length)) > 0)
            {
                for (iIndex = 0; iIndex < iReceived;)
                    iIndex = this.m_FUNC_ProcessData.Invoke(ARR_btData, iIndex, iReceived);
            }
        }

        public override void SendData(byte[] ARR_btSend, int iOffset, int iSize)
        {
            if (this.m_STREAM_Tls == null)
            {
                base.SendData(ARR_btSend, iOffset, iSize);
                return;
            }

            // Serialises writes with the base link's lock. The null check is repeated because
            // cleanup may clear the stream between the earlier check and this point.
            using (this.m_AccessLock.EnterScope())
            {
                this.ResetIdleCounter();
                this.m_STREAM_Tls?.Write(ARR_btSend, iOffset, iSize);
            }
        }

        protected override void CleanupOnSocketClose()
        {
            // The TLS stream is disposed before the base cleanup, which closes the socket.
            this.m_STREAM_Tls?.Dispose();
            this.m_STREAM_Tls = null;

            base.CleanupOnSocketClose();
        }

        //
        // URL SETTINGS (the query part of a tcp:// URL)
        //
        public static string EncodeSettings(bool bEnableTls, string strTlsRemoteValidationHostName)
        {
            // Returns an empty string when TLS is off, even if a host name is given; the host is
            // added only when it is not blank, and then trimmed.
            string strQuery = string.Empty;

            if (bEnableTls)
            {
                UrlHelper.AppendUrlQueryParam(ref strQuery, _CONST_strUrlArg_EnableTls, true.ToString().ToLowerInvariant());

                if (!string.IsNullOrWhiteSpace(strTlsRemoteValidationHostName))
                    UrlHelper.AppendUrlQueryParam(ref strQuery, _CONST_strUrlArg_TlsRemoteValidationHostName, strTlsRemoteValidationHostName.Trim());
            }

            return strQuery;
        }

        public static void DecodeSettings(string strEncodedSettings, out bool bEnableTls, out string strTlsRemoteValidationHostName)
        {
            int iQueryOffset = 0;

            bEnableTls = false;
            strTlsRemoteValidationHostName = string.Empty;

            while (UrlHelper.ParseUriQuery(strEncodedSettings, ref iQueryOffset, out string strKey, out string strValue))
            {
                switch (strKey)
                {
                    case _CONST_strUrlArg_EnableTls:
                        // A value ToBool cannot read falls back to false, and keys not listed here
                        // are ignored.
                        bEnableTls = StringToValueHelper.ToBool(strValue, false);
                        break;

                    case _CONST_strUrlArg_TlsRemoteValidationHostName:
                        strTlsRemoteValidationHostName = strValue;
                        break;
                }
            }

            // The host name is dropped unless TLS is enabled, matching EncodeSettings; with a
            // duplicate key, the last one wins.
            if (!bEnableTls)
                strTlsRemoteValidationHostName = string.Empty;
        }
    }
}
