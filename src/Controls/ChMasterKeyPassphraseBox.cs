using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ValvoVia.Sockets.SSH2;
using ValvoVia.Util;

namespace Drabedex.Controls
{
    // A passphrase box with a button that fills it from the passphrase master key (ChPassphraseMasterKey).
    public class ChMasterKeyPassphraseBox : UserControl
    {
        private readonly PasswordBox m_CTRL_PasswordBox = new PasswordBox();
        private readonly Button m_CTRL_MasterKeyButton = new Button { Content = CommandUtil.CreateGlyph("\uE8D7"), ToolTip = "Passphrase master key", Margin = new Thickness(4, 0, 0, 0) };

        public event RoutedEventHandler PassphraseChanged;
        public event EventHandler AutoGeneratePassphraseClick;

        // The master key that gave the last passphrase asked of it (null when none was).
        public IChPrivateKeyFile MasterKey { get; private set; }

        public bool CanUserInvokeMasterKey { get; private set; }

        public string Passphrase
        {
            get => m_CTRL_PasswordBox.Password;
            set => m_CTRL_PasswordBox.Password = value ?? string.Empty;
        }

        public ChMasterKeyPassphraseBox()
        {
            Focusable = true;
            DockPanel Panel = new DockPanel();
            DockPanel.SetDock(m_CTRL_MasterKeyButton, Dock.Right);
            Panel.Children.Add(m_CTRL_MasterKeyButton);
            Panel.Children.Add(m_CTRL_PasswordBox);
            Content = Panel;

            m_CTRL_PasswordBox.PasswordChanged += (sender, e) => PassphraseChanged?.Invoke(this, e);
            m_CTRL_MasterKeyButton.Click += (sender, e) => AutoGeneratePassphraseClick?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
                m_CTRL_PasswordBox.Focus();
        }

        public void SelectAll() => m_CTRL_PasswordBox.SelectAll();

        // Clears the box for the key file; the master key button shows when there is a master key. bIfAutoFillAfterwards
        // is null without a master key, true when the master key gave the key file's passphrase (it is filled at once),
        // else false (the passphrase is filled only when the user asks).
        public void InitStates(string strPrivateKeyFileName, out bool? bIfAutoFillAfterwards)
        {
            Passphrase = string.Empty;
            MasterKey = null;
            CanUserInvokeMasterKey = ChPassphraseMasterKey.HasMasterKey();
            m_CTRL_MasterKeyButton.Visibility = CanUserInvokeMasterKey ? Visibility.Visible : Visibility.Collapsed;
            bIfAutoFillAfterwards = CanUserInvokeMasterKey ? ChPassphraseMasterKey.IsLinkedPublicKeyFile(strPrivateKeyFileName) : null;
        }

        // Fills the box with the master key's passphrase for the salt; false when there is no master key.
        public async Task<bool> AutoFillAsync(Grid LayoutRootGrid, byte[] ARR_btSalt, bool bCreateIfMissing)
        {
            string strPassphrase = await AutoGeneratePassphraseAsync(LayoutRootGrid, ARR_btSalt, bCreateIfMissing);
            if (strPassphrase == null)
                return false;
            Passphrase = strPassphrase;
            return true;
        }

        // The master key's passphrase for the salt (creating the master key when asked); null when there is none.
        public async Task<string> AutoGeneratePassphraseAsync(Grid LayoutRootGrid, byte[] ARR_btSalt, bool bCreateIfMissing)
        {
            ChPassphraseMasterKey.IChMasterKeyBlob MasterKeyBlob = await ChPassphraseMasterKey.LoadMasterKeyAsync(LayoutRootGrid, bCreateIfMissing, ARR_btSalt);
            MasterKey = MasterKeyBlob?.PrivateKeyFile;
            return MasterKeyBlob?.Passphrase;
        }
    }
}
