/*
 * Builds a message box from an icon glyph, a wrapping text block and a ChInlineDialogPane whose
 * commit button set follows the MessageBoxButton value. ShowAsync puts it above everything else in
 * a grid and returns a task. HandleCommitButtonClick maps the pressed commit to a
 * MessageBoxResult, removes the box, completes that task and closes the box's window if it has
 * one. ShowAfloat runs a callback when the task ends without the caller awaiting it. ShowInWindow
 * hosts the box in a modal RadWindow and falls back to a default result when the window closes
 * unanswered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using static ValvoVia.Controls.ChCommitButtonsBar;

namespace ValvoVia.Controls
{
	//#####################################################################################################################
	/// <summary>
	/// A message box shown over a layout grid (or in a window of its own): an icon, the text and the commit buttons of a
	/// ChInlineDialogPane; Enter and Esc answer it as its buttons do.
	/// </summary>
	//#####################################################################################################################
	public class ChInlineMsgBox : ContentControl, IIChCommitButtonsHandler
	{
		/// <summary>
		/// Shared by every box shown over a grid: a translucent black laid under the pane so the
		/// layout below shows dimmed (see ShowAsync).
		/// </summary>
		private static readonly Brush OverlayBrush = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0));

		#region Member variables
		private readonly ChInlineDialogPane m_CTRL_DialogPane;
		/// <summary>
		/// Kept for answering and relabelling: with OK alone a cancel answers OK, and with YesNo
		/// the No text belongs on the cancel button.
		/// </summary>
		private readonly MessageBoxButton m_enButtons;
		/// <summary>
		/// Completed at most once; TrySetResult ignores any later answer.
		/// </summary>
		private readonly TaskCompletionSource<MessageBoxResult> m_TCS_Result = new TaskCompletionSource<MessageBoxResult>();
		/// <summary>
		/// Set only by ShowInWindow; stays null for a box shown over a grid.
		/// </summary>
		private RadWindow m_RootWindow;
		#endregion

		private ChInlineMsgBox(string strMsg, string strTitle, MessageBoxImage enIcon, MessageBoxButton enButtons)
		{
			m_enButtons = enButtons;

			StackPanel MsgPanel = new StackPanel { Orientation = Orientation.Horizontal };
			// MessageBoxImage aliases such as Hand and Stop share Error's value, so only None (or
			// an undefined value) gets a null glyph and no icon.
			string strIconGlyph = GetIconGlyph(enIcon);
			if (strIconGlyph != null)
			{
				MsgPanel.Children.Add(new TextBlock
				{
					Text = strIconGlyph,
					FontFamily = new FontFamily("Segoe MDL2 Assets"),
					FontSize = 24,
					Margin = new Thickness(0, 0, 12, 0),
					VerticalAlignment = VerticalAlignment.Top,
					Foreground = (enIcon == MessageBoxImage.Error) ? Brushes.IndianRed : (enIcon == MessageBoxImage.Warning ? Brushes.Goldenrod : null),
				});
			}
			// MaxWidth makes long messages wrap; a null message shows as empty text.
			MsgPanel.Children.Add(new TextBlock { Text = strMsg ?? string.Empty, TextWrapping = TextWrapping.Wrap, MaxWidth = 480, VerticalAlignment = VerticalAlignment.Center });

			m_CTRL_DialogPane = new ChInlineDialogPane
			{
				Header = strTitle,
				Content = MsgPanel,
				ContentMaxWidth = 560,
				VerticalContentAlignment = VerticalAlignment.Center,
			};
			// Any value not listed, OK included, gets the single OK button.
			switch (enButtons)
			{
				case MessageBoxButton.OKCancel: m_CTRL_DialogPane.CommitButtons = EnumCommitButtonSet.OkCancel; break;
				case MessageBoxButton.YesNoCancel: m_CTRL_DialogPane.CommitButtons = EnumCommitButtonSet.YesNoCancel; break;
				case MessageBoxButton.YesNo:
					m_CTRL_DialogPane.CommitButtons = EnumCommitButtonSet.YesNo;
					m_CTRL_DialogPane.CancelButtonContent = "No";       // the bar's second button answers No here
					break;
				default: m_CTRL_DialogPane.CommitButtons = EnumCommitButtonSet.Ok; break;
			}
			Content = m_CTRL_DialogPane;
		}

		private static string GetIconGlyph(MessageBoxImage enIcon)
		{
			switch (enIcon)
			{
				case MessageBoxImage.Error: return "\uE783";
				case MessageBoxImage.Warning: return "\uE7BA";
				case MessageBoxImage.Question: return "\uE9CE";
				case MessageBoxImage.Information: return "\uE946";
				default: return null;
			}
		}

		// Changes the buttons' texts (null keeps one): the OK/Yes button, the No button and the Cancel button.
		public void SetButtonText(string strOkText, string strNoText, string strCancelText)
		{
			// Each null argument leaves its button's text as it is.
			if (strOkText != null)
				m_CTRL_DialogPane.OkButtonContent = strOkText;
			if (strNoText != null)
			{
				// For YesNo the bar's No is its cancel button, so if both a No text and a Cancel
				// text are given the Cancel text wins. With YesNoCancel, as in ConfirmCloseAsync's
				// ("Save", "Discard", "Cancel"), the three texts go to three separate buttons.
				if (m_enButtons == MessageBoxButton.YesNo)
					m_CTRL_DialogPane.CancelButtonContent = strNoText;
				else
					m_CTRL_DialogPane.NoButtonContent = strNoText;
			}
			if (strCancelText != null)
				m_CTRL_DialogPane.CancelButtonContent = strCancelText;
		}

		/// <summary>
		/// Ok, Yes and No map directly; any other commit answers Cancel, or OK when the box has
		/// only an OK button, so dismissing an OK box still reads as OK.
		/// </summary>
		public void HandleCommitButtonClick(EnumCommit enCommit)
		{
			MessageBoxResult enResult;
			switch (enCommit)
			{
				case EnumCommit.Ok: enResult = MessageBoxResult.OK; break;
				case EnumCommit.Yes: enResult = MessageBoxResult.Yes; break;
				case EnumCommit.No: enResult = MessageBoxResult.No; break;
				default: enResult = (m_enButtons == MessageBoxButton.OK) ? MessageBoxResult.OK : MessageBoxResult.Cancel; break;
			}

			(Parent as Panel)?.Children.Remove(this);
			// The box leaves its grid first, so the awaiting code runs with the grid clear.
			m_TCS_Result.TrySetResult(enResult);
			// Closing after the result is set lets ShowInWindow find the task completed once
			// ShowDialog returns.
			m_RootWindow?.Close();
		}

		#region Showing
		/// <summary>
		/// ConfirmCloseAsync uses this to avoid stacking a second box; a null grid gives false.
		/// </summary>
		public static bool IsShown(Grid LayoutRootGrid) => LayoutRootGrid?.Children.OfType<ChInlineMsgBox>().Any() == true;

		// Shows the message box over the grid; the task ends with the user's answer.
		public static Task<MessageBoxResult> ShowAsync(Grid LayoutRootGrid, string strMsg, string strTitle, MessageBoxImage enIcon, MessageBoxButton enButtons = MessageBoxButton.OK,
			Action<ChInlineMsgBox> OnMsgBoxInit = null)
		{
			ChInlineMsgBox MsgBox = new ChInlineMsgBox(strMsg, strTitle, enIcon, enButtons);
			// Only the grid overlay is dimmed; ShowInWindow leaves the pane's background unset.
			MsgBox.m_CTRL_DialogPane.Background = OverlayBrush;      // the layout below shows dimmed
			// Runs before the box is added, so button texts set here are in place for the first
			// layout; ShowAfloat also uses it to capture the new instance.
			OnMsgBoxInit?.Invoke(MsgBox);

			// The box spans every row and column and sits on top. A grid with 3 rows and 2 columns
			// gives RowSpan 3 and ColumnSpan 2, and a grid without definitions gives 1 by 1.
			Grid.SetRowSpan(MsgBox, Math.Max(1, LayoutRootGrid.RowDefinitions.Count));
			Grid.SetColumnSpan(MsgBox, Math.Max(1, LayoutRootGrid.ColumnDefinitions.Count));
			Panel.SetZIndex(MsgBox, int.MaxValue);
			LayoutRootGrid.Children.Add(MsgBox);
			UIHelper.DispatchToUI(MsgBox, () => MsgBox.m_CTRL_DialogPane.Focus());

			return MsgBox.m_TCS_Result.Task;
		}

		// Shows the message box without waiting; OnClosed runs once it is answered.
		public static ChInlineMsgBox ShowAfloat(Grid LayoutRootGrid, string strMsg, string strTitle, MessageBoxImage enIcon, MessageBoxButton enButtons, Action OnClosed = null)
		{
			ChInlineMsgBox MsgBox = null;
			// ShowAsync calls the init callback synchronously, so MsgBox is already set when it is
			// returned below.
			CallWhenAnswered(ShowAsync(LayoutRootGrid, strMsg, strTitle, enIcon, enButtons, NewMsgBox => MsgBox = NewMsgBox), OnClosed);
			return MsgBox;
		}

		/// <summary>
		/// async void: the result task only ever completes through TrySetResult. OnClosed never
		/// runs for a box that is never answered.
		/// </summary>
		private static async void CallWhenAnswered(Task<MessageBoxResult> taskResult, Action OnClosed)
		{
			await taskResult;
			OnClosed?.Invoke();
		}

		public static ChInlineMsgBox ShowAfloat_ERROR(Grid LayoutRootGrid, string strMsg, string strTitle = null, FrameworkElement ctrlFocus = null)
		{
			// The title defaults to "Error", and the focus callback runs only after the box is
			// answered.
			return ShowAfloat(LayoutRootGrid, strMsg, strTitle ?? "Error", MessageBoxImage.Error, MessageBoxButton.OK, ctrlFocus == null ? null : () => ctrlFocus.Focus());
		}

		public static ChInlineMsgBox ShowAfloat_ERROR(Grid LayoutRootGrid, Exception exError, string strTitle = null, FrameworkElement ctrlFocus = null)
		{
			return ShowAfloat_ERROR(LayoutRootGrid, Win32Helper.GetErrorMessage(exError), strTitle, ctrlFocus);
		}

		// Shows the message box in a modal window of its own; closing the window answers enDefaultResult.
		public static MessageBoxResult ShowInWindow(FrameworkElement PositionRefControl, string strMsg, string strCaption, MessageBoxImage enIcon, MessageBoxButton enButtons,
			MessageBoxResult enDefaultResult = MessageBoxResult.None)
		{
			// No title inside the pane, since the window header carries the caption.
			ChInlineMsgBox MsgBox = new ChInlineMsgBox(strMsg, null, enIcon, enButtons);
			RadWindow RootWindow = new RadWindow
			{
				Header = strCaption ?? string.Empty,
				Content = MsgBox,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				HideMinimizeButton = true,
				HideMaximizeButton = true,
			};
			// The owner comes only from PositionRefControl, with no fallback to the main window as
			// ChDialogUserControl has; without a loaded owner the window is centred on screen.
			Window winOwner = PositionRefControl?.GetParentWindow();
			if (winOwner != null && winOwner.IsLoaded)
			{
				RootWindow.Owner = winOwner;
				RootWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			else
				RootWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

			// Set before ShowDialog so that a button press also closes the window.
			MsgBox.m_RootWindow = RootWindow;
			RootWindow.Loaded += (sender, e) => MsgBox.m_CTRL_DialogPane.Focus();
			RootWindow.ShowDialog();

			// ShowDialog blocks until the window closes. If it was closed by its own chrome, no
			// button answered and enDefaultResult (None unless given) is returned.
			return MsgBox.m_TCS_Result.Task.IsCompleted ? MsgBox.m_TCS_Result.Task.Result : enDefaultResult;
		}
		#endregion
	}
}
