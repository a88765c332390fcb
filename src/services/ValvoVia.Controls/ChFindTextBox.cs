using System;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;

namespace ValvoVia.Controls
{
	// A text box that finds its text in an attached editor: as it is typed, and again (backwards with SHIFT) on ENTER.
	public class ChFindTextBox : TextBox
	{
		private TextEditor m_CTRL_TargetEditor;

		public void Attach(TextEditor TargetEditor)
		{
			m_CTRL_TargetEditor = TargetEditor;
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			FindText(true, true);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				FindText(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), false);
				return;
			}
			base.OnKeyDown(e);
		}

		// Selects the next (or previous) occurrence from the selection, wrapping around; bFromSelectionStart finds the
		// current one again (as the text grows).
		private void FindText(bool bForward, bool bFromSelectionStart)
		{
			if (m_CTRL_TargetEditor?.Document == null || string.IsNullOrEmpty(Text))
				return;

			string strDocument = m_CTRL_TargetEditor.Document.Text;
			int iStart = m_CTRL_TargetEditor.SelectionStart;
			int iFound;
			if (bForward)
			{
				int iFrom = bFromSelectionStart ? iStart : Math.Min(strDocument.Length, iStart + m_CTRL_TargetEditor.SelectionLength);
				iFound = strDocument.IndexOf(Text, iFrom, StringComparison.OrdinalIgnoreCase);
				if (iFound < 0)
					iFound = strDocument.IndexOf(Text, StringComparison.OrdinalIgnoreCase);
			}
			else
			{
				iFound = (iStart > 0) ? strDocument.LastIndexOf(Text, iStart - 1, StringComparison.OrdinalIgnoreCase) : -1;
				if (iFound < 0)
					iFound = strDocument.LastIndexOf(Text, StringComparison.OrdinalIgnoreCase);
			}
			if (iFound < 0)
				return;

			m_CTRL_TargetEditor.Select(iFound, Text.Length);
			m_CTRL_TargetEditor.CaretOffset = iFound;
			m_CTRL_TargetEditor.TextArea.Caret.BringCaretToView();
		}
	}
}
