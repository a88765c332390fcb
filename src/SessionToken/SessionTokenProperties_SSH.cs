namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for SSH connection
    /// </summary>
    public class IChSessionTokenProperties_SSH : IChNotifyPropertyChanged
    {
        private int m_iRemotePort = Sockets.SSH2.SSHConst.DefaultPortNumber;
        /// <summary>
        /// TCP port number of the server
        /// </summary>
        public int RemotePort
        {
            get => m_iRemotePort;
            // Zero or negative values fall back to SSHConst.DefaultPortNumber, so setting 0 reads
            // back as the default port. There is no upper bound, so values above 65535 are kept.
            set => SetValue(ref m_iRemotePort, value > 0 ? value : Sockets.SSH2.SSHConst.DefaultPortNumber);
        }

        private string m_strExecCommand = string.Empty;
        /// <summary>
        /// Command to execute at the server
        /// </summary>
        public string ExecCommand
        {
            get => m_strExecCommand;
            // Null is passed to SetValue unchanged. No check is made on the command text.
            set => SetValue(ref m_strExecCommand, value);
        }

        private string m_strPrivateKeyFolderPath = string.Empty;
        /// <summary>
        /// Full path of the folder containing the private keys
        /// </summary>
        public string PrivateKeyFolderPath
        {
            get => m_strPrivateKeyFolderPath;
            set => SetValue(ref m_strPrivateKeyFolderPath, value);
        }

        private string m_strPrivateKeyFileName = string.Empty;
        /// <summary>
        /// Private key file name (without path) for the user authentication
        /// </summary>
        public string PrivateKeyFileName
        {
            get => m_strPrivateKeyFileName;
            set => SetValue(ref m_strPrivateKeyFileName, value);
        }

        private bool m_bX11_EnableForwarding = false;
        /// <summary>
        /// Whether or not to enable X11 forwarding
        /// </summary>
        public bool X11_EnableForwarding
        {
            get => m_bX11_EnableForwarding;
            // Forwarding and the display location are set independently, so the location is kept
            // even while forwarding is off.
            set => SetValue(ref m_bX11_EnableForwarding, value);
        }

        private string m_strX11_DisplayLocation = string.Empty;
        /// <summary>
        /// Display location string specifying X11 Protocol Display Name (e.g. localhost:1.0)
        /// </summary>
        public string X11_DisplayLocation
        {
            get => m_strX11_DisplayLocation;
            set => SetValue(ref m_strX11_DisplayLocation, value);
        }

        /// <summary>
        /// Set SSH connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            // Each value is assigned through its setter, so any SetValue logic runs for each one
            // as on a user edit.
            RemotePort = Sockets.SSH2.SSHConst.DefaultPortNumber;
            ExecCommand = string.Empty;
            PrivateKeyFileName = string.Empty;
            X11_EnableForwarding = false;
            X11_DisplayLocation = string.Empty;
        }
    }
}
