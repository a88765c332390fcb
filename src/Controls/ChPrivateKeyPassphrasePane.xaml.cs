/*
 * Shows an inline dialog that asks for a private key's passphrase and returns the entered text
 * when the user commits with Ok, or null otherwise. ShowAsync prepares the passphrase box and
 * decides whether auto-fill runs when the pane first takes focus. Auto-fill runs either then or
 * when the box's auto-generate button is clicked. On success it commits the dialog itself;
 * otherwise the box is selected and focused for typing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets;

namespace Drabedex.Controls
{
    /// <summary>
    /// Interaction logic for ChPrivateKeyPassphrasePane.xaml
    /// </summary>
    public partial class ChPrivateKeyPassphrasePane : ChDialogUserControl
    {
        /// <summary>
        /// Salt handed to the box's auto-fill; when it is null, auto-fill is skipped and the pane
        /// only focuses the box.
        /// </summary>
        private byte[] m_ARR_btAutoPassphraseSalt;
        /// <summary>
        /// Set by ShowAsync and reset to false by OneTimeFocusOnLoaded, so the load-time auto-fill
        /// runs at most once per show.
        /// </summary>
        private bool m_bAutoFillOnLoaded = false;

        public ChPrivateKeyPassphrasePane(byte[] ARR_btAutoPassphraseSalt)
        {
            InitializeComponent();
            m_ARR_btAutoPassphraseSalt = ARR_btAutoPassphraseSalt;
            this.LoadedActionDelay = 0;
        }

        private void CurrentPassphraseBox_AutoGeneratePassphraseClick(object sender, EventArgs e)
        {
            this.DoAutoFillCurrentPassphraseAfloat(true);
        }

        protected override void OneTimeFocusOnLoaded()
        {
            this.DoAutoFillCurrentPassphraseAfloat(m_bAutoFillOnLoaded);
            m_bAutoFillOnLoaded = false;
        }

        private async void DoAutoFillCurrentPassphraseAfloat(bool bTryAutoFill)
        {
            try
            {
                // The null check on the salt comes before the await, so AutoFillAsync is never
                // called without a salt; the content root grid is used when present, else the
                // layout root.
                if (bTryAutoFill && (m_ARR_btAutoPassphraseSalt != null) && (await CurrentPassphraseBox.AutoFillAsync(this.ContentRootGrid ?? this.LayoutRootGrid, m_ARR_btAutoPassphraseSalt, false)))
                {
                    // A successful fill commits the pane on its own after a short delay; the false
                    // argument sets this path apart from the Enter-key path in OnKeyDown, which
                    // passes true.
                    UIHelper.DispatchToUI(this, async () =>
                    {
                        await Task.Delay(50);
                        KeyToCommitButtonClick_ENTER(false);
                    });
                    return;
                }
            }
            catch (Exception ex)
            {
                // Cancellation is not reported; it falls through to the focus step so the user can
                // type the passphrase by hand.
                if (!(ex is OperationCanceledException))
                {
                    this.ShowMsgBoxAfloat_ERROR(ex, CurrentPassphraseBox);
                    return;
                }
            }

            // Reached when auto-fill is off, returns false or is cancelled; selecting all makes
            // typing replace any text already in the box.
            await Task.Delay(100);
            CurrentPassphraseBox.SelectAll();
            CurrentPassphraseBox.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is left unhandled while an inline message box is shown over the layout
                // root, so it cannot commit the pane beneath that message.
                if (ChInlineMsgBox.IsShown(this.LayoutRootGrid))
                    return;

                this.Focus();
                e.Handled = true;
                KeyToCommitButtonClick_ENTER(true);
            }
            else
                base.OnKeyDown(e);
        }

        public async Task<string> ShowAsync(Grid gridLayoutRoot, string strPrivateKeyFileName)
        {
            this.InlineDialogPane.Header = strPrivateKeyFileName;

            m_bAutoFillOnLoaded = false;
            CurrentPassphraseBox.InitStates(strPrivateKeyFileName, out bool? bIfAutoFillAfterwards);
            // Removing the handler first keeps repeated ShowAsync calls from attaching it twice;
            // it is attached again only when the user may invoke the master key.
            CurrentPassphraseBox.AutoGeneratePassphraseClick -= CurrentPassphraseBox_AutoGeneratePassphraseClick;
            if (CurrentPassphraseBox.CanUserInvokeMasterKey)
            {
                CurrentPassphraseBox.AutoGeneratePassphraseClick += CurrentPassphraseBox_AutoGeneratePassphraseClick;

                // A null answer from InitStates counts as false.
                m_bAutoFillOnLoaded = bIfAutoFillAfterwards.GetValueOrDefault();
            }

            // For a pane that is already loaded, the focus and auto-fill step is dispatched from
            // here.
            if (this.IsLoaded)
                UIHelper.DispatchToUI(this, OneTimeFocusOnLoaded);

            return (await this.DoShowAsync(gridLayoutRoot) == ChCommitButtonsBar.EnumCommit.Ok) ? this.CurrentPassphraseBox.Passphrase : null;
        }
    }
}
