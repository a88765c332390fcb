/*
 * A WPF panel that lists the items queued for upload to a remote folder over SSH and runs the
 * transfer. The caller first calls Init with the SSH core, code page, remote folder and the bound
 * item list, then awaits UploadAsync. UploadAsync tries an SCP upload and falls back to SFTP;
 * whichever handler is running is kept so Abort can reach it. A settings object that is the
 * DataContext holds the remote path and the done flag, and routes the SelectRemoteFolder and
 * ClosePane commands back here. Once a run has finished, another call resets each item's status
 * before transferring again.
 */
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Util;
using System.Collections;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Drabedex.Controls.FileTransfer
{
	public partial class ChSftpUploadStatusPanel : UserControl
	{
		private IChSettings m_SETTINGS;
		/// <summary>
		/// Set after the first finished run, so later runs clear each item's state first.
		/// </summary>
		private bool m_bIsRestart;
		private Action<string, MessageBoxImage>? m_FUNC_ShowMsgBox;
		/// <summary>
		/// Non-null only while a transfer runs; Abort is a no-op otherwise.
		/// </summary>
		private IChFileTransferHandler? m_FileTransferHandler;
		private IList? m_LIST_UploadItems;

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

		public bool IsTransferDone => m_SETTINGS.IsTransferDone;

		public string RemoteFolderPath => m_SETTINGS.RemoteFolderPath;


		public event EventHandler? CloseClick;


		public ChSftpUploadStatusPanel()
		{
			InitializeComponent();
			m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);
			DataContext = m_SETTINGS;

			this.Loaded += ChSftpUploadStatusPanel_Loaded;
		}

		private void ChSftpUploadStatusPanel_Loaded(object sender, RoutedEventArgs e)
		{
			FocusToList();
		}

		/// <summary>
		/// A null or non-command parameter also returns true here. Only SelectRemoteFolder is
		/// gated: it stays disabled until the transfer is done.
		/// </summary>
		private bool OnCommand_CanExecute(object? parameter)
		{
			var enCommand = parameter as EnumFileTransferCommand?;

			return
					enCommand != EnumFileTransferCommand.SelectRemoteFolder ||
					m_SETTINGS.IsTransferDone
					;
		}

		private void OnCommand_Executed(object? parameter)
		{
			var enCommand = parameter as EnumFileTransferCommand?;
			if(enCommand == null) {
				return;
			}

			switch(enCommand.Value) {
				case EnumFileTransferCommand.SelectRemoteFolder:
					// The folder picker opens a window, so it is queued onto the UI thread rather
					// than run inside the command call.
					this.DispatchToUI(OnCommand_SelectRemoteFolder);
					break;

				case EnumFileTransferCommand.ClosePane:
					UIHelper.SafeEventHandlerCall(CloseClick, this, null);
					break;
			}
		}

		private void OnCommand_SelectRemoteFolder()
		{
			string? strPath = ChSftpSelectRemoteFolderPane.ShowInWindow(this, m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.RemoteFolderPath, ItemsFontFamily, ItemsFontSize, ItemsFontWeight);
			// An empty or null result means the picker was cancelled, so the current folder is
			// kept.
			if(!string.IsNullOrEmpty(strPath)) {
				m_SETTINGS.RemoteFolderPath = strPath;
			}
		}

		private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
		{
			m_FUNC_ShowMsgBox?.Invoke(strMsg, enIcon);
		}


		public void SetCallbackFunctions(Action<string, MessageBoxImage> ShowMsgBoxFunc)
		{
			m_FUNC_ShowMsgBox = ShowMsgBoxFunc;
		}

		// Before the status panel shows: the chosen remote folder is checked over SFTP, a failure goes to ShowMsgBox.
		// Hands back the list of local paths to add (one a line); null: none to add (the check reads no local path).
		public static async Task<string?> Door_StartCheckRemoteFoler_BeforeShowStatusPanel_Afloat(IChSSH2 CoreSSH2, string strRemoteFolderPath, CodePage enCharCodePage, Action<string, MessageBoxImage> ShowMsgBox)
		{
			// One SFTP session is opened just for this check, and the finally block closes it even
			// when opening or listing throws.
			IChSSH2.IChSFTP SFTP_client = new(CoreSSH2, enCharCodePage);
			try {
				await SFTP_client.OpenAsync();
				// The listing itself is discarded; only the client's ErrorMsg tells whether the
				// folder can be read.
				await SFTP_client.GetFileItemsAsync(strRemoteFolderPath, new IChSSH2.IChSFTP.IChFileTransferItemListBuilder(), false);
				if(!string.IsNullOrEmpty(SFTP_client.ErrorMsg)) {
					ShowMsgBox($"{strRemoteFolderPath}: {SFTP_client.ErrorMsg}", MessageBoxImage.Error);
				}
			}
			catch(Exception ex) {
				ShowMsgBox(Win32Helper.GetErrorMessage(ex), MessageBoxImage.Error);
			}
			finally {
				SFTP_client.Close();
			}
			return null;
		}

		public static string[] Door_GetLocalAbsPathsFromList(string strLocalPathList)
		{
			// TrimEntries strips the '\r' of CRLF text and RemoveEmptyEntries drops blank lines.
			// GetFullPath resolves relative entries against the process's current directory. For
			// example, "a.txt\r\n\r\nC:\\x\\b" yields the full path of a.txt plus "C:\\x\\b".
			return strLocalPathList.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Path.GetFullPath).ToArray();
		}

		public void Init(IChSSH2 CoreSSH2, CodePage enCharCodePage, string strRemoteFolderPath, IList UploadItemList)
		{
			m_SETTINGS.Init(CoreSSH2, enCharCodePage, strRemoteFolderPath);
			m_LIST_UploadItems = UploadItemList;
			MainListView.ItemsSource = m_LIST_UploadItems;
		}

		public void SetListViewColumnWidths(double[] ARR_dColumnWidths)
		{
			MainListView.SetListViewColumnWidths(ARR_dColumnWidths);
		}
		public bool UpdateListViewColumnWidths(ref double[] ARR_dColumnWidths)
		{
			return MainListView.UpdateListViewColumnWidths(ref ARR_dColumnWidths);
		}

		public void Abort()
		{
			m_FileTransferHandler?.AbortByUser();
		}

		public async Task UploadAsync()
		{
			// Clearing the flag first disables SelectRemoteFolder through CanExecute for the whole
			// run.
			m_SETTINGS.IsTransferDone = false;

			ArgumentNullException.ThrowIfNull(m_LIST_UploadItems);

			if(m_bIsRestart) {
				foreach(IChFileTransferItem targetItem in m_LIST_UploadItems) {
					targetItem.ResetStateSymbol();
					targetItem.ResetTransferStatus();
				}
			}

			// The root is given a trailing '/' so the handlers can append item names directly.
			string strRemoteRootFolderPath = m_SETTINGS.RemoteFolderPath.EnsureLastPathSeparatorChar('/');

			bool bSuccess = await SCP_UploadAsync(strRemoteRootFolderPath);
			// SFTP is tried only when SCP reports failure and the SSH link is still up; after a
			// disconnect the fallback would have no connection to use.
			if(!bSuccess && m_SETTINGS.CoreSSH2.LinkState != EnumLinkState.Disconnected) {
				await SFTP_UploadAsync(strRemoteRootFolderPath);
			}

			// Dropping the handler makes a later Abort a no-op, and the done flag re-enables
			// folder selection.
			m_FileTransferHandler = null;
			m_SETTINGS.IsTransferDone = true;
			m_bIsRestart = true;
		}

		private Task<bool> SCP_UploadAsync(string strRemoteRootFolderPath)
		{
			IChSSH2.IChFileTransferHandler_ScpUpload SCP_upload = new(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage);
			ArgumentNullException.ThrowIfNull(m_LIST_UploadItems);
			return StartFileTransferAsync(SCP_upload, () => SCP_upload.UploadAsync(strRemoteRootFolderPath, m_LIST_UploadItems));

		}

		private Task<bool> SFTP_UploadAsync(string strRemoteRootFolderPath)
		{
			IChSSH2.IChFileTransferHandler_SftpUpload SFTP_upload = new(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage);
			ArgumentNullException.ThrowIfNull(m_LIST_UploadItems);
			return StartFileTransferAsync(SFTP_upload, () => SFTP_upload.UploadAsync(strRemoteRootFolderPath, m_LIST_UploadItems));
		}

		protected Task<bool> StartFileTransferAsync(IChFileTransferHandler FileTransferHandler, Func<Task<bool>> DoFileTransferCallbackAsync)
		{
			ArgumentNullException.ThrowIfNull(FileTransferHandler);
			ArgumentNullException.ThrowIfNull(m_LIST_UploadItems);

			// The handler is stored before it runs so Abort can cancel it. Progress callbacks are
			// marshalled through this control's Dispatcher, scroll the active item into view and
			// report errors through ShowMsgBox.
			m_FileTransferHandler = FileTransferHandler;
			FileTransferHandler.SetUpdateUIDispatcher(Dispatcher, EnsureItemVisible, ShowMsgBox);

			return FileTransferHandler.RunAsync(m_LIST_UploadItems, DoFileTransferCallbackAsync);
		}


		protected virtual void EnsureItemVisible(object? objItem)
		{
			if(objItem != null) {
				MainListView.ScrollIntoView(objItem);
			}
		}

		public void FocusToList()
		{
			MainListView.Focus();
		}
	}
}
