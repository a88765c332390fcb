/*
 * A WPF pane for choosing files and folders in an SFTP folder view (with checkboxes) and
 * downloading them to a local folder. Init must be called with the SSH session, terminal and font
 * source before use; it loads the terminal's code page and remote folder path. OK starts a
 * download: the dialog content is swapped for a status panel that is created once and reused, the
 * folder view's SFTP is closed, and the transfer is awaited. While a transfer runs, the same OK
 * button aborts it. Column widths are kept in static arrays shared by all instances and saved
 * through AppLocalSettings, one set for the browse list and one for the status list.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Util;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.Controls.Docking;
namespace Drabedex.Controls.FileTransfer
{
    /// <summary>
    /// ChSftpDownloadPane.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ChSftpDownloadPane : ChDialogUserControl
    {
        /// <summary>
        /// Bindable settings used as the DataContext. It holds the session, code page, local
        /// download folder and the relay command the XAML binds to.
        /// </summary>
        class IChSettings : IChNotifyPropertyChanged
        {
            private IChSSH2 m_CoreSSH2;
            public IChSSH2 CoreSSH2
            {
                get
                {
                    // m_CoreSSH2 stays null until Init runs, so reading CoreSSH2 earlier throws
                    // ArgumentNullException.
                    ArgumentNullException.ThrowIfNull(m_CoreSSH2);
                    return m_CoreSSH2;
                }
            }

            /// <summary>
            /// Stays utf8 until Init copies in the terminal's code page.
            /// </summary>
            private CodePage m_enCharCodePage = CodePage.utf8;
            public CodePage CharCodePage
            {
                get
                {
                    return m_enCharCodePage;
                }
            }

            private string m_strLocalFolderPath = string.Empty;

            public string LocalFolderPath
            {
                get
                {
                    return m_strLocalFolderPath;
                }
                set
                {
                    // The folder is written through HomeFolderManager only when SetValue returns
                    // true.
                    if(SetValue(ref m_strLocalFolderPath, value))
                    {
                        App.HomeFolderManager.SaveCommonFolderPath_DOWNLOAD(m_strLocalFolderPath);
                    }
                }
            }

            private IChRelayCommand m_RelayCommand;
            public IChRelayCommand RelayCommand
            {
                get
                {
                    return m_RelayCommand;
                }
            }
            public IChSettings(Action<object?> ExecuteFunc)
            {
                m_RelayCommand = new IChRelayCommand(ExecuteFunc);
            }

            /// <summary>
            /// Assigns the backing fields directly rather than going through the LocalFolderPath
            /// setter, so loading the stored folder does not trigger the save in that setter.
            /// </summary>
            public void Init(IChSSH2 CoreSSH2, CodePage enCharCodePage, string strLocalFolderPath)
            {
                m_CoreSSH2 = CoreSSH2;
                m_enCharCodePage = enCharCodePage;
                m_strLocalFolderPath = strLocalFolderPath;
            }
        }

        /// <summary>
        /// The arrays are static, so widths carry over between pane instances. MAIN is filled by
        /// InitLastState_DownloadPane(true, ...) and STATUS by the false variant. They start empty.
        /// </summary>
        private static double[] m_ARR_dColumnWidths_MAIN = Array.Empty<double>();
        private static double[] m_ARR_dColumnWidths_STATUS = Array.Empty<double>();

        IChSettings m_SETTINGS;
        IChTerminal? m_TERM = null;
        /// <summary>
        /// Holds the browse content while the status panel is shown, so CloseDownloadStatusPane can
        /// restore it. It is null while the browse view is showing.
        /// </summary>
        object? m_CTRL_DlgContent = null;
        ChSftpDownloadStatusPanel? m_CTRL_SftpDownloadStatusPanel = null;

        public ChSftpDownloadPane()
        {
            InitializeComponent();

            InlineDialogPane.OkButtonContent = "Download";
            InlineDialogPane.CancelButtonContent = "Close";
            // Only the main list's widths are loaded here. The status list's widths are loaded
            // when the status panel is first created.
            AppLocalSettings.InitLastState_DownloadPane(true, ref m_ARR_dColumnWidths_MAIN);

            SftpRemoteFolderView.ShowCheckBox = true;
            SftpRemoteFolderView.CurrentFolderPathChanged += SftpRemoteFolderView_CurrentFolderPathChanged;
            SftpRemoteFolderView.Loaded += SftpRemoteFolderView_Loaded;

            // OnCommand_Executed receives the command parameter bound in XAML.
            m_SETTINGS = new IChSettings(OnCommand_Executed);
            DataContext = m_SETTINGS;

            SizeChanged += ChSftpDownloadPane_SizeChanged;

            ScrollViewer.SetVerticalScrollBarVisibility(InlineDialogPane, ScrollBarVisibility.Disabled);
        }

        protected override void OneTimeFocusOnLoaded()
        {
            SftpRemoteFolderView.FocusToList(false);
        }

        private void SftpRemoteFolderView_Loaded(object sender, RoutedEventArgs e)
        {
            SftpRemoteFolderView.FocusToList(false);
        }

        /// <summary>
        /// Parameters that are not an EnumFileTransferCommand, and enum values other than the two
        /// handled ones, are ignored. The handled ones are queued on the UI dispatcher, not run
        /// inline.
        /// </summary>
        private void OnCommand_Executed(object? parameter)
        {
            if(parameter is EnumFileTransferCommand == false)
            {
                return;
            }

            EnumFileTransferCommand enCmd = (EnumFileTransferCommand)parameter;
            switch(enCmd)
            {
                case EnumFileTransferCommand.SelectLocalFolder:
                    UIHelper.DispatchToUI(this, OnCommand_SelectLocalFolder);
                    return;
                case EnumFileTransferCommand.OpenContainingFolder:
                    UIHelper.DispatchToUI(this, OnCommand_OpenLocalFolderInFileExplorer);
                    return;
                default:
                    return;
            }
        }

        private void OnCommand_SelectLocalFolder()
        {
            // A null or empty result leaves the path unchanged. Otherwise the LocalFolderPath
            // setter stores it.
            string strSelectedFolderPath = UIHelper.SelectFolderPath(m_SETTINGS.LocalFolderPath);
            if(string.IsNullOrEmpty(strSelectedFolderPath) == false)
            {
                m_SETTINGS.LocalFolderPath = strSelectedFolderPath;
            }
        }

        private void OnCommand_OpenLocalFolderInFileExplorer()
        {
            try
            {
                // A trailing path separator is ensured before opening. Any exception is shown as
                // an error message instead of propagating.
                UIHelper.OpenUrl(SharedUtil.EnsureLastPathSeparatorChar(m_SETTINGS.LocalFolderPath), false);
            }
            catch(Exception ex)
            {
                ShowMsgBoxAfloat_ERROR(ex);
            }
        }

        private void SftpRemoteFolderView_CurrentFolderPathChanged(object? sender, EventArgs e)
        {
            // Reports the new remote path to the terminal. Before Init, m_TERM is null and nothing
            // happens.
            m_TERM?.UpdateRemoteFolderPath(SftpRemoteFolderView.CurrentFolderPath);
        }

        private void ChSftpDownloadPane_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRemoteFolderPaneSize();
        }

        private void UpdateRemoteFolderPaneSize()
        {
            // Layout is updated first so the max-height calculation sees current sizes. When the
            // content is not a Grid, the as cast passes null.
            InlineDialogPane.UpdateLayout();

            UIHelper.AutoMaxHeightToParentScrollViewer(SftpRemoteFolderView, InlineDialogPane.Content as Grid);
            SftpRemoteFolderView.FocusToList(false);
        }

        /// <summary>
        /// F4 focuses the path box, F5 queues a refresh, and Ctrl+Enter commits like OK. Every
        /// listed key returns without calling base, even when the key is not marked handled. Only
        /// other keys reach base.OnPreviewKeyDown.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch(e.Key)
            {
                case Key.F4:
                    {
                        e.Handled = true;
                        SftpRemoteFolderView.FocusToFolderPath();
                    }
                    return;
                case Key.F5:
                    {
                        e.Handled = true;
                        UIHelper.DispatchToUI(this, SftpRemoteFolderView.RefreshAfloat);
                    }
                    return;
                case Key.Enter:
                    {
                        // The modifiers must be exactly Control. Plain Enter, or Ctrl+Shift+Enter,
                        // is left unhandled.
                        if(e.KeyboardDevice.Modifiers != ModifierKeys.Control)
                        {
                            return;
                        }

                        e.Handled = true;
                        KeyToCommitButtonClick_ENTER(true);
                    }
                    return;
                case Key.Escape:
                    {
                        // On the status panel, Escape in a TextBox moves focus to the list.
                        // Elsewhere, while the transfer is unfinished, Escape is marked handled
                        // and does nothing.
                        if(InlineDialogPane.Content == m_CTRL_SftpDownloadStatusPanel)
                        {
                            if(e.OriginalSource is TextBox)
                            {
                                e.Handled = true;
                                m_CTRL_SftpDownloadStatusPanel.FocusToList();
                            }
                            else if(m_CTRL_SftpDownloadStatusPanel.IsTransferDone == false)
                            {
                                e.Handled = true;
                            }
                        }
                        else
                        {
                            if(e.OriginalSource is TextBox)
                            {
                                e.Handled = true;
                                // On the browse view, Escape only leaves a TextBox, returning
                                // focus to the list.
                                SftpRemoteFolderView.FocusToList(true);
                            }
                        }
                    }
                    return;
                case Key.Back:
                    {
                        // Backspace returns to the browse view only after the transfer is done.
                        if(InlineDialogPane.Content == m_CTRL_SftpDownloadStatusPanel && m_CTRL_SftpDownloadStatusPanel.IsTransferDone)
                        {
                            e.Handled = true;
                            CloseDownloadStatusPane();
                        }
                    }
                    return;
                default:
                    break;
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Settings are initialised before the folder view because SftpRemoteFolderView.Init reads
        /// m_SETTINGS.CharCodePage. The remote path comes from the terminal, and the first listing
        /// is queued on the dispatcher.
        /// </summary>
        public void Init(IChSSH2 CoreSSH2, IChTerminal CoreTerminal, Control FontSyncSourceCtrl)
        {
            string strLocalFolderPath = App.HomeFolderManager.GetCommonFolderPath_DOWNLOAD();

            m_TERM = CoreTerminal;
            m_SETTINGS.Init(CoreSSH2, m_TERM.CharacterCodePage, strLocalFolderPath);

            SftpRemoteFolderView.ItemsFontFamily = FontSyncSourceCtrl.FontFamily; // font sync with terminal
            SftpRemoteFolderView.ItemsFontWeight = FontWeights.Light; // not sync with terminal

            UIHelper.SetListViewColumnWidths(SftpRemoteFolderView, m_ARR_dColumnWidths_MAIN);
            SftpRemoteFolderView.SetCallbackFunctions(ShowProgressRing, ShowMsgBox);
            SftpRemoteFolderView.Init(CoreSSH2, m_SETTINGS.CharCodePage, m_TERM.GetRemoteFolderPath());
            UIHelper.DispatchToUI(this, SftpRemoteFolderView.RefreshAfloat);
        }

        private void ShowProgressRing(bool bShow)
        {
            ShowProgressRing(bShow, SftpRemoteFolderView);
        }

        private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
        {
            ShowMsgBoxAfloat(strMsg, null, enIcon, MessageBoxButton.OK);
        }

        /// <summary>
        /// Cancel first aborts any running transfer, then closes the folder view's SFTP, then
        /// defers to the base result.
        /// </summary>
        protected override bool OnCommit_CANCEL()
        {
            CancelFileTransfer();
            SftpRemoteFolderView.CloseSftp();
            return base.OnCommit_CANCEL();
        }

        /// <summary>
        /// OK acts as Abort while a transfer runs. Otherwise it starts a download. It returns false
        /// in both cases.
        /// </summary>
        protected override bool OnCommit_OK()
        {
            if(CancelFileTransfer() == false)
            {
                StartDownloadAfloat();
            }

            return false;
        }

        /// <summary>
        /// Returns true only if the status panel is showing and its transfer is unfinished, after
        /// calling Abort on it.
        /// </summary>
        private bool CancelFileTransfer()
        {
            if(InlineDialogPane.Content == m_CTRL_SftpDownloadStatusPanel && m_CTRL_SftpDownloadStatusPanel.IsTransferDone == false)
            {
                // m_CTRL_SftpDownloadStatusPanel cannot be null because of "==" condition.
                m_CTRL_SftpDownloadStatusPanel.Abort();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the session and the selection, switches the buttons to Abort mode, shows the
        /// status panel, awaits DownloadAsync, then restores the buttons.
        /// </summary>
        private async void StartDownloadAfloat()
        {
            if(m_SETTINGS.CoreSSH2.LinkState == EnumLinkState.Disconnected)
            {
                ShowMsgBoxAfloat_ERROR("Session is closed and file transfer channels cannot be created.");
                return;
            }

            // The selection check reads the folder view even when the status panel is already
            // showing.
            if(SftpRemoteFolderView.SelectedItems.Count <= 0)
            {
                ShowMsgBox("No files or folders are selected.");
                return;
            }

            InlineDialogPane.OkButtonContent = "Abort";
            InlineDialogPane.IsCancelButtonEnabled = false;

            // The panel is created once and reused for later downloads. Its fonts copy the folder
            // view's, and its saved column widths are loaded here.
            if(m_CTRL_SftpDownloadStatusPanel == null)
            {
                m_CTRL_SftpDownloadStatusPanel = new ChSftpDownloadStatusPanel
                {
                    ItemsFontFamily = SftpRemoteFolderView.ItemsFontFamily, // font sync with ChSftpRemoteFolderView
                    ItemsFontSize = SftpRemoteFolderView.ItemsFontSize, // font sync with ChSftpRemoteFolderView
                    ItemsFontWeight = SftpRemoteFolderView.ItemsFontWeight, // font sync with ChSftpRemoteFolderView
                };

                m_CTRL_SftpDownloadStatusPanel.SetCallbackFunctions(ShowMsgBox); // no "ShowProgressRing" used.

                m_CTRL_SftpDownloadStatusPanel.CloseClick += SftpDownloadStatusPanel_CloseClick;

                AppLocalSettings.InitLastState_DownloadPane(false, ref m_ARR_dColumnWidths_STATUS);
            }

            // Saves the widths of whichever list is currently shown before the content changes.
            SaveColumnWidths();

            // When the status panel is already shown, it is not re-initialised, and DownloadAsync
            // runs again on its existing items.
            if(InlineDialogPane.Content != m_CTRL_SftpDownloadStatusPanel)
            {
                // Copies the selection into a new list, so the panel gets its own list instead of
                // the view's SelectedItems collection.
                List<IChFileTransferItem> arrItems = new List<IChFileTransferItem>(SftpRemoteFolderView.SelectedItems.Count);
                foreach(IChFileTransferItem item in SftpRemoteFolderView.SelectedItems)
                {
                    arrItems.Add(item);
                }

                m_CTRL_SftpDownloadStatusPanel.Init(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.LocalFolderPath, SftpRemoteFolderView.CurrentFolderPath, arrItems);
                m_CTRL_SftpDownloadStatusPanel.SetListViewColumnWidths(m_ARR_dColumnWidths_STATUS);

                // The browse content is remembered before the swap so CloseDownloadStatusPane can
                // put it back.
                m_CTRL_DlgContent = InlineDialogPane.Content;
                InlineDialogPane.Content = m_CTRL_SftpDownloadStatusPanel;

                SftpRemoteFolderView.CloseSftp();
            }

            m_CTRL_SftpDownloadStatusPanel.FocusToList();
            await m_CTRL_SftpDownloadStatusPanel.DownloadAsync();

            InlineDialogPane.OkButtonContent = "Download";
            InlineDialogPane.IsCancelButtonEnabled = true;

            // the connection may be lost after the transfer begins.
            InlineDialogPane.IsOkButtonEnabled = m_SETTINGS.CoreSSH2.LinkState != EnumLinkState.Disconnected;
        }

        private void SftpDownloadStatusPanel_CloseClick(object? sender, EventArgs e)
        {
            CloseDownloadStatusPane();
        }

        /// <summary>
        /// Returns early if there is no stored browse content or it is already shown.
        /// </summary>
        private void CloseDownloadStatusPane()
        {
            if(m_CTRL_DlgContent == null || InlineDialogPane.Content == m_CTRL_DlgContent)
            {
                return;
            }

            // Must run while the status panel is still the content, because SaveColumnWidths picks
            // the list by the current content.
            SaveColumnWidths();

            // remember folder path to open a download dialog.
            m_SETTINGS.LocalFolderPath = m_CTRL_SftpDownloadStatusPanel!.LocalFolderPath;

            InlineDialogPane.Content = m_CTRL_DlgContent;
            m_CTRL_DlgContent = null;

            // The resize is queued so it runs after the restored content is laid out.
            UIHelper.DispatchToUI(this, UpdateRemoteFolderPaneSize);

            InlineDialogPane.OkButtonContent = "Download";
            InlineDialogPane.Focus();
        }

        protected override void OnPaneRemoved()
        {
            SaveColumnWidths();
            base.OnPaneRemoved();
        }

        /// <summary>
        /// Saves the status list's widths when the status panel is showing, and the main list's
        /// otherwise. Settings are written only when the update call returns true.
        /// </summary>
        private void SaveColumnWidths()
        {
            if(InlineDialogPane.Content == m_CTRL_SftpDownloadStatusPanel)
            {
                if(m_CTRL_SftpDownloadStatusPanel!.UpdateListViewColumnWidths(ref m_ARR_dColumnWidths_STATUS))
                {
                    AppLocalSettings.SaveLastState_DownloadPane(false, m_ARR_dColumnWidths_STATUS);
                }

                return;
            }

            if(UIHelper.UpdateListViewColumnWidths(SftpRemoteFolderView, ref m_ARR_dColumnWidths_MAIN))
            {
                AppLocalSettings.SaveLastState_DownloadPane(true, m_ARR_dColumnWidths_MAIN);
            }
        }
    }
}
