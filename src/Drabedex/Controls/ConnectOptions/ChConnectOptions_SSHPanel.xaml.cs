/*
 * Edits the options of an SSH connection through a settings object that joins the shared TCP
 * settings with SSH session properties and a list of private key file names. The panel binds that
 * object as its DataContext and calls SetRemoteUrl on every change it raises. A reset unhooks and
 * unbinds first, shows a progress ring, and then runs asynchronously. It loads the key names,
 * initializes from the source URL, clears a saved key name that is not in the list, and binds
 * again. The SSH part of the URL query is decoded in DoInit and encoded again in GetAsRemoteUrl,
 * both through IChSSH2.
 */
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal.Session.SessionToken;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;

namespace Drabedex.Controls
{
    /// <summary>
    /// ChConnectOptions_SSHPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChConnectOptions_SSHPanel : ChConnectOptions_BasePanel
    {
        public ChConnectOptions_SSHPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Has an empty body, so the base visibility handling does not run from here;
        /// ResetFieldsAfloat calls base.OnIsVisibleChanged itself once the settings are bound.
        /// </summary>
        protected override void OnIsVisibleChanged()
        {
        }

        //-------------------------

        private IChSettingsEx m_SETTINGS = new()
        {
            UrlScheme = "ssh",
            DefaultPortNumber = SSHConst.DefaultPortNumber
        };
        /// <summary>
        /// Re-raises every SSH property change under an "SSH." prefix, so bindings on nested paths
        /// and the panel's handler both see it.
        /// </summary>
        class IChSettingsEx : IChTcpBaseSettings
        {
            public IChSessionTokenProperties_SSH SSH => m_SSH;
            private IChSessionTokenProperties_SSH m_SSH = new();
            public IList<string> PrivateKeyFileNames => m_COLL_PrivateKeyFileNames;
            private ObservableCollection<string> m_COLL_PrivateKeyFileNames = [];

            public IChSettingsEx()
            {
                m_SSH.PropertyChanged += SSH_PropertyChanged;

                // The list is filled inside Task.Run, so WPF bindings need this registered lock to
                // follow changes made off the UI thread.
                BindingOperations.EnableCollectionSynchronization(m_COLL_PrivateKeyFileNames, m_objLock_PrivateKeyFileNames);
            }

            /// <summary>
            /// Starts true, so the first refresh always loads the list even when called with false.
            /// </summary>
            private bool m_bInitPrivateKeyFileNames = true;
            private readonly object m_objLock_PrivateKeyFileNames = new();
            public async Task RefreshPrivateKeyFileNamesAsync(bool bForceUpdate)
            {
                // Example: the first call with false still loads; every later call with false
                // returns without touching the list.
                if (m_bInitPrivateKeyFileNames)
                {
                    m_bInitPrivateKeyFileNames = false;
                    bForceUpdate = true;
                }

                if (bForceUpdate)
                {
                    // Runs the folder read off the UI thread and hands the bound collection to
                    // GetFiles_SSHAuthKey.
                    await Task.Run(() =>
                    {
                        App.HomeFolderManager.GetFiles_SSHAuthKey(m_COLL_PrivateKeyFileNames);
                    });
                }
            }

            private void SSH_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                // The watermark depends on the forwarding flag, so it is re-notified whenever that
                // flag changes, and turning forwarding off also empties the display location.
                if (e.PropertyName == nameof(IChSessionTokenProperties_SSH.X11_EnableForwarding))
                {
                    if (!m_SSH.X11_EnableForwarding)
                    {
                        m_SSH.X11_DisplayLocation = string.Empty;
                    }
                    NotifyPropertyChanged(nameof(X11_DisplayLocationWatermark));
                }
                // Example: a change to ExecCommand is raised as "SSH.ExecCommand", which reaches
                // Settings_PropertyChanged and rebuilds the URL.
                NotifyPropertyChanged(nameof(SSH) + @"." + e.PropertyName);
            }

            protected override IChConnectUrl? DoInit(string strSourceUrl)
            {
                IChConnectUrl? CONN_URL = base.DoInit(strSourceUrl);

                // Resetting first keeps values from an earlier URL from surviving when the new URL
                // is null or lacks some entries.
                m_SSH.Reset();
                if (CONN_URL is not null)
                {
                    IChSSH2.DecodeSettings(
                            CONN_URL.Query,
                            out string? strExecCommand,
                            out bool? bool_X11_EnableForwarding,
                            out string? X11_DisplayLocation,
                            out string? strPrivateKeyFileName);

                    // Any entry missing from the query falls back to false or an empty string.
                    m_SSH.X11_EnableForwarding = bool_X11_EnableForwarding ?? false;
                    m_SSH.X11_DisplayLocation = X11_DisplayLocation ?? string.Empty;
                    m_SSH.ExecCommand = strExecCommand ?? string.Empty;
                    m_SSH.PrivateKeyFileName = strPrivateKeyFileName ?? string.Empty;
                }
                return CONN_URL;
            }

            /// <summary>
            /// Gives a hint text only while X11 forwarding is on, and empty text otherwise.
            /// </summary>
            public string X11_DisplayLocationWatermark
            {
                get
                {
                    if (!m_SSH.X11_EnableForwarding)
                    {
                        return string.Empty;
                    }
                    return @"localhost:0.0 (default)";
                }
            }
        }


        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SetRemoteUrl();
        }

        //-------------------------

        public override void ResetFields(string strSourceUrl)
        {
            // Unhooked first so that the changes made while loading and initializing do not
            // rebuild the remote URL.
            m_SETTINGS.PropertyChanged -= Settings_PropertyChanged;

            DataContext = null;

            ShowProgressRing(true);

            ResetFieldsAfloat(strSourceUrl);
        }

        /// <summary>
        /// Runs as async void, so ResetFields returns before this finishes and the progress ring
        /// stays up until the end.
        /// </summary>
        private async void ResetFieldsAfloat(string strSourceUrl)
        {
            // The key list must be loaded before the check below, which compares the decoded key
            // name against it.
            await m_SETTINGS.RefreshPrivateKeyFileNamesAsync(false);

            m_SETTINGS.Init(strSourceUrl);

            ResetRemoteUrl();

            if (!string.IsNullOrEmpty(m_SETTINGS.SSH.PrivateKeyFileName))
            {
                // Example: if the URL names a key file that is not in the list, the selection is
                // cleared to empty; a null list also clears it.
                if (m_SETTINGS.PrivateKeyFileNames?.Contains(m_SETTINGS.SSH.PrivateKeyFileName) != true)
                {
                    m_SETTINGS.SSH.PrivateKeyFileName = string.Empty;
                }
            }

            DataContext = m_SETTINGS;
            // The handler is hooked again only after rebinding, so later edits by the user rebuild
            // the URL.
            m_SETTINGS.PropertyChanged += Settings_PropertyChanged;

            ShowProgressRing(false);

            // Runs the base visibility handling at once, through UIHelper.DispatchToUI, if the
            // control is loaded, and otherwise once on its first Loaded event.
            if (IsLoaded)
            {
                UIHelper.DispatchToUI(this, () =>
                {
                    base.OnIsVisibleChanged();
                });
            }
            else
            {
                UIHelper.OneTimeEvent_Loaded(this, () =>
                {
                    base.OnIsVisibleChanged();
                });
            }
        }

        protected override string GetAsRemoteUrl()
        {
            // Encodes the four SSH fields into a query string, which the shared TCP helper appends
            // to the host and port part.
            string? strQuery = IChSSH2.EncodeSettings(m_SETTINGS.SSH.ExecCommand,
                    m_SETTINGS.SSH.X11_EnableForwarding,
                    m_SETTINGS.SSH.X11_DisplayLocation,
                    m_SETTINGS.SSH.PrivateKeyFileName);
            return GetAsRemoteUrl_TCP(m_SETTINGS, strQuery);
        }

        //-------------------------

        private void OnClick_ManagePrivateKeys(object sender, RoutedEventArgs e)
        {
            ChPrivateKeyManagerPane.Show(this);

            // The key names are reloaded after the manager pane opens, since keys may have been
            // added or removed there.
            RefreshPrivateKeyFileNamesAfloat();
        }

        private async void RefreshPrivateKeyFileNamesAfloat()
        {
            // Saved before the refresh, which forces a reload of the list the current selection is
            // checked against.
            string strPrivateKeyFileName_ORI = m_SETTINGS.SSH.PrivateKeyFileName;

            ShowProgressRing(true);
            await m_SETTINGS.RefreshPrivateKeyFileNamesAsync(true);

            // The saved name is passed through CheckIfStringExists against the reloaded list, and
            // its result becomes the new selection.
            m_SETTINGS.SSH.PrivateKeyFileName = m_SETTINGS.PrivateKeyFileNames.CheckIfStringExists(strPrivateKeyFileName_ORI, true);

            ShowProgressRing(false);
        }
    }
}
