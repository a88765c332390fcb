/*
 * Shows an inline SSH host-key confirmation pane and turns the user's choice into a known-host
 * confirm result. ShowAsync creates the pane and calls Init, which fills the header, the message
 * and a combo box of actions; the wording and actions depend on whether the key is new or has
 * changed. ShowAsync then awaits DoShowAsync on the given grid. Choosing an action closes the pane
 * with Ok, and GetConfirmResult then reads the selected item's result; any other close outcome
 * gives Disconnect. Init keeps the fingerprint in a field so the copy menu handler can put it on
 * the clipboard.
 */
#nullable disable

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows;
using Telerik.Windows.Controls;
using ValvoVia;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Controls;

namespace Drabedex.Controls
{
  /// <summary>
  ///   Interaction logic for ChSSHKnownHostConfirmPane.xaml
  /// </summary>

  public partial class ChSSHKnownHostConfirmPane : ChDialogUserControl
  {
    /// <summary>
    /// Pairs the text shown for an action with the confirm result returned when that action is
    /// chosen.
    /// </summary>
    private class IChActionItem
    {
      public string DisplayText { get; private set; }

      public IChKnownHosts.EnumKnownHostConfirmResult ConfirmResult { get; private set; }

      public IChActionItem(string StrDisplayText,
                           IChKnownHosts.EnumKnownHostConfirmResult enConfirmResult)
      {
        DisplayText = StrDisplayText;
        ConfirmResult = enConfirmResult;
      }
    }
    //class IChActionItem

    private string m_strHostKeyFingerprint = string.Empty;



    public ChSSHKnownHostConfirmPane()
    {
      InitializeComponent();
    }

    private void ActionComboBox_SelectionChanged(object sender,
                                                SelectionChangedEventArgs e)
    {
      // Closes only when the new selection is an action item, so a cleared (null) selection leaves
      // the pane open.
      if ((sender as RadComboBox)?.SelectedItem is IChActionItem)
      {
        Close(ChCommitButtonsBar.EnumCommit.Ok);
      }
    }

    /// <summary>
    /// Must run before the pane is shown, because it supplies the combo box items that
    /// GetConfirmResult later reads.
    /// </summary>
    private void Init(bool bNewHostKey, string strHostAddr, string strHostKeyName,
                      string strHostKeyFingerprint)
    {
      IChActionItem[] ARR_ChActionItem;
      string StrHeader;
      string StrMsg;

      m_strHostKeyFingerprint = strHostKeyFingerprint;

      if (bNewHostKey)
      {
        StrHeader = "new host key";
        StrMsg = string.Format("The authenticity of host '{0}' cannot be " +
                               "established. The fingerprint for the {1} key " +
                               "received from the remote host is shown below:" +
                               "\n\n" +
                               "{2}" +
                               "\n\n" +
                               "Are you sure you want to continue connecting " +
                               "and add the fingerprint to the known host " +
                               "list?",
                               strHostAddr, strHostKeyName,
                               strHostKeyFingerprint);

        // The first item becomes the preselected default through SelectedIndex = 0, so a new key
        // defaults to Continue ("Add permanently").
        ARR_ChActionItem = new IChActionItem[] {
          new IChActionItem("Add permanently", IChKnownHosts.EnumKnownHostConfirmResult.Continue),
          new IChActionItem("Allow this time only", IChKnownHosts.EnumKnownHostConfirmResult.ContinueOnce),
          new IChActionItem("Terminate connection", IChKnownHosts.EnumKnownHostConfirmResult.Disconnect)
        };
      }
      else
      {
        StrHeader = "host key changed!";
        StrMsg = string.Format("The fingerprint for the {0} key sent by the " +
                               "remote host ({1}) is shown below:" +
                               "\n\n" +
                               "{2}" +
                               "\n\n" +
                               "If you are not aware of the change, please " +
                               "disconnect and contact your system administrator" +
                               " immediately; someone could be eavesdropping " +
                               "on you right now (man-in-the-middle attack)!",
                               strHostKeyName, strHostAddr,
                               strHostKeyFingerprint);

        // Here Disconnect comes first, so a changed key defaults to terminating the connection
        // rather than accepting the key.
        ARR_ChActionItem = new IChActionItem[] {
          new IChActionItem("Terminate connection", IChKnownHosts.EnumKnownHostConfirmResult.Disconnect),
          new IChActionItem("Allow this time only", IChKnownHosts.EnumKnownHostConfirmResult.ContinueOnce),
          new IChActionItem("Replace saved host key", IChKnownHosts.EnumKnownHostConfirmResult.Continue),
        };
      }
      //if...else

      InlineDialogPane.Header = StrHeader;
      MsgTextBlock.Text = StrMsg;

      // The handler is detached while the items and index are set, so preselecting index 0 does
      // not raise SelectionChanged and close the pane at once. It is reattached afterwards, so
      // only later user choices close the pane. Removing it first also prevents a double
      // subscription if Init runs again.
      ActionComboBox.SelectionChanged -= ActionComboBox_SelectionChanged;
      ActionComboBox.ItemsSource = ARR_ChActionItem;
      ActionComboBox.SelectedIndex = 0;
      ActionComboBox.SelectionChanged += ActionComboBox_SelectionChanged;
    }

    private void OnMenuItemClick_CopyFingerprintToClipboard(object sender,
                                                            RadRoutedEventArgs e)
    {
      // Copies the fingerprint stored by Init; before Init runs this is the empty initial value.
      SharedUtil.CopyTextToClipboard(m_strHostKeyFingerprint);
    }

    /// <summary>
    /// Returns the chosen item's result, or ContinueOnce when nothing or a non-action object is
    /// selected.
    /// </summary>
    public IChKnownHosts.EnumKnownHostConfirmResult GetConfirmResult()
    {
      IChActionItem Item_Selected;

      Item_Selected = ActionComboBox.SelectedItem as IChActionItem;
      if (Item_Selected != null)
      {
        return Item_Selected.ConfirmResult;
      }

      return IChKnownHosts.EnumKnownHostConfirmResult.ContinueOnce;
    }

    public static async Task<IChKnownHosts.EnumKnownHostConfirmResult>
      ShowAsync(Grid LayoutRootGrid, bool bNewHostKey, string strHostAddr,
                string strHostKeyName, string strHostKeyFingerprint)
    {
      ChSSHKnownHostConfirmPane DLG_SSHKnownHostConfirmPane;

      DLG_SSHKnownHostConfirmPane = new ChSSHKnownHostConfirmPane();
      DLG_SSHKnownHostConfirmPane.Init(bNewHostKey, strHostAddr, strHostKeyName, strHostKeyFingerprint);

      // Ok is the close result of a combo box choice, so the selected item then holds the user's
      // decision.
      if (await DLG_SSHKnownHostConfirmPane.DoShowAsync(LayoutRootGrid) == ChCommitButtonsBar.EnumCommit.Ok)
      {
        return DLG_SSHKnownHostConfirmPane.GetConfirmResult();
      }

      // Any close other than Ok is treated as refusing the host and maps to Disconnect.
      return IChKnownHosts.EnumKnownHostConfirmResult.Disconnect;
    }
  }
  //class ChSSHKnownHostConfirmPane
}
//namespace
