namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for TCP/IP direct connection
    /// </summary>
    public class IChSessionTokenProperties_TCPDirect : IChNotifyPropertyChanged
    {
        private int m_iRemotePort = Sockets.TCPDirect.TCPDirectConst.DefaultPortNumber;
        /// <summary>
        /// TCP port number of the server
        /// </summary>
        public int RemotePort
        {
            get => m_iRemotePort;
            // Zero or negative values fall back to TCPDirectConst.DefaultPortNumber rather than
            // being stored. For example, -1 reads back as the default.
            set => SetValue(ref m_iRemotePort, value > 0 ? value : Sockets.TCPDirect.TCPDirectConst.DefaultPortNumber);
        }

        private bool m_bEnableTls = false;
        /// <summary>
        /// Whether or not to create a TLS session
        /// </summary>
        public bool EnableTls
        {
            get => m_bEnableTls;
            set => SetValue(ref m_bEnableTls, value);
        }

        private string m_strTlsRemoteValidationHostName = string.Empty;
        /// <summary>
        /// Remote endpoint host name to validate against its TLS certificate
        /// </summary>
        public string TlsRemoteValidationHostName
        {
            get => m_strTlsRemoteValidationHostName;
            // This value is stored whether or not EnableTls is set. An empty string is the
            // default.
            set => SetValue(ref m_strTlsRemoteValidationHostName, value);
        }

        /// <summary>
        /// Set TCP/IP direct connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            // All three values go through their setters. The port setter would map a non-positive
            // value to this same default anyway.
            RemotePort = Sockets.TCPDirect.TCPDirectConst.DefaultPortNumber;
            EnableTls = false;
            TlsRemoteValidationHostName = string.Empty;
        }
    }
}
