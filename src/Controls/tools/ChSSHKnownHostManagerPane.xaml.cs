/*
 * Shows the entries of the SSH known-hosts file in a list where the user can delete entries,
 * reload the file, and save the remaining lines back. RefreshListAfloat reads the file on a worker
 * thread, and OnKnownHostFileLine inserts each parsed line into the shared collection in sorted
 * order on the UI thread. The collection's change handler is attached only after a load and
 * detaches itself on the first change, so loading never marks the list as modified but any later
 * removal does. While IsModified is set, closing the window is cancelled and a confirmation runs
 * instead; confirming with Ok writes each remaining item's original raw line back to the same
 * file.
 */
#nullable disable

using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.CodeCompletion;
using Telerik.Windows.Controls;
using ValvoVia;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Controls;
using ValvoVia.Util;

namespace Drabedex.Controls
{
  /// <summary>
  ///   Interaction logic for ChSSHKnownHostManagerPane.xaml
  /// </summary>

  public partial class ChSSHKnownHostManagerPane : ChDialogUserControl
  {
    /// <summary>
    /// One display row for a parsed known-hosts line. It keeps the unparsed line so that saving can
    /// write back exactly what was read.
    /// </summary>
    public class IChKnownHostItem
    {
      public string RawSourceLine { get; private set; }

      public string Host { get; private set; }

      public string Port { get; private set; }

      public string HostKeyType { get; private set; }

      public string HostKeyLength { get; private set; }

      public string FingerprintSHA256 { get; private set; }


      public IChKnownHostItem(string strRawSourceLine,
                              string strHost, int iPort,
                              string strHostKeyType, int iHostKeyLength,
                              string strFingerprintSHA256)
      {
        RawSourceLine = strRawSourceLine;
        Host = strHost;
        // The default SSH port is shown as an empty cell, so only non-default ports appear;
        // Compare parses the empty text back to 0.
        Port = iPort == SSHConst.DefaultPortNumber ? string.Empty : iPort.ToString();
        HostKeyType = strHostKeyType;
        // A key length of zero or less shows as an empty cell.
        HostKeyLength = iHostKeyLength > 0 ? iHostKeyLength.ToString() : string.Empty;
        FingerprintSHA256 = strFingerprintSHA256;
      }

      /// <summary>
      /// Sort order used for binary-search insertion. Items whose raw line gives a BigInteger come
      /// before those that do not, ordered by that value. Ties fall back to host, port, key type,
      /// key length and fingerprint in turn. For example, two equal hosts with ports "" and "2222"
      /// compare as 0 - 2222, so the default-port entry comes first.
      /// </summary>
      public static int Compare(IChKnownHostItem Item_1, IChKnownHostItem Item_2)
      {
        //keys with digest length first
        var digestLength1 = IChKnownHosts.RawLineToBigInteger(Item_1.RawSourceLine);
        var digestLength2 = IChKnownHosts.RawLineToBigInteger(Item_2.RawSourceLine);
        int iComparisonResult = 0;

        if (digestLength1 is not null)
        {
          // A value on this side and none on the other places this item first.
          iComparisonResult = digestLength2 is null ? -1
            : digestLength1 > digestLength2 ? 1
            : digestLength1 < digestLength2 ? -1
            : 0;
        }
        else if (digestLength2 is not null)
        {
          // Only the other item has a value, so it comes first.
          iComparisonResult = 1;
        }

        if (iComparisonResult == 0)
        {
          iComparisonResult = string.Compare(Item_1.Host, Item_2.Host);
        }

        if (iComparisonResult == 0)
        {
          iComparisonResult = Item_1.Port.ToInt(0) - Item_2.Port.ToInt(0);
        }

        if (iComparisonResult == 0)
        {
          iComparisonResult = string.Compare(Item_1.HostKeyType, Item_2.HostKeyType);
        }

        if (iComparisonResult == 0)
        {
          iComparisonResult = Item_1.HostKeyLength.ToInt(0) - Item_2.HostKeyLength.ToInt(0);
        }

        if (iComparisonResult == 0)
        {
          return string.Compare(Item_1.FingerprintSHA256, Item_2.FingerprintSHA256);
        }

        return iComparisonResult;
      }
      //function Compare()
    }
    //class IChKnownHostItem

    private class IChSettings : IChNotifyPropertyChanged
    {
      /// <summary>
      /// The same instance is filled by the loader, bound to the list view and edited by deletes,
      /// so reloads clear it rather than replace it.
      /// </summary>
      private ObservableCollection<IChKnownHostItem> m_COLL_KnownHostItems = new();
      /// <summary>
      /// Drives both the discard confirmation on close and whether OK saves anything.
      /// </summary>
      private bool m_bIsModified;
      private IChRelayCommand m_RelayCommand;

      public ObservableCollection<IChKnownHostItem> KnownHostItems
      {
        get => m_COLL_KnownHostItems;
      }

      public bool IsModified
      {
        get => m_bIsModified;

        set => SetValue(ref m_bIsModified, value);
      }

      public IChRelayCommand RelayCommand => m_RelayCommand;

      /// <summary>
      /// One relay command serves every button; the parameter picks the action.
      /// </summary>
      public IChSettings(Action<object> ExecuteFunc, Predicate<object> CanExecuteFunc)
      {
        m_RelayCommand = new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
      }
    }
    //class IChSettings

    private IChSettings m_SETTINGS;



    public ChSSHKnownHostManagerPane()
    {
      InitializeComponent();

      m_SETTINGS = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);

      DataContext = m_SETTINGS;
      // Re-evaluates CanExecute so Delete is enabled only while something is selected.
      MainListView.SelectionChanged += MainListView_SelectionChanged;

      ScrollViewer.SetVerticalScrollBarVisibility(InlineDialogPane, ScrollBarVisibility.Disabled);
    }

    protected override void OneTimeFocusOnLoaded()
    {
      // The first load waits until the pane first gets focus instead of running in the
      // constructor.
      RefreshListAfloat();
    }

    private void MainListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
    }

    private async void RefreshListAfloat()
    {
      // A visible progress ring means a load is already in progress, so a second refresh is
      // ignored.
      if (IsProgressRingVisible() == true)
        return;

      ShowProgressRing(true, null);

      // Unhooked before Clear and the load so that neither counts as a user change. The list view
      // is detached until loading ends.
      m_SETTINGS.KnownHostItems.CollectionChanged -= KnownHostItems_CollectionChanged;
      MainListView.ItemsSource = null;

      m_SETTINGS.KnownHostItems.Clear();

      // Reading runs off the UI thread. Any exception is swallowed, so the list keeps whatever
      // lines were inserted before the failure.
      await Task.Run(() =>
      {
        try
        {
          IChKnownHosts.LoadKnownHostList(App.HomeFolderManager.FILEPATH_SSHKnownHosts,
                                          OnKnownHostFileLine,
                                          m_SETTINGS.KnownHostItems);
        }
        catch
        {
        }
      });

      MainListView.ItemsSource = m_SETTINGS.KnownHostItems;
      // Hooked again only after loading, so the first later edit is what sets IsModified.
      m_SETTINGS.KnownHostItems.CollectionChanged += KnownHostItems_CollectionChanged;

      m_SETTINGS.IsModified = false;

      ShowProgressRing(false, MainListView);
    }

    /// <summary>
    /// Called once per parsed line on the worker thread. The search runs here, but the insert is
    /// marshalled to the UI thread. Invoke is synchronous, so the next line's search sees this
    /// insert.
    /// </summary>
    private bool OnKnownHostFileLine(string strRawSourceLine, string strHost, int iPort,
                                     string strHostKeyType, int iHostKeyLength,
                                     string strHostKeyFingerprintSHA256,
                                     ObservableCollection<IChKnownHostItem> KnownHostItems)
    {
      IChKnownHostItem ITEM_new = new IChKnownHostItem(strRawSourceLine, strHost, iPort,
                                                       strHostKeyType, iHostKeyLength,
                                                       strHostKeyFingerprintSHA256);

      int iInsIdx =
        SortHelper.BinarySearch(KnownHostItems, ITEM_new, IChKnownHostItem.Compare);
      // A negative result is the complement of the insertion point: -4 gives ~(-4) = 3. A match
      // returns its own index, so an equal item is inserted beside it.
      if (iInsIdx < 0)
      {
        iInsIdx = ~iInsIdx;
      }

      Dispatcher.Invoke(() =>
      {
        KnownHostItems.Insert(iInsIdx, ITEM_new);
      });

      return true;
    }

    /// <summary>
    /// Fires once. It unsubscribes itself because one change is enough to mark the list modified,
    /// and RefreshListAfloat hooks it again.
    /// </summary>
    private void KnownHostItems_CollectionChanged(object sender,
                                                  System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      m_SETTINGS.KnownHostItems.CollectionChanged -= KnownHostItems_CollectionChanged;

      m_SETTINGS.IsModified = true;
    }

    private bool OnCommand_CanExecute(object parameter)
    {
      // Any parameter other than Delete, including null, leaves the command enabled.
      switch ((EnumCommonCommand?)parameter)
      {
        case EnumCommonCommand.Delete:
          return MainListView.SelectedItems.Count > 0;
      }

      return true;
    }

    private void OnCommand_Executed(object parameter)
    {
      switch ((EnumCommonCommand?)parameter)
      {
        case EnumCommonCommand.Delete:
          this.DispatchToUI(RemoveSelected);
          break;

        case EnumCommonCommand.Refresh:
          this.DispatchToUI(RefreshListAfloat);
          break;
      }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Delete:
          e.Handled = true;
          // Keyboard shortcuts go through the same command as the buttons. RemoveSelected checks
          // the selection again itself.
          m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Delete);
          break;

        case Key.F5:
          e.Handled = true;
          m_SETTINGS.RelayCommand.Execute(EnumCommonCommand.Refresh);
          break;

        default:
          base.OnKeyDown(e);
          break;
      }
    }

    private void RemoveSelected()
    {
      if (MainListView.SelectedItems.Count > 0)
      {
        // Copies the selection first, because removing items from the source changes SelectedItems
        // while it is being enumerated.
        foreach (IChKnownHostItem Item_Selected in new ArrayList(MainListView.SelectedItems))
        {
          m_SETTINGS.KnownHostItems.Remove(Item_Selected);
        }

        MainListView.Focus();
      }
    }

    /// <summary>
    /// OK with nothing changed closes as Cancel and skips the base commit.
    /// </summary>
    protected override bool OnCommit_OK()
    {
      if (m_SETTINGS.IsModified == false)
      {
        Close(ChCommitButtonsBar.EnumCommit.Cancel);
        return false;
      }

      return base.OnCommit_OK();
    }

    protected async void ConfirmCloseAfloat()
    {
      MainListView.Focus();

      // The prompt is passed the current IsModified state, and the user's choice is handled by
      // OnConfirmResult.
      await ConfirmCloseAsync("Are you sure you want to discard the changes?",
                              m_SETTINGS.IsModified, OnConfirmResult);
    }

    /// <summary>
    /// Ok saves and clears the flag. A failed save shows the error, returns false and leaves
    /// IsModified set. Cancel clears the flag without saving, so the next close passes
    /// RootWindow_PreviewClosed.
    /// </summary>
    protected bool OnConfirmResult(ChCommitButtonsBar.EnumCommit enConfirmResult)
    {
      switch (enConfirmResult)
      {
        case ChCommitButtonsBar.EnumCommit.Ok:
          try
          {
            IChKnownHosts.SaveKnownHostList(App.HomeFolderManager.FILEPATH_SSHKnownHosts,
                                            m_SETTINGS.KnownHostItems,
                                            OnSaveKnownHostItem);
            m_SETTINGS.IsModified = false;
          }
          catch (Exception ex)
          {
            ShowMsgBoxAfloat_ERROR(ex);
            return false;
          }
          //try...catch
          break;

        case ChCommitButtonsBar.EnumCommit.Cancel:
          m_SETTINGS.IsModified = false;
          break;
      }
      //switch

      return true;
    }

    private void RootWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
    {
      // Every close is blocked while there are unsaved changes. It goes ahead only once
      // OnConfirmResult clears IsModified.
      if (m_SETTINGS.IsModified == true)
      {
        //cancel close (if confirmed to close, IsModified will be set to false)
        e.Cancel = true;

        ConfirmCloseAfloat();
      }
    }

    /// <summary>
    /// The saved text is the unchanged original line, so surviving entries are written back exactly
    /// as they were read.
    /// </summary>
    private string OnSaveKnownHostItem(IChKnownHostItem SourceItem)
    {
      return SourceItem.RawSourceLine;
    }

    protected override void OnBeforeShowingWindow(RadWindow RootWindow,
                                                  FrameworkElement PositionRefControl)
    {
      RootWindow.MinHeight = 300;
      SetWindowChromeButtons(false, true, true);

      // Hooks the close guard on the hosting window before it is shown.
      RootWindow.PreviewClosed += RootWindow_PreviewClosed;

      base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
    }

    private void DoShow(FrameworkElement PositionRefControl)
    {
      // Opens in a 640 by 400 window positioned relative to the given control.
      ShowInWindow(PositionRefControl, InlineDialogPane, 640, 400);
    }

    /// <summary>
    /// Each call creates a fresh pane, which loads the file again.
    /// </summary>
    public static void Show(FrameworkElement PositionRefControl)
    {
      ChSSHKnownHostManagerPane DLG;

      DLG = new ChSSHKnownHostManagerPane();
      DLG.DoShow(PositionRefControl);
    }
  }
  //class ChSSHKnownHostManagerPane
}
//namespace
