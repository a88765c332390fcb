using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

using ValvoVia.Controls;

namespace Drabedex
{
    // Edits a macro file as plain text: CTRL+S saves it; closing with unsaved changes asks first.
    public class MacroEditWindow : RadWindow
    {
        private readonly Grid m_GRID_LayoutRoot = new Grid();
        private readonly TextBox m_CTRL_TextBox = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            FontFamily = new FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        private string m_strFilePath;
        private bool m_bIsModified;

        public MacroEditWindow()
        {
            Width = 640;
            Height = 480;
            m_GRID_LayoutRoot.Children.Add(m_CTRL_TextBox);
            Content = m_GRID_LayoutRoot;
            m_CTRL_TextBox.TextChanged += (sender, e) => m_bIsModified = true;
            Loaded += (sender, e) => m_CTRL_TextBox.Focus();
        }

        public void LoadFromFile(string strAbsFilePath)
        {
            m_strFilePath = strAbsFilePath;
            Header = Path.GetFileNameWithoutExtension(strAbsFilePath);
            m_CTRL_TextBox.Text = File.Exists(strAbsFilePath) ? File.ReadAllText(strAbsFilePath) : string.Empty;
            m_bIsModified = false;
        }

        private bool SaveToFile()
        {
            try
            {
                File.WriteAllText(m_strFilePath, m_CTRL_TextBox.Text, new UTF8Encoding(false));
                m_bIsModified = false;
                return true;
            }
            catch (Exception ex)
            {
                ChInlineMsgBox.ShowAfloat_ERROR(m_GRID_LayoutRoot, ex);
                return false;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                SaveToFile();
                return;
            }
            base.OnKeyDown(e);
        }

        protected override bool OnClosing()
        {
            if (m_bIsModified && m_strFilePath != null)
            {
                ConfirmCloseAfloat();
                return false;
            }
            return base.OnClosing();
        }

        private async void ConfirmCloseAfloat()
        {
            if (ChInlineMsgBox.IsShown(m_GRID_LayoutRoot))
                return;

            MessageBoxResult enResult = await ChInlineMsgBox.ShowAsync(m_GRID_LayoutRoot, "Do you want to save the changes?", null, MessageBoxImage.Warning, MessageBoxButton.YesNoCancel,
                MsgBox => MsgBox.SetButtonText("Save", "Discard", null));
            if (enResult == MessageBoxResult.Cancel || (enResult == MessageBoxResult.Yes && !SaveToFile()))
                return;

            m_bIsModified = false;
            Close();
        }
    }
}
