/*
 * Builds a dimmed OK/Cancel pane over a stack of label and input pairs, each input kept under its
 * name. ShowAsync sets the header and awaits the base DoShowAsync, so the answer is true only for
 * an Ok commit. The values are read afterwards by name through GetUserInputAs. Enter goes through
 * the base commit path and does nothing while the OK button is disabled; on load, focus goes to
 * the first input that m_DICT_Inputs yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ValvoVia.Controls.ChCommitButtonsBar;

namespace ValvoVia.Controls
{
	// An inline dialog that asks for one or more named text inputs (OK/Cancel).
	public class ChInlineUserInputBox : ChDialogUserControl
	{
		private readonly StackPanel m_CTRL_InputPanel = new StackPanel();
		/// <summary>
		/// A repeated name replaces the entry: both controls stay on screen, but only the later one
		/// is read.
		/// </summary>
		private readonly Dictionary<string, Control> m_DICT_Inputs = new Dictionary<string, Control>();
		private readonly ChInlineDialogPane m_CTRL_DialogPane;

		public ChInlineUserInputBox()
		{
			m_CTRL_DialogPane = new ChInlineDialogPane
			{
				Content = m_CTRL_InputPanel,
				CommitButtons = EnumCommitButtonSet.OkCancel,
				ContentMaxWidth = 480,
				VerticalContentAlignment = VerticalAlignment.Center,
				Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)),     // the layout below shows dimmed
			};
			Content = m_CTRL_DialogPane;
		}

		public void AddInput_TEXT(string strName, string strLabel, string strInitValue)
		{
			TextBox NewTextBox = new TextBox { Text = strInitValue ?? string.Empty, Margin = new Thickness(0, 4, 0, 8) };
			m_CTRL_InputPanel.Children.Add(new TextBlock { Text = strLabel, TextWrapping = TextWrapping.Wrap });
			m_CTRL_InputPanel.Children.Add(NewTextBox);
			m_DICT_Inputs[strName] = NewTextBox;
		}

		public void AddInput_PASSWORD(string strName, string strLabel)
		{
			PasswordBox NewPasswordBox = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
			m_CTRL_InputPanel.Children.Add(new TextBlock { Text = strLabel, TextWrapping = TextWrapping.Wrap });
			m_CTRL_InputPanel.Children.Add(NewPasswordBox);
			m_DICT_Inputs[strName] = NewPasswordBox;
		}

		public T GetUserInputAs<T>(string strName)
		{
			// An unknown name gives default(T), e.g. null for string or 0 for int.
			if (!m_DICT_Inputs.TryGetValue(strName, out Control InputBox))
				return default;
			// The text or password is converted to T: "42" read as int gives 42, while non-numeric
			// text read as int throws a FormatException.
			return (T)Convert.ChangeType(InputBox is PasswordBox InputPasswordBox ? InputPasswordBox.Password : ((TextBox)InputBox).Text, typeof(T));
		}

		// Shows the inputs over the grid; true when the user commits them.
		public async Task<bool> ShowAsync(Grid LayoutRootGrid, string strTitle)
		{
			m_CTRL_DialogPane.Header = strTitle;
			// A Cancel commit, from its button, from Cancel() or from the main window, gives
			// false.
			return await DoShowAsync(LayoutRootGrid) == EnumCommit.Ok;
		}

		// Asks for one text; null when cancelled.
		public static async Task<string> GetSingleInputAsync(Grid LayoutRootGrid, string strLabel, string strInitValue, string strTitle = null)
		{
			ChInlineUserInputBox InputBox = new ChInlineUserInputBox();
			// The empty string is the key of the single input, read back below under the same key.
			InputBox.AddInput_TEXT(string.Empty, strLabel, strInitValue);
			return await InputBox.ShowAsync(LayoutRootGrid, strTitle) ? InputBox.GetUserInputAs<string>(string.Empty) : null;
		}

		protected override void OneTimeFocusOnLoaded()
		{
			Control FirstInputBox = m_DICT_Inputs.Values.FirstOrDefault();
			(FirstInputBox as TextBox)?.SelectAll();
			FirstInputBox?.Focus();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				// true: Enter is ignored while the OK button is disabled.
				KeyToCommitButtonClick_ENTER(true);
				return;
			}
			base.OnKeyDown(e);
		}
	}
}
