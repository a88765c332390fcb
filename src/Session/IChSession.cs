using System.Threading.Tasks;

namespace ValvoVia.Terminal.Session
{
    public class IChSession
    {
        protected Controls.IIChTerminalScreen m_TerminalScreen;
        protected IChHomeFolderManager m_HomeFolderManager;
        protected Sockets.IChLink m_Link;
        /// <summary>
        /// Defaults to a no-op so SetCallbackFunctions always gets a delegate unless a caller
        /// explicitly sets null.
        /// </summary>
        protected Sockets.LinkStateChangedCallback m_CALLBACK_LinkStateChanged = OnLinkStateChanged_IGNORE;
        private string m_strSessionTokenUrl = string.Empty;

        public string SessionTokenUrl
        {
            get { return m_strSessionTokenUrl; }
        }

        public Sockets.EnumLinkState LinkState
        {
            // With no link the state reads as Disconnected.
            get { return m_Link?.LinkState ?? Sockets.EnumLinkState.Disconnected; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="TerminalScreen">TerminalScreen that displays data</param>
        public IChSession(Controls.IIChTerminalScreen TerminalScreen)
        {
            m_TerminalScreen = TerminalScreen;
        }

        /// <summary>
        /// Checks if the Link is valid and the Link state is other than Disconnected.
        /// </summary>
        /// <returns>Returns true if OK.</returns>
        public bool IsConnected()
        {
            return m_Link != null && m_Link.LinkState != Sockets.EnumLinkState.Disconnected;
        }

        /// <summary>
        /// Checks if the Link is valid and Link State is UserInteractionReady
        /// </summary>
        /// <returns>Returns true if OK.</returns>
        public bool IsUserInteractionReady()
        {
            // False when there is no link, since null never equals UserInteractionReady.
            return m_Link?.LinkState == Sockets.EnumLinkState.UserInteractionReady;
        }

        /// <summary>
        /// Returns the current link as the specified TLink type if the current link is that type.
        /// </summary>
        /// <typeparam name="TLink">The type of the object that inherits IChLink.</typeparam>
        /// <returns>The current link object that is the specified type.</returns>
        public TLink GetLinkAs<TLink>()
        {
            // Returns default for TLink (null for reference types) when there is no link or it is
            // another type.
            if (m_Link is TLink link) return link;
            return default;
        }

        /// <returns>Returns current status text.</returns>
        public Task<string> GetConnectionInfoAsync()
        {
            // Yields an empty string when there is no link instead of a null task.
            return m_Link?.GetConnectionInfoAsync() ?? Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="Link">The IChLink object whose state has changed.</param>
        /// <param name="enNewState">New state</param>
        private static void OnLinkStateChanged_IGNORE(Sockets.IChLink Link, Sockets.EnumLinkState enNewState)
        {
        }

        /// <summary>
        /// Sets the IChHomeFolderManager used to manage files and folders.
        /// </summary>
        /// <param name="HomeFolderManager">Home folder manager.</param>
        public void SetHomeFolderManager(IChHomeFolderManager HomeFolderManager)
        {
            m_HomeFolderManager = HomeFolderManager;
        }

        /// <summary>
        /// Sets the callback function when the Link state changes.
        /// </summary>
        /// <param name="OnLinkStateChanged">Callback function when link status changes</param>
        public void SetLinkStateChangedCallback(Sockets.LinkStateChangedCallback OnLinkStateChanged)
        {
            // Read only in StartSession, so a change takes effect with the next session, not the
            // current link.
            m_CALLBACK_LinkStateChanged = OnLinkStateChanged;
        }

        /// <summary>
        /// Returns whether the given type of connection is supported.
        /// </summary>
        /// <param name="enConnectionType">Connection type.</param>
        /// <returns>True if supported.</returns>
        public static bool IsSupportedConnectionType(EnumConnectionType enConnectionType)
        {
            switch (enConnectionType)
            {
                case EnumConnectionType.TcpIp:
                case EnumConnectionType.SerialDevice:
                case EnumConnectionType.WinPTY:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Starts a session by determining the connection type based on the target URL.
        /// </summary>
        /// <param name="strTargetUrl">URL information to the connection destination.</param>
        /// <returns>True if a session is started.</returns>
        public async Task<bool> StartSessionAsync(string strTargetUrl, ConfigurationProfile.IChConfigurationProfile DefaultConfigurationProfile, System.Func<SessionToken.IChSessionToken, string, System.Threading.Tasks.Task<bool>> OnSessionTokenStartReadyAsync)
        {
            SessionToken.IChSessionToken SessionToken;
            Sockets.IChConnectUrl ConnectUrl = Sockets.IChConnectUrl.Parse(strTargetUrl);
            // Cleared first so a failed or rejected start never leaves the previous session's URL
            // behind.
            m_strSessionTokenUrl = string.Empty;

            if (ConnectUrl == null)
            {
                m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.InvalidUrl, strTargetUrl);
                return false;
            }

            switch (ConnectUrl.Scheme)
            {
                case "ab":
                    {
                        if (string.IsNullOrEmpty(ConnectUrl.Host))
                        {
                            m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.InvalidAddressBookPath);
                            return false;
                        }
                        try
                        {
                            // ab://<item name>:<protocol>
                            SessionToken = new SessionToken.IChSessionToken();
                            SessionToken.Load(ConnectUrl.Host, m_HomeFolderManager);
                            // Rejected here so StartSession never sees an UNKNOWN type from an
                            // address book entry.
                            if (SessionToken.ConnectionType == EnumConnectionType.UNKNOWN)
                            {
                                m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.UnsupportedConnectionType);
                                return false;
                            }

                            // Override the default protocol if specified
                            if (!string.IsNullOrEmpty(ConnectUrl.Port))
                            {
                                // For "ab" URLs the port part holds a protocol name, not a number.
                                // An unrecognised name keeps the protocol stored in the address
                                // book entry.
                                EnumTcpIpProtocol enDefaultProtocol = Sockets.IChUrlScheme.ToTcpIpProtocol(ConnectUrl.Port);
                                if (enDefaultProtocol != EnumTcpIpProtocol.UNKNOWN)
                                {
                                    SessionToken.TCPIP.DefaultProtocol = enDefaultProtocol;
                                }
                            }
                        }
                        catch
                        {
                            m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.InvalidAddressBookPath);
                            return false;
                        }
                        break;
                    }
                case "ssh":
                case "tcp":
                case "telnet":
                    {
                        // ssh://<user name>:<pass word>@<host>:<port>#<fragment>
                        // tcp://<user name>:<pass word>@<host>:<port>#<fragment>
                        // telnet://<user name>:<pass word>@<host>:<port>#<fragment>
                        SessionToken = new SessionToken.IChSessionToken();
                        SessionToken.ConnectionType = EnumConnectionType.TcpIp;
                        SessionToken.TCPIP.DefaultProtocol = Sockets.IChUrlScheme.ToTcpIpProtocol(ConnectUrl.Scheme);
                        SessionToken.TCPIP.RemoteAddress = ConnectUrl.Host;
                        if (!string.IsNullOrEmpty(ConnectUrl.Port))
                        {
                            int iPort = StringToValueHelper.ToInt(ConnectUrl.Port, 0);
                            // A non-numeric or non-positive port is ignored, leaving the
                            // protocol's port as the token has it.
                            if (iPort > 0)
                            {
                                switch (SessionToken.TCPIP.DefaultProtocol)
                                {
                                    case EnumTcpIpProtocol.SSH:
                                        SessionToken.TCPIP.SSH.RemotePort = iPort;
                                        break;
                                    case EnumTcpIpProtocol.TELNET:
                                        SessionToken.TCPIP.TELNET.RemotePort = iPort;
                                        break;
                                    case EnumTcpIpProtocol.TCPDirect:
                                        SessionToken.TCPIP.TCPDirect.RemotePort = iPort;
                                        break;
                                }
                            }
                        }

                        if (SessionToken.TCPIP.DefaultProtocol == EnumTcpIpProtocol.TCPDirect)
                        {
                            bool bEnableTls;
                            string strTlsRemoteValidationHostName;
                            Sockets.TCPDirect.IChTCPDirect.DecodeSettings(ConnectUrl.Query, out bEnableTls, out strTlsRemoteValidationHostName);
                            SessionToken.TCPIP.TCPDirect.EnableTls = bEnableTls;
                            SessionToken.TCPIP.TCPDirect.TlsRemoteValidationHostName = strTlsRemoteValidationHostName;
                            if (bEnableTls && StringToValueHelper.ToInt(ConnectUrl.Port, 0) <= 0)
                                SessionToken.TCPIP.TCPDirect.RemotePort = Sockets.TCPDirect.TCPDirectConst.TlsDefaultPortNumber;
                        }

                        // Only ssh turns user name and password into auto login; for tcp and
                        // telnet they are not copied into the token.
                        if (ConnectUrl.Scheme == "ssh")
                        {
                            // Auto login
                            if (!string.IsNullOrEmpty(ConnectUrl.UserName))
                            {
                                SessionToken.AutoLogin.UserName = ConnectUrl.UserName;
                                SessionToken.AutoLogin.IsEnabled = true;
                            }
                            if (!string.IsNullOrEmpty(ConnectUrl.Password))
                            {
                                SessionToken.AutoLogin.Password = ConnectUrl.Password;
                                SessionToken.AutoLogin.IsEnabled = true;
                                // Cleared after being copied into the token, so it is empty when
                                // ConnectUrl is formatted into SessionTokenUrl below.
                                ConnectUrl.Password = string.Empty;
                            }
                        }

                        break;
                    }
                case "serial":
                    {
                        // Serial device
                        // serial://COMx:(115200/8-none-1-none)
                        SessionToken = new SessionToken.IChSessionToken();
                        SessionToken.ConnectionType = EnumConnectionType.SerialDevice;
                        SessionToken.SERIAL.DecodeSettings(ConnectUrl.Host, ConnectUrl.Port);
                        break;
                    }
                case "winpty":
                    {
                        // Windows pseudo console
                        // winpty://host?command=<URI escaped command line and parameters>
                        SessionToken = new SessionToken.IChSessionToken();
                        SessionToken.ConnectionType = EnumConnectionType.WinPTY;
                        SessionToken.WinPTY.DecodeSettings(ConnectUrl.Host, ConnectUrl.Query);
                        break;
                    }
                // These schemes are recognised but deliberately rejected like any unknown scheme.
                case "docker":
                case "btrf":
                default:
                    {
                        m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.UnsupportedConnectionType);
                        return false;
                    }
            }

            // m_HomeFolderManager must be set through SetHomeFolderManager before starting; it is
            // dereferenced here for every scheme, not only ssh. The "ab" scheme also passes it to
            // Load.
            SessionToken.TCPIP.SSH.PrivateKeyFolderPath = m_HomeFolderManager.DIRPATH_SSHAuthKeys;
            // URL overrides are applied after the address book entry is loaded, so they take
            // precedence over it. The default profile fills in only when neither supplied one.
            SessionToken.OverrideSettingsFromUrl(ConnectUrl);
            if (SessionToken.ConfigurationProfile == null)
            {
                SessionToken.ConfigurationProfile = DefaultConfigurationProfile;
            }
            m_strSessionTokenUrl = ConnectUrl.Format();
            // The callback may veto the start; a null callback always lets it proceed. On a veto
            // the stored URL is cleared, so SessionTokenUrl is only non-empty for a session that
            // went on to StartSession.
            if (OnSessionTokenStartReadyAsync != null && !await OnSessionTokenStartReadyAsync(SessionToken, m_strSessionTokenUrl))
            {
                m_strSessionTokenUrl = string.Empty;
                return false;
            }

            return StartSession(SessionToken);
        }

        /// <summary>
        /// Starts a session based on the SessionToken.
        /// </summary>
        /// <param name="SessionToken">Session token.</param>
        /// <returns>True if a session is started.</returns>
        protected bool StartSession(SessionToken.IChSessionToken SessionToken)
        {
            Sockets.IChLink NewLink = null;
            // The old link is closed before the new one is built, so a start that fails below
            // (e.g. an empty RemoteAddress) leaves the session with no link at all, not the
            // previous one.
            if (m_Link != null)
            {
                // Close the existing session
                m_Link.Close();
                m_Link = null;
            }

            switch (SessionToken.ConnectionType)
            {
                case EnumConnectionType.TcpIp:
                    {
                        if (string.IsNullOrEmpty(SessionToken.TCPIP.RemoteAddress))
                        {
                            m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.InvalidServerAddress);
                            return false;
                        }
                        switch (SessionToken.TCPIP.DefaultProtocol)
                        {
                            case EnumTcpIpProtocol.SSH:
                                {
                                    // Secure shell
                                    NewLink = new Sockets.SSH2.IChSSH2_pty(m_TerminalScreen);
                                    break;
                                }
                            case EnumTcpIpProtocol.TELNET:
                                {
                                    // Telnet
                                    NewLink = new Sockets.TELNET.IChTelnet(m_TerminalScreen);
                                    break;
                                }
                            case EnumTcpIpProtocol.TCPDirect:
                                {
                                    // Raw TCP
                                    NewLink = new Sockets.TCPDirect.IChTCPDirect(m_TerminalScreen);
                                    break;
                                }
                        }
                        break;
                    }
                case EnumConnectionType.SerialDevice:
                    {
                        // Serial device
                        NewLink = new Sockets.Serial.IChSerialDevice(m_TerminalScreen)
                        {
                            BreakSignalLength = SessionToken.ConfigurationProfile.CONNECTION.SerialDevice.BreakSignalLength
                        };
                        break;
                    }
                case EnumConnectionType.WinPTY:
                    {
                        // Windows pseudo console
                        NewLink = new Sockets.WinPTY.IChWinPTY(m_TerminalScreen);
                        break;
                    }
                default:
                    {
                        // Unsupported connection type
                        m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.UnsupportedConnectionType);
                        return false;
                    }
            }

            // Reached when a TcpIp token carries a protocol other than SSH, TELNET or TCPDirect,
            // e.g. UNKNOWN.
            if (NewLink == null)
            {
                m_TerminalScreen.ShowErrorMessage(Sockets.EnumErrorCode.UnsupportedConnectionType);
                return false;
            }

            // Store the link
            m_Link = NewLink;
            // The profile is applied to the screen before the link connects.
            m_TerminalScreen.ApplyConfigurationProfile(SessionToken.ConfigurationProfile);
            // Data and state callbacks are attached before Connect so they are in place when
            // connecting begins.
            m_Link.SetCallbackFunctions(m_TerminalScreen.TERM.Process, m_CALLBACK_LinkStateChanged);
            m_Link.Connect(SessionToken);
            return true;
        }

        /// <summary>
        /// Gets the remote side address caption. Returns an empty string if not connected.
        /// </summary>
        /// <returns>Remote side address caption.</returns>
        public string GetRemoteAddressCaption()
        {
            return m_Link?.GetRemoteAddressCaption(false) ?? string.Empty;
        }

        /// <summary>
        /// Notifies the remote side of the screen size (columns, rows, width pixels, and height pixels in the actual terminal screen display area).
        /// This is notified only if the current Link state is UserInteractionReady, and is ignored in other states.
        /// </summary>
        public void NotifyTerminalSizeChange()
        {
            // Size changes are dropped in any other state, including no link; they are not queued
            // for later.
            if (m_Link?.LinkState == Sockets.EnumLinkState.UserInteractionReady)
            {
                m_Link.NotifyScreenSizeChange(
                    m_TerminalScreen.WidthInChar,
                    m_TerminalScreen.HeightInChar,
                    m_TerminalScreen.WidthInPixel,
                    m_TerminalScreen.HeightInPixel);
            }
        }

        /// <summary>
        /// Closes the current session if one exists.
        /// </summary>
        public void Close()
        {
            if (m_Link != null)
            {
                // Clearing the field makes repeated Close calls harmless.
                m_Link.Close();
                m_Link = null;
            }
        }
    }
}
