/*
 * Edits telnet connection options using only the shared TCP settings, set up with the telnet
 * scheme and the telnet default port. Any setting change rebuilds the remote URL. A reset unhooks
 * and unbinds, initializes from the source URL, then binds and hooks again.
 */
using ValvoVia.Sockets;
using ValvoVia.Sockets.TELNET;
using ValvoVia.Terminal.Session.SessionToken;

namespace Drabedex.Controls
{
    /// <summary>
    /// ChConnectOptions_TelnetPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChConnectOptions_TelnetPanel : ChConnectOptions_BasePanel
    {
        public ChConnectOptions_TelnetPanel()
        {
            InitializeComponent();
        }

        //-------------------------

        private IChTcpBaseSettings m_SETTINGS = new()
        {
            UrlScheme = @"telnet",
            DefaultPortNumber = TelnetConst.DefaultPortNumber,
        };


        private void Settings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetRemoteUrl();
        }

        //-------------------------

        public override void ResetFields(string strSourceUrl)
        {
            // Unhooked first so that Init and ResetRemoteUrl do not trigger SetRemoteUrl while
            // fields are half set.
            m_SETTINGS.PropertyChanged -= Settings_PropertyChanged;

            DataContext = null;

            m_SETTINGS.Init(strSourceUrl);

            ResetRemoteUrl();

            DataContext = m_SETTINGS;
            m_SETTINGS.PropertyChanged += Settings_PropertyChanged;
        }

        protected override string GetAsRemoteUrl()
        {
            // Passes a null query because telnet adds no options beyond host and port.
            return GetAsRemoteUrl_TCP(m_SETTINGS,null);
        }
    }
}
