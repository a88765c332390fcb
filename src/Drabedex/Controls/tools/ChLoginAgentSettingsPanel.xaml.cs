using System;
using System.Windows;
using System.Windows.Controls;

namespace Drabedex.Controls
{
	/// <summary>
	/// The login agent's side settings panel; its data context (the login agent pane's settings) changes the global
	/// settings, which it saves when it closes.
	/// </summary>
	public partial class ChLoginAgentSettingsPanel : UserControl, IIChSideSettingsPanel
	{
		public event EventHandler CloseRequested;

		public ChLoginAgentSettingsPanel()
		{
			InitializeComponent();
		}

		public void SaveSettings(bool bOnlyIfModified)
		{
			if (!bOnlyIfModified || App.GlobalSettings.IsModified)
				App.GlobalSettings.SaveToFile();
		}

		private void OnClick_Close(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
	}
}
