/*
 * Edits the options of a direct TCP connection with optional TLS through a settings object that
 * joins the shared TCP settings with TCPDirect session properties. Changes to those properties are
 * raised again under a "TCPDirect." prefix, and the panel rebuilds the remote URL on each change.
 * Toggling TLS moves the port between the plain default and the TLS default, and turning TLS off
 * also clears the validation host name. Resetting runs synchronously: unhook, unbind, initialize,
 * reset the URL, then bind and hook again.
 */
using ValvoVia.Sockets;
using ValvoVia.Sockets.TCPDirect;
using ValvoVia.Terminal.Session.SessionToken;
using System.ComponentModel;
using System.Windows;

namespace Drabedex.Controls;

/// <summary>
/// ChConnectOptions_TCPDirectPanel.xaml에 대한 상호 작용 논리
/// </summary>
public partial class ChConnectOptions_TCPDirectPanel : ChConnectOptions_BasePanel
{
    public ChConnectOptions_TCPDirectPanel()
    {
        InitializeComponent();
    }

    //-------------------------

    private IChSettingsEx m_SETTINGS = new()
    {
        UrlScheme = @"tcp",
        DefaultPortNumber = TCPDirectConst.DefaultPortNumber,
    };
    class IChSettingsEx : IChTcpBaseSettings
    {
        public IChSettingsEx()
        {
            m_TCPDirect.PropertyChanged += SSH_PropertyChanged;
        }

        public IChSessionTokenProperties_TCPDirect TCPDirect => m_TCPDirect;
        private IChSessionTokenProperties_TCPDirect m_TCPDirect = new();

        /// <summary>
        /// Handles TCPDirect property changes: a change to EnableTls also adjusts the port, and
        /// every change is forwarded as "TCPDirect.&lt;name&gt;".
        /// </summary>
        private void SSH_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IChSessionTokenProperties_TCPDirect.EnableTls))
            {
                UpdatePortNumber();
            }

            NotifyPropertyChanged(nameof(TCPDirect) + @"." + e.PropertyName);
        }

        /// <summary>
        /// Only replaces a port that equals the default of the other mode, so a port the user typed
        /// is kept. ToInt gets the compared default as its fallback argument. Example: turning TLS
        /// on with the plain default port sets the TLS default; turning it off with the TLS default
        /// port empties the port.
        /// </summary>
        private void UpdatePortNumber()
        {
            if (m_TCPDirect.EnableTls)
            {
                if (ValvoVia.StringToValueHelper.ToInt(RemotePort, TCPDirectConst.DefaultPortNumber) == TCPDirectConst.DefaultPortNumber)
                {
                    RemotePort = TCPDirectConst.TlsDefaultPortNumber.ToString();
                }
            }
            else
            {
                m_TCPDirect.TlsRemoteValidationHostName = string.Empty;
                if (ValvoVia.StringToValueHelper.ToInt(RemotePort, TCPDirectConst.TlsDefaultPortNumber) == TCPDirectConst.TlsDefaultPortNumber)
                {
                    RemotePort = string.Empty;
                }
            }
        }

        protected override IChConnectUrl? DoInit(string strSourceUrl)
        {
            IChConnectUrl? CONN_URL = base.DoInit(strSourceUrl);

            // Reset first, so TLS settings from an earlier URL do not remain when the new URL is
            // null.
            m_TCPDirect.Reset();
            if (CONN_URL is not null)
            {
                IChTCPDirect.DecodeSettings(CONN_URL.Query,
                        out bool bEnableTls,
                        out string? strTlsRemoteValidationHostName);

                m_TCPDirect.EnableTls = bEnableTls;
                m_TCPDirect.TlsRemoteValidationHostName = strTlsRemoteValidationHostName;
            }

            // Called after decoding so the port matches the decoded TLS flag, even when the URL
            // could not be parsed.
            UpdatePortNumber();

            return CONN_URL;
        }
    }


    private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        SetRemoteUrl();
    }

    //-------------------------

    public override void ResetFields(string strSourceUrl)
    {
        // Unhooked before Init so that initialization does not rebuild the remote URL partway
        // through.
        m_SETTINGS.PropertyChanged -= Settings_PropertyChanged;

        DataContext = null;

        m_SETTINGS.Init(strSourceUrl);

        ResetRemoteUrl();

        DataContext = m_SETTINGS;
        m_SETTINGS.PropertyChanged += Settings_PropertyChanged;
    }

    protected override string GetAsRemoteUrl()
    {
        // Only the TLS flag and the validation host name go into the query.
        string? strQuery = IChTCPDirect.EncodeSettings(m_SETTINGS.TCPDirect.EnableTls, m_SETTINGS.TCPDirect.TlsRemoteValidationHostName);
        return GetAsRemoteUrl_TCP(m_SETTINGS, strQuery);
    }
}
