namespace ValvoVia.Terminal {
	using System.Windows;

	// The screen's default style (TerminalScreen.Theme.xaml, merged into Themes/Generic.xaml) gives it the LayoutRootGrid
	// that hosts the terminal view and the StatusBubbleStackPanel.
	public partial class TerminalScreen {
		static TerminalScreen() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(TerminalScreen), new FrameworkPropertyMetadata(typeof(TerminalScreen)));
		}
	}
}
