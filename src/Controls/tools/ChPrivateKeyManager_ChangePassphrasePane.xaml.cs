/*
 * Runs a dialog pane that re-encrypts a stored private key file under a new passphrase.
 * ChangeAsync records the target item, resets the fields and the master-key state, and then waits
 * for the dialog to close. A nested settings object is the DataContext. Its relay command sends
 * Passphrase and Copy commands back to this pane. On commit, OnCommit_OK starts DoChangeAfloat
 * while a target is pending and keeps the dialog open. After a successful change, that method
 * clears the target and commits again so the base commit can close the dialog. Auto-filling the
 * current passphrase is deferred to the one-time focus step after load, which m_bAutoFillOnLoaded
 * controls.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Util;
using Telerik.Windows.Controls;


namespace Drabedex.Controls
{
	/// <summary>
	/// Interaction logic for ChPrivateKeyManager_ChangePassphrasePane.xaml
	/// </summary>
	public partial class ChPrivateKeyManager_ChangePassphrasePane : ChDialogUserControl
	{
		/// <summary>
		/// Binding source for the pane's XAML. CopyToClipboardButtonVisibility is computed from
		/// both flags, so any change to either flag raises its notification.
		/// </summary>
		private class IChSettings : IChNotifyPropertyChanged
		{
			private bool																										m_bIsPassphraseMasterKeyUsed	= false;
			private bool																										m_bHasAutoGeneratePassphrase	= false;
			private IChRelayCommand																								m_RelayCommand					= null;

			public bool																											IsPassphraseMasterKeyUsed						// XAML Binding source property
			{
				get { return (this.m_bIsPassphraseMasterKeyUsed); }
				set
				{
					// The dependent updates run only when SetValue returns true for this
					// assignment.
					if (this.SetValue(ref m_bIsPassphraseMasterKeyUsed, value, "IsPassphraseMasterKeyUsed") == true)
					{
						if (this.m_bIsPassphraseMasterKeyUsed == false)
							this.m_bHasAutoGeneratePassphrase			= false;
						this.NotifyPropertyChanged("CopyToClipboardButtonVisibility");
					}
				}
			}

			public bool																											HasAutoGeneratePassphrase						// XAML Binding source property
			{
				get { return (this.m_bHasAutoGeneratePassphrase); }
				set
				{
					if (this.SetValue(ref m_bHasAutoGeneratePassphrase, value, "HasAutoGeneratePassphrase") == true)
						this.NotifyPropertyChanged("CopyToClipboardButtonVisibility");
				}
			}

			public Visibility																									CopyToClipboardButtonVisibility					// XAML Binding source property
			{
				get
				{
					// Visible only when both flags are true. For example, master key used but no
					// passphrase generated yet gives Collapsed.
					if ((this.m_bIsPassphraseMasterKeyUsed == false) || (this.m_bHasAutoGeneratePassphrase == false))
						return (Visibility.Collapsed);
					return (Visibility.Visible);
				}
			}

			public IChRelayCommand																								RelayCommand					// XAML Binding source property
			{
				get { return (this.m_RelayCommand); }
			}

			public IChSettings(Action<object> ExecuteFunc, Predicate<object> CanExecuteFunc)
			{
				// The delegates belong to the owning pane, so the command's CanExecute reads the
				// pane's controls.
				this.m_RelayCommand										= new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
			}
		}


		private IChSettings																										m_SETTINGS						= null;
		/// <summary>
		/// Non-null while a change is pending. OnCommit_OK uses it to choose between running the
		/// change and doing the base commit.
		/// </summary>
		private ChPrivateKeyManagerPane.IChPrivateKeyItem																		m_ChangeTargetItem				= null;
		private bool																											m_bAutoFillOnLoaded				= false;		// delay auto-fill to when current passphrase box is loaded


		public ChPrivateKeyManager_ChangePassphrasePane()
		{
			this.InitializeComponent();
			// Both passphrase boxes feed OnPasswordChanged so the command's CanExecute state
			// follows every edit.
			this.CurrentPassphraseBox.PassphraseChanged				+= this.OnPasswordChanged;
			this.NewPasswordBox.PasswordChanged						+= this.OnPasswordChanged;
			this.m_SETTINGS											= new IChSettings(this.OnCommand_Executed, this.OnCommand_CanExecute);
			this.DataContext										= this.m_SETTINGS;												// this pane's XAML
			this.LoadedActionDelay									= 0;
		}

		private void CurrentPassphraseBox_AutoGeneratePassphraseClick(object sender, EventArgs e)
		{
			this.DoAutoFillCurrentPassphraseAfloat(true);
		}


		#region Passphrase processing

		/// <summary>
		/// Consumes the auto-fill flag, so auto-fill is attempted at most once per ChangeAsync
		/// call. With the flag false, this only sets focus.
		/// </summary>
		protected override void OneTimeFocusOnLoaded()
		{
			this.DoAutoFillCurrentPassphraseAfloat(this.m_bAutoFillOnLoaded);
			this.m_bAutoFillOnLoaded								= false;
		}

		/// <summary>
		/// A non-cancellation error shows a message box and returns, leaving focus to that box. A
		/// cancellation falls through and only focuses the current passphrase box. After a 100 ms
		/// delay, focus goes to the new passphrase box if auto-fill succeeded.
		/// </summary>
		private async void DoAutoFillCurrentPassphraseAfloat(bool bTryAutoFill)
		{
			bool bGotCurrentPassphrase								= false;
			try
			{
				if ((bTryAutoFill == true) && (this.m_ChangeTargetItem != null))
					bGotCurrentPassphrase							= await this.CurrentPassphraseBox.AutoFillAsync(this.LayoutRootGrid, this.m_ChangeTargetItem.GetPublicKeyBlob(), false);
			}
			catch (Exception ex)																										// non-cancellation exception
			{
				if (ex is OperationCanceledException == false)
				{
					this.ShowMsgBoxAfloat_ERROR(ex, this.CurrentPassphraseBox, null);
					return;
				}
			}

			await Task.Delay(100);
			if (bGotCurrentPassphrase == true)																							// got current passphrase
			{
				this.NewPasswordBox.SelectAll();
				this.NewPasswordBox.Focus();
			}
			else
			{
				this.CurrentPassphraseBox.SelectAll();
				this.CurrentPassphraseBox.Focus();
			}
		}

		private void OnPasswordChanged(object sender, RoutedEventArgs e)											// RelayCommand NotifyCanExecuteChanged
		{
			// The confirm box is enabled only while the new passphrase has text. When it is
			// disabled it is cleared, so it never keeps stale text.
			if (sender == this.NewPasswordBox)
			{
				this.ConfirmPasswordBox.IsEnabled					= (string.IsNullOrEmpty(this.NewPasswordBox.Password) == false);
				if (this.ConfirmPasswordBox.IsEnabled == false)
					this.ConfirmPasswordBox.Password				= string.Empty;
			}
			this.m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
		}

		#endregion Passphrase processing


		#region Key handlers

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter is left alone while an inline message box is shown over the layout root.
				if (ChInlineMsgBox.IsShown(this.LayoutRootGrid) == true)
					return;
				this.Focus();																										// remove stupid button keyboard focus
				e.Handled											= true;																// IMPORTANT! To avoid Enter error in ShowMsgBoxAfloat_ERROR
				this.KeyToCommitButtonClick_ENTER(true);
				return;
			}
			base.OnKeyDown(e);
		}
		#endregion Key handlers


		#region Command execution

		private bool OnCommand_CanExecute(object parameter)
		{
			// Copy is enabled only with master-key use on and a non-empty new passphrase.
			// Passphrase, other values and non-enum parameters always return true.
			EnumCommonCommand? enumCommand							= parameter as EnumCommonCommand?;
			if (enumCommand != null)
			{
				switch (enumCommand.Value)
				{
					case EnumCommonCommand.Passphrase:			break;
					case EnumCommonCommand.Copy:				return (this.m_SETTINGS.IsPassphraseMasterKeyUsed && (this.NewPasswordBox.Password.Length > 0));
				}
			}

			return (true);
		}

		private void OnCommand_Executed(object parameter)
		{
			EnumCommonCommand? enumCommand							= parameter as EnumCommonCommand?;
			if (enumCommand != null)
			{
				switch (enumCommand.Value)
				{
					case EnumCommonCommand.Passphrase:			UIHelper.DispatchToUI(this, this.AutoGenerateNewPassphraseAfloat); break;		// if exception is not handled, may insert some Debug breakpoint to see what Telerik controls threw exception
					case EnumCommonCommand.Copy:				UIHelper.DispatchToUI(this, this.CopyNewPassphraseToClipboard); break;			// if exception is not handled, may insert some Debug breakpoint to see what Telerik controls threw exception
					default:									break;
				}
			}
		}

		/// <summary>
		/// An empty new passphrase is not copied.
		/// </summary>
		private void CopyNewPassphraseToClipboard()
		{
			string strPassphrase									= this.NewPasswordBox.Password;
			if (string.IsNullOrEmpty(strPassphrase) == false)
				ValvoVia.SharedUtil.CopyTextToClipboard(strPassphrase);
		}

		/// <summary>
		/// The public key blob passed in acts as the salt. Any failure, including cancellation,
		/// returns an empty string, which the caller treats as the master key being unavailable.
		/// The prompt is hosted on ContentRootGrid when it is non-null, otherwise on
		/// LayoutRootGrid.
		/// </summary>
		private async Task<string> DoAutoGeneratePassphraseAsync(byte[] ARR_btAutoPassphraseSalt)
		{
			string strPassphrase;
			try
			{
				strPassphrase										= await this.CurrentPassphraseBox.AutoGeneratePassphraseAsync(this.ContentRootGrid ?? this.LayoutRootGrid, ARR_btAutoPassphraseSalt, true);
			}
			catch (Exception ex)																										// non-cancellation exception
			{
				if (ex is OperationCanceledException == false)
					this.ShowMsgBoxAfloat_ERROR(ex, this.NewPasswordBox, null);
				strPassphrase										= string.Empty;
			}
			return (strPassphrase);
		}

		/// <summary>
		/// Acts as a toggle on the IsPassphraseMasterKeyUsed flag. When the flag is on, a generated
		/// passphrase fills both boxes. When it is off, both boxes are cleared. The final
		/// notification refreshes the Copy command state.
		/// </summary>
		private async void AutoGenerateNewPassphraseAfloat()
		{
			if (this.m_ChangeTargetItem == null)
				return;
			if (this.m_SETTINGS.IsPassphraseMasterKeyUsed == true)																		// auto-generate is forced
			{
				string strPassphrase								= await this.DoAutoGeneratePassphraseAsync(this.m_ChangeTargetItem.GetPublicKeyBlob());
				if (string.IsNullOrEmpty(strPassphrase) == false)
				{
					this.NewPasswordBox.Password					= strPassphrase;
					this.NewPasswordBox.CaretIndex					= strPassphrase.Length;
					this.NewPasswordBox.SelectAll();
					// The confirm box gets the same value so the match check in DoChangeAsync
					// passes.
					this.ConfirmPasswordBox.Password				= strPassphrase;
					this.ConfirmPasswordBox.CaretIndex				= strPassphrase.Length;
					this.ConfirmPasswordBox.SelectAll();
					this.m_SETTINGS.HasAutoGeneratePassphrase		= true;
				}
				else																												// passphrase master key is not available now
				{
					// Clearing this flag also clears HasAutoGeneratePassphrase through its setter.
					this.m_SETTINGS.IsPassphraseMasterKeyUsed		= false;
					this.NewPasswordBox.SelectAll();
				}
				UIHelper.DispatchToUI(this, () => { this.NewPasswordBox.Focus(); });
			}
			else																														// don't use passphrase master key, which normally has been requested to do by user clicking Change Passphrase button again, more security
			{
				this.NewPasswordBox.Password						= string.Empty;
				this.ConfirmPasswordBox.Password					= string.Empty;
			}
			this.m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
		}

		#endregion Command execution


		#region Central commit routine

		/// <summary>
		/// After the user closes the error box, the passphrase text is selected for re-entry and
		/// focus is moved on a later UI dispatch.
		/// </summary>
		private async void ShowMsgBoxAfloat_ERROR(string strMsg, FrameworkElement ctrlFocus)
		{
			await ChInlineMsgBox.ShowAsync(this.LayoutRootGrid, strMsg, null, MessageBoxImage.Error, MessageBoxButton.OK, null);
			if (ctrlFocus == this.CurrentPassphraseBox)
				this.CurrentPassphraseBox.SelectAll();
			else if (ctrlFocus == this.NewPasswordBox)
				this.NewPasswordBox.SelectAll();
			UIHelper.DispatchToUI(this, () => { ctrlFocus.Focus(); } );															// if exception is not handled, may insert some Debug breakpoint to see what Telerik controls threw exception
		}

		/// <summary>
		/// Returns false on a mismatch, on an exception, or when the key cannot be loaded with the
		/// current passphrase. The finally block hides the progress ring on every exit, including
		/// the early mismatch return.
		/// </summary>
		private async Task<bool> DoChangeAsync(Grid gridLayoutRoot, ChPrivateKeyManagerPane.IChPrivateKeyItem TargetItem)
		{
			try
			{
				// Check new passphrase
				string strNewPassphrase								= this.NewPasswordBox.Password;
				if (strNewPassphrase != this.ConfirmPasswordBox.Password)
				{
					this.ShowMsgBoxAfloat_ERROR("Passphrases do not match.", this.NewPasswordBox);
					return (false);
				}

				// Do change
				this.ShowProgressRing(true);
				string strCurrentPassphrase							= this.CurrentPassphraseBox.Passphrase;
				string strAbsFilePath								= Path.Combine(App.HomeFolderManager.DIRPATH_SSHAuthKeys, TargetItem.FileName);
				// A null result means loading failed, which leads to the wrong-passphrase message
				// below.
				var ItemData										= await IChPrivateKeyFile.LoadAsync(strAbsFilePath, strCurrentPassphrase);
				if (ItemData != null)
				{
					// When the new passphrase equals the current one, nothing is written, but the
					// change still counts as a success.
					if (strCurrentPassphrase != strNewPassphrase)
					{
						ItemData.SaveToFile_PRIVATE(strAbsFilePath, strNewPassphrase, false);
						// The master key is passed only when master-key use is on, otherwise null.
						ChPassphraseMasterKey.UpdateLinkedPublicKeyFile(strAbsFilePath, this.m_SETTINGS.IsPassphraseMasterKeyUsed ? this.CurrentPassphraseBox.MasterKey : null);
					}
					return (true);
				}
			}
			catch (Exception ex)
			{
				this.ShowMsgBoxAfloat_ERROR(ex, this.CurrentPassphraseBox, null);
				return (false);
			}
			finally
			{
				this.ShowProgressRing(false);
			}

			this.ShowMsgBoxAfloat_ERROR("Loading the selected private key failed. Please make sure you have entered its passphrase correctly.", this.CurrentPassphraseBox);
			return (false);
		}

		private async void DoChangeAfloat()
		{
			// Clearing the target before committing again makes OnCommit_OK fall through to the
			// base commit.
			ArgumentNullException.ThrowIfNull(this.m_ChangeTargetItem, nameof(this.m_ChangeTargetItem));

			bool bResult											= await this.DoChangeAsync(this.LayoutRootGrid, this.m_ChangeTargetItem);
			if (bResult == true)
			{
				this.m_ChangeTargetItem								= null;
				this.KeyToCommitButtonClick_ENTER(true);
			}
		}

		/// <summary>
		/// Returns false while a change is pending so the dialog stays open during the asynchronous
		/// change.
		/// </summary>
		protected override bool OnCommit_OK()																						// implement this virtual function, which is called in ChDialogUserControl.ChBaseControl_KeyDown()
		{
			if (this.m_ChangeTargetItem != null)
			{
				this.DoChangeAfloat();
				return (false);
			}
			else
				return (base.OnCommit_OK());
		}
			
		#endregion Central commit routine


		#region IChDialog interface

		/// <summary>
		/// Returns true only when the dialog closes with Ok. Each call resets the pane, so one
		/// instance can be reused for several keys.
		/// </summary>
		public async Task<bool> ChangeAsync(Grid gridLayoutRoot, ChPrivateKeyManagerPane.IChPrivateKeyItem TargetItem)
		{
			this.m_ChangeTargetItem									= TargetItem;

			this.InlineDialogPane.Header							= TargetItem.FileName;
			this.CurrentPassphraseBox.Passphrase					= string.Empty;
			if (this.m_SETTINGS.IsPassphraseMasterKeyUsed == true)
			{
				this.m_SETTINGS.IsPassphraseMasterKeyUsed			= false;
				this.NewPasswordBox.Password						= string.Empty;
				this.ConfirmPasswordBox.Password					= string.Empty;
			}
			this.m_bAutoFillOnLoaded								= false;																// should be reset to false in OneTimeFocusOnLoaded()
			this.CurrentPassphraseBox.InitStates(TargetItem.FileName, out bool? nbAutoFill);
			// The handler is removed before it may be added again, so repeated calls never attach
			// it twice.
			this.CurrentPassphraseBox.AutoGeneratePassphraseClick	-= this.CurrentPassphraseBox_AutoGeneratePassphraseClick;
			if (this.CurrentPassphraseBox.CanUserInvokeMasterKey == true)
			{
				this.CurrentPassphraseBox.AutoGeneratePassphraseClick += this.CurrentPassphraseBox_AutoGeneratePassphraseClick;
				// Auto-fill is armed only when the user can invoke the master key and InitStates
				// reported exactly true. Null or false leaves it off.
				this.m_bAutoFillOnLoaded							= (nbAutoFill == true);													// tricky logic
			}
			// When the pane is already loaded, the focus and auto-fill step is dispatched here
			// instead of waiting for a load.
			if (this.IsLoaded == true)																									// not show immediately
				UIHelper.DispatchToUI(this, this.OneTimeFocusOnLoaded);

			ChCommitButtonsBar.EnumCommit enumCommit				= await this.DoShowAsync(gridLayoutRoot);
			return (enumCommit == ChCommitButtonsBar.EnumCommit.Ok);
		}

		#endregion IChDialog interface
	}
}
