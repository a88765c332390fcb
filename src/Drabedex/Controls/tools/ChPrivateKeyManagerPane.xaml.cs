/*
 * A dialog pane that lists the SSH key pairs in the app's keys folder and runs commands on them.
 * Button and keyboard commands both pass through OnCommand_CanExecute and OnCommand_Executed; the
 * second picks an action and hands it to the UI dispatcher. Loading runs on a worker task that
 * builds each item off the UI thread and adds it to the sorted list through Dispatcher.Invoke.
 * Rename, comment, passphrase and delete walk a copy of the selection, changing files on disk
 * before updating the list. A drop-down copies a public key from a PIV smart card rather than from
 * a file.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Security;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Util;
using Telerik.Windows.Controls;


namespace Drabedex.Controls
{
	public partial class ChPrivateKeyManagerPane : ChDialogUserControl
	{
		/// <summary>
		/// Also the DataContext, so bindings in the markup read its item list and shared command.
		/// </summary>
		private IChSettings											m_SETTINGS;
		/// <summary>
		/// Kept apart from the shared command and created without a can-execute predicate; its
		/// parameter is a PIV key reference byte.
		/// </summary>
		private IChRelayCommand										m_RelayCommand_PIV;


		public ChPrivateKeyManagerPane()
		{
			InitializeComponent();

			m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);

			// The list starts empty: it is first filled by RefreshListAfloat when the pane first
			// takes focus on load, not in this constructor.
			DataContext = m_SETTINGS;

			MainListView.SelectionChanged += MainListView_SelectionChanged;

			ScrollViewer.SetVerticalScrollBarVisibility(InlineDialogPane, ScrollBarVisibility.Disabled);

			m_RelayCommand_PIV = new IChRelayCommand(OnCommand_CopyPivPublicKey);

			SetCopyPublicKeyDropDown();

			SetKeyboardShortcutCommands();
		}


		protected override void OneTimeFocusOnLoaded()
		{
			RefreshListAfloat();
		}


		private void SetCopyPublicKeyDropDown()
		{
			// Each menu entry carries its key reference byte as the command parameter, which
			// OnCommand_CopyPivPublicKey checks.
			RadContextMenu DROPDOWN = CommandUtil.CreateContextMenu([
				new IChCommandDescription(ValvoVia.Security.SmartCards.PivCard.KeyRefId_ToReservedFileName(ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_AUTH)					// 0x9A = 154.

					, m_RelayCommand_PIV, ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_AUTH)



				, new IChCommandDescription(ValvoVia.Security.SmartCards.PivCard.KeyRefId_ToReservedFileName(ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_CARDAUTH)			// 0x9E = 158.

					, m_RelayCommand_PIV, ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_CARDAUTH)
				]);

			DROPDOWN.IconColumnWidth = 0;

			CopyPublicKeySplitButton.DropDownContent = DROPDOWN;
		}


		private void OnCommand_CopyPivPublicKey(object parameter)
		{
			byte													btKeyRefId;


			// Any parameter other than the two key reference bytes offered in the drop-down is
			// ignored.
			if ((parameter is byte) && (((byte)parameter == ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_AUTH) || ((byte)parameter == ValvoVia.Security.SmartCards.PivCard.BT_KEYREFID_CARDAUTH)))
			{
				btKeyRefId = (byte)parameter;

				UIHelper.DispatchToUI(this, () => CopyPublicKeyToClipboardAfloat(btKeyRefId));
			}
		}


		/// <summary>
		/// Three outcomes from the helper: non-empty text is copied with a trailing CRLF, an empty
		/// string shows a not-found error, and null shows nothing here.
		/// </summary>
		private async void CopyPublicKeyToClipboardAfloat(byte btKeyRefId)
		{
			string													strPublicKey_OpenSSH;


			strPublicKey_OpenSSH = await ValvoVia.Security.SmartCards.PivCardHelper.OpenSSH_GetPublicKeyTextAsync(LayoutRootGrid, btKeyRefId);

			if (!string.IsNullOrEmpty(strPublicKey_OpenSSH))
			{
				SharedUtil.CopyTextToClipboard(strPublicKey_OpenSSH + "\r\n");

				AppUIHelper.ShowTimedTextBar(LayoutRootGrid, "Successfully copied to the clipboard in OpenSSH file format.", null, 3000);
			}
			else if (strPublicKey_OpenSSH != null)
			{
				ShowMsgBoxAfloat_ERROR($"'{ValvoVia.Security.SmartCards.PivCard.KeyRefId_ToReservedFileName(btKeyRefId)}' public key not found. " + "Please make sure private keys are properly imported or generated on your PIV smart card.", null);
			}
		}


		private void MainListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Most commands are enabled by selection count, so each selection change makes the
			// shared command query OnCommand_CanExecute again.
			m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
		}


		/// <summary>
		/// The ItemsSource is detached while the worker task fills the collection and reattached
		/// afterwards. Any exception from enumerating the folder is swallowed, leaving whichever
		/// items were added before it.
		/// </summary>
		private async void RefreshListAfloat()
		{
			ShowProgressRing(true, null);

			MainListView.ItemsSource = null;

			m_SETTINGS.PrivateKeyItems.Clear();

			ChTimedTextBlock.RemoveAll(LayoutRootGrid);

			await Task.Run(() =>
			{
				try
				{
					string								strAbsFolderPath = App.HomeFolderManager.DIRPATH_SSHAuthKeys;


					// Calls OnNewPrivateKeyFileName for each private key file name found, passing
					// the folder path through as its second argument.
					IChPrivateKeyFile.GetPrivateKeyFiles(strAbsFolderPath, OnNewPrivateKeyFileName, strAbsFolderPath);
				}
				catch
				{
				}
			});

			MainListView.ItemsSource = m_SETTINGS.PrivateKeyItems;

			ShowProgressRing(false, MainListView);
		}
		
		
		/// <summary>
		/// Runs on the worker thread: the .pub file is loaded here, but the collection is changed
		/// only through Dispatcher.Invoke on the UI thread. It returns true for every file,
		/// including files that fail to load.
		/// </summary>
		private bool OnNewPrivateKeyFileName(string strFileName, string strAbsFolderPath)
		{
			try
			{
				IChPrivateKeyItem					ITEM_NewPrivateKey = IChPrivateKeyItem.Create(strAbsFolderPath, strFileName);


				Dispatcher.Invoke(() => m_SETTINGS.AddPrivateKeyItem(ITEM_NewPrivateKey));
			}
			catch (Exception ex)
			{
				// A failed load shows, for example, "my.key • ERROR: <message>" in a three-second
				// bar.
				strFileName = $"{strFileName} • ERROR: {Win32Helper.GetErrorMessage(ex)}";

				Dispatcher.Invoke(() => AppUIHelper.ShowTimedTextBar(LayoutRootGrid, strFileName, null, 3000));
			}
			
			return true;
		}


		private void OpenFileExplorer()
		{
			try
			{
				UIHelper.OpenUrl(SharedUtil.EnsureLastPathSeparatorChar(App.HomeFolderManager.DIRPATH_SSHAuthKeys), false);
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex, null);
			}
		}


		/// <summary>
		/// The generate pane returns the new file name, or null or empty when nothing was created.
		/// The new item is then loaded from "&lt;name&gt;.pub" in the keys folder, and any error
		/// message names that file.
		/// </summary>
		private void GenerateNewPrivateKey()
		{
			string									strNewFileName = null;

			
			try
			{
				strNewFileName = ChPrivateKeyManager_GeneratePane.Show(this);

				if (string.IsNullOrEmpty(strNewFileName))
				{
					return;
				}

				AddPrivateKeyItem(IChPrivateKeyItem.Create(App.HomeFolderManager.DIRPATH_SSHAuthKeys, strNewFileName));
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex, strNewFileName);
			}
		}


		/// <summary>
		/// Uses the index returned by the sorted insert to select the item. ContainerFromIndex can
		/// return null when no container has been generated yet, in which case the focus step is
		/// skipped.
		/// </summary>
		private void AddPrivateKeyItem(IChPrivateKeyItem NewItem)
		{
			int										nInsertAt;


			nInsertAt = m_SETTINGS.AddPrivateKeyItem(NewItem);

			MainListView.ScrollIntoView(NewItem);

			MainListView.Focus();

			MainListView.SelectedIndex = nInsertAt;

			(MainListView.ItemContainerGenerator.ContainerFromIndex(nInsertAt) as FrameworkElement)?.Focus();
		}


		private async void ImportPrivateKeyAfloat()
		{
			// The init callback relabels OK as "Open 'ssh\\keys'", so confirming opens the folder
			// through the normal command path.
			if (MessageBoxResult.OK == await ChInlineMsgBox.ShowAsync(LayoutRootGrid, "Drabedex uses the same native private and public key file format as OpenSSH (http://www.openssh.com). If you already have key pairs in OpenSSH format, you can simply copy them to Drabedex 'ssh\\keys' folder and use them as they are.\n\nPlease note that a public key file *must* have a '.pub' file name extension while having the exact same file name as its corresponding private key file. For example, if your private key file is named 'my.key', its public key file *must* be named 'my.key.pub'.", null
				, MessageBoxImage.None, MessageBoxButton.OKCancel, ImportPrivateKey_OnMsgBoxInit))
			{
				OnCommand_Executed(EnumCommonCommand.FileExplorer);
			}
		}


		private void ImportPrivateKey_OnMsgBoxInit(ChInlineMsgBox InlineMsgBox)
		{
			InlineMsgBox.SetButtonText("Open 'ssh\\keys'", null, "Close");
		}


		/// <summary>
		/// The confirmation text gets the passkey note once if any selected item is ECDSA-SK or
		/// Ed25519-SK. An exception stops the loop, and items already processed stay removed from
		/// disk and from the list.
		/// </summary>
		private async void ProcessSelectedAfloat_REMOVE()
		{
			string										strFileToDelete;
			string										strMsgText;


			if (MainListView.SelectedItems.Count <= 0)
			{
				return;
			}

			strFileToDelete = ((IChPrivateKeyItem)MainListView.SelectedItem).FileName;

			strMsgText = $"Are you sure you want to permanently delete the selected {((MainListView.SelectedItems.Count > 1) ? "files" : "file")}?";

			if (MainListView.SelectedItems.Count > 1)
			{
				// With three items selected, the header reads "<first name> (+2)".
				strFileToDelete += $" (+{MainListView.SelectedItems.Count - 1})";
			}

			foreach (IChPrivateKeyItem ITEM in MainListView.SelectedItems)
			{
				if ((ITEM.KeyType == IChPublicKeyAlgorithm.EnumType.ECDSA_SK) || (ITEM.KeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK))
				{
					strMsgText += "\n\nFor ECDSA-SK and Ed25519-SK private keys, you might also need to manually delete their linked passkey in Windows Hello. Please use the management tool for the device where you saved it. For example, if you saved the passkey on a Windows 11 computer, you should be able to find it in [ Windows Settings ] » [ Accounts ] » [ Passkeys ].";

					break;
				}
			}

			if (MessageBoxResult.OK == await ChInlineMsgBox.ShowAsync(LayoutRootGrid, strMsgText, strFileToDelete, MessageBoxImage.Warning, MessageBoxButton.OKCancel))
			{
				try
				{
					string								strAbsFolderPath = App.HomeFolderManager.DIRPATH_SSHAuthKeys;
					IChPrivateKeyFile					KeyFile = null;


					// Iterates a copy because removing items from the collection changes the list
					// view's selection while the loop runs.
					foreach (IChPrivateKeyItem ITEM in UIHelper.CloneSelectedItems<IChPrivateKeyItem>(MainListView))
					{
						KeyFile = null;

						if ((ITEM.KeyType == IChPublicKeyAlgorithm.EnumType.ECDSA_SK) || (ITEM.KeyType == IChPublicKeyAlgorithm.EnumType.Ed25519_SK))
						{
							// The private key file has to be loaded before it is deleted below,
							// because the Windows Hello handle used at the end comes from it.
							KeyFile = IChPrivateKeyFile.Load(Path.Combine(strAbsFolderPath, ITEM.FileName));
						}

						// The .pub file is deleted before the private key file, and each deletion
						// is skipped when the file is absent.
						strFileToDelete = Path.Combine(strAbsFolderPath, ITEM.FileName + ".pub");

						if (File.Exists(strFileToDelete))
						{
							File.Delete(strFileToDelete);
						}

						strFileToDelete = Path.Combine(strAbsFolderPath, ITEM.FileName);

						if (File.Exists(strFileToDelete))
						{
							File.Delete(strFileToDelete);
						}

						if ((ITEM.KeyType == IChPublicKeyAlgorithm.EnumType.RSA_WH) && !string.IsNullOrEmpty(ITEM.PublicKeyFile.WindowsHelloKeyId))
						{
							// A failure to delete the Windows Hello credential is ignored, so the
							// files and the list entry are still removed.
							try
							{
								await Windows.Security.Credentials.KeyCredentialManager.DeleteAsync(ITEM.PublicKeyFile.WindowsHelloKeyId);
							}
							catch
							{
							}
						}

						if (KeyFile != null)
						{
							WinWebAuthN.DeleteFromWindowsSettings(KeyFile.GetWindowsHelloKeyHandle());
						}

						m_SETTINGS.PrivateKeyItems.Remove(ITEM);
					}
				}
				catch (Exception ex)
				{
					ShowMsgBoxAfloat_ERROR(ex, null);
				}

				MainListView.Focus();
			}
		}


		private async void ProcessSelectedAfloat_RENAME()
		{
			if (MainListView.SelectedItem is not IChPrivateKeyItem)
			{
				return;
			}

			try
			{
				// Each item is prompted in turn. An empty answer or an unchanged name returns
				// false and ends the loop, so later selected items are left as they are.
				foreach (IChPrivateKeyItem ITEM in UIHelper.CloneSelectedItems<IChPrivateKeyItem>(MainListView))
				{
					if (!await RenameAsync(ITEM))
					{
						break;
					}
				}

				UIHelper.FocusWithin(MainListView);
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex, null);
			}
		}


		/// <summary>
		/// The order is: private key file, then its .pub, then the passphrase store entry keyed by
		/// file name, and only then the list item, which RenamePrivateKeyItem also moves to its new
		/// sorted position.
		/// </summary>
		private async Task<bool> RenameAsync(IChPrivateKeyItem TargetItem)
		{
			string											strNewFileName;
			string											strAbsFolderPath;
			string											strSourcePath;
			string											strTargetPath;


			strNewFileName = await ChInlineUserInputBox.GetSingleInputAsync(LayoutRootGrid, "new private key file name", TargetItem.FileName, null);

			if (string.IsNullOrEmpty(strNewFileName) || (strNewFileName == TargetItem.FileName))
			{
				return false;
			}

			strAbsFolderPath = App.HomeFolderManager.DIRPATH_SSHAuthKeys;

			strSourcePath = Path.Combine(strAbsFolderPath, TargetItem.FileName);
			strTargetPath = Path.Combine(strAbsFolderPath, strNewFileName);

			SharedUtil.RenameFileIfExists(strSourcePath, strTargetPath);
			SharedUtil.RenameFileIfExists(strSourcePath + ".pub", strTargetPath + ".pub");

			ChPassphraseMasterKey.RenameFile(TargetItem.FileName, strNewFileName);

			m_SETTINGS.RenamePrivateKeyItem(TargetItem, strNewFileName);

			MainListView.ScrollIntoView(TargetItem);

			return true;
		}


		private async void ProcessSelectedAfloat_ChangeComment()
		{
			if (MainListView.SelectedItem is not IChPrivateKeyItem)
			{
				return;
			}

			try
			{
				foreach (IChPrivateKeyItem ITEM in UIHelper.CloneSelectedItems<IChPrivateKeyItem>(MainListView))
				{
					if (!await ChangeCommentAsync(ITEM))
					{
						break;
					}
				}

				UIHelper.FocusWithin(MainListView);
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex, null);
			}
		}


		private async Task<bool> ChangeCommentAsync(IChPrivateKeyItem TargetItem)
		{
			string												strNewComment;


			strNewComment = await ChInlineUserInputBox.GetSingleInputAsync(LayoutRootGrid
				, "comment for public key file (optional)", TargetItem.Comment, TargetItem.FileName);

			// Null ends the loop over the selection; an empty string is accepted and saved, which
			// clears the comment.
			if (strNewComment == null)
			{
				return false;
			}

			if (strNewComment != TargetItem.Comment)
			{
				TargetItem.ChangeComment(App.HomeFolderManager.DIRPATH_SSHAuthKeys, strNewComment);
			}

			return true;
		}


		private async void ProcessSelectedAfloat_ChangePassphrase()
		{
			ChPrivateKeyManager_ChangePassphrasePane			DLG_ChangePassphrasePane;


			if (MainListView.SelectedItem is not IChPrivateKeyItem)
			{
				return;
			}

			// One dialog instance serves every selected item in turn.
			DLG_ChangePassphrasePane = new ChPrivateKeyManager_ChangePassphrasePane();

			try
			{
				foreach (IChPrivateKeyItem ITEM in UIHelper.CloneSelectedItems<IChPrivateKeyItem>(MainListView))
				{
					// Windows Hello items are skipped without a prompt. A false result from
					// ChangeAsync ends the loop for the remaining items.
					if (!ITEM.IsUsingWindowsHello)
					{
						if (!await DLG_ChangePassphrasePane.ChangeAsync(LayoutRootGrid, ITEM))
						{
							break;
						}
					}
				}

				UIHelper.FocusWithin(MainListView);
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex, null);
			}
		}


		private void ProcessSelected_CopyPublicKeyToClipboard()
		{
			string												strPublicKeyInfo;
			string												strMsgText;


			if (MainListView.SelectedItems.Count <= 0)
			{
				return;
			}

			strPublicKeyInfo = string.Empty;

			strMsgText = "No private keys are selected.";

			// The file contents of the selected items are joined with no separator added here. If
			// every content is empty, the bar shows the default text instead of the success
			// message.
			foreach (IChPrivateKeyItem ITEM in MainListView.SelectedItems)
			{
				string								publicKeyInfo = ITEM.GetPublicKeyFileContent();


				if (!string.IsNullOrEmpty(publicKeyInfo))
				{
					strPublicKeyInfo += publicKeyInfo;
				}
			}

			if (!string.IsNullOrEmpty(strPublicKeyInfo))
			{
				SharedUtil.CopyTextToClipboard(strPublicKeyInfo);

				strMsgText = "Successfully copied to the clipboard in OpenSSH file format.";
			}

			AppUIHelper.ShowTimedTextBar(LayoutRootGrid, strMsgText, null, 3000);
		}


		/// <summary>
		/// Rename, Comment, Delete and Copy need a selection. Passphrase needs at least one
		/// selected item that does not use Windows Hello. Every other parameter, including New,
		/// Import, Refresh, FileExplorer and non-enum values, is always enabled.
		/// </summary>
		private bool OnCommand_CanExecute(object parameter)
		{
			if ((parameter is EnumCommonCommand) && (((EnumCommonCommand)parameter == EnumCommonCommand.Rename) || ((EnumCommonCommand)parameter == EnumCommonCommand.Comment)))
			{
				return (MainListView.SelectedItems.Count > 0);
			}
			else if ((parameter is EnumCommonCommand) && ((EnumCommonCommand)parameter == EnumCommonCommand.Passphrase))
			{
				if (MainListView.SelectedItems.Count > 0)
				{
					foreach (IChPrivateKeyItem ITEM in MainListView.SelectedItems)
					{
						if (!ITEM.IsUsingWindowsHello)
						{
							return true;
						}
					}
				}

				return false;
			}
			else if ((parameter is EnumCommonCommand) && ((EnumCommonCommand)parameter == EnumCommonCommand.Delete))
			{
				return (MainListView.SelectedItems.Count > 0);
			}
			else if ((parameter is EnumCommonCommand) && ((EnumCommonCommand)parameter == EnumCommonCommand.Copy))
			{
				return (MainListView.SelectedItems.Count > 0);
			}
			else
			{
				return true;
			}
		}
		
		
		/// <summary>
		/// Focus moves into the list first, even for parameters that map to no action. The chosen
		/// action is then handed to UIHelper.DispatchToUI rather than called inline.
		/// </summary>
		private void OnCommand_Executed(object parameter)
		{
			Action												PendingAction = null;


			if (parameter is EnumCommonCommand)
			{
				switch ((EnumCommonCommand)parameter)
				{
					case EnumCommonCommand.New:
					{
						PendingAction = GenerateNewPrivateKey;
						break;
					}

					case EnumCommonCommand.Import:
					{
						PendingAction = ImportPrivateKeyAfloat;
						break;
					}

					case EnumCommonCommand.Refresh:
					{
						PendingAction = RefreshListAfloat;
						break;
					}

					case EnumCommonCommand.FileExplorer:
					{
						PendingAction = OpenFileExplorer;
						break;
					}

					case EnumCommonCommand.Rename:
					{
						PendingAction = ProcessSelectedAfloat_RENAME;
						break;
					}

					case EnumCommonCommand.Comment:
					{
						PendingAction = ProcessSelectedAfloat_ChangeComment;
						break;
					}

					case EnumCommonCommand.Passphrase:
					{
						PendingAction = ProcessSelectedAfloat_ChangePassphrase;
						break;
					}

					case EnumCommonCommand.Copy:
					{
						PendingAction = ProcessSelected_CopyPublicKeyToClipboard;
						break;
					}

					case EnumCommonCommand.Delete:
					{
						PendingAction = ProcessSelectedAfloat_REMOVE;
						break;
					}
				}
			}

			UIHelper.FocusWithin(MainListView);

			if (PendingAction != null)
			{
				UIHelper.DispatchToUI(this, PendingAction);
			}
		}


		private void SetKeyboardShortcutCommands()
		{
			CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.New,			OnKeyboardShortcutCommand));
			CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Rename,			OnKeyboardShortcutCommand));
			CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Copy,			OnKeyboardShortcutCommand));
			CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Delete,			OnKeyboardShortcutCommand));
			CommandBindings.Add(new CommandBinding(KeyboardShortcutCommands.Refresh,		OnKeyboardShortcutCommand));
		}


		/// <summary>
		/// Routed command names are mapped to EnumCommonCommand by name, so a binding added in
		/// SetKeyboardShortcutCommands needs a matching enum member. CanExecute is checked here,
		/// and the event is marked handled even when nothing runs.
		/// </summary>
		private void OnKeyboardShortcutCommand(object sender, ExecutedRoutedEventArgs e)
		{
			EnumCommonCommand?									eCoomand = SharedUtil.GetEnumFromName<EnumCommonCommand>((e.Command as RoutedCommand)?.Name);

			
			e.Handled = true;

			if (eCoomand.HasValue && OnCommand_CanExecute(eCoomand))
			{
				OnCommand_Executed(eCoomand);
			}
		}


		protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)
		{
			// The minimum height and chrome buttons are set before the base call shows the window.
			RootWindow.MinHeight = 300;

			SetWindowChromeButtons(false, true, true);

			base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
		}


		private void DoShow(FrameworkElement PositionRefControl)
		{
			ShowInWindow(PositionRefControl, InlineDialogPane, 640, 400);
		}


		/// <summary>
		/// Each call builds a new pane, so the list is always reloaded from disk, and shows it at
		/// 640 by 400 relative to PositionRefControl.
		/// </summary>
		public static void Show(FrameworkElement PositionRefControl)
		{
			ChPrivateKeyManagerPane					DLG_PrivateKeyManager = new ChPrivateKeyManagerPane();


			DLG_PrivateKeyManager.DoShow(PositionRefControl);
		}
	}
}
