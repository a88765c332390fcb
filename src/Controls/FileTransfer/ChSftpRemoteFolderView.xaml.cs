using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using static ValvoVia.Text.CharacterEncoding;

namespace Drabedex.Controls.FileTransfer
{
	/// <summary>
	/// Lists a remote folder over SFTP: a path box (F4) and the folder's items (folders first); a double click or ENTER
	/// opens a folder, BACKSPACE its parent.
	/// </summary>
	public partial class ChSftpRemoteFolderView : UserControl
	{
		private const string _CONST_strParentFolderName = "..";

		private IChSSH2 m_CoreSSH2;
		private CodePage m_enCharCodePage;
		private IChSSH2.IChSFTP m_SFTP_client;
		private Task m_TASK_Open;
		private string m_strCurrentFolderPath = string.Empty;
		private Grid m_GRID_InputBoxHost;
		private Action<bool> m_FUNC_ShowProgressRing;
		private Action<string, MessageBoxImage> m_FUNC_ShowMsgBox;

		public event EventHandler CurrentFolderPathChanged;

		public ChSftpRemoteFolderView()
		{
			InitializeComponent();
			Loaded += ChSftpRemoteFolderView_Loaded;
		}

		// Shown again after its SFTP was closed (back from a transfer): opens it again and lists the folder.
		private void ChSftpRemoteFolderView_Loaded(object sender, RoutedEventArgs e)
		{
			if (m_SFTP_client == null && m_CoreSSH2 != null)
			{
				m_SFTP_client = new IChSSH2.IChSFTP(m_CoreSSH2, m_enCharCodePage);
				RefreshAfloat();
			}
		}

		public string CurrentFolderPath
		{
			get => m_strCurrentFolderPath;
			private set
			{
				m_strCurrentFolderPath = value ?? string.Empty;
				FolderPathTextBox.Text = m_strCurrentFolderPath;
				CurrentFolderPathChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public IList SelectedItems => MainListView.SelectedItems.Cast<IChFileTransferItem>().Where(Item => Item.Name != _CONST_strParentFolderName).ToList();
		public SelectionMode SelectionMode { get => MainListView.SelectionMode; set => MainListView.SelectionMode = value; }
		public bool ShowCheckBox { get => CheckBoxColumn.Width > 0; set => CheckBoxColumn.Width = value ? 28 : 0; }
		public FontFamily ItemsFontFamily { get => MainListView.FontFamily; set => MainListView.FontFamily = value; }
		public double ItemsFontSize { get => MainListView.FontSize; set => MainListView.FontSize = value; }
		public FontWeight ItemsFontWeight { get => MainListView.FontWeight; set => MainListView.FontWeight = value; }

		public void SetCallbackFunctions(Action<bool> ShowProgressRingFunc, Action<string, MessageBoxImage> ShowMsgBoxFunc)
		{
			m_FUNC_ShowProgressRing = ShowProgressRingFunc;
			m_FUNC_ShowMsgBox = ShowMsgBoxFunc;
		}

		// The new-folder button asks for the name over the grid.
		public void EnableCreateFolder(Grid InputBoxHostGrid)
		{
			m_GRID_InputBoxHost = InputBoxHostGrid;
			CreateFolderButton.Visibility = Visibility.Visible;
		}

		public void Init(IChSSH2 CoreSSH2, CodePage enCharCodePage, string strRemoteFolderPath)
		{
			CloseSftp();
			m_CoreSSH2 = CoreSSH2;
			m_enCharCodePage = enCharCodePage;
			m_SFTP_client = new IChSSH2.IChSFTP(CoreSSH2, enCharCodePage);
			m_strCurrentFolderPath = strRemoteFolderPath ?? string.Empty;
			FolderPathTextBox.Text = m_strCurrentFolderPath;
		}

		public void CloseSftp()
		{
			m_SFTP_client?.Close();
			m_SFTP_client = null;
			m_TASK_Open = null;
		}

		public void FocusToFolderPath()
		{
			FolderPathTextBox.SelectAll();
			FolderPathTextBox.Focus();
		}

		// Focuses the list (its selected item, else its first one); bSelectFirst selects the first item when none is.
		public void FocusToList(bool bSelectFirst)
		{
			if (bSelectFirst && MainListView.SelectedItem == null && MainListView.Items.Count > 0)
				MainListView.SelectedIndex = 0;
			UIHelper.FocusWithin(MainListView);
		}

		public async void RefreshAfloat()
		{
			await ListFolderAsync(m_strCurrentFolderPath);
		}

		private async Task ListFolderAsync(string strFolderPath)
		{
			if (m_SFTP_client == null)
				return;

			m_FUNC_ShowProgressRing?.Invoke(true);
			try
			{
				if (m_TASK_Open == null || m_TASK_Open.IsFaulted || m_TASK_Open.IsCanceled)
					m_TASK_Open = m_SFTP_client.OpenAsync();
				await m_TASK_Open;

				if (string.IsNullOrEmpty(strFolderPath))
					strFolderPath = await m_SFTP_client.GetHomeFolderPathAsync();
				else
					strFolderPath = await m_SFTP_client.GetRealPathAsync(strFolderPath) is { Length: > 0 } strRealPath ? strRealPath : strFolderPath;

				IChSSH2.IChSFTP.IChFileTransferItemListBuilder ItemListBuilder = new IChSSH2.IChSFTP.IChFileTransferItemListBuilder();
				await m_SFTP_client.GetFileItemsAsync(strFolderPath, ItemListBuilder, true);
				if (!string.IsNullOrEmpty(m_SFTP_client.ErrorMsg))
					throw new Exception(m_SFTP_client.ErrorMsg);

				List<IChFileTransferItem> LIST_Items = ItemListBuilder.Cast<IChFileTransferItem>().Where(Item => Item.Name != "." && Item.Name != _CONST_strParentFolderName).ToList();
				LIST_Items.Sort(IChFileTransferItem.CompareNameAsc);
				if (strFolderPath.TrimEnd('/').Length > 0)
					LIST_Items.Insert(0, new IChFileTransferItem(_CONST_strParentFolderName, IChFileTransferItem.EnumFileType.Folder));

				MainListView.ItemsSource = LIST_Items;
				CurrentFolderPath = strFolderPath;
			}
			catch (Exception ex)
			{
				FolderPathTextBox.Text = m_strCurrentFolderPath;
				m_FUNC_ShowMsgBox?.Invoke(Win32Helper.GetErrorMessage(ex), MessageBoxImage.Error);
			}
			finally
			{
				m_FUNC_ShowProgressRing?.Invoke(false);
			}
		}

		private static string GetParentPath(string strPath)
		{
			string strTrimmed = strPath.TrimEnd('/');
			int iLastSep = strTrimmed.LastIndexOf('/');
			return (iLastSep <= 0) ? "/" : strTrimmed.Substring(0, iLastSep);
		}

		private async void OpenItemAfloat(IChFileTransferItem Item)
		{
			if (Item == null || !Item.IsFolder)
				return;
			string strPath = (Item.Name == _CONST_strParentFolderName) ? GetParentPath(m_strCurrentFolderPath)
				: SharedUtil.EnsureLastPathSeparatorChar(m_strCurrentFolderPath, '/') + Item.Name;
			await ListFolderAsync(strPath);
		}

		private void MainListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			OpenItemAfloat(MainListView.GetContainerAtPoint<ListViewItem>(e.GetPosition(MainListView))?.Content as IChFileTransferItem);
		}

		private async void MainListView_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter when Keyboard.Modifiers == ModifierKeys.None && MainListView.SelectedItems.Count == 1 && (MainListView.SelectedItem as IChFileTransferItem)?.IsFolder == true:
					e.Handled = true;
					OpenItemAfloat(MainListView.SelectedItem as IChFileTransferItem);
					break;
				case Key.Back:
					e.Handled = true;
					await ListFolderAsync(GetParentPath(m_strCurrentFolderPath));
					break;
			}
		}

		private async void FolderPathTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				await ListFolderAsync(FolderPathTextBox.Text.Trim());
				FocusToList(true);
			}
		}

		private void OnClick_Refresh(object sender, RoutedEventArgs e) => RefreshAfloat();

		private async void OnClick_CreateFolder(object sender, RoutedEventArgs e)
		{
			if (m_SFTP_client == null || m_GRID_InputBoxHost == null)
				return;

			string strNewFolderName = await ChInlineUserInputBox.GetSingleInputAsync(m_GRID_InputBoxHost, "new folder name", string.Empty, "New Folder");
			if (string.IsNullOrWhiteSpace(strNewFolderName))
				return;

			try
			{
				await m_SFTP_client.MakeDirectoryAsync(SharedUtil.EnsureLastPathSeparatorChar(m_strCurrentFolderPath, '/') + strNewFolderName.Trim());
			}
			catch (Exception ex)
			{
				m_FUNC_ShowMsgBox?.Invoke(Win32Helper.GetErrorMessage(ex), MessageBoxImage.Error);
			}
			RefreshAfloat();
		}
	}
}
