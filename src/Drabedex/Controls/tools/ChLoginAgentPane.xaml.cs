/*
 * Runs a dialog pane that lists the credentials cached in the login agent and lets the user add
 * keys from files or a PIV smart card, copy their OpenSSH public keys, and remove entries. A
 * nested settings object is the DataContext and owns the bound collections and a relay command;
 * that command's execute and can-execute callbacks route back into the pane. Lists are rebuilt on
 * a worker thread in Task.Run, and each new entry is placed by binary search so the collections
 * stay sorted. Adding a key runs from the drop-down's close event through LoadPrivateKey to either
 * file loading or card probing. Each entry the agent accepts is then inserted into the sorted
 * view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Crypto;
using ValvoVia.Security.SmartCards;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal.Session;
using ValvoVia.Util;
using Telerik.Windows.Controls;
using UIHelper = ValvoVia.UIHelper;
using IChCachedItem = ValvoVia.Sockets.SSH2.IChLoginAgent.IChCachedItem;

namespace Drabedex.Controls
{
	public partial class ChLoginAgentPane : ChDialogUserControl
	{
		/// <summary>
		/// Holds the pane's bindable state. Its settings properties read and write
		/// App.GlobalSettings.LOGIN_AGENT directly rather than keeping local copies.
		/// </summary>
		private class IChSettings : IChNotifyPropertyChanged
		{
			/// <summary>
			/// Sorted view of cached credentials, filled by OnNewLoginAgentItem and shrunk by
			/// deletion. Its Count decides whether turning caching off needs confirmation.
			/// </summary>
			private readonly ObservableCollection<IChLoginAuthItem> m_COLL_LoginAuthItems = new ObservableCollection<IChLoginAuthItem>();
			/// <summary>
			/// Plain list for the add-key drop-down: sorted file names followed by fixed trailing
			/// entries. It raises no change notifications, so it is filled while detached from the
			/// list box.
			/// </summary>
			private readonly List<IChPrivateKeyItem> m_LIST_PrivateKeyItems = new List<IChPrivateKeyItem>();

			private IChRelayCommand m_RelayCommand;
			public event EventHandler DisableCacheSSHLoginDataRequested;

			public bool CacheSSHLoginData
			{
				get { return App.GlobalSettings.LOGIN_AGENT.CacheSSHLoginData; }
				set
				{
					if (App.GlobalSettings.LOGIN_AGENT.CacheSSHLoginData != value)
					{
						// Turning caching off while credentials exist is deferred to the pane.
						// Example: with 2 cached items, setting false only raises the event; the
						// pane confirms, deletes all, clears the collection and sets false again,
						// and with Count now 0 the value is stored.
						if (!value && m_COLL_LoginAuthItems.Count > 0)
						{
							UIHelper.SafeEventHandlerCall(DisableCacheSSHLoginDataRequested, this, null);
							return;
						}
						App.GlobalSettings.LOGIN_AGENT.CacheSSHLoginData = value;
						if (App.GlobalSettings.LOGIN_AGENT.CacheSSHLoginData)
							LoginAgent.Start();
						else
							LoginAgent.Stop();
						// IsOpenSSHAgentEnabled is re-announced because its value comes from
						// LoginAgent, which was just started or stopped. The command is re-queried
						// because Refresh is enabled only while caching is on.
						NotifyPropertyChanged("CacheSSHLoginData");
						NotifyPropertyChanged("IsOpenSSHAgentEnabled");
						m_RelayCommand.NotifyCanExecuteChanged();
					}
				}
			}
			public bool IsOpenSSHAgentEnabled
			{
				get { return LoginAgent.IsOpenSSHAgentEnabled; }
			}
			public bool SSHAgentForwarding
			{
				get { return App.GlobalSettings.LOGIN_AGENT.SSHAgentForwarding; }
				set
				{
					if (App.GlobalSettings.LOGIN_AGENT.SSHAgentForwarding != value)
					{
						App.GlobalSettings.LOGIN_AGENT.SSHAgentForwarding = value;
						NotifyPropertyChanged("SSHAgentForwarding");
					}
				}
			}
			public ObservableCollection<IChLoginAuthItem> LoginAuthItems
			{
				get { return m_COLL_LoginAuthItems; }
			}
			public List<IChPrivateKeyItem> PrivateKeyItems
			{
				get { return m_LIST_PrivateKeyItems; }
			}
			public IChRelayCommand RelayCommand
			{
				get { return m_RelayCommand; }
			}


			/// <summary>
			/// The callbacks come from the pane, so the pane decides command execution and
			/// CanExecute.
			/// </summary>
			public IChSettings(Action<object> ExecuteFunc, Predicate<object> CanExecuteFunc)
			{
				m_RelayCommand = new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
			}
		}

		/// <summary>
		/// Read-only row for one cached credential. Text columns read through to the cached item,
		/// while key length and fingerprint are computed once in the constructor.
		/// </summary>
		private class IChLoginAuthItem
		{
			public IChCachedItem SourceCachedItem { get; }
			public string AuthType
			{
				get { return SourceCachedItem.AuthName; }
			}
			public string FileName
			{
				get { return SourceCachedItem.FileName; }
			}
			public string Comment
			{
				get { return SourceCachedItem.Comment; }
			}
			public string KeyLength
			{
				get;
				private set;
			}
			public string Fingerprint
			{
				get;
				private set;
			}


			public IChLoginAuthItem(IChCachedItem Source)
			{
				int iKeySizeInBits = 0;
				SourceCachedItem = Source;

				// Only private-key-file auth data carries a size. For any other auth data, or a
				// size of 0, KeyLength stays empty rather than showing "0".
				IChPrivateKeyFile RawPrivateKeyFile = Source.AuthData as IChPrivateKeyFile;
				if (RawPrivateKeyFile != null)
					iKeySizeInBits = RawPrivateKeyFile.KeySizeInBits;

				KeyLength = ((iKeySizeInBits > 0) ? iKeySizeInBits.ToString() : string.Empty);

				Fingerprint = string.Empty;
				// Fingerprint is the unpadded Base64 of SHA-256 over the search key: the 32-byte
				// hash encodes to 44 characters ending in one '=', which is trimmed to leave 43. A
				// null or empty key leaves an empty string.
				if (Source.SearchKey != null && Source.SearchKey.Length > 0)
					Fingerprint = ByteUtil.EncodeToBase64String(CryptoHelper.CalcHash_SHA256(Source.SearchKey)).TrimEnd('=');
			}

			/// <summary>
			/// Orders by auth type, then file name, then comment. Both binary search and insertion
			/// use this, so the list stays ordered.
			/// </summary>
			public static int Compare(IChLoginAuthItem itemAuth_1, IChLoginAuthItem itemAuth_2)
			{
				int iResult = StringUtil.NaturalStringComparer(itemAuth_1.AuthType, itemAuth_2.AuthType);
				if (iResult == 0)
					iResult = StringUtil.NaturalStringComparer(itemAuth_1.SourceCachedItem.FileName, itemAuth_2.SourceCachedItem.FileName);
				if (iResult == 0)
					iResult = StringUtil.NaturalStringComparer(itemAuth_1.SourceCachedItem.Comment, itemAuth_2.SourceCachedItem.Comment);
				return iResult;
			}
		}

		/// <summary>
		/// Entry of the add-key drop-down. Separator items show only the separator template, and
		/// Separator and TextMsg items report IsSelectable false.
		/// </summary>
		private class IChPrivateKeyItem
		{
			public string DisplayName
			{
				get;
				private set;
			}
			private readonly EnumItemType m_enItemType;
			public EnumItemType ItemType
			{
				get { return m_enItemType; }
			}

			public bool IsSelectable
			{
				get { return (m_enItemType != EnumItemType.Separator && m_enItemType != EnumItemType.TextMsg); }
			}
			public Visibility Visibility
			{
				get { return ((m_enItemType != EnumItemType.Separator) ?Visibility.Visible : Visibility.Collapsed); }
			}
			public Visibility SeparatorVisibility
			{
				get { return ((m_enItemType == EnumItemType.Separator) ? Visibility.Visible : Visibility.Collapsed); }
			}


			public IChPrivateKeyItem(string strDisplayName, EnumItemType enItemType)
			{
				DisplayName = strDisplayName;
				m_enItemType = enItemType;
			}

			/// <summary>
			/// Compares an item's display name against a bare file name, so binary search can use a
			/// string key.
			/// </summary>
			public static int Compare(IChPrivateKeyItem Item, string strFileName)
			{
				return StringUtil.NaturalFileNameComparer(Item.DisplayName, strFileName);
			}


			public enum EnumItemType
			{
				File,
				SmartCard,
				SecurityKey,
				Separator,
				TextMsg,
			}
		}

		private IChSettings m_SETTINGS;
		/// <summary>
		/// Created on first use by ShowSettingsPanel and null until then, hence the
		/// null-conditional call in OnCommit_OK.
		/// </summary>
		private IChSideSettingsPanelManager m_SideSettingsPanelManager;
		
		public ChLoginAgentPane()
		{
			InitializeComponent();

			// One instance serves as both the DataContext and the command holder, so bound
			// properties and command callbacks share state.
			m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);
			m_SETTINGS.DisableCacheSSHLoginDataRequested += DisableCacheSSHLoginDataRequested;
			DataContext = m_SETTINGS;

			AddPrivateKeyButton.DropDownOpened += AddPrivateKeyButton_DropDownOpened;
			AddPrivateKeyButton.DropDownClosed += AddPrivateKeyButton_DropDownClosed;
			PrivKeyListBox.MouseLeftButtonUp += PrivKeyListBox_MouseLeftButtonUp;
			PrivKeyListBox.KeyDown += PrivKeyListBox_KeyDown;
			MainListView.SelectionChanged += MainListView_SelectionChanged;
			LoginAgent.CollectionChanged += LoginAgent_CollectionChanged;
		}

		private async void DisableCacheSSHLoginDataRequested(object sender, EventArgs e)
		{
			// Cancelling leaves caching on and the cached entries untouched.
			if (await ChInlineMsgBox.ShowAsync(LayoutRootGrid, "When you disable 'Cache SSH login data' option, currently cached login credentials will be discarded. Continue?",
				null, MessageBoxImage.Warning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
				return;
			// Credentials are discarded before the property is set again. With the collection
			// empty, the setter skips its confirmation branch and switches caching off.
			LoginAgent.DeleteAll(false);
			m_SETTINGS.LoginAuthItems.Clear();
			m_SETTINGS.CacheSSHLoginData = false;
		}

		protected override void OneTimeFocusOnLoaded()
		{
			RefreshItemsSourceAfloat_ALL();
		}
		
		private void LoginAgent_CollectionChanged(object sender, EventArgs e)
		{
			// The agent's event may arrive on another thread, so the refresh is marshalled to the
			// UI thread.
			UIHelper.DispatchToUI(this, RefreshItemsSourceAfloat_LoginAgent);
		}

		private void MainListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
		}
		
		private async void RefreshItemsSourceAfloat_LoginAgent()
		{
			// The progress ring doubles as a busy flag: a refresh requested while one runs is
			// dropped, not queued.
			if (IsProgressRingVisible())
				return;
			ShowProgressRing(true);
			await RefreshItemsSourceAsync_LoginAgent();
			ShowProgressRing(false);
		}
		private async Task RefreshItemsSourceAsync_LoginAgent() // 반드시 UI 스레드에서만 호출해야 한다.
		{
			// Detaching ItemsSource keeps the list view from reacting to each insertion during the
			// rebuild. It is reattached once the background enumeration completes.
			MainListView.ItemsSource = null;
			m_SETTINGS.LoginAuthItems.Clear();
			await Task.Run(DoRefreshItemsSource_LoginAgent);
			MainListView.ItemsSource = m_SETTINGS.LoginAuthItems;
		}
		private void DoRefreshItemsSource_LoginAgent()
		{
			try
			{
				// Enumeration runs on a worker thread. A failure is swallowed and leaves whatever
				// items were added before it.
				LoginAgent.EnumerateItems(OnNewLoginAgentItem, m_SETTINGS.LoginAuthItems);
			}
			catch { }
		}
		/// <summary>
		/// Computes the sorted position by binary search, then inserts via Dispatcher.Invoke, which
		/// marshals from a worker thread and runs directly on the UI thread. A negative search
		/// result is the complement of the insertion point, e.g. -3 becomes index 2.
		/// </summary>
		private bool OnNewLoginAgentItem(IChCachedItem item, IList<IChLoginAuthItem> LoginAuthItems)
		{
			IChLoginAuthItem ITEM_new = new IChLoginAuthItem(item);
			int iInsIdx = SortHelper.BinarySearch(LoginAuthItems, ITEM_new, IChLoginAuthItem.Compare);
			if (iInsIdx < 0)
				iInsIdx = ~iInsIdx;
			Dispatcher.Invoke(() => LoginAuthItems.Insert(iInsIdx, ITEM_new));
			return true;
		}

		private async Task RefreshItemsSourceAsync_PrivateKeyFiles() // 반드시 UI 스레드에서만 호출해야 한다.
		{
			PrivKeyListBox.ItemsSource = null;
			// List<T> sends no notifications, so it is cleared and refilled while detached and
			// only then handed back to the list box.
			m_SETTINGS.PrivateKeyItems.Clear();
			await Task.Run(DoRefreshItemsSource_PrivateKeyFiles);
			PrivKeyListBox.ItemsSource = m_SETTINGS.PrivateKeyItems;
		}
		private void DoRefreshItemsSource_PrivateKeyFiles()
		{
			try
			{
				App.HomeFolderManager.GetFiles_SSHAuthKey(OnNewPrivateKeyFileName, m_SETTINGS.PrivateKeyItems);
			}
			catch { }
			// File entries are inserted before any trailing entries exist, so the binary search
			// sees only file names. With no files found, a non-selectable message is shown
			// instead; the separator and smart-card entry are then appended.
			if (m_SETTINGS.PrivateKeyItems.Count == 0)
				m_SETTINGS.PrivateKeyItems.Add(new IChPrivateKeyItem("No private keys found.", IChPrivateKeyItem.EnumItemType.TextMsg));
			m_SETTINGS.PrivateKeyItems.Add(new IChPrivateKeyItem(string.Empty, IChPrivateKeyItem.EnumItemType.Separator));
			m_SETTINGS.PrivateKeyItems.Add(new IChPrivateKeyItem("PIV Smart Card", IChPrivateKeyItem.EnumItemType.SmartCard));
		}
		private static bool OnNewPrivateKeyFileName(string strFileName, IList<IChPrivateKeyItem> PrivateKeyItems)
		{
			// The file name itself is the search key. A match inserts at the matching index,
			// otherwise at the complement of the negative result.
			int iInsIdx = SortHelper.BinarySearch(PrivateKeyItems, strFileName, IChPrivateKeyItem.Compare, 0, -1);
			PrivateKeyItems.Insert(((iInsIdx >= 0) ? iInsIdx : ~iInsIdx), new IChPrivateKeyItem(strFileName, IChPrivateKeyItem.EnumItemType.File));
			return true;
		}

		/// <summary>
		/// Refreshes the cached credentials first and then the key file list, under a single
		/// progress ring.
		/// </summary>
		private async void RefreshItemsSourceAfloat_ALL()
		{
			if (IsProgressRingVisible())
				return;
			ShowProgressRing(true);
			await RefreshItemsSourceAsync_LoginAgent();
			await RefreshItemsSourceAsync_PrivateKeyFiles();
			ShowProgressRing(false, MainListView);
		}
		
		protected override bool OnCommit_OK()
		{
			// Saves side-panel settings only if that panel was ever opened.
			m_SideSettingsPanelManager?.SaveSettingsIfChanged();
			return base.OnCommit_OK();
		}


		/// <summary>
		/// Copy and Delete need a selection and Refresh needs caching enabled. Any other command,
		/// or a null parameter, is allowed.
		/// </summary>
		private bool OnCommand_CanExecute(object parameter)
		{
			EnumCommonCommand? enCmd_OPT = (EnumCommonCommand?)parameter;
			if (enCmd_OPT != null)
			{
				switch (enCmd_OPT.Value)
				{
					case EnumCommonCommand.Copy:
					case EnumCommonCommand.Delete:
						return (MainListView.SelectedItems.Count > 0);
					case EnumCommonCommand.Refresh:
						return m_SETTINGS.CacheSSHLoginData;
				}
			}
			return true;
		}
		private void OnCommand_Executed(object parameter)
		{
			UIHelper.FocusWithin(MainListView);
			EnumCommonCommand? enCmd_OPT = (EnumCommonCommand?)parameter;
			if (enCmd_OPT != null)
			{
				// Each action is dispatched to the UI thread rather than run inline.
				switch (enCmd_OPT.Value)
				{
					case EnumCommonCommand.Copy:
						UIHelper.DispatchToUI(this, CopyPublicKeyToClipboard);
						break;
					case EnumCommonCommand.Delete:
						UIHelper.DispatchToUI(this, RemoveSelectedAfloat);
						break;
					case EnumCommonCommand.Refresh:
						UIHelper.DispatchToUI(this, RefreshItemsSourceAfloat_ALL);
						break;
					case EnumCommonCommand.Settings:
						UIHelper.DispatchToUI(this, ShowSettingsPanel);
						break;
				}
			}
		}

		/// <summary>
		/// Shortcuts go through the same relay command as the toolbar. Insert without Ctrl opens
		/// the add-key drop-down only when it is closed, Delete is handled regardless of modifiers,
		/// and other keys reach the base class.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Insert:
					if (Keyboard.Modifiers == ModifierKeys.Control)
					{
						e.Handled = true;
						m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Copy);
						return;
					}
					else
					{
						if (!AddPrivateKeyButton.IsOpen)
						{
							e.Handled = true;
							AddPrivateKeyButton.IsOpen = true;
							return;
						}
					}
					break;
				case Key.C:
					if (Keyboard.Modifiers == ModifierKeys.Control)
					{
						e.Handled = true;
						m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Copy);
						return;
					}
					break;
				case Key.Delete:
					e.Handled = true;
					m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Delete);
					return ;
				case Key.F5:
					e.Handled = true;
					m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Refresh);
					return;
			}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Creates the side panel on the first request, bound to the same settings object. It then
		/// shows or hides the panel to match the toolbar toggle's checked state.
		/// </summary>
		private void ShowSettingsPanel()
		{
			if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Settings) is RadToggleButton tglbtnSettings)
			{
				if (m_SideSettingsPanelManager == null)
				{
					m_SideSettingsPanelManager = new IChSideSettingsPanelManager((Grid)InlineDialogPane.Content, typeof(ChLoginAgentSettingsPanel), 380, 100)
					{
						DataContext = m_SETTINGS
					};
					m_SideSettingsPanelManager.PanelClosed += SideSettingsPanelManager_PanelClosed;
				}
				m_SideSettingsPanelManager.Show(tglbtnSettings.IsChecked.GetValueOrDefault());
			}
		}
		private void SideSettingsPanelManager_PanelClosed(object sender, EventArgs e)
		{
			// Unchecks the toggle so its state matches the closed panel, then returns focus to the
			// list.
			if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Settings) is RadToggleButton tglbtnSettings)
				tglbtnSettings.IsChecked = false;
			UIHelper.FocusWithin(MainListView);
		}

		/// <summary>
		/// Smart-card entries are cached under reserved file names that map back to a PIV key
		/// reference, so their key is read from the card. Other names resolve to "&lt;name&gt;.pub"
		/// in the keys folder. Errors are shown and yield an empty string. A found key gets CRLF
		/// appended, so several keys concatenate one per line.
		/// </summary>
		private async Task<string> GetPublicKeyAsync(string strAbsFolderPath_SSHAuthKeys, string strPrivateKeyFileName)
		{
			string strPublicKey = null;
			try
			{
				if (PivCard.KeyRefId_FromReservedFileName(strPrivateKeyFileName, out var btKeyRefId))
				{
					strPublicKey = await PivCard.OpenSSH_GetPublicKeyTextAsync(btKeyRefId);
				}
				else
				{
					string strPublicKeyPath = Path.Combine(strAbsFolderPath_SSHAuthKeys, strPrivateKeyFileName + ".pub");
					strPublicKey = IChPublicKeyFile.GetAsRawLine(strPublicKeyPath).Trim();
				}
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex);
			}
			return ((string.IsNullOrEmpty(strPublicKey) == false) ? (strPublicKey + "\r\n") : string.Empty);
		}
		private async void CopyPublicKeyToClipboard()
		{
			if (MainListView.SelectedItems.Count <= 0)
				return;
			string strAbsFolderPath_SSHAuthKeys = App.HomeFolderManager.DIRPATH_SSHAuthKeys;
			string strMsg = "No private keys are selected.";
			string strToClipboard = string.Empty;
			// The selection is copied because each await yields to the UI, where it can change
			// mid-loop. Entries without a file name are skipped.
			foreach (IChLoginAuthItem itemAuth in new ArrayList(MainListView.SelectedItems))
			{
				string strPrivateKeyFileName = itemAuth.SourceCachedItem.FileName;
				if (string.IsNullOrEmpty(strPrivateKeyFileName) == false)
				{
					string strPublicKey = await GetPublicKeyAsync(strAbsFolderPath_SSHAuthKeys, strPrivateKeyFileName);
					if (string.IsNullOrEmpty(strPublicKey) == false)
						strToClipboard += strPublicKey;
				}
			}
			// If nothing was gathered, the default message is shown and the clipboard is left
			// alone.
			if (string.IsNullOrEmpty(strToClipboard) == false)
			{
				SharedUtil.CopyTextToClipboard(strToClipboard);
				strMsg = "Successfully copied to the clipboard in OpenSSH file format.";
			}
			AppUIHelper.ShowTimedTextBar(LayoutRootGrid, strMsg);
		}
		private async void RemoveSelectedAfloat()
		{
			if (MainListView.SelectedItems.Count <= 0)
				return;
			if (await ChInlineMsgBox.ShowAsync(LayoutRootGrid, $"Are you sure you want to remove the selected {((MainListView.SelectedItems.Count > 1) ? "entries" : "entry")}?", null,
				MessageBoxImage.Warning, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
				return;
			// A snapshot is needed because removing from the bound collection also removes items
			// from SelectedItems during the loop.
			ArrayList DELETING_ITEMS = new ArrayList(MainListView.SelectedItems);
			foreach (IChLoginAuthItem authItem in DELETING_ITEMS)
			{
				LoginAgent.Delete(authItem.SourceCachedItem, false);
				m_SETTINGS.LoginAuthItems.Remove(authItem);
			}
			MainListView.Focus();
		}

		private void PrivKeyListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Closing the drop-down with a selection raises DropDownClosed, which loads that
			// entry.
			if (PrivKeyListBox.SelectedItem != null)
				AddPrivateKeyButton.IsOpen = false;
		}

		private void PrivKeyListBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					AddPrivateKeyButton.IsOpen = false;
					break;
				case Key.Escape:
					// Escape clears the selection first, so the close handler loads nothing.
					PrivKeyListBox.SelectedItem = null;
					AddPrivateKeyButton.IsOpen = false;
					break;
			}
		}
		private void AddPrivateKeyButton_DropDownOpened(object sender, RoutedEventArgs e)
		{
			PrivKeyListBox.Focus();
		}
		private void AddPrivateKeyButton_DropDownClosed(object sender, RoutedEventArgs e)
		{
			// The load is dispatched rather than run inside the close event. Clearing the
			// selection keeps a later close without a pick from loading the same entry again.
			object objSelectedItem = PrivKeyListBox.SelectedItem;
			if (objSelectedItem is IChPrivateKeyItem Item)
			{
				UIHelper.DispatchToUI(this, () => LoadPrivateKey(Item));
			}
			PrivKeyListBox.SelectedItem = null;
		}
		private void LoadPrivateKey(IChPrivateKeyItem item)
		{
			// Only File and SmartCard entries do anything; every other type is ignored.
			switch (item.ItemType)
			{
				case IChPrivateKeyItem.EnumItemType.File:
					AddPrivateKeyFileAfloat(item.DisplayName);
					break;
				case IChPrivateKeyItem.EnumItemType.SmartCard:
					PivCard_AddKeysAfloat();
					break;
			}
		}
		private async void AddPrivateKeyFileAfloat(string strPrivateKeyFileName)
		{
			ShowProgressRing(true);
			try
			{
				IChPrivateKeyFilePair keyPair = await IChPrivateKeyFilePair.LoadAsync(LayoutRootGrid, App.HomeFolderManager.DIRPATH_SSHAuthKeys, strPrivateKeyFileName);
				// A null pair means nothing was loaded and nothing is added. The entry is cached
				// only if the agent has no matching entry and accepts it; otherwise the new item's
				// data is cleared.
				if (keyPair != null)
				{
					IChCachedItem added = new IChCachedItem(keyPair.PublicKey.SSHKeyIdent, keyPair.PublicKey.GetAsBlob(), keyPair.PrivateKey, keyPair.PublicKey.Comment, strPrivateKeyFileName);
					if (LoginAgent.Query(IChLoginAgent.EnumQueryCommand.Find, added) == false && LoginAgent.Add(added, false))
					{
						OnNewLoginAgentItem(added, m_SETTINGS.LoginAuthItems);
					}
					else
						added.Clear();
				}
				ShowProgressRing(false, MainListView);
			}
			catch (Exception ex)
			{
				// On failure, the ring is hidden and the error is reported together with the file
				// name.
				ShowProgressRing(false);
				ShowMsgBoxAfloat_ERROR(ex, strPrivateKeyFileName);
			}
		}
		
		protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)
		{
			RootWindow.MinHeight = 300;
			SetWindowChromeButtons(false);
			base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
		}
		private void DoShow(FrameworkElement PositionRefControl)
		{
				ShowInWindow(PositionRefControl, InlineDialogPane, 680, 480);
				LoginAgent.CollectionChanged -= LoginAgent_CollectionChanged;
		}
		public static void Show(FrameworkElement PositionRefControl)
		{
			ChLoginAgentPane pane = new ChLoginAgentPane();
			pane.DoShow(PositionRefControl);
		}

		/// <summary>
		/// Probes the card-authentication slot and then the authentication slot. A null blob stops
		/// the whole procedure, while an empty blob means that slot has no key. A failed first add
		/// also stops before the second slot. The error is shown only when neither slot returned a
		/// key.
		/// </summary>
		private async void PivCard_AddKeysAfloat()
		{
			try
			{
				int iKeyCount = 0;
				byte btKeyRefId = PivCard.BT_KEYREFID_CARDAUTH;
				byte[] ARR_btPublicKeyBlob = await PivCardHelper.OpenSSH_GetPublicKeyBlobAsync(LayoutRootGrid, btKeyRefId);
				if (ARR_btPublicKeyBlob == null)
					return;
				if (ARR_btPublicKeyBlob.Length > 0)
				{
					iKeyCount++;
					if (await PivCard_AddKeyAsync(btKeyRefId, ARR_btPublicKeyBlob) == false)
						return;
				}

				btKeyRefId = PivCard.BT_KEYREFID_AUTH;
				ARR_btPublicKeyBlob = await PivCardHelper.OpenSSH_GetPublicKeyBlobAsync(LayoutRootGrid, btKeyRefId);
				if (ARR_btPublicKeyBlob == null)
					return;
				if (ARR_btPublicKeyBlob.Length > 0)
				{
					iKeyCount++;
					await PivCard_AddKeyAsync(btKeyRefId, ARR_btPublicKeyBlob);
				}
				if (iKeyCount <= 0)
					ShowMsgBoxAfloat_ERROR("No public keys were found. Please make sure private keys are properly imported or generated on your PIV smart card.");
			}
			catch (Exception ex)
			{
				ShowMsgBoxAfloat_ERROR(ex);
			}
		}
		/// <summary>
		/// Returns true when the key is already cached, so the caller goes on to the next slot.
		/// Before caching, it makes a test signature over the public key blob, passing
		/// PivCard_GetUserInputAsync for user input. The entry is stored under the slot's reserved
		/// file name, so GetPublicKeyAsync can later map it back to the card.
		/// </summary>
		private async Task<bool> PivCard_AddKeyAsync(byte btKeyRefId, byte[] ARR_btPublicKeyBlob)
		{
			IChPublicKeyFile PublicKeyFile = IChPublicKeyFile.Create(ARR_btPublicKeyBlob, PivCard.KeyRefId_ToPublicKeyComment(btKeyRefId));
			if (PublicKeyFile == null)
				return false;
			IChCachedItem KEY_CACHE = new IChCachedItem(PublicKeyFile.SSHKeyIdent, ARR_btPublicKeyBlob, null, null, null);
			if (LoginAgent.Query(IChLoginAgent.EnumQueryCommand.Find, KEY_CACHE))
				return true;

			IChPrivateKeyFile_PivCard PrivateKeyFile_PivCard = new IChPrivateKeyFile_PivCard(btKeyRefId, PublicKeyFile, PivCard_GetUserInputAsync);
			byte[] ARR_btSignature_TEMP = await PrivateKeyFile_PivCard.SignDataAsync(UIHelper.GetParentWindow(this), ARR_btPublicKeyBlob, 0, ARR_btPublicKeyBlob.Length, null);
			if (ARR_btSignature_TEMP == null)
				return false; // 서명 실패
			KEY_CACHE = new IChCachedItem(PublicKeyFile.SSHKeyIdent, ARR_btPublicKeyBlob, PrivateKeyFile_PivCard, PublicKeyFile.Comment, PivCard.KeyRefId_ToReservedFileName(btKeyRefId));
			if (LoginAgent.Add(KEY_CACHE, false))
			{
				OnNewLoginAgentItem(KEY_CACHE, m_SETTINGS.LoginAuthItems);
			}
			return true;
		}
		/// <summary>
		/// Only PIN prompt arguments produce input; any other argument yields null. Focus is
		/// dispatched back to the pane afterwards.
		/// </summary>
		private async Task<string> PivCard_GetUserInputAsync(object objArgs)
		{
			string strPin_OPT = null;
			if (objArgs is PivCard.IChPinPromptArgs PinPromptArgs)
			{
				strPin_OPT = await PivCardHelper.GetPinOrWaitAsync(LayoutRootGrid, PinPromptArgs);
			}
			UIHelper.DispatchToUI(this, () => Focus());
			return strPin_OPT;
		}
	}
}
