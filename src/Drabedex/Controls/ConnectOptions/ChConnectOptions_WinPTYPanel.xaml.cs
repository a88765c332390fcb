/*
 * Edits the settings for launching a local program through WinPTY: the executable path, the
 * command-line arguments and the start-in folder. ResetFields loads them from a source URL through
 * IChSettings.Init, binds the settings object and from then on calls SetRemoteUrl on each property
 * change. GetAsRemoteUrl turns the three fields back into a URL with IChWinPTY.EncodeAsUrl. The
 * two button handlers open selection dialogs seeded with the current value, trimmed.
 */
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.WinPTY;
using ValvoVia.Terminal.Session.SessionToken;
using System;
using System.ComponentModel;
using System.Windows;

namespace Drabedex.Controls
{
    /// <summary>
    /// ChConnectOptions_WinPTYPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChConnectOptions_WinPTYPanel : ChConnectOptions_BasePanel
    {
        public ChConnectOptions_WinPTYPanel()
        {
            InitializeComponent();
        }


        /// <summary>
        /// This is the bound settings object; the executable path comes from the URL host, and the
        /// other two fields come from its query string.
        /// </summary>
        protected class IChSettings : ValvoVia.IChNotifyPropertyChanged
        {
            private string m_strExePath = string.Empty;
            public string ExePath
            {
                get => m_strExePath;
                set => SetValue(ref m_strExePath, value);
            }

            private string m_strCmdLineArgs = string.Empty;
            public string CmdLineArgs
            {
                get => m_strCmdLineArgs;
                set => SetValue(ref m_strCmdLineArgs, value);
            }

            private string m_strStartIn = string.Empty;
            public string StartIn
            {
                get => m_strStartIn;
                set => SetValue(ref m_strStartIn, value);
            }

            public void Init(string strSourceUrl)
            {
                IChConnectUrl? CONN_URL = IChConnectUrl.Parse(strSourceUrl);
                // When the URL cannot be parsed, all three fields are cleared so that nothing from
                // an earlier URL survives.
                if (CONN_URL is null)
                {
                    ExePath = CmdLineArgs = StartIn = string.Empty;
                    return;
                }

                ExePath = CONN_URL.Host;
                IChWinPTY.DecodeUrlQuery(CONN_URL.Query, out string? strCmdLineArgs, out string? strStartIn, true);
                CmdLineArgs = strCmdLineArgs;
                StartIn = strStartIn;
            }
        }
        private IChSettings m_SETTINGS = new();


        private void SelectExeButtonClick(object sender, RoutedEventArgs e)
        {
            // The field changes only when the selection call returns true; otherwise the current
            // path is kept.
            if (IChSessionTokenProperties_WinPTY.SelectExeFileName(m_SETTINGS.ExePath.Trim(), out string? strSelectedPath))
            {
                m_SETTINGS.ExePath = strSelectedPath!;
            }
        }
        private void SelectStartInFolderButtonClick(object sender, RoutedEventArgs e)
        {
            if (IChSessionTokenProperties_WinPTY.SelectFolderPath(m_SETTINGS.StartIn.Trim(), out string? strSelectedPath))
            {
                m_SETTINGS.StartIn = strSelectedPath!;
            }
        }


        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SetRemoteUrl();
        }

        //-------------------------

        public override void ResetFields(string strSourceUrl)
        {
            // Unsubscribing before Init keeps the three field writes from each triggering
            // SetRemoteUrl; DataContext is cleared meanwhile and restored afterwards so that the
            // bindings reattach to the refreshed values.
            m_SETTINGS.PropertyChanged -= Settings_PropertyChanged;

            DataContext = null;

            m_SETTINGS.Init(strSourceUrl);

            ResetRemoteUrl();

            DataContext = m_SETTINGS;
            m_SETTINGS.PropertyChanged += Settings_PropertyChanged;
        }

        protected override string GetAsRemoteUrl()
        {
            return IChWinPTY.EncodeAsUrl(m_SETTINGS.ExePath, m_SETTINGS.CmdLineArgs, m_SETTINGS.StartIn);
        }
    }
}
