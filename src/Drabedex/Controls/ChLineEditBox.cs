using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Drabedex.Controls
{
    // The line sender's multi-line text box: ENTER hands the current line to the enter-key callback and moves to the
    // next line, CTRL+ENTER only breaks the line.
    public class ChLineEditBox : TextBox
    {
        private Action<ModifierKeys, string, bool> m_CALLBACK_OnEnterKey;

        public ChLineEditBox()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public void SetEnterKeyCallback(Action<ModifierKeys, string, bool> OnEnterKey)
        {
            m_CALLBACK_OnEnterKey = OnEnterKey;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    InsertLineBreak();
                else
                    SendCurrentLine();
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        public void InsertLineBreak()
        {
            int iCaretIndex = CaretIndex;
            Text = Text.Insert(iCaretIndex, Environment.NewLine);
            CaretIndex = iCaretIndex + Environment.NewLine.Length;
        }

        // Sends the caret's line and moves the caret to the start of the next line (adding one at the end).
        public void SendCurrentLine()
        {
            int iLineIndex = Math.Max(0, GetLineIndexFromCharacterIndex(CaretIndex));
            m_CALLBACK_OnEnterKey?.Invoke(Keyboard.Modifiers, GetLineTextWithoutBreak(iLineIndex), true);

            if (iLineIndex + 1 >= LineCount)
            {
                Text += Environment.NewLine;
                CaretIndex = Text.Length;
            }
            else
                CaretIndex = GetCharacterIndexFromLineIndex(iLineIndex + 1);
        }

        public void SendAllLines()
        {
            for (int i = 0; i < LineCount; i++)
                m_CALLBACK_OnEnterKey?.Invoke(Keyboard.Modifiers, GetLineTextWithoutBreak(i), true);
        }

        private string GetLineTextWithoutBreak(int iLineIndex) => (GetLineText(iLineIndex) ?? string.Empty).TrimEnd('\r', '\n');
    }
}
