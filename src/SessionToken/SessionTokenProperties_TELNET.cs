namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for TELNET connection
    /// </summary>
    public class IChSessionTokenProperties_TELNET : IChNotifyPropertyChanged
    {
        private int m_iRemotePort = Sockets.TELNET.TelnetConst.DefaultPortNumber;
        /// <summary>
        /// TCP port number of the server
        /// </summary>
        public int RemotePort
        {
            get => m_iRemotePort;
            // Zero or negative values fall back to TelnetConst.DefaultPortNumber, so -1 reads back
            // as the default port. There is no upper bound.
            set => SetValue(ref m_iRemotePort, value > 0 ? value : Sockets.TELNET.TelnetConst.DefaultPortNumber);
        }

        /// <summary>
        /// Set TELNET connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            RemotePort = Sockets.TELNET.TelnetConst.DefaultPortNumber;
        }
    }
}
