using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using static ValvoVia.Controls.ChCommitButtonsBar;

namespace ValvoVia.Controls
{
	// A pane that can be cancelled from outside (the main window closes the dialogs over a pane).
	public interface IIChDialogPane
	{
		void Cancel();
	}

	//#####################################################################################################################
	/// <summary>
	/// Base of the dialogs: shown inline over a layout grid (DoShowAsync) or in a modal window (ShowInWindow). Its commit
	/// buttons (and Enter/Esc in its ChInlineDialogPane) call OnCommit_OK/OnCommit_CANCEL; a true return closes it.
	/// </summary>
	//#####################################################################################################################
	public class ChDialogUserControl : UserControl, IIChDialogPane, IIChCommitButtonsHandler
	{
		#region Member variables
		private RadWindow m_RootWindow;
		private Grid m_GRID_InlineHost;
		private TaskCompletionSource<EnumCommit> m_TCS_InlineResult;
		#endregion

		public ChDialogUserControl()
		{
			Loaded += ChDialogUserControl_Loaded;
		}

		#region Properties
		// How the dialog was closed (Cancel until a commit closes it).
		public EnumCommit Result { get; private set; } = EnumCommit.Cancel;

		// Delay (ms) between Loaded and OneTimeFocusOnLoaded.
		public int LoadedActionDelay { get; set; } = 100;

		// The dialog's own inline dialog pane (its content, or a child of its root panel).
		private ChInlineDialogPane DialogPane => Content as ChInlineDialogPane ?? (Content as Panel)?.Children.OfType<ChInlineDialogPane>().FirstOrDefault();

		// The grid inside the dialog pane's frame, where message boxes and progress rings go.
		protected Grid ContentRootGrid => DialogPane?.LayoutRootGrid;

		private Grid MsgBoxRootGrid => ContentRootGrid ?? Content as Grid ?? m_GRID_InlineHost;
		#endregion

		#region Overridables
		// Return true to close the dialog with its OK (Yes, Retry) commit.
		protected virtual bool OnCommit_OK() => true;

		// Return true to close the dialog with its Cancel (No) commit.
		protected virtual bool OnCommit_CANCEL() => true;

		protected virtual void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl) { }

		protected virtual void OnWindowContentLoaded(RadWindow RootWindow, ChDialogUserControl DlgUserCtrl) { }

		protected virtual void OnWindowClosed(RadWindow RootWindow) { }

		// Called once each time the dialog is loaded (after LoadedActionDelay): focuses its first control.
		protected virtual void OneTimeFocusOnLoaded()
		{
			UIHelper.FindNextControlToFocus(this, null, false)?.Focus();
		}

		// Called when the inline dialog has left its host grid.
		protected virtual void OnPaneRemoved() { }
		#endregion

		#region Commit
		public void HandleCommitButtonClick(EnumCommit enCommit)
		{
			bool bClose = IsOkCommit(enCommit) ? OnCommit_OK() : OnCommit_CANCEL();
			if (bClose)
				Close(enCommit);
		}

		private static bool IsOkCommit(EnumCommit enCommit) => enCommit == EnumCommit.Ok || enCommit == EnumCommit.Yes || enCommit == EnumCommit.Retry;

		// Commits as the Enter key would with the dialog pane's buttons; bCheckIfOkEnabled respects a disabled OK button.
		protected void KeyToCommitButtonClick_ENTER(bool bCheckIfOkEnabled)
		{
			ChInlineDialogPane Pane = DialogPane;
			EnumCommit? enCommit = KeyToCommit_ENTER(Pane?.CommitButtons ?? EnumCommitButtonSet.None);
			if (enCommit == null || (bCheckIfOkEnabled && Pane != null && !Pane.IsOkButtonEnabled))
				return;
			HandleCommitButtonClick(enCommit.Value);
		}

		public void Cancel() => HandleCommitButtonClick(EnumCommit.Cancel);

		// Closes the dialog (inline or window) with the given result, without asking OnCommit_XXX.
		public void Close(EnumCommit enCommit)
		{
			Result = enCommit;
			if (m_RootWindow != null)
			{
				RadWindow RootWindow = m_RootWindow;
				RootWindow.Close();
				if (RootWindow.IsVisible)
					Result = EnumCommit.Cancel;         // the window refused to close
				return;
			}

			if (m_GRID_InlineHost != null)
			{
				m_GRID_InlineHost.Children.Remove(this);
				m_GRID_InlineHost = null;
				OnPaneRemoved();
				m_TCS_InlineResult?.TrySetResult(enCommit);
			}
		}

		// Closes the dialog: cancelled or not, through OnCommit_XXX when bCallCommitHandler.
		public void CloseDialog(bool bCancel, bool bCallCommitHandler)
		{
			EnumCommit enCommit = bCancel ? EnumCommit.Cancel : EnumCommit.Ok;
			if (bCallCommitHandler)
				HandleCommitButtonClick(enCommit);
			else
				Close(enCommit);
		}

		// Asks before closing a modified dialog: Save (OK commit), Discard (Cancel commit) or stay; OnConfirmResult
		// returns true when the dialog may close.
		protected Task ConfirmCloseAsync(string strMsg, bool bNeedToConfirm, Func<EnumCommit, bool> OnConfirmResult)
			=> ConfirmCloseAsync(MsgBoxRootGrid, strMsg, bNeedToConfirm, OnConfirmResult);

		protected async Task ConfirmCloseAsync(Grid LayoutRootGrid, string strMsg, bool bNeedToConfirm, Func<EnumCommit, bool> OnConfirmResult)
		{
			EnumCommit enCommit = EnumCommit.Cancel;
			if (bNeedToConfirm)
			{
				if (ChInlineMsgBox.IsShown(LayoutRootGrid))
					return;
				MessageBoxResult enResult = await ChInlineMsgBox.ShowAsync(LayoutRootGrid, strMsg, null, MessageBoxImage.Warning, MessageBoxButton.YesNoCancel,
					MsgBox => MsgBox.SetButtonText("Save", "Discard", "Cancel"));
				if (enResult == MessageBoxResult.Cancel)
					return;
				enCommit = (enResult == MessageBoxResult.Yes) ? EnumCommit.Ok : EnumCommit.Cancel;
			}

			if (OnConfirmResult(enCommit))
				Close(enCommit);
		}
		#endregion

		#region Showing
		// Shows the dialog over the grid until it is closed.
		public Task<EnumCommit> DoShowAsync(Grid LayoutRootGrid)
		{
			Result = EnumCommit.Cancel;
			m_TCS_InlineResult = new TaskCompletionSource<EnumCommit>();
			m_GRID_InlineHost = LayoutRootGrid;

			Grid.SetRowSpan(this, Math.Max(1, LayoutRootGrid.RowDefinitions.Count));
			Grid.SetColumnSpan(this, Math.Max(1, LayoutRootGrid.ColumnDefinitions.Count));
			Panel.SetZIndex(this, int.MaxValue);
			LayoutRootGrid.Children.Add(this);

			return m_TCS_InlineResult.Task;
		}

		// Shows the dialog over the grid without waiting for it to close.
		public void Show(Grid LayoutRootGrid) => _ = DoShowAsync(LayoutRootGrid);

		// Shows the dialog in a modal window titled with the pane's header; true when closed with an OK commit.
		public bool? ShowInWindow(FrameworkElement PositionRefControl, ChInlineDialogPane InlineDialogPane, double dWidth, double dHeight)
		{
			return ShowInWindow(PositionRefControl, InlineDialogPane.Header, InlineDialogPane.PopupWindowStyle, dWidth, dHeight);
		}

		public bool? ShowInWindow(FrameworkElement PositionRefControl, string strTitle, Style WindowStyle, double dWidth, double dHeight)
		{
			RadWindow RootWindow = new RadWindow { Header = strTitle ?? string.Empty, Width = dWidth, Height = dHeight };
			if (WindowStyle != null)
				RootWindow.Style = WindowStyle;

			Window winOwner = PositionRefControl?.GetParentWindow() ?? Application.Current?.MainWindow;
			if (winOwner != null && winOwner.IsLoaded)
			{
				RootWindow.Owner = winOwner;
				RootWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
				RootWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

			Result = EnumCommit.Cancel;
			m_RootWindow = RootWindow;
			OnBeforeShowingWindow(RootWindow, PositionRefControl);

			RootWindow.Content = this;
			RootWindow.Loaded += (sender, e) => OnWindowContentLoaded(RootWindow, this);
			RootWindow.Closed += (sender, e) =>
			{
				m_RootWindow = null;
				OnWindowClosed(RootWindow);
				RootWindow.Content = null;
			};
			RootWindow.ShowDialog();

			return IsOkCommit(Result);
		}

		// Shows or hides the window's minimize, maximize and close buttons (call from OnBeforeShowingWindow).
		protected void SetWindowChromeButtons(bool OPT_ShowCancelButton, bool OPT_ShowExpandButton = true, bool OPT_ShowCloseButton = true)
		{
			if (m_RootWindow == null)
				return;
			m_RootWindow.HideMinimizeButton = !OPT_ShowCancelButton;
			m_RootWindow.HideMaximizeButton = !OPT_ShowExpandButton;
			m_RootWindow.CanClose = OPT_ShowCloseButton;
		}

		private async void ChDialogUserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (LoadedActionDelay > 0)
				await Task.Delay(LoadedActionDelay);
			if (IsLoaded)
				OneTimeFocusOnLoaded();
		}
		#endregion

		#region Progress ring and message boxes
		protected void ShowProgressRing(bool bShow, UIElement RestoreFocusToCtrl = null)
		{
			if (MsgBoxRootGrid is Grid LayoutRootGrid)
				UIHelper.ShowProgressRing(LayoutRootGrid, bShow, RestoreFocusToCtrl);
		}

		protected bool IsProgressRingVisible() => MsgBoxRootGrid is Grid LayoutRootGrid && UIHelper.IsProgressRingVisible(LayoutRootGrid);

		protected void ShowMsgBoxAfloat(string strMsg, string strTitle, MessageBoxImage enIcon, MessageBoxButton enButtons = MessageBoxButton.OK, FrameworkElement ctrlFocus = null)
		{
			ChInlineMsgBox.ShowAfloat(MsgBoxRootGrid, strMsg, strTitle, enIcon, enButtons, ctrlFocus == null ? null : () => ctrlFocus.Focus());
		}

		protected void ShowMsgBoxAfloat_ERROR(string strMsg, string strTitle = null)
		{
			ChInlineMsgBox.ShowAfloat_ERROR(MsgBoxRootGrid, strMsg, strTitle);
		}

		protected void ShowMsgBoxAfloat_ERROR(Exception exError, string strTitle = null)
		{
			ChInlineMsgBox.ShowAfloat_ERROR(MsgBoxRootGrid, exError, strTitle);
		}

		protected void ShowMsgBoxAfloat_ERROR(Exception exError, FrameworkElement ctrlFocus, string strTitle = null)
		{
			ChInlineMsgBox.ShowAfloat_ERROR(MsgBoxRootGrid, exError, strTitle, ctrlFocus);
		}
		#endregion
	}
}
