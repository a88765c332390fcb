using System.ComponentModel;

namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for TCP/IP network connection
    /// </summary>
    public class IChSessionTokenProperties_TCPIP : IChNotifyPropertyChanged
    {
        private string m_strRemoteAddress = string.Empty;
        /// <summary>
        /// Remote endpoint by IP address or host name
        /// </summary>
        public string RemoteAddress
        {
            get => m_strRemoteAddress;
            set => SetValue(ref m_strRemoteAddress, value);
        }

        private EnumTcpIpProtocol m_enDefaultProtocol;
        /// <summary>
        /// The default TCP/IP protocol to be used
        /// </summary>
        public EnumTcpIpProtocol DefaultProtocol
        {
            get => m_enDefaultProtocol;
            set => SetValue(ref m_enDefaultProtocol, value);
        }

        /// <summary>
        /// SSH connection parameters
        /// </summary>
        public IChSessionTokenProperties_SSH SSH { get; } = new IChSessionTokenProperties_SSH();

        /// <summary>
        /// TELNET connection parameters
        /// </summary>
        public IChSessionTokenProperties_TELNET TELNET { get; } = new IChSessionTokenProperties_TELNET();

        /// <summary>
        /// Direct TCP/IP connection parameters
        /// </summary>
        public IChSessionTokenProperties_TCPDirect TCPDirect { get; } = new IChSessionTokenProperties_TCPDirect();

        /// <summary>
        /// Constructor
        /// </summary>
        public IChSessionTokenProperties_TCPIP()
        {
            SSH.PropertyChanged += MemberPropertyChanged;
            TELNET.PropertyChanged += MemberPropertyChanged;
            TCPDirect.PropertyChanged += MemberPropertyChanged;
        }
        private void MemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(sender, [SSH, TELNET, TCPDirect], new string[] { nameof(SSH), nameof(TELNET), nameof(TCPDirect) }, e.PropertyName);
        }

        /// <summary>
        /// Set TCP/IP network connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            RemoteAddress = string.Empty;
            DefaultProtocol = EnumTcpIpProtocol.SSH;

            SSH.Reset();
            TELNET.Reset();
            TCPDirect.Reset();
        }
    }
}
