/*
 * Shows a file name and its current passphrase in an inline dialog pane, with a handler that
 * copies the passphrase to the clipboard. ShowAsync creates the pane, fills it through Init, then
 * awaits DoShowAsync on the given grid.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using ValvoVia.Controls;
using Telerik.Windows.Controls;


namespace Drabedex.Controls
{
	/// <summary>
	/// Interaction logic for ChPrivateKeyManager_AutoPassphraseInfoPane.xaml
	/// </summary>
	public partial class ChPrivateKeyManager_AutoPassphraseInfoPane : ChDialogUserControl
	{
		public ChPrivateKeyManager_AutoPassphraseInfoPane()
		{
			this.InitializeComponent();
		}

		#region Init

		private void OnClick_CopyToClipboard(object sender, RoutedEventArgs e)
		{
			// An empty or null password leaves the clipboard unchanged.
			if (string.IsNullOrEmpty(this.CurrentPasswordBox.Password) == false)
				ValvoVia.SharedUtil.CopyTextToClipboard(this.CurrentPasswordBox.Password);
		}

		private void Init(string strFileName, string strCurrentPassphrase)
		{
			this.InlineDialogPane.Header = strFileName;
			this.CurrentPasswordBox.Password = strCurrentPassphrase;
		}

		public static async Task ShowAsync(Grid LayoutRootGrid, string strFileName, string strCurrentPassphrase)
		{
			var PaneShow = new ChPrivateKeyManager_AutoPassphraseInfoPane();
			// Init runs before DoShowAsync, so the header and password box already hold their
			// values when the pane is shown.
			PaneShow.Init(strFileName, strCurrentPassphrase);
			await PaneShow.DoShowAsync(LayoutRootGrid);
		}

		#endregion Init
	}
}
