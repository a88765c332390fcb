/*
 * Collects local files and folders into a name-sorted upload list and uploads them over an SSH2
 * session to a remote folder. A private settings object serves as the data context and owns the
 * list, the remote folder path, the font values and a relay command that routes back into this
 * pane's execute and can-execute handlers. Init must run after construction to supply the session,
 * the terminal and any initial paths; when no remote folder is known, a folder picker is queued on
 * the UI dispatcher. Starting an upload swaps the dialog content for a status panel, and closing
 * that panel restores the list and pushes any remote folder change back to the terminal. Column
 * widths for both views live in static arrays and are saved to local settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Util;
using Telerik.Windows.Controls;

namespace Drabedex.Controls.FileTransfer;

public partial class ChSftpUploadPane : ChDialogUserControl
{
    // Sizable columns:
    // 0: Name, 1: Upload Location, 2: Type, 3: Size, 4: Last Modified
    private static double[] m_ARR_dColumnWidths_MAIN    = Array.Empty<double>();
    /// <summary>
    /// Static, so every instance shares the last widths: the main array is loaded in the
    /// constructor and the status array when the status panel is first created, and both are
    /// refreshed and saved by SaveColumnWidths.
    /// </summary>
    private static double[] m_ARR_dColumnWidths_STATUS  = Array.Empty<double>();

    private IChSettings                 m_SETTINGS;
    /// <summary>
    /// Set by Init; SelectRemoteFolder and CloseUploadStatusPane push remote folder changes to it.
    /// </summary>
    private IChTerminal                 m_TERM;
    /// <summary>
    /// Set when the context menu opens over a list row and null otherwise; it gates
    /// OpenContainingFolder.
    /// </summary>
    private IChFileTransferItem?        m_ContextMenuTargetItem;
    
    /// <summary>
    /// Holds the list content while the status panel is shown: it is set when the panel is swapped
    /// in and cleared when the panel is swapped out, so it is non-null only during that time.
    /// </summary>
    private object?                     m_CTRL_DlgContent;
    /// <summary>
    /// Created lazily on the first upload and reused for every later one.
    /// </summary>
    private ChSftpUploadStatusPanel?    m_CTRL_SftpUploadStatusPanel;

    //==========================================================

    #region Tree Child's Font Customization
    public System.Windows.Media.FontFamily ItemsFontFamily
    {
        // The font properties forward to m_SETTINGS, the DataContext, so the list bindings read
        // the same values.
        get { return m_SETTINGS.ItemsFontFamily; }
        set { m_SETTINGS.ItemsFontFamily = value; }
    }

    //----------

    public double ItemsFontSize
    {
        get { return m_SETTINGS.ItemsFontSize; }
        set { m_SETTINGS.ItemsFontSize = value; }
    }

    //----------

    public System.Windows.FontWeight ItemsFontWeight
    {
        get { return m_SETTINGS.ItemsFontWeight; }
        set { m_SETTINGS.ItemsFontWeight = value; }
    }
    #endregion

    //==========================================================

    public ChSftpUploadPane()
    {
        InitializeComponent();
        InlineDialogPane.OkButtonContent        = "Upload";
        InlineDialogPane.CancelButtonContent    = "Close";
        
        // Fills the shared main width array from saved settings; the flag selects the main list
        // here and the status list when false.
        AppLocalSettings.InitLastState_UploadPane(true, ref m_ARR_dColumnWidths_MAIN);
        
        LocalFolderListView.AllowDrop   = true;
        LocalFolderListView.DragOver    += LocalFolderListView_DragOver;
        LocalFolderListView.Drop        += LocalFolderListView_Drop;
        LocalFolderListView.SelectionChanged    += LocalFolderListView_SelectionChanged;        
        LocalFolderListView.Loaded              += LocalFolderListView_Loaded;

        // The relay command's callbacks are this pane's handlers, so command state in the XAML is
        // decided by OnCommand_CanExecute.
        m_SETTINGS                  = new IChSettings(OnCommand_Executed, OnCommand_CanExecute);
        this.DataContext            = m_SETTINGS;
        LocalFolderListView.ItemsSource         = m_SETTINGS.UploadItems;
        this.SizeChanged                        += ChSftpUploadPane_SizeChanged;
        
        // With the pane's own vertical scrolling off, the list has to scroll itself inside the
        // height that UpdateLocalFolderListSize gives it.
        ScrollViewer.SetVerticalScrollBarVisibility(InlineDialogPane, ScrollBarVisibility.Disabled);
    }

    //----------

    protected override void OneTimeFocusOnLoaded()
    {
        UIHelper.FocusWithin(LocalFolderListView);
    }

    //----------

    private void LocalFolderListView_Loaded(object sender, RoutedEventArgs e)
    {
        UIHelper.FocusWithin(LocalFolderListView);
    }
    
    //----------

    private void ChSftpUploadPane_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLocalFolderListSize();
    }

    //----------

    private void UpdateLocalFolderListSize()
    {
        // Forces layout first so the maximum height is measured from the current size, for example
        // right after the content is swapped back.
        InlineDialogPane.UpdateLayout();

        UIHelper.AutoMaxHeightToParentScrollViewer(LocalFolderListView, InlineDialogPane.Content as Grid);

        UIHelper.FocusWithin(LocalFolderListView);
    }

    //==========================================================

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Enter, Escape and Backspace return without calling the base handler; only Delete and
        // other keys reach base.OnPreviewKeyDown.
        switch (e.Key)
        {
            case Key.Enter:
                // Exact comparison, so Ctrl+Enter triggers the upload but Ctrl+Shift+Enter or
                // plain Enter does not.
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    KeyToCommitButtonClick_ENTER(true);
                }
                //<--
                return;
                // ^
                // | Ctrl+ENTER: Upload

            //----------

            case Key.Escape:
                // While the status panel is shown, Escape in a text box returns focus to its list,
                // and any other Escape is swallowed until the transfer finishes; after that it
                // stays unhandled.
                if (InlineDialogPane.Content == m_CTRL_SftpUploadStatusPanel)
                {
                    if (e.OriginalSource is TextBox)
                    {
                        e.Handled = true;
                        m_CTRL_SftpUploadStatusPanel.FocusToList();
                    }

                    //----------

                    else if (!m_CTRL_SftpUploadStatusPanel.IsTransferDone)
                    {
                        e.Handled = true;
                    }
                    //<--
                }

                //----------

                else if (e.OriginalSource is TextBox)
                {
                    e.Handled = true;
                    UIHelper.FocusWithin(LocalFolderListView);
                }
                //<--
                return;
                // ^
                // | ESC: Focus To List
                // | Disable ESC key while the transfer is running.

            //----------

            case Key.Back:
                // Backspace leaves the status panel only once the transfer is done, so a running
                // transfer keeps its view.
                if (InlineDialogPane.Content == m_CTRL_SftpUploadStatusPanel && m_CTRL_SftpUploadStatusPanel.IsTransferDone)
                {
                    e.Handled = true;
                    CloseUploadStatusPane();
                }
                //<--
                return;
                // ^
                // | BACKSPACE : Close Panel

            //----------

            case Key.Delete:
                if (LocalFolderListView.SelectedItem != null)
                {
                    // Removal is queued on the dispatcher, so it runs after this key event has
                    // finished routing.
                    UIHelper.DispatchToUI(this, delegate()
                    {
                        m_SETTINGS.RelayCommand.Execute(EnumFileTransferCommand.Remove);
                    });
                }
                //<--
                break;
                // ^
                // | DELETE: Remove Selected
        }
        //<--
        
        base.OnPreviewKeyDown(e);
    }

    //==========================================================

    public void Init(IChSSH2 CoreSSH2, IChTerminal CoreTerminal, Control FontSyncSourceCtrl, string[]? ARR_strUploadItemPaths = null)
    {
        this.m_TERM = CoreTerminal;

        // The remote path comes from the terminal and may be empty, which triggers the folder
        // prompt below.
        m_SETTINGS.Init(CoreSSH2, m_TERM.CharacterCodePage, m_TERM.GetRemoteFolderPath());
        m_SETTINGS.ItemsFontFamily  = FontSyncSourceCtrl.FontFamily;
        m_SETTINGS.ItemsFontWeight  = FontWeights.Light;
         
        // Applies the widths loaded in the constructor; an empty array is what the shared field
        // starts with.
        ValvoVia.UIHelper.SetListViewColumnWidths(LocalFolderListView, m_ARR_dColumnWidths_MAIN);

        //----------

        if (ARR_strUploadItemPaths != null)
        {
            AddFilePaths(ARR_strUploadItemPaths);
        }

        if (string.IsNullOrEmpty(m_SETTINGS.RemoteFolderPath))
        {
            // Deferred so the folder picker opens after this pane has finished initialising.
            UIHelper.DispatchToUI(this, EnsureRemoteFolderPathAfloat);
        }
    }

    //----------

    private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
    {
        // Adapter with the shape the status panel expects for its message callback.
        ShowMsgBoxAfloat(strMsg, null, enIcon);
    }

    //----------

    private async void EnsureRemoteFolderPathAfloat()
    {
        // Stays null unless the remote folder check returns a list of paths to add after the loop.
        string? strAddFilePathList = null;

        while (string.IsNullOrEmpty(m_SETTINGS.RemoteFolderPath))
        {
            // Each pass shows the picker, starting from the current (empty) remote path.
            string? strRemoteFolderPath = ChSftpSelectRemoteFolderPane.ShowInWindow(this, m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.RemoteFolderPath, m_SETTINGS.ItemsFontFamily, m_SETTINGS.ItemsFontSize, m_SETTINGS.ItemsFontWeight);

            if (!string.IsNullOrEmpty(strRemoteFolderPath))
            {
                m_SETTINGS.RemoteFolderPath = strRemoteFolderPath;
                // Runs the status panel's remote folder check and may return a list of paths,
                // which is turned into local absolute paths after the loop.
                strAddFilePathList  = await ChSftpUploadStatusPanel.Door_StartCheckRemoteFoler_BeforeShowStatusPanel_Afloat(m_SETTINGS.CoreSSH2, m_SETTINGS.RemoteFolderPath, m_SETTINGS.CharCodePage, ShowMsgBox);

                // The loop ends here unless an alert prompt is still open.
                if (!UIHelper.IsRadAlertPrompt())
                {
                    break;
                }
            }
            //----------
            
            else
            {
                m_SETTINGS.CoreSSH2.CloseSession(); // Required if remote folder is invalid. after canceling form, though no action by user toward SSH2.
                // Cancelling the picker also closes the hosting dialog, since the pane cannot
                // upload without a remote folder.
                UIHelper.GetHostDialog(this)?.CloseDialog(true, false);
                break;
            }
        }
        //<--

        //----------

        if (strAddFilePathList != null)
        {
            AddFilePaths(ChSftpUploadStatusPanel.Door_GetLocalAbsPathsFromList(strAddFilePathList));
        }
    }

    //==========================================================

    private bool OnCommand_CanExecute(object? parameter)
    {
        // A null parameter or any command not listed below is always enabled.
        switch ((EnumFileTransferCommand?)parameter)
        {
            case EnumFileTransferCommand.Remove : 
                // Remove is enabled only while at least one row is selected.
                return LocalFolderListView.SelectedItems.Count > 0;

            //----------
            
            case EnumFileTransferCommand.OpenContainingFolder:
                return m_ContextMenuTargetItem != null;
        }
        //<--
        return true;
    }

    //----------

    private void OnCommand_Executed(object? parameter)
    {
        switch ((EnumFileTransferCommand?)parameter)
        {
            case EnumFileTransferCommand.SelectRemoteFolder : 
                // Queued so the folder picker opens after the command invocation returns.
                UIHelper.DispatchToUI(this, SelectRemoteFolder);
                break;

            //----------

            case EnumFileTransferCommand.Add : 
                string[]? arr_strLocalPath = SharedUtil.PickAnyLocalFiles("Select files and folders for upload...", true);
                if (arr_strLocalPath != null)
                {
                    AddFilePaths(arr_strLocalPath);
                }
                break;
            
            case EnumFileTransferCommand.Remove : 
                // Copies the selection first, because each Remove changes SelectedItems and would
                // break enumeration of the live collection.
                foreach (IChFileTransferItem removeItem in new ArrayList(LocalFolderListView.SelectedItems))
                {
                    m_SETTINGS.UploadItems.Remove(removeItem);
                }
                //<--

                LocalFolderListView.Focus();
                break;

            //----------

            case EnumFileTransferCommand.OpenContainingFolder:
                if (m_ContextMenuTargetItem != null)
                {
                    SharedUtil.OpenContainingFolderInFileExplorer(m_ContextMenuTargetItem.LocalAbsPath);
                }
                break;
        }
        //<--
    }

    //==========================================================

    private void LocalFolderListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Re-evaluates Remove's enabled state, which depends on the selection count.
        m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
    }

    //----------

    private void LocalFolderListView_DragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Accepts only file drops whose source allows Copy or Move; a source offering just Copy
        // still shows the Move effect.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && (e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Move)) != 0)
        {
            e.Effects = DragDropEffects.Move;
        }
        //<--
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    //----------

    private void LocalFolderListView_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // FileDrop data holds full paths, one per dropped file or folder.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] arr_strLocalPath)
            {
                AddFilePaths(arr_strLocalPath);
            }
        }
    }

    //----------

    private void SelectRemoteFolder()
    {
        // Unlike the startup prompt, cancelling here keeps the current folder and leaves the
        // dialog open.
        string? strRemoteFolderPath = ChSftpSelectRemoteFolderPane.ShowInWindow(this, m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.RemoteFolderPath, m_SETTINGS.ItemsFontFamily, m_SETTINGS.ItemsFontSize, m_SETTINGS.ItemsFontWeight);
        if (!string.IsNullOrEmpty(strRemoteFolderPath))
        {
            m_SETTINGS.RemoteFolderPath = strRemoteFolderPath;
            // Keeps the terminal's remote folder in step with the choice made here.
            m_TERM?.UpdateRemoteFolderPath(strRemoteFolderPath);
        }
        //<--
    }

    //==========================================================

    private void AddFilePaths(IList<string> FilePathList)
    {
        // DoAddFilePaths returns the first newly inserted item, or null when nothing was added.
        IChFileTransferItem? addedItem = DoAddFilePaths(FilePathList);
        if (addedItem != null)
        {
            LocalFolderListView.SelectedItem = addedItem;
            // Scrolling waits for the dispatcher so the new row has been laid out before it is
            // brought into view.
            UIHelper.DispatchToUI(this, delegate()
            {
                UIHelper.ScrollSelectedItemIntoView(LocalFolderListView);
            });
        }
        //<--
    }

    //----------

    private IChFileTransferItem? DoAddFilePaths(IList<string> FilePathList)
    {
        // One candidate item is reused across paths that are rejected; a new one is allocated only
        // after the previous candidate has been inserted.
        IChFileTransferItem?    searchItem  = null;
        IChFileTransferItem?    firstItem   = null;
        string                  strLocalAbsPath;
        int                     iIndex;
        bool                    bWarn = false;

        for (int index = 0; index < FilePathList.Count; index++)
        {
            strLocalAbsPath = FilePathList[index];
            try
            {
                searchItem ??= new IChFileTransferItem();
                
                searchItem.Name      = SharedUtil.GetLastPathItem(strLocalAbsPath);
                // GetAttributes throws for a missing or unreachable path, which lands in the catch
                // below and skips only that path.
                searchItem.FileType  = File.GetAttributes(strLocalAbsPath).HasFlag(System.IO.FileAttributes.Directory) ? IChFileTransferItem.EnumFileType.Folder : IChFileTransferItem.EnumFileType.File;

                // Every insert in this pane goes through here at the search index, which keeps
                // UploadItems sorted by CompareNameAsc as the binary search requires.
                iIndex  = SortHelper.BinarySearch(m_SETTINGS.UploadItems, searchItem, IChFileTransferItem.CompareNameAsc);
                // A match means an entry that compares equal by name already exists; the path is
                // skipped, and one warning is shown after the loop.
                if (iIndex >= 0)
                {
                    bWarn = true;
                    continue;
                }
                //<--

                iIndex  = ~iIndex; // Negative value from BinarySearch
                
                // The search used the name from GetLastPathItem; the name is then reset from
                // FileInfo or DirectoryInfo for display.
                searchItem.LocalAbsPath = strLocalAbsPath;
                if (searchItem.FileType == IChFileTransferItem.EnumFileType.Folder)
                {
                    DirectoryInfo dirInfo   = new DirectoryInfo(strLocalAbsPath);
                    searchItem.Name         = dirInfo.Name;
                    // Folders get size zero; their contents are not measured here.
                    searchItem.Size         = 0L;
                    searchItem.Timestamp    = dirInfo.LastWriteTimeUtc;
                }
                //<--

                else
                {
                    FileInfo fileInfo       = new FileInfo(strLocalAbsPath);
                    searchItem.Name         = fileInfo.Name;
                    searchItem.Size         = fileInfo.Length;
                    searchItem.Timestamp    = fileInfo.LastWriteTimeUtc;
                }
                //<--

                m_SETTINGS.UploadItems.Insert(iIndex, searchItem);
                // Only the first inserted item is kept for selection, so a multi-path drop selects
                // the earliest successful one.
                firstItem   ??= searchItem;
                // Cleared so the next path gets a fresh object and does not change the item just
                // inserted.
                searchItem  = null;
            }
            catch (Exception e)
            {
                // Each failing path shows its own error, and the loop goes on with the remaining
                // paths.
                this.ShowMsgBoxAfloat_ERROR(e);
            }
        }
        //<--
        
        m_SETTINGS.UpdateRelatedProperties();
        
        // A single warning covers any number of duplicate names in this batch.
        if (bWarn)
        {
            this.ShowMsgBoxAfloat_ERROR("A file or folder cannot be added when your upload list already has an entry with the same name.");
        }
        //<--

        return firstItem;
    }

    //==========================================================

    protected override bool OnCommit_CANCEL()
    {
        // Cancel first aborts a running transfer, then follows the base cancel behaviour.
        CancelFileTransfer();
        //<--

        return base.OnCommit_CANCEL();
    }

    //----------

    protected override bool OnCommit_OK()
    {
        // While a transfer runs, OK acts as Abort; otherwise it starts or restarts the upload.
        if (!CancelFileTransfer())
        {
            StartUploadAfloat();
        }

        // Always false: both starting and aborting happen here rather than in the base commit.
        return false;
    }

    //----------

    private bool CancelFileTransfer()
    {
        // True only when the status panel is visible and its transfer has not finished, which is
        // when Abort is called.
        if (InlineDialogPane.Content == m_CTRL_SftpUploadStatusPanel && !m_CTRL_SftpUploadStatusPanel.IsTransferDone)
        {
            m_CTRL_SftpUploadStatusPanel.Abort();
            return true;
        }
        //<--

        return false;
    }

    //----------

    private async void StartUploadAfloat()
    {
        // Checks the session and an empty list before any UI changes, so a rejected start leaves
        // the buttons as they were.
        if (m_SETTINGS.CoreSSH2.LinkState == EnumLinkState.Disconnected)
        {
            this.ShowMsgBoxAfloat_ERROR("Session is closed and file transfer channels cannot be created.");
            return;
        }
        //<--

        if (m_SETTINGS.UploadItems.Count <= 0)
        {
            this.ShowMsgBoxAfloat_ERROR("No files or folders are selected.");
            return;
        }
        //<--

        //----------

        InlineDialogPane.OkButtonContent            = "Abort";
        // During the transfer OK becomes Abort and Cancel is disabled; both are restored after the
        // await.
        InlineDialogPane.IsCancelButtonEnabled      = false;
        

        if (m_CTRL_SftpUploadStatusPanel == null)
        {
            m_CTRL_SftpUploadStatusPanel = new ChSftpUploadStatusPanel()
            {
                ItemsFontFamily = m_SETTINGS.ItemsFontFamily,
                ItemsFontSize   = m_SETTINGS.ItemsFontSize,
                ItemsFontWeight = m_SETTINGS.ItemsFontWeight,
            };
            m_CTRL_SftpUploadStatusPanel.SetCallbackFunctions(ShowMsgBox);
            m_CTRL_SftpUploadStatusPanel.CloseClick     += SftpUploadStatusPanel_CloseClick;
            // Loads the status list widths once, together with the single creation of the panel.
            AppLocalSettings.InitLastState_UploadPane(false, ref m_ARR_dColumnWidths_STATUS);
        }
        //<--

        //----------
        
        SaveColumnWidths();
        
        // The list is snapshotted only when the panel is being swapped in; a restart while it is
        // still shown reuses the panel's existing list and state.
        if (InlineDialogPane.Content != m_CTRL_SftpUploadStatusPanel)
        {
            // A separate copy, so editing UploadItems later does not change the list the panel is
            // working on.
            List<IChFileTransferItem>   list_uploadItems = new List<IChFileTransferItem>(m_SETTINGS.UploadItems.Count);
            foreach (IChFileTransferItem uploadItem in m_SETTINGS.UploadItems)
            {
                list_uploadItems.Add(uploadItem);
            }
            //<--
            
            m_CTRL_SftpUploadStatusPanel.Init(m_SETTINGS.CoreSSH2, m_SETTINGS.CharCodePage, m_SETTINGS.RemoteFolderPath, list_uploadItems);
            m_CTRL_SftpUploadStatusPanel.SetListViewColumnWidths(m_ARR_dColumnWidths_STATUS);
            // Keeps the list content so CloseUploadStatusPane can put it back.
            m_CTRL_DlgContent               = InlineDialogPane.Content;
            InlineDialogPane.Content        = m_CTRL_SftpUploadStatusPanel;
        }
        //<--

        m_CTRL_SftpUploadStatusPanel.FocusToList();
        
        // Control returns here only after the upload ends, whether it finished or was aborted.
        await m_CTRL_SftpUploadStatusPanel.UploadAsync();

        //----------

        InlineDialogPane.OkButtonContent        = "Upload";
        InlineDialogPane.IsCancelButtonEnabled  = true;
        // OK stays disabled if the session dropped during the transfer, because no new channel
        // could be created.
        InlineDialogPane.IsOkButtonEnabled      = m_SETTINGS.CoreSSH2.LinkState != EnumLinkState.Disconnected;
    }

    //==========================================================

    private void SftpUploadStatusPanel_CloseClick(object? sender, EventArgs e)
    {
        CloseUploadStatusPane();
    }

    //----------

    private void CloseUploadStatusPane()
    {
        // Nothing to do when no content was swapped out or when it is already showing.
        if (m_CTRL_DlgContent == null || InlineDialogPane.Content == m_CTRL_DlgContent)
        {
            return;
        }
        //<--
        

        SaveColumnWidths();        

        // The status panel may have switched remote folders; the change is copied back and sent to
        // the terminal.
        if (m_CTRL_SftpUploadStatusPanel.RemoteFolderPath != m_SETTINGS.RemoteFolderPath)
        {
            m_SETTINGS.RemoteFolderPath = m_CTRL_SftpUploadStatusPanel.RemoteFolderPath;
            m_TERM?.UpdateRemoteFolderPath(m_SETTINGS.RemoteFolderPath);
        }

        //----------

        InlineDialogPane.Content    = m_CTRL_DlgContent;
        m_CTRL_DlgContent           = null;
        // Resizing is queued so it runs after the restored content has been laid out.
        UIHelper.DispatchToUI(this, UpdateLocalFolderListSize); 
        
        //----------

        InlineDialogPane.OkButtonContent    = "Upload";
        InlineDialogPane.Focus();
    }

    //==========================================================

    protected override void OnPaneRemoved()
    {
        // Saves the widths of whichever view is showing when the pane is removed.
        SaveColumnWidths();
        base.OnPaneRemoved();
    }

    //----------

    private void SaveColumnWidths()
    {
        // Only the visible view's widths are read, and they are persisted only when the update
        // reports a change.
        if (InlineDialogPane.Content == m_CTRL_SftpUploadStatusPanel)
        {
            if (m_CTRL_SftpUploadStatusPanel.UpdateListViewColumnWidths(ref m_ARR_dColumnWidths_STATUS))
            {
                AppLocalSettings.SaveLastState_UploadPane(false, m_ARR_dColumnWidths_STATUS);
            }
        }
        //<--

        else if (UIHelper.UpdateListViewColumnWidths(LocalFolderListView, ref m_ARR_dColumnWidths_MAIN))
        {
            AppLocalSettings.SaveLastState_UploadPane(true, m_ARR_dColumnWidths_MAIN);
        }
    }

    //==========================================================

    private void LocalFolderListView_ContextMenuOpening(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
        // Sets the target only when the click was on a ListViewItem bound to a transfer item; a
        // click elsewhere clears it.
        if (sender is RadContextMenu contextMenu && contextMenu.GetClickedElement<ListViewItem>() is ListViewItem item && item.DataContext is IChFileTransferItem TargetItem)
        {
            m_ContextMenuTargetItem = TargetItem;
        }
        //<--

        else
        {
            m_ContextMenuTargetItem = null;
        }
        //<--

        m_SETTINGS.RelayCommand.NotifyCanExecuteChanged();
    }

    //----------

    private class IChSettings : IChNotifyPropertyChanged
    {
        /// <summary>
        /// Null until Init; the CoreSSH2 getter throws ArgumentNullException before then.
        /// </summary>
        private IChSSH2?            m_CoreSSH2;
        /// <summary>
        /// UTF-8 only until Init replaces it with the terminal's code page.
        /// </summary>
        private CodePage            m_enCharCodePage    = CodePage.utf8;
        private string              m_strRemoteFolderPath = string.Empty;
        private ObservableCollection<IChFileTransferItem>   m_COLL_UploadItems  = new ObservableCollection<IChFileTransferItem>();
        /// <summary>
        /// Cached state, so UpdateRelatedProperties can raise notifications only when the list
        /// switches between empty and non-empty.
        /// </summary>
        private bool                m_bIsUploadListEmpty    = true;

        /// <summary>
        /// Shared by all commands in the pane; the command parameter tells them apart.
        /// </summary>
        private IChRelayCommand     m_RelayCommand;
        

        /// <summary>
        /// Defaults from shared resources until Init takes the family and weight from the font
        /// source control.
        /// </summary>
        private System.Windows.Media.FontFamily m_ItemsFontFamily = App.SharedResources.DefaultFontFamily;
        private double                          m_dItemsFontSize  = App.SharedResources.DefaultFontSize;
        private System.Windows.FontWeight       m_ItemsFontWeight = System.Windows.FontWeights.Normal;

        //----------

        public IChSSH2                          CoreSSH2                    { get { ArgumentNullException.ThrowIfNull(m_CoreSSH2, nameof(m_CoreSSH2)); return m_CoreSSH2; } }
        public CodePage                         CharCodePage                { get { return m_enCharCodePage; } }
        public string                           RemoteFolderPath            { get { return m_strRemoteFolderPath; } set { SetValue(ref m_strRemoteFolderPath, value); } }
        /// <summary>
        /// Shows the empty-list hint only while the cached flag says the list is empty.
        /// </summary>
        public Visibility                       IsUploadListEmptyVisibility { get { return m_bIsUploadListEmpty ? Visibility.Visible : Visibility.Collapsed; } }
        public ObservableCollection<IChFileTransferItem>  UploadItems             { get { return m_COLL_UploadItems; } }

        //----------

        public IChRelayCommand  RelayCommand    { get { return m_RelayCommand; } }

        //----------

        public System.Windows.Media.FontFamily ItemsFontFamily
        {
            get { return m_ItemsFontFamily; }
            set { SetValue(ref m_ItemsFontFamily, value); }
        }

        //----------

        public double ItemsFontSize
        {
            get { return m_dItemsFontSize; }
            set { SetValue(ref m_dItemsFontSize, value); }
        }

        //----------

        public System.Windows.FontWeight ItemsFontWeight
        {
            get { return m_ItemsFontWeight; }
            set { SetValue(ref m_ItemsFontWeight, value); }
        }

        //==========================================================

        public IChSettings(Action<object?> ExecuteFunc, Predicate<object?> CanExecuteFunc)
        {
            m_RelayCommand  = new IChRelayCommand(ExecuteFunc, CanExecuteFunc);
        }

        public void Init(IChSSH2 CoreSSH2, CodePage enCharCodePage, string strRemoteFolderPath)
        {
            // Stores the session and code page directly but sets the path through its property, so
            // bindings see the new path.
            this.m_CoreSSH2         = CoreSSH2;
            this.m_enCharCodePage   = enCharCodePage;
            this.RemoteFolderPath   = strRemoteFolderPath;
        }

        //----------

        public void UpdateRelatedProperties()
        {
            // Acts only on a change: with 3 items and the flag true it clears the flag and
            // notifies; with 3 items and the flag false it returns; with 0 items and the flag
            // false it sets the flag and notifies; with 0 items and the flag true it returns.
            if (m_COLL_UploadItems.Count > 0)
            {
                if (m_bIsUploadListEmpty)
                {
                    m_bIsUploadListEmpty = false;
                }
                //<--

                else 
                {
                    return;
                }
                //<--
            }

            //----------

            else if (!m_bIsUploadListEmpty)
            {
                m_bIsUploadListEmpty = true;
            }

            //----------

            else
            {
                return;
            }
            //<--
            
            NotifyPropertyChanged(nameof(IsUploadListEmptyVisibility));
            // Command state is refreshed along with the hint, since the list contents changed.
            m_RelayCommand.NotifyCanExecuteChanged();
        }

    }
}
