/*
 * Shows a dialog for choosing a folder through an SSH connection and returns the chosen path as a
 * string. The static ShowInWindow creates a pane, restores the saved window size and column
 * widths, points the embedded folder view at the connection, encoding and starting path, and shows
 * it, then returns SelectedPath. OK stores the view's current folder path; Cancel closes the
 * view's session and clears the path to empty. When the window closes, its size and column widths
 * are saved only if they differ from the values it opened with.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;


using ValvoVia;
using ValvoVia.Controls;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Sockets.SSH2;

namespace Drabedex.Controls.FileTransfer
{
	/// <summary>
	/// Interaction logic for ChSftpSelectRemoteFolderPane.xaml
	/// </summary>
	public partial class ChSftpSelectRemoteFolderPane : ChDialogUserControl
	{
		public string SelectedPath
		{
			get { return m_strSelectedPath; }
			set { m_strSelectedPath = value; }
		}
		private string m_strSelectedPath = string.Empty;

		private double m_dInitWindowWidth;
		private double m_dInitWindowHeight;
		/// <summary>
		/// Starts empty and is filled from saved settings in DoShowInWindow, then refreshed in
		/// place by OnWindowClosed.
		/// </summary>
		private double[] m_ARR_dInitColumnWidths = new double[] { };

		public ChSftpSelectRemoteFolderPane()
		{
			InitializeComponent();

			SftpRemoteFolderView.ShowCheckBox = false;
			SftpRemoteFolderView.SelectionMode = SelectionMode.Single;
			SftpRemoteFolderView.EnableCreateFolder(LayoutRootGrid);
			ScrollViewer.SetVerticalScrollBarVisibility(InlineDialogPane, ScrollBarVisibility.Disabled);
		}

		/// <summary>
		/// The empty body replaces the base class's on-load focus step, so nothing runs there.
		/// </summary>
		protected override void OneTimeFocusOnLoaded()
		{
		}

		/// <summary>
		/// A plain Return without Control only breaks, so neither this pane nor the base class
		/// handles it.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.F4:
					e.Handled = true;
					SftpRemoteFolderView.FocusToFolderPath();
					break;

				case Key.F5:
					e.Handled = true;
					UIHelper.DispatchToUI(this, SftpRemoteFolderView.RefreshAfloat);
					break;

				case Key.Return:
					if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
					{
						e.Handled = true;
						KeyToCommitButtonClick_ENTER(true);
					}
					break;

				default:
					base.OnPreviewKeyDown(e);
					break;
			}
		}

		protected override bool OnCommit_OK()
		{
			// The path is read before the base commit runs, so the view's folder is captured while
			// the pane is still open.
			m_strSelectedPath = SftpRemoteFolderView.CurrentFolderPath;
			return base.OnCommit_OK();
		}

		protected override bool OnCommit_CANCEL()
		{
			SftpRemoteFolderView.CloseSftp();
			// An empty path tells callers of ShowInWindow that the dialog was cancelled.
			m_strSelectedPath = string.Empty;
			return base.OnCommit_CANCEL();
		}

		protected override void OnBeforeShowingWindow(Telerik.Windows.Controls.RadWindow RootWindow, FrameworkElement PositionRefControl)
		{
			RootWindow.MinHeight = 300.0D;
			SetWindowChromeButtons(false);
			base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
		}

		private void DoShowInWindow(
			FrameworkElement PositionRefControl
			, IChSSH2 CoreSSH2
			, CodePage enCharCodePage
			, string strRemoteFolderPath
			, System.Windows.Media.FontFamily ItemsFontFamily
			, double dItemsFontSize
			, System.Windows.FontWeight ItemsFontWeight
			)
		{
			AppLocalSettings.LoadLastState_SelectRemoteFolderDlg(out m_dInitWindowWidth, out m_dInitWindowHeight, out m_ARR_dInitColumnWidths);

			// The size is raised to a minimum and then capped by the reference control, so the cap
			// wins. For example, a saved width of 300 becomes 540, and inside a 500-wide control
			// it becomes 500.
			m_dInitWindowWidth = Math.Min(Math.Max(540, m_dInitWindowWidth), PositionRefControl.ActualWidth);
			m_dInitWindowHeight = Math.Min(Math.Max(400, m_dInitWindowHeight), PositionRefControl.ActualHeight);

			SftpRemoteFolderView.ItemsFontFamily = ItemsFontFamily;
			SftpRemoteFolderView.ItemsFontWeight = ItemsFontWeight;

			UIHelper.SetListViewColumnWidths(SftpRemoteFolderView, m_ARR_dInitColumnWidths);


			SftpRemoteFolderView.SetCallbackFunctions(ShowProgressRing, ShowMsgBox);
			SftpRemoteFolderView.Init(CoreSSH2, enCharCodePage, strRemoteFolderPath);

			this.ShowInWindow(PositionRefControl, InlineDialogPane, m_dInitWindowWidth, m_dInitWindowHeight);
		}

		protected override void OnWindowClosed(Telerik.Windows.Controls.RadWindow RootWindow)
		{
			base.OnWindowClosed(RootWindow);

			// The column check runs first so the ref array holds the current widths before any
			// save.
			if (UIHelper.UpdateListViewColumnWidths(SftpRemoteFolderView, ref m_ARR_dInitColumnWidths)
				|| m_dInitWindowWidth != RootWindow.ActualWidth
				|| m_dInitWindowHeight != RootWindow.ActualHeight)
			{
				AppLocalSettings.SaveLastState_SelectRemoteFolderDlg(RootWindow.ActualWidth, RootWindow.ActualHeight, m_ARR_dInitColumnWidths);
			}
		}

		private void ShowProgressRing(bool bShow)
		{
			ShowProgressRing(bShow, SftpRemoteFolderView);
		}

		private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
		{
			ShowMsgBoxAfloat(strMsg, null, enIcon);
		}

		public static string ShowInWindow(
			FrameworkElement PositionRefControl
			, IChSSH2 CoreSSH2
			, CodePage enCharCodePage
			, string strRemoteFolderPath
			, System.Windows.Media.FontFamily ItemsFontFamily
			, double dItemsFontSize
			, System.Windows.FontWeight ItemsFontWeight
			)
		{
			ChSftpSelectRemoteFolderPane SftpSelectRemoteFolderPane = new ChSftpSelectRemoteFolderPane();
			SftpSelectRemoteFolderPane.DoShowInWindow(PositionRefControl, CoreSSH2, enCharCodePage, strRemoteFolderPath, ItemsFontFamily, dItemsFontSize, ItemsFontWeight);

			// The result is empty after Cancel, otherwise it is the folder that was open when OK
			// was pressed.
			return SftpSelectRemoteFolderPane.SelectedPath;
		}
	}
}
