/*
 * Lets the user set up capture of a session's data for one host. ShowAsync loads the stored
 * capture settings for that host, applies an optional starting capture mode, binds the settings as
 * the data context and waits for the dialog to close. On Ok it saves the settings when needed and
 * builds the capture object from them; on cancel, or if building fails, it returns null. The
 * button handlers change the same settings object while the dialog is open.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Terminal;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Drabedex.Controls
{
	public partial class ChSessionDataCapturePane : ChDialogUserControl
	{
		/// <summary>
		/// Set by ShowAsync and used to build the automatic file name, so it stays empty until
		/// ShowAsync runs.
		/// </summary>
		string m_strHostName = string.Empty;

		IChSessionDataCapture.IChSettings m_SETTINGS = new();

		public ChSessionDataCapturePane()
		{
			InitializeComponent();

			// None is not offered here, and ShowAsync also ignores None as a starting mode.
			CaptureModeComboBox.ItemsSource = new IChSessionDataCapture.EnumCaptureMode[]
			{
				IChSessionDataCapture.EnumCaptureMode.RawData,
				IChSessionDataCapture.EnumCaptureMode.TextOnly,
			};
			FileWriteModeComboBox.ItemsSource = Enum.GetValues<IChSessionDataCapture.EnumFileWriteMode>();

			FileNameTextBox.KeyDown += FileNameTextBox_KeyDown;
		}

		void FileNameTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				// Enter commits the dialog from the file name box; marking it handled stops the
				// key from going any further.
				e.Handled = true;
				KeyToCommitButtonClick_ENTER(false);
			}
		}

		protected override void OneTimeFocusOnLoaded()
		{
			FileNameTextBox.SelectAll();
			FileNameTextBox.Focus();
		}

		void OnClick_ChangeFolderButton(object sender, RoutedEventArgs e)
		{
			var strFolderPath = UIHelper.SelectFolderPath(m_SETTINGS.FolderPath);
			// A null or empty result means the folder choice was cancelled, so the current folder
			// is kept.
			if (string.IsNullOrEmpty(strFolderPath) == false)
				m_SETTINGS.FolderPath = strFolderPath;
		}

		void OnClick_OpenFolderButton(object sender, RoutedEventArgs e)
		{
			// A trailing separator is added before the folder is opened; a failure is shown as an
			// error only when the dialog's layout root is a Grid.
			try { UIHelper.OpenUrl(m_SETTINGS.FolderPath.EnsureLastPathSeparatorChar(), false); }
			catch (Exception ex)
				{ if (InlineDialogPane.LayoutRootGrid is Grid tLayoutRootGrid) ChInlineMsgBox.ShowAfloat_ERROR(tLayoutRootGrid, ex, null, null); }
		}

		void OnClick_ApplyAutoFileNameButton(object sender, RoutedEventArgs e)
		{
			// Replaces whatever file name was typed with one built from the automatic format and
			// the host name.
			m_SETTINGS.FileName = IChSessionDataCapture.FormatFileName(m_SETTINGS.AutoFileNameFormat, m_strHostName);
		}

		public async Task<IChSessionDataCapture?> ShowAsync(Grid LayoutRootGrid, string strHostName, IChSessionDataCapture.EnumCaptureMode? enInitCaptureMode = null)
		{
			var strAbsSettingsFilePath = App.HomeFolderManager.GetAbsFilePath_SessionDataCaptureSettings();
			m_SETTINGS.Load(strAbsSettingsFilePath, strHostName, "DrabedexGlobalSettings");
			// The caller's mode overrides the loaded one unless it is null or None.
			if (enInitCaptureMode is not null and not IChSessionDataCapture.EnumCaptureMode.None)
				m_SETTINGS.CaptureMode = enInitCaptureMode.Value;
			DataContext = m_SETTINGS;

			m_strHostName = strHostName;

			var enResult = await DoShowAsync(LayoutRootGrid);
			if (enResult == ChCommitButtonsBar.EnumCommit.Ok)
			{
				// Settings are saved before the capture is created, so they are kept even if
				// creation fails; RememberFileName forces a save even when nothing was modified.
				if (m_SETTINGS.IsModified || m_SETTINGS.RememberFileName) m_SETTINGS.Save(strAbsSettingsFilePath, "DrabedexGlobalSettings");

				// A failure is reported under the dialog's title and gives the same null result as
				// cancelling.
				try { return IChSessionDataCapture.Create(m_SETTINGS); }
				catch (Exception e) { ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, e, StringUtil.ToTitleCase(InlineDialogPane.Header), null); return null; }
			}

			return null;
		}
	}
}
