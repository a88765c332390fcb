/*
 * Shows a list of items being downloaded over SSH and runs the download, keeping its bindable
 * state, commands and font settings in a nested settings object that serves as the DataContext.
 * Callers call Init with the SSH session, code page, folders and item list, may call
 * SetCallbackFunctions for message boxes, and then await DownloadAsync. DownloadAsync first sends
 * the items through SCP in batched command lines. It falls back to SFTP when SCP reports failure
 * and the session link state is not its default value. Each transfer goes through
 * StartFileTransferAsync, which stores the handler so Abort can reach it and gives the handler UI
 * callbacks for scrolling items into view and showing messages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Util;

namespace Drabedex.Controls.FileTransfer
{
    /// <summary>
    /// Interaction logic for ChSftpDownloadStatusPanel.xaml
    /// </summary>
    public partial class ChSftpDownloadStatusPanel : UserControl
    {
        /// <summary>
        /// Created in the constructor and used as DataContext; all bindable state and the relay
        /// command live there, so the font, path and done properties below only forward to it.
        /// </summary>
        private IChSettings                   m_SETTINGS;
        /// <summary>
        /// Set once the first DownloadAsync completes, so any later call first resets each item's
        /// state symbol and transfer status before downloading again.
        /// </summary>
        private bool                          m_bIsRestart        = false;
        /// <summary>
        /// Null until SetCallbackFunctions is called; until then ShowMsgBox does nothing.
        /// </summary>
        private Action<string, MessageBoxImage>? m_FUNC_ShowMsgBox   = null;

        /// <summary>
        /// Handler of the transfer in progress, kept so Abort can reach it; cleared at the end of
        /// DownloadAsync, after which Abort does nothing.
        /// </summary>
        private IChFileTransferHandler?       m_FileTransferHandler = null;
        /// <summary>
        /// The same list is the ListView's ItemsSource; each download method throws
        /// ArgumentNullException if Init has not set it.
        /// </summary>
        private System.Collections.IList?     m_LIST_DownloadItems  = null;

        public event EventHandler?            CloseClick          = null;

        public FontFamily ItemsFontFamily
        {
            get => m_SETTINGS.ItemsFontFamily;
            set => m_SETTINGS.ItemsFontFamily = value;
        }

        public double ItemsFontSize
        {
            get => m_SETTINGS.ItemsFontSize;
            set => m_SETTINGS.ItemsFontSize = value;
        }

        public FontWeight ItemsFontWeight
        {
            get => m_SETTINGS.ItemsFontWeight;
            set => m_SETTINGS.ItemsFontWeight = value;
        }

        public bool IsTransferDone
        {
            get => m_SETTINGS.IsTransferDone;
        }

        public string LocalFolderPath
        {
            get => m_SETTINGS.LocalFolderPath;
        }


        public ChSftpDownloadStatusPanel()
        {
            InitializeComponent();

            // The command callbacks are handed to the settings so its relay command can re-query
            // CanExecute when IsTransferDone changes.
            m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);
            DataContext = m_SETTINGS;

            Loaded += ChSftpDownloadStatusPanel_Loaded;
        }

        private void ChSftpDownloadStatusPanel_Loaded(object sender, RoutedEventArgs e)
        {
            //
            // Give focus to the list
            //

            FocusToList();
        }


        private bool OnCommand_CanExecute(object? parameter)
        {
            EnumFileTransferCommand?     enCommand = (EnumFileTransferCommand?)parameter;
            bool                        bEnabled;

            // A null parameter counts as enabled.
            if (!enCommand.HasValue)
                return true;


            switch (enCommand.Value)
            {
                //
                // Enabled when the transfer is done
                //
                case EnumFileTransferCommand.SelectLocalFolder:
                    // Choosing a new local folder is blocked while a download runs, because the
                    // transfer methods read LocalFolderPath to build each item's target path.
                    bEnabled = m_SETTINGS.IsTransferDone;
                    break;

                //
                // Always enabled
                //
                default:
                    bEnabled = true;
                    break;
            }

            return bEnabled;
        }

        private void OnCommand_Executed(object? parameter)
        {
            EnumFileTransferCommand?     enCommand = (EnumFileTransferCommand?)parameter;

            if (!enCommand.HasValue)
                return;


            switch (enCommand.Value)
            {
                case EnumFileTransferCommand.SelectLocalFolder:
                    // The folder dialog and the explorer call run through DispatchToUI rather than
                    // directly in the command callback.
                    this.DispatchToUI(OnCommand_SelectLocalFolder);
                    break;
                case EnumFileTransferCommand.OpenContainingFolder:
                    this.DispatchToUI(OnCommand_OpenLocalFolderInFileExplorer);
                    break;

                case EnumFileTransferCommand.ClosePane:
                    // Raises CloseClick with null event args; commands not listed here are
                    // ignored.
                    UIHelper.SafeEventHandlerCall(CloseClick, this, null);
                    break;
            }
        }

        private void OnCommand_SelectLocalFolder()
        {
            string? strPath = UIHelper.SelectFolderPath(m_SETTINGS.LocalFolderPath);

            // A null or empty result, as from a cancelled dialog, keeps the current folder; a new
            // value is also saved by the settings setter.
            if (!string.IsNullOrEmpty(strPath))
                m_SETTINGS.LocalFolderPath = strPath;
        }

        private void OnCommand_OpenLocalFolderInFileExplorer()
        {
            try
            {
                // A trailing separator is appended before opening; any exception is reported
                // through the optional message box callback.
                string  strAbsFolder = m_SETTINGS.LocalFolderPath.EnsureLastPathSeparatorChar();

                UIHelper.OpenUrl(strAbsFolder);
            }
            catch (Exception ex)
            {
                ShowMsgBox(
                    Win32Helper.GetErrorMessage(ex));
            }
        }


        private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
        {
            m_FUNC_ShowMsgBox?.Invoke(strMsg, enIcon);
        }

        public void SetCallbackFunctions(
            Action<string, MessageBoxImage>? ShowMsgBoxFunc)
        {
            m_FUNC_ShowMsgBox   = ShowMsgBoxFunc;
        }


        public void Init(
            IChSSH2         CoreSSH2,
            CodePage        enCharCodePage,
            string          strLocalFolderPath, 
            string          strRemoteFolderPath,
            System.Collections.IList DownloadItemList)
        {
            // Must run before DownloadAsync, since the settings' CoreSSH2 getter throws until the
            // session is set.
            m_SETTINGS.Init(
                CoreSSH2,
                enCharCodePage,
                strLocalFolderPath, 
                strRemoteFolderPath);

            m_LIST_DownloadItems    = DownloadItemList;
            MainListView.ItemsSource = m_LIST_DownloadItems;
        }

        public void SetListViewColumnWidths(double[] ARR_dColumnWidths)
        {
            UIHelper.SetListViewColumnWidths(this.MainListView, ARR_dColumnWidths);
        }

        public bool UpdateListViewColumnWidths(
            ref double[] ARR_dColumnWidths)
        {
            return UIHelper.UpdateListViewColumnWidths(MainListView, ref ARR_dColumnWidths);
        }


        public void Abort()
        {
            // Does nothing when no transfer handler is stored.
            m_FileTransferHandler?.AbortByUser();
        }



        public async Task DownloadAsync()
        {
            // Clearing the flag disables SelectLocalFolder and collapses the done-only UI until
            // the transfer ends.
            m_SETTINGS.IsTransferDone   = false;
            ArgumentNullException.ThrowIfNull(m_LIST_DownloadItems, nameof(m_LIST_DownloadItems));

            if (m_bIsRestart)
            {

                foreach (IChFileTransferItem item in m_LIST_DownloadItems)
                {
                    item.ResetStateSymbol();
                    item.ResetTransferStatus();
                }
            }

            // SFTP is tried only when SCP returns false and the link state still differs from its
            // default value; a successful SCP run skips SFTP.
            if (!await SCP_DownloadAsync() &&
                m_SETTINGS.CoreSSH2.LinkState != default(EnumLinkState))
            {
                await SFTP_DownloadAsync();
            }

            // Reached only when neither transfer throws; the handler is dropped, the panel is
            // marked done and the next call counts as a restart.
            m_FileTransferHandler       = null;
            m_SETTINGS.IsTransferDone   = true;
            m_bIsRestart                = true;
        }




        private async Task<bool> SCP_DownloadAsync()
        {
            IChSSH2.IChSCP_download.IChCommandLineBlob    SCP_CmdLineBlob = new(m_SETTINGS.CharCodePage);
            string                                        strLocalFolderPath  = m_SETTINGS.LocalFolderPath.EnsureLastPathSeparatorChar('\\');
            // Local paths end in a backslash and remote paths in a forward slash before names are
            // appended.
            string                                        strRemoteFolderPath = m_SETTINGS.RemoteFolderPath.EnsureLastPathSeparatorChar('/');
            
            //
            // Reset the command-line blob
            //
            SCP_CmdLineBlob.Reset();

            //
            // < Fill the command-line blob > 
            //
            ArgumentNullException.ThrowIfNull(m_LIST_DownloadItems, nameof(m_LIST_DownloadItems));
            foreach (IChFileTransferItem item in m_LIST_DownloadItems)
            {
                // Each item's local target is the folder plus its name, e.g. folder C:\dl becomes
                // C:\dl\ and item a.txt maps to C:\dl\a.txt.
                item.LocalAbsPath   = strLocalFolderPath + item.Name;

                // When Add returns false the batch collected so far is run at once and the blob is
                // reset; a failed batch ends SCP with false so the caller can fall back.
                if (!SCP_CmdLineBlob.Add(strRemoteFolderPath + item.Name))
                {
                    //
                    // < Run the command-line > 
                    //
                    if (!await SCP_RunCmdAsync(SCP_CmdLineBlob))
                        return false;

                    //
                    // Reset the command-line blob
                    //
                    SCP_CmdLineBlob.Reset();
                }
            }

            // Nothing pending after the loop counts as success.
            if (SCP_CmdLineBlob.IsEmpty)
                return true;


            //
            // Run the remaining command
            //
            return await SCP_RunCmdAsync(SCP_CmdLineBlob);
        }


        private Task<bool> SCP_RunCmdAsync(IChSSH2.IChSCP_download.IChCommandLineBlob ScpCmdLineBlob)
        {
            // A new handler is built for each batch, so m_FileTransferHandler always points at the
            // batch being run.
            IChSSH2.IChFileTransferHandler_ScpDownload
                SCP_download    = new(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.LocalFolderPath);

            return StartFileTransferAsync(
                SCP_download,
                () => SCP_download.DownloadAsync(ScpCmdLineBlob));
        }



        private Task<bool> SFTP_DownloadAsync()
        {
            IChSSH2.IChFileTransferHandler_SftpDownload
                SFTP_download   = new(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.LocalFolderPath);
            // Local paths are set again here in the same way as in SCP_DownloadAsync, so they are
            // filled even when SCP never reached every item.
            string                                      strLocalFolderPath   = m_SETTINGS.LocalFolderPath.EnsureLastPathSeparatorChar('\\');

            ArgumentNullException.ThrowIfNull(m_LIST_DownloadItems, nameof(m_LIST_DownloadItems));
            foreach (IChFileTransferItem item in m_LIST_DownloadItems)
                item.LocalAbsPath   = strLocalFolderPath + item.Name;

            // The whole list goes to SFTP in one call, with the remote folder path passed without
            // adding a separator.
            return StartFileTransferAsync(
                SFTP_download,
                () => SFTP_download.DownloadAsync(m_SETTINGS.RemoteFolderPath, m_LIST_DownloadItems));
        }


        protected Task<bool> StartFileTransferAsync(
            IChFileTransferHandler              FileTransferHandler,
            Func<Task<bool>>                         DoFileTransferCallbackAsync)
        {
            ArgumentNullException.ThrowIfNull(FileTransferHandler, nameof(FileTransferHandler));
            ArgumentNullException.ThrowIfNull(m_LIST_DownloadItems, nameof(m_LIST_DownloadItems));

            // The handler is stored before RunAsync so Abort can stop it; it gets the dispatcher,
            // EnsureItemVisible and ShowMsgBox for UI updates, and the global map of
            // file-system-safe characters for local names.
            m_FileTransferHandler   = FileTransferHandler;
            FileTransferHandler.SetUpdateUIDispatcher(
                Dispatcher,
                EnsureItemVisible,
                ShowMsgBox);
            FileTransferHandler.SetSafeLocalNameCharMap(
                App.GlobalSettings.FILE_TRANSFER.FileSystemSafeCharMap);

            return FileTransferHandler.RunAsync(
                m_LIST_DownloadItems,
                DoFileTransferCallbackAsync);
        }

        /// <summary>
        /// Passed to the handler as its scroll callback in StartFileTransferAsync; null items are
        /// ignored.
        /// </summary>
        protected virtual void EnsureItemVisible(object? objItem)
        {
            if (objItem is not null)
                MainListView.ScrollIntoView(objItem);
        }



        public void FocusToList()
        {
            MainListView.Focus();
        }
    }
}
