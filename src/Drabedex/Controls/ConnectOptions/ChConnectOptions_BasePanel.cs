using System.Windows;
using System.Windows.Controls;

using ValvoVia;
using ValvoVia.Sockets;

namespace Drabedex.Controls
{
    // The user name, host and port of a TCP connection URL that the connect-options panels edit.
    public class IChTcpBaseSettings : IChNotifyPropertyChanged
    {
        private string m_strUserName = string.Empty;
        private string m_strRemoteHost = string.Empty;
        private string m_strRemotePort = string.Empty;

        public string UrlScheme { get; init; } = string.Empty;
        public int DefaultPortNumber { get; init; }

        public string UserName { get => m_strUserName; set => SetValue(ref m_strUserName, value ?? string.Empty); }
        public string RemoteHost { get => m_strRemoteHost; set => SetValue(ref m_strRemoteHost, value ?? string.Empty); }
        public string RemotePort { get => m_strRemotePort; set => SetValue(ref m_strRemotePort, value ?? string.Empty); }
        public string RemotePortWatermark => $"{DefaultPortNumber} (default)";

        public void Init(string strSourceUrl) => DoInit(strSourceUrl);

        // Reads the user, host and port of the URL (all empty when it does not parse); returns the parsed URL.
        protected virtual IChConnectUrl? DoInit(string strSourceUrl)
        {
            IChConnectUrl? CONN_URL = IChConnectUrl.Parse(strSourceUrl);
            UserName = CONN_URL?.UserName;
            RemoteHost = CONN_URL?.Host;
            RemotePort = CONN_URL?.Port;
            return CONN_URL;
        }
    }

    // Base of the connect-options panels: each edits one kind of connection URL, shown in RemoteUrl as it changes.
    public abstract class ChConnectOptions_BasePanel : UserControl
    {
        public static readonly DependencyProperty RemoteUrlProperty = DependencyProperty.Register(nameof(RemoteUrl), typeof(string),
            typeof(ChConnectOptions_BasePanel), new PropertyMetadata(string.Empty));

        public string RemoteUrl { get => (string)GetValue(RemoteUrlProperty); private set => SetValue(RemoteUrlProperty, value); }

        protected ChConnectOptions_BasePanel()
        {
            IsVisibleChanged += (sender, e) => OnIsVisibleChanged();
        }

        // Fills the panel's fields from the URL.
        public abstract void ResetFields(string strSourceUrl);

        // The URL of the panel's fields.
        protected abstract string GetAsRemoteUrl();

        // Focuses the first field once the panel shows.
        protected virtual void OnIsVisibleChanged()
        {
            if (IsVisible)
                UIHelper.DispatchToUI(this, () => UIHelper.FindNextControlToFocus(this, null, false)?.Focus());
        }

        protected void ShowProgressRing(bool bShow)
        {
            if (Content is Grid LayoutRootGrid)
                UIHelper.ShowProgressRing(LayoutRootGrid, bShow);
        }

        protected void SetRemoteUrl() => RemoteUrl = GetAsRemoteUrl();

        // The URL of the fields just reset (before the user changes any).
        protected void ResetRemoteUrl() => SetRemoteUrl();

        protected static string GetAsRemoteUrl_TCP(IChTcpBaseSettings Settings, string? strQuery)
        {
            IChConnectUrl CONN_URL = new()
            {
                Scheme = Settings.UrlScheme,
                UserName = Settings.UserName.Trim(),
                Host = Settings.RemoteHost.Trim(),
                Query = strQuery ?? string.Empty,
            };
            CONN_URL.SetPort(StringToValueHelper.ToInt(Settings.RemotePort, 0), Settings.DefaultPortNumber, true);
            return CONN_URL.Format(false, false, false, false);
        }
    }
}
