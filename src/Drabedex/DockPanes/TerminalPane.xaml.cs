/*
 * Runs one terminal session inside a dock pane. The constructor builds an IChSession over the
 * pane's TerminalScreen, hooks the terminal's title, local-print, size and focus events, and
 * registers the pane in App.TerminalPanes. Connect closes any earlier session, resets the terminal
 * and starts a new one from the stored URL; the session then reports link states to
 * OnLinkStateChanged, which connects the screen's send callbacks once the link is ready and
 * removes them on disconnect. SSH links get host-key confirmation and authentication prompts as
 * inline panes over LayoutRootGrid. While no session is open, a remote URL box and a per-scheme
 * options panel take the address, which the saved layout stores under the key "TerminalPane".
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Sockets.WinPTY;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.ConfigurationProfile;
using ValvoVia.Terminal.Session.SessionToken;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Drabedex.Controls;
using Drabedex.Controls.FileTransfer;

namespace Drabedex.DockPanes
{
    /// <summary>
    /// A terminal in a dock pane: it hosts a TerminalScreen and the session (IChSession) whose link feeds it,
    /// and joins the two: received bytes go to the screen's terminal, keys and pastes go back to the link.
    /// </summary>
    public partial class TerminalPane : UserControl, IIChPaneContent
    {
        /// <summary>
        /// Tab header used before any session title is known, and whenever a title arrives empty.
        /// </summary>
        private const string _CONST_strDefaultTitle = "Terminal";

        /// <summary>
        /// Created once per pane and reused for every connect; Connect closes it before each
        /// restart.
        /// </summary>
        private readonly IChSession m_Session;
        /// <summary>
        /// Last address set or connected, kept after a disconnect so Reconnect and the saved layout
        /// can reuse it; never null.
        /// </summary>
        private string m_strRemoteUrl = string.Empty;
        /// <summary>
        /// Token of the most recent session start; null until the first start, and read for the
        /// window-title and macro options.
        /// </summary>
        private IChSessionToken m_SessionToken;
        /// <summary>
        /// Line sender text and caret stored per pane, so each terminal gets back what was typed
        /// for it.
        /// </summary>
        private string m_strLineSenderContent = string.Empty;
        private int m_iLineSenderCaretIndex;

        public bool IsSessionClosed => !m_Session.IsConnected();
        public Brush AccentForeground => TerminalScreen.AccentForeground;
        public Brush AccentBackground => TerminalScreen.AccentBackground;

        public TerminalPane()
        {
            InitializeComponent();

            // The session is bound to this screen, and the link-state callback is the only place
            // that connects the screen's send callbacks to a link.
            m_Session = new IChSession(TerminalScreen);
            m_Session.SetLinkStateChangedCallback(OnLinkStateChanged);

            TerminalScreen.TERM.SetOptions(App.GlobalSettings.TERMINAL);
            InitTerminalCommands();
            TerminalScreen.TERM.GotNewWindowTitle += TERM_GotNewWindowTitle;
            TerminalScreen.TERM.SetLocalPrintStateChangedCallback(OnLocalPrintStateChanged);
            TerminalScreen.TerminalSizeChanged += (sender, e) => m_Session.NotifyTerminalSizeChange();
            // Focus in the screen marks this pane as active, which also refreshes the active
            // title.
            TerminalScreen.GotKeyboardFocus += (sender, e) => App.TerminalPanes.UpdateActivePane(this);

            // Registered at construction; OnClosePane does the matching removal.
            App.TerminalPanes.Add(this);
        }

        //
        // PANES
        //
        public static RadPane CreateRootPane(bool bSetAccent)
        {
            // The content is a new TerminalPane, so every root pane created here also registers a
            // pane in App.TerminalPanes.
            RadPane RootPane = new RadPane() { Header = _CONST_strDefaultTitle, Content = new TerminalPane() };
            if (bSetAccent)
                ChDockPaneExtraProperties.InitIconText(RootPane);
            return RootPane;
        }

        public static TerminalPane AddPaneTo(RadPaneGroup PaneGroup)
        {
            RadPane RootPane = CreateRootPane(true);
            PaneGroup.Items.Add(RootPane);
            // Selecting the new pane brings its tab to the front of the group.
            RootPane.IsSelected = true;
            return (TerminalPane)RootPane.Content;
        }

        public static TerminalPane AddPaneTo(RadSplitContainer SplitContainer)
        {
            // Uses the first pane group already in the split container and creates one only when
            // there is none.
            RadPaneGroup PaneGroup = SplitContainer.EnumeratePaneGroups().FirstOrDefault();
            if (PaneGroup == null)
            {
                PaneGroup = new RadPaneGroup();
                SplitContainer.Items.Add(PaneGroup);
            }
            return AddPaneTo(PaneGroup);
        }

        // The pane's accent: a colour of its own, shown on its tab and on the screen's status texts.
        public void SetPaneAccent(RadPane RootPane)
        {
            // An accent already stored on the RootPane is kept, so a pane restored from a layout
            // keeps its colour; otherwise a random background is chosen and stored with white
            // text.
            if (ChDockPaneExtraProperties.GetAccentBackground(RootPane) is not Brush AccentBrush)
            {
                AccentBrush = TerminalScreen.GetRandomAccentBrush();
                ChDockPaneExtraProperties.SetAccentBrush(RootPane, Brushes.White, AccentBrush);
            }
            TerminalScreen.AccentForeground = ChDockPaneExtraProperties.GetAccentForeground(RootPane);
            TerminalScreen.AccentBackground = AccentBrush;
            ChDockPaneExtraProperties.SetIconText(RootPane, "\xE756");
        }

        private void SetTitle(string strTitle)
        {
            // Until the pane is hosted in a RadPane, no header is set and no change is reported.
            if (this.GetParentPane() is RadPane RootPane)
            {
                RootPane.Header = string.IsNullOrEmpty(strTitle) ? _CONST_strDefaultTitle : strTitle;
                App.TerminalPanes.NotifyPaneTitleChanged(this);
            }
        }

        private void TERM_GotNewWindowTitle(object sender, IChTerminal.WindowTitleEventArgs e)
        {
            // Titles sent by the remote are ignored only when the token's NoWindowTitleChange is
            // true; with no token yet they are applied. The event may arrive off the UI thread,
            // hence the dispatch.
            if (m_SessionToken?.MISC.NoWindowTitleChange != true)
                this.DispatchToUI(() => SetTitle(e.WindowTitle));
        }

        //
        // SESSION
        //
        public void SetRemoteUrl(string strUrl)
        {
            // Null becomes empty, so Connect needs only one check for a missing address.
            m_strRemoteUrl = strUrl ?? string.Empty;
        }

        public void Connect(string strUrl)
        {
            SetRemoteUrl(strUrl);
            Connect();
        }

        public void OpenWinPTY(string strExePath)
        {
            // Takes the same URL path as other sessions: the executable is encoded into a URL,
            // with the two other arguments left empty.
            Connect(IChWinPTY.EncodeAsUrl(strExePath, string.Empty, string.Empty));
        }

        /// <summary>
        /// async void, so a failure inside StartSessionAsync is not returned to the caller; without
        /// an address nothing happens.
        /// </summary>
        public async void Connect()
        {
            // A trial past its time opens no new connection.
            if (App.LicenseStatus.IsTrialPeriodExpired)
            {
                ChTrialModeInfoPane.ShowError_NoNewConnection(LayoutRootGrid);
                return;
            }

            if (string.IsNullOrEmpty(m_strRemoteUrl))
                return;

            // Closing first and resetting the terminal makes a reconnect start on a clean screen
            // instead of carrying over the old session's state.
            m_Session.Close();
            TerminalScreen.TERM.Reset(false, false);
            m_Session.SetHomeFolderManager(App.HomeFolderManager);
            // OnSessionTokenStartReadyAsync runs once the token for the URL is known, before the
            // link reports that it is ready.
            await m_Session.StartSessionAsync(m_strRemoteUrl, App.DefaultConfigurationProfile, OnSessionTokenStartReadyAsync);
        }

        private Task<bool> OnSessionTokenStartReadyAsync(IChSessionToken SessionToken, string strUrl)
        {
            m_SessionToken = SessionToken;
            // A token that names a profile without carrying one gets it loaded from the home
            // folder here, so the session starts with that profile.
            if (SessionToken.ConfigurationProfile == null && !string.IsNullOrEmpty(SessionToken.ConfigurationProfileName))
            {
                IChConfigurationProfile Profile = new IChConfigurationProfile();
                Profile.LoadFromFile(SessionToken.ConfigurationProfileName, App.HomeFolderManager);
                SessionToken.ConfigurationProfile = Profile;
            }

            // A token read from a file shows the file name; a token with no file path shows the
            // session URL.
            SetTitle(string.IsNullOrEmpty(SessionToken.FilePath) ? m_Session.SessionTokenUrl : SessionToken.FileNameOnly);
            StartDataCaptureAfloat(SessionToken.DataCaptureMode);
            // Always true, so this callback never holds back the start.
            return Task.FromResult(true);
        }

        private async void StartDataCaptureAfloat(IChSessionDataCapture.EnumCaptureMode? enCaptureMode)
        {
            // A null mode, as passed from the menu, passes this test and shows the capture pane;
            // None, or a capture already running, returns.
            if (enCaptureMode == IChSessionDataCapture.EnumCaptureMode.None || TerminalScreen.TERM.SessionDataCapture_IsEnabled())
                return;

            // The pane is prefilled with the remote address when the token has one; a null result
            // starts no capture.
            IChSessionDataCapture DataCapture = await new ChSessionDataCapturePane().ShowAsync(LayoutRootGrid, m_SessionToken?.TCPIP.RemoteAddress ?? string.Empty, enCaptureMode);
            if (DataCapture != null)
                TerminalScreen.TERM.SessionDataCapture_START(DataCapture);
        }

        private void OnLinkStateChanged(IChLink Link, EnumLinkState enNewState)
        {
            switch (enNewState)
            {
                // Created: the URL box hides at once, and the SSH2 handlers are set here, before
                // the link can ask for host confirmation or authentication.
                case EnumLinkState.Created:
                    ShowRemoteUrlBox(false);
                    if (Link is IChSSH2 SSH2)
                        InitSSH2(SSH2);
                    break;

                case EnumLinkState.UserInteractionReady:
                    // Keys and pastes reach the link only from this point on.
                    TerminalScreen.SetSendDataCallback(Link.SendData, Link.SendBreak);
                    TerminalScreen.IsSessionClosed = false;
                    TerminalScreen.TERM.SessionDataCapture_OnSessionStarted($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m_Session.SessionTokenUrl}");
                    // Sends the current screen size again, since size changes before this point
                    // had no ready link to receive them.
                    m_Session.NotifyTerminalSizeChange();
                    App.HomeFolderManager.AddRecentSession(m_Session.SessionTokenUrl);
                    // The token's macro starts only now, after the session is ready.
                    if (!string.IsNullOrEmpty(m_SessionToken?.MacroFile))
                        RunMacroFile(m_SessionToken.MacroFile);
                    TerminalScreen.Focus();
                    break;

                case EnumLinkState.Disconnected:
                    ShowRemoteUrlBox(true);
                    // Called with no arguments, it clears the send callbacks, so typing after a
                    // disconnect goes nowhere.
                    TerminalScreen.SetSendDataCallback();
                    TerminalScreen.IsSessionClosed = true;
                    // A running X/ZModem transfer and the data capture are told that the session
                    // ended; the capture is stopped only in CloseSession.
                    TerminalScreen.TERM.XZModem_OnSessionClosed();
                    TerminalScreen.TERM.SessionDataCapture_OnSessionClosed();
                    break;
            }
        }

        public void CloseSession()
        {
            // Unlike a disconnect from the remote side, closing here also stops the data capture.
            m_Session.Close();
            TerminalScreen.TERM.SessionDataCapture_STOP();
        }

        public void ApplyConfigurationProfile(IChConfigurationProfile ConfigurationProfile)
        {
            TerminalScreen.ApplyConfigurationProfile(ConfigurationProfile);
        }

        public void SendText(string strText, bool bAppendNewLine)
        {
            TerminalScreen.SendText(strText, bAppendNewLine);
        }

        public void SetFeedOutputLineCallback(FeedOutputLineCallback FeedOutputLineFunc)
        {
            TerminalScreen.TERM.SetFeedOutputLineCallback(FeedOutputLineFunc);
        }

        /// <summary>
        /// Returns what SaveLineSenderContent stored: empty text and caret 0 before the first save.
        /// </summary>
        public string GetLineSenderContent(out int iCaretIndex)
        {
            iCaretIndex = m_iLineSenderCaretIndex;
            return m_strLineSenderContent;
        }

        public void SaveLineSenderContent(string strText, int iCaretIndex)
        {
            m_strLineSenderContent = strText ?? string.Empty;
            m_iLineSenderCaretIndex = iCaretIndex;
        }

        //
        // SSH: software name, host-key check, user input, login agent
        //
        private void InitSSH2(IChSSH2 SSH2)
        {
            // Identifies the local software as the terminal app's name and short version joined by
            // an underscore.
            SSH2.SetLocalSoftwareIdent($"{AppBrandingInfo.TerminalAppName}_{ChSysVersionInfo.AppShortVersionNumber}");
            SSH2.SetUserInputCallback(OnUserInputAsync);
            SSH2.OnConfirmRemoteHost += SSH2_OnConfirmRemoteHost;
            SSH2.OnUserAuthRequest += SSH2_OnUserAuthRequest;

            // Cached login data is offered to the link only when the global setting allows it, and
            // agent forwarding applies only to links of the pty kind.
            if (App.GlobalSettings.LOGIN_AGENT.CacheSSHLoginData)
                SSH2.SetLoginAgentQueryCallback(LoginAgent.Query);
            if (SSH2 is IChSSH2_pty SSH2_pty)
                SSH2_pty.EnableAgentForwarding(App.GlobalSettings.LOGIN_AGENT.SSHAgentForwarding);
        }

        // What the link asks of the UI: here only the owner window (IChUserInterfaceArgs).
        private Task OnUserInputAsync(object objArgs)
        {
            // Dispatcher.Invoke because the link may call this off the UI thread; arguments of any
            // other type are left untouched.
            if (objArgs is IChUserInterfaceArgs UIArgs)
                UIArgs.UIOwnerWindow = Dispatcher.Invoke(() => Window.GetWindow(this));
            return Task.CompletedTask;
        }

        private async void SSH2_OnConfirmRemoteHost(object sender, IChSSH2.ConfirmRemoteHostEventArgs e)
        {
            IChSSH2 SSH2 = (IChSSH2)sender;
            string strKnownHosts = App.HomeFolderManager.FILEPATH_SSHKnownHosts;
            byte[] ARR_btHostKey = e.HostKey.GetPublicKeyBlob();

            // Only an exact match skips the prompt; for any other status the confirm pane is shown
            // and told whether the host is unknown.
            IChKnownHosts.EnumHostKeyStatus enStatus = IChKnownHosts.FindHostKey(strKnownHosts, e.HostAddr, e.HostPort, ARR_btHostKey);
            IChKnownHosts.EnumKnownHostConfirmResult enResult = IChKnownHosts.EnumKnownHostConfirmResult.ContinueOnce;
            if (enStatus != IChKnownHosts.EnumHostKeyStatus.Match)
            {
                enResult = await ChSSHKnownHostConfirmPane.ShowAsync(LayoutRootGrid, enStatus == IChKnownHosts.EnumHostKeyStatus.Unknown,
                    IChConnectUrl.FormatHostInfo(e.HostAddr, e.HostPort, SSHConst.DefaultPortNumber, false, true), e.HostKey.GetName(), IChKnownHosts.GetFingerprintSHA256(ARR_btHostKey));
            }

            // Continue stores the key in the known-hosts file and then starts authentication;
            // ContinueOnce authenticates without storing; any other result closes the link. A
            // matched key takes the ContinueOnce path.
            switch (enResult)
            {
                case IChKnownHosts.EnumKnownHostConfirmResult.Continue:
                    IChKnownHosts.AddHostKey(strKnownHosts, e.HostAddr, e.HostPort, ARR_btHostKey);
                    SSH2.StartUserAuth();
                    break;
                case IChKnownHosts.EnumKnownHostConfirmResult.ContinueOnce:
                    SSH2.StartUserAuth();
                    break;
                default:
                    SSH2.Close();
                    break;
            }
        }

        private async void SSH2_OnUserAuthRequest(object sender, IChSSH2.UserAuthRequestEventArgs e)
        {
            IChSSH2 SSH2 = (IChSSH2)sender;
            IChUserInputPrompts Prompts = e.UserInputPrompts;

            List<string> LIST_strResponses = null;
            // A single prompt that names a key file is a private-key passphrase request; every
            // other request goes into one inline input box.
            if (Prompts.Prompts.Count == 1 && Prompts.Prompts[0].KeyFileName != null)
                LIST_strResponses = await AskPrivateKeyPassphraseAsync(Prompts);
            else
            {
                ChInlineUserInputBox InputBox = new ChInlineUserInputBox();
                for (int i = 0; i < Prompts.Prompts.Count; i++)
                {
                    IChUserInputPrompts.IChPrompt Prompt = Prompts.Prompts[i];
                    // The request's message is shown only above the first prompt's label.
                    string strLabel = (i == 0 && !string.IsNullOrEmpty(Prompts.Message)) ? Prompts.Message + "\n\n" + Prompt.Label : Prompt.Label;
                    // Passphrases and prompts that must not echo get password fields; the rest get
                    // text fields with the prompt's default text.
                    if (Prompt.IsPassphrase || !Prompt.IsEcho)
                        InputBox.AddInput_PASSWORD(i.ToString(), strLabel);
                    else
                        InputBox.AddInput_TEXT(i.ToString(), strLabel, Prompt.DefaultText);
                }
                // Inputs are keyed by prompt index as text, so on confirm the responses come back
                // in prompt order; prompts 0 and 1, for example, give a two-item list. A cancelled
                // box leaves the list null.
                if (await InputBox.ShowAsync(LayoutRootGrid, Prompts.Title))
                    LIST_strResponses = Enumerable.Range(0, Prompts.Prompts.Count).Select(i => InputBox.GetUserInputAs<string>(i.ToString())).ToList();
            }

            string strMsg = null;
            // The responses, null included, are checked on a worker thread so the UI stays
            // responsive; any message that comes back goes to the screen's status line.
            await Task.Run(() => SSH2.CheckUserInputForUserAuth(LIST_strResponses, out strMsg, out _));
            if (!string.IsNullOrEmpty(strMsg))
                TerminalScreen.WriteStatusLine(strMsg);
        }

        // A private key's passphrase, in the passphrase pane that fills it from the master key (salted with the key's public
        // key) unless the last one given failed, which is said first.
        private async Task<List<string>> AskPrivateKeyPassphraseAsync(IChUserInputPrompts Prompts)
        {
            IChUserInputPrompts.IChPrompt Prompt = Prompts.Prompts[0];
            if (!Prompt.AllowAutoFill)
                await ChInlineMsgBox.ShowAsync(LayoutRootGrid, Prompts.Message, Prompt.KeyFileName, MessageBoxImage.Information);

            string strPassphrase = await new ChPrivateKeyPassphrasePane(Prompt.AllowAutoFill ? Prompt.HostKeyBlob : null).ShowAsync(LayoutRootGrid, Prompt.KeyFileName);
            // A null passphrase from the pane becomes a null list, which the caller passes on as
            // no responses.
            return (strPassphrase != null) ? new List<string>() { strPassphrase } : null;
        }

        //
        // CONTEXT MENU: what a terminal pane opens on its session
        //
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Transfers need a ready session with no X/ZModem transfer running; SFTP also needs
            // the link to be SSH2.
            bool bReady = m_Session.IsUserInteractionReady() && !TerminalScreen.TERM.IsXZModemActive();
            SftpDownloadMenuItem.IsEnabled = bReady && m_Session.GetLinkAs<IChSSH2>() != null;
            SftpUploadMenuItem.IsEnabled = SftpDownloadMenuItem.IsEnabled;
            XModemDownloadMenuItem.IsEnabled = XModemUploadMenuItem.IsEnabled = ZModemDownloadMenuItem.IsEnabled = ZModemUploadMenuItem.IsEnabled = bReady;
            DataCaptureMenuItem.Header = TerminalScreen.TERM.SessionDataCapture_IsEnabled() ? "Stop data capture" : "Data capture...";
            // Reconnect needs a closed session and an address to reuse; Close Session needs an
            // open one.
            ReconnectMenuItem.IsEnabled = IsSessionClosed && !string.IsNullOrEmpty(m_strRemoteUrl);
            CloseSessionMenuItem.IsEnabled = !IsSessionClosed;
        }

        private void SftpDownload_Click(object sender, RoutedEventArgs e)
        {
            ChSftpDownloadPane SftpDownloadPane = new ChSftpDownloadPane();
            SftpDownloadPane.Init(m_Session.GetLinkAs<IChSSH2>(), TerminalScreen.TERM, TerminalScreen);
            SftpDownloadPane.Show(LayoutRootGrid);
        }

        private void SftpUpload_Click(object sender, RoutedEventArgs e)
        {
            ChSftpUploadPane SftpUploadPane = new ChSftpUploadPane();
            SftpUploadPane.Init(m_Session.GetLinkAs<IChSSH2>(), TerminalScreen.TERM, TerminalScreen);
            SftpUploadPane.Show(LayoutRootGrid);
        }

        private void XZModem_Click(object sender, RoutedEventArgs e)
        {
            // The sender picks the protocol, and any sender other than the first three items gets
            // a ZModem upload.
            IChXZModemBase XZModem =
                sender == XModemDownloadMenuItem ? IChXModemDownload.Create() :
                sender == XModemUploadMenuItem ? IChXModemUpload.Create() :
                sender == ZModemDownloadMenuItem ? IChZModemDownload.Create() :
                IChZModemUpload.Create();
            // A null from Create starts neither a transfer nor a status pane.
            if (XZModem == null)
                return;

            ChXZModemStatusPane StatusPane = new ChXZModemStatusPane();
            StatusPane.Init(XZModem);
            // The status pane is initialised with the transfer before it starts, then shown
            // without waiting here.
            TerminalScreen.TERM.XZModem_START(XZModem);
            ShowXZModemStatusAfloat(StatusPane);
        }

        private void DataCapture_Click(object sender, RoutedEventArgs e)
        {
            // One menu item toggles the capture: it stops a running capture, otherwise it asks for
            // a new one.
            if (TerminalScreen.TERM.SessionDataCapture_IsEnabled())
                TerminalScreen.TERM.SessionDataCapture_STOP();
            else
                StartDataCaptureAfloat(null);
        }

        private void Reconnect_Click(object sender, RoutedEventArgs e) => Connect();

        private void CloseSession_Click(object sender, RoutedEventArgs e) => CloseSession();

        //
        // REMOTE URL BOX: while the pane has no session, the address it takes (Enter or the inline button connects it)
        // and the options panel of its address type; a recent session picked fills both
        //
        public ValvoVia.Util.IChRelayCommand ConnectRemoteUrlCommand => new(obj => Connect(GetRemoteUrlBoxUrl()));

        private void ShowRemoteUrlBox(bool bShow) => RemoteUrlBoxBorder.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;

        private string GetRemoteUrlBoxUrl() => $"{RemoteUrlBox.GetAddressTypeAsUrlScheme()}://{RemoteUrlBox.Text}";

        private void RemoteUrlBox_ExecuteUrl(object sender, EventArgs e) => Connect(GetRemoteUrlBoxUrl());

        /// <summary>
        /// A new address type rebuilds the options panel for that scheme from the box's current
        /// URL.
        /// </summary>
        private void RemoteUrlBox_AddressTypeChanged(object sender, EventArgs e) => ShowConnectOptions(GetRemoteUrlBoxUrl());

        private void RemoteUrlBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from inner controls, so only the box's own changes
            // count; the panel is rebuilt after the current event.
            if (e.OriginalSource == RemoteUrlBox && RemoteUrlBox.SelectedItem is IChSessionUrlItem Item)
                this.DispatchToUI(() => ShowConnectOptions(Item.Url));
        }

        // The address typed in the box goes to the options panel once the box is left.
        private void RemoteUrlBox_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refilled only when the panel's URL differs, so leaving the box without a change
            // keeps edits made in the panel.
            if (!RemoteUrlBox.IsKeyboardFocusWithin && ConnectOptionsHost.Content is ChConnectOptions_BasePanel Panel && Panel.RemoteUrl != GetRemoteUrlBoxUrl())
                Panel.ResetFields(GetRemoteUrlBoxUrl());
        }

        // The URL the options panel's fields make goes back to the box.
        private void ConnectOptionsHost_TargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            // Only a non-empty URL in the host's Tag is used; the box then shows its address part.
            if (ConnectOptionsHost.Tag is string strUrl && strUrl.Length > 0)
                RemoteUrlBox.Text = new IChSessionUrlItem(strUrl).Address;
        }

        private void ShowConnectOptions(string strUrl)
        {
            // A scheme with no panel leaves the host empty.
            ChConnectOptions_BasePanel Panel = IChUrlScheme.GetScheme(strUrl) switch
            {
                "ssh" => new ChConnectOptions_SSHPanel(),
                "telnet" => new ChConnectOptions_TelnetPanel(),
                "tcp" => new ChConnectOptions_TCPDirectPanel(),
                "serial" => new ChConnectOptions_SerialPanel(),
                "winpty" => new ChConnectOptions_WinPTYPanel(),
                _ => null
            };
            Panel?.ResetFields(strUrl);
            ConnectOptionsHost.Content = Panel;
        }

        //
        // LOCAL PRINT (ESC [5i ... ESC [4i)
        //
        private object OnLocalPrintStateChanged(IChLocalPrint.EnumState enNewState, IChLocalPrint Source)
        {
            // Init returns the new print object to the terminal; Print, and any other state,
            // returns true.
            switch (enNewState)
            {
                case IChLocalPrint.EnumState.Init:
                    IChLocalPrint LocalPrint = new IChLocalPrint(Dispatcher);
                    LocalPrint.Init(App.GlobalSettings.PRINT, TerminalScreen.CodePage);
                    // Error messages are shown with a timeout of 3000 and other messages with 0.
                    LocalPrint.SetShowMsgCallback((strText, bIsError) => TerminalScreen.ShowTimedText(strText, false, bIsError ? 3000d : 0d));
                    return LocalPrint;

                case IChLocalPrint.EnumState.Print:
                    this.DispatchToUI(() =>
                    {
                        TerminalScreen.RemoveTimedText(Source?.StatusTextBlock);
                        IChLocalPrintFileSource FileSource = Source?.UnloadSourceFile(Dispatcher);
                        // Prints only when the file is valid and the source is not save-only;
                        // otherwise only the status text is removed.
                        if (FileSource?.HasValidFile == true && Source?.IsSaveOnly != true)
                            ChLocalPrintManager.Print(FileSource, LayoutRootGrid);
                    });
                    return true;
            }
            return true;
        }

        //
        // PASTE, SLOW PASTE, FIND, COMMAND MACRO; scrollback size, bell, X/ZModem result
        //
        private void InitTerminalCommands()
        {
            // Applied once now and again whenever the global ScrollbackBufferSize changes; the
            // weak-event manager keeps the global settings from holding this pane alive.
            ApplyScrollbackBufferSize(null, null);
            System.ComponentModel.PropertyChangedEventManager.AddHandler(App.GlobalSettings.TERMINAL, ApplyScrollbackBufferSize, nameof(App.GlobalSettings.TERMINAL.ScrollbackBufferSize));
            TerminalScreen.TERM.GotBellSoundChar += (sender, e) => this.DispatchToUI(() => (Application.Current.MainWindow as MainWindow)?.PlayBeep(TerminalScreen.TERM.BeepSoundFileName, TerminalScreen.TERM.BeepSoundVolume));
            // Right-click pastes instead of opening the menu only when the option is on and
            // CursorLeft is not negative; Paste_Click marks the event handled.
            TerminalScreen.ContextMenuOpening += (sender, e) => { if (TerminalScreen.TERM.OPT.EnableRightClickPaste && e.CursorLeft >= 0) Paste_Click(sender, e); };
            TerminalScreen.ContextMenu.Opened += CommandMacroMenu_Opened;
            TerminalScreen.AttachFindTextBox(FindTextBox);
            FindTextBox.KeyDown += FindTextBox_KeyDown;
        }

        private void ApplyScrollbackBufferSize(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TerminalScreen.ScrollbackBufferSize = App.GlobalSettings.TERMINAL.ScrollbackBufferSize;
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            // Marking the event handled also keeps the context menu from opening when this runs on
            // right-click.
            e.Handled = true;
            TerminalScreen.PasteFromClipboard();
        }

        private void SlowPaste_Click(object sender, RoutedEventArgs e)
        {
            IChMacro Macro = new IChMacro(SendText);
            // The macro is set on the terminal only when AddMacroCommandFromText returns true for
            // the clipboard text.
            if (new IChSlowPaste().AddMacroCommandFromText(Macro, SharedUtil.GetTextFromClipboard()))
                TerminalScreen.TERM.SetMacro(Macro, true);
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            FindTextBox.Visibility = Visibility.Visible;
            // Focus is deferred so it comes after the box has been made visible.
            this.DispatchToUI(() => FindTextBox.Focus());
        }

        private void FindTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Escape hides the find box and returns focus to the screen.
            if (e.Key != System.Windows.Input.Key.Escape)
                return;
            FindTextBox.Visibility = Visibility.Collapsed;
            TerminalScreen.Focus();
        }

        // The home folder's macro files, each run in the session as the address-book entry's one; and the running one's stop.
        private void CommandMacroMenu_Opened(object sender, RoutedEventArgs e)
        {
            List<string> LIST_strMacroFiles = new List<string>();
            App.HomeFolderManager.GetFiles_Macro(LIST_strMacroFiles);
            // Rebuilt on every opening, so new files show up. File items are enabled only for a
            // ready session, and the last item, which has no Tag, only while a macro runs.
            CommandMacroMenuItem.Items.Clear();
            foreach (string strMacroFile in LIST_strMacroFiles)
                CommandMacroMenuItem.Items.Add(new MenuItem { Header = strMacroFile, Tag = strMacroFile, IsEnabled = m_Session.IsUserInteractionReady() });
            CommandMacroMenuItem.Items.Add(new MenuItem { Header = AppTextAssets.UIDisplayText.Abort, IsEnabled = TerminalScreen.IsMacroRunning });
        }

        private void CommandMacro_Click(object sender, RoutedEventArgs e)
        {
            // A tagged item runs its file; the untagged Abort item ends the running macro.
            if ((e.OriginalSource as MenuItem)?.Tag is string strMacroFile)
                RunMacroFile(strMacroFile);
            else
                TerminalScreen.TERM.EndMacro();
        }

        // A macro file of the home folder (named without ".txt"), run in the session. An address-book entry's one is run once
        // the session is ready: applying the session's profile resets the terminal, which drops a macro set before.
        private void RunMacroFile(string strMacroFile)
        {
            IChMacro Macro = new IChMacro(SendText);
            try
            {
                // For example, "login" opens login.txt in the home folder's Macros folder.
                using (System.IO.Stream STREAM_Macro = System.IO.File.OpenRead(App.HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.Macros, strMacroFile + ".txt")))
                    Macro.Load(STREAM_Macro);
            }
            catch (System.IO.IOException ex)
            {
                // Only IO errors are caught here; the message goes to the status line and no macro
                // is set.
                TerminalScreen.WriteStatusLine(ex.Message);
                return;
            }
            TerminalScreen.TERM.SetMacro(Macro, true);
        }

        private async void ShowXZModemStatusAfloat(ChXZModemStatusPane StatusPane)
        {
            // After the status pane closes, any last message it holds is shown as an inline error
            // box with its title.
            await StatusPane.DoShowAsync(LayoutRootGrid);
            string strMsg = StatusPane.GetLastMsg(out string strTitle);
            if (!string.IsNullOrEmpty(strMsg))
                ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, strMsg, strTitle);
        }

        //
        // IIChPaneContent
        //
        public void OnClosePane()
        {
            // Closes the session first, then unregisters, which also clears the active pane if
            // this pane was the active one.
            CloseSession();
            App.TerminalPanes.Remove(this);
        }

        public void OnLayoutSaving(Dictionary<string, string> WritePropertiesTo)
        {
            // Prefers the session's URL and falls back to the last address set.
            WritePropertiesTo[nameof(TerminalPane)] = string.IsNullOrEmpty(m_Session.SessionTokenUrl) ? m_strRemoteUrl : m_Session.SessionTokenUrl;
        }

        public void OnLayoutLoaded(Dictionary<string, string> ReadPropertiesFrom)
        {
            // Only stores the address; loading a layout does not start a connection.
            if (ReadPropertiesFrom.TryGetValue(nameof(TerminalPane), out string strUrl))
                SetRemoteUrl(strUrl);
        }
    }
}
