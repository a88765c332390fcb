/*
 * Shows the address-book folder as an editable tree of ".tkn" token files and subfolders, with a
 * collapsible notes panel for the selected item. Toolbar buttons, the Edit drop-down, key presses
 * and double-clicks all go through one relay command, whose execute and can-execute handlers
 * switch on EnumAddressBookCommand. Two fields hold the notes state: the target path without
 * extension and a modified flag. LoadNotes calls SaveNotes before it changes that path, so pending
 * text goes to the previous item. File work goes to the tree view's async helpers, but
 * drag-and-drop moves files on disk directly, and layout save/load keeps the notes panel height.
 */
using ValvoVia;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;
using ValvoVia.Util;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using Drabedex.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;

namespace Drabedex.DockPanes
{
    /// <summary>
    /// Interaction logic for AddressBookPane.xaml
    /// </summary>
    public partial class AddressBookPane : UserControl, IIChPaneContent
    {
        /// <summary>
        /// Payload of the Connect callback: the selected token's UrlPath and the protocol chosen by
        /// the command, which is UNKNOWN for plain Connect.
        /// </summary>
        public class ConnectEventArgs : EventArgs
        {
            public string SelectedItemUrl { get; private set; }
            public EnumTcpIpProtocol SelectedProtocol { get; private set; }

            public ConnectEventArgs(string strSelectedItemUrl, EnumTcpIpProtocol enSelectedProtocol)
            {
                SelectedItemUrl = strSelectedItemUrl;
                SelectedProtocol = enSelectedProtocol;
            }
        }

        public const string PaneIcon = "\xE838";    // networking-globe

        /// <summary>
        /// Returns the command built in the constructor; XAML bindings reach it through the
        /// DataContext set to this pane.
        /// </summary>
        public IChRelayCommand RelayCommand { get { return m_RelayCommand; } }
        private IChRelayCommand? m_RelayCommand;

        /// <summary>
        /// Invoked by every Connect command when a token (not a folder) is selected; handlers
        /// receive the URL path and protocol and decide how to open the session.
        /// </summary>
        public EventHandler<ConnectEventArgs>? Connect;

        public AddressBookPane()
        {
            // Initialize the XAML
            this.InitializeComponent();
            // The command must exist before the toolbar is built, because InitToolBar passes it to
            // every button and menu item.
            m_RelayCommand = new IChRelayCommand(OnMenu_Executed, OnMenu_CanExecute);
            // Toolbar items are added on the first Loaded, when the toolbar is ready; the handler
            // then detaches itself.
            MainToolBar.Loaded += MainToolBar_Loaded;

            // Inline editing is enabled for renames, but PreviewEdited cancels the tree's own edit
            // and renames on disk instead.
            SessionTokenTreeView.IsEditable = true;
            SessionTokenTreeView.PreviewEdited += SessionTokenTreeView_Edited;
            SessionTokenTreeView.SelectionChanged += SessionTokenTreeView_SelectionChanged;
            SessionTokenTreeView.IsEnabledChanged += SessionTokenTreeView_IsEnabledChanged;
            SessionTokenTreeView.ItemDoubleClick += SessionTokenTreeView_ItemDoubleClick;
            SessionTokenTreeView.MouseRightButtonDown += SessionTokenTreeView_MouseRightButtonDown;
            // The tree calls RefreshItemsAsync whenever it reloads, for example after the Refresh
            // command's ReloadItems.
            SessionTokenTreeView.SetRefreshItemsCallback(RefreshItemsAsync);

            // Handle drop events in order to move files around.
            DragDropManager.AddPreviewDragEnterHandler(SessionTokenTreeView, SessionTokenTreeView_OnPreviewDragEnter, true);
            // The final true registers for events already marked handled, so these checks still
            // run when the tree handles the drag itself.
            DragDropManager.AddDragOverHandler(SessionTokenTreeView, SessionTokenTreeView_OnDragOver, true);
            DragDropManager.AddDropHandler(SessionTokenTreeView, SessionTokenTreeView_OnDrop, true);

            // Default notes panel height; OnLayoutLoaded replaces it with a saved value.
            SessionTokenTreeView.SplitBottomContentHeight = _CONST_dNotesPanelInitHeight;
            SessionTokenTreeView.SplitBottomVisibilityChanged += SessionTokenTreeView_SplitBottomVisibilityChanged;

            // The original background is kept so it can be restored when the notes box loses
            // keyboard focus.
            m_BRUSH_SplitBottomBackground = SessionTokenTreeView.SplitBottomBackground;
            m_BRUSH_SplitBottomFocusedBackground = App.SharedResources.PrimarySolidBackgroundBrush;

            NotesTextBox.IsKeyboardFocusedChanged += NotesTextBox_IsKeyboardFocusedChanged;
            NotesTextBox.TextChanged += NotesTextBox_TextChanged;
            NotesTextBox.LostFocus += NotesTextBox_LostFocus;

            // Lets the pane itself take focus; OnGotFocus then hands focus to the tree.
            Focusable = true;

            ChDockPaneExtraProperties.SetAutoUpdateIconText(this);
            this.DataContext = this;
            this.EnsureDockPaneFocusOnLoaded();
        }

        /// <summary>
        /// Selects the item under the pointer before any context menu opens, so commands act on the
        /// clicked item and not on the old selection. Clicks on empty space leave the selection
        /// unchanged.
        /// </summary>
        private void SessionTokenTreeView_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var OBJ_treeContainer = SessionTokenTreeView.GetContainerAtPoint<RadTreeViewItem>(e.GetPosition(SessionTokenTreeView));
            if (OBJ_treeContainer != null &&
                OBJ_treeContainer.DataContext is IChFileTreeItem SELECTED_file)
            {
                SessionTokenTreeView.SelectedItem = SELECTED_file;

                OBJ_treeContainer.Focus();
                // Re-runs OnMenu_CanExecute so button states follow the new selection.
                m_RelayCommand!.NotifyCanExecuteChanged();
            }
        }

        private double _CONST_dNotesPanelInitHeight = 100;
        /// <summary>
        /// Showing the panel loads notes for the current selection, and hiding it writes pending
        /// edits. The early return prevents a reload when notes are already loaded and either
        /// nothing file-like is selected or the loaded path matches the selected token.
        /// </summary>
        private void SessionTokenTreeView_SplitBottomVisibilityChanged(object? sender, EventArgs e)
        {
            if (SessionTokenTreeView.SplitBottomVisibility == Visibility.Visible)
            {
                // The path comparison ignores case, in line with Windows file names.
                if (string.IsNullOrEmpty(m_NOTES_strRelFilePathWithoutExt) == false &&
                    (!(SessionTokenTreeView.SelectedItem is IChFileTreeItem selectedItem) ||
                     string.Compare(m_NOTES_strRelFilePathWithoutExt, SharedUtil.AlterFileNameExt(selectedItem.FullNamePath), StringComparison.OrdinalIgnoreCase) == 0))
                {
                    return;
                }

                LoadNotes();
                return;
            }

            SaveNotes();
        }

        /// <summary>
        /// Base path of the notes file now shown in NotesTextBox; an empty value means there is no
        /// target, and SaveNotes then writes nothing.
        /// </summary>
        private string m_NOTES_strRelFilePathWithoutExt = string.Empty;
        /// <summary>
        /// Set by every text change, including the text that LoadNotes assigns in code, so
        /// LoadNotes clears it again afterward.
        /// </summary>
        private bool m_NOTES_bIsModified;

        private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_NOTES_bIsModified = true;
        }

        /// <summary>
        /// Leaving the notes box always saves; the AutoSaveNotes item is only a checked indicator
        /// that cannot be clicked.
        /// </summary>
        private void NotesTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveNotes();
        }

        private Brush m_BRUSH_SplitBottomBackground;
        private Brush m_BRUSH_SplitBottomFocusedBackground;
        /// <summary>
        /// Tints the notes area while the box has keyboard focus, so the user can see that typing
        /// goes to the notes.
        /// </summary>
        private void NotesTextBox_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SessionTokenTreeView.SplitBottomBackground = NotesTextBox.IsKeyboardFocused ? m_BRUSH_SplitBottomFocusedBackground : m_BRUSH_SplitBottomBackground;
        }

        /// <summary>
        /// Scans the address-book directory for ".tkn" entries on a thread-pool thread so the UI
        /// stays responsive during the scan.
        /// </summary>
        private Task RefreshItemsAsync(IList<IChFileTreeItem> ItemList)
        {
            return Task.Run(() =>
            {
                IChFileTreeItem.RefreshItems(ItemList, App.HomeFolderManager.DIRPATH_AddressBook, ".tkn");
            });
        }

        /// <summary>
        /// If the shared focus handler claims the event, the base handler is skipped.
        /// </summary>
        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            if (this.HandleLostKeyboardFocusEvent(e))
            {
                return;
            }

            base.OnPreviewLostKeyboardFocus(e);
        }

        /// <summary>
        /// Focus given to the pane goes to the tree, so keyboard shortcuts act on the tree right
        /// away.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            SessionTokenTreeView.Focus();
        }

        /// <summary>
        /// The tree is disabled during long operations, and this shows the progress ring over the
        /// pane for that time.
        /// </summary>
        private void SessionTokenTreeView_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ShowProgressRing(!SessionTokenTreeView.IsEnabled);
        }

        private void ShowProgressRing(bool bShow)
        {
            LayoutRootGrid.ShowProgressRing(bShow);
        }

        /// <summary>
        /// Focus goes back to the tree first, so keys work again after the inline error box closes.
        /// </summary>
        private void ShowMsgBoxAfloat_ERROR(Exception exError)
        {
            SessionTokenTreeView.Focus();
            ValvoVia.Controls.ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, exError);
        }

        /// <summary>
        /// Runs once, because the handler removes itself before building the items.
        /// </summary>
        private void MainToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            MainToolBar.Loaded -= MainToolBar_Loaded;
            InitToolBar();
        }

        /// <summary>
        /// Builds three groups in order: Connect, the Edit split button, then the file commands.
        /// The null entry becomes a RadToolBarSeparator between Delete and New Session Token. Each
        /// item sends its EnumAddressBookCommand as the command parameter.
        /// </summary>
        private void InitToolBar()
        {
            ItemCollection itemCollection;
            itemCollection = MainToolBar.Items;
            itemCollection.AddGlyphContentItems<RadButton, RadToolBarSeparator>(
            [
                new("\xE8AF"/*Session*/, "Connect", m_RelayCommand!, EnumAddressBookCommand.Connect)
            ]);

            itemCollection = MainToolBar.Items;
            itemCollection.AddGlyphContentItems<RadSplitButton, RadToolBarSeparator>(
            [
                new("\xE70F"/*edit*/, "Edit (ALT+ENTER)", m_RelayCommand!, EnumAddressBookCommand.Edit)
            ],
                OnNewToolBarItem_EDIT);

            itemCollection = MainToolBar.Items;
            itemCollection.AddGlyphContentItems<RadButton, RadToolBarSeparator>(
            [
                new("\xE8AC"/*Rename*/, "Rename (F2)", m_RelayCommand!, EnumAddressBookCommand.Rename),
                new("\xE8C8"/*Clone*/, "Clone", m_RelayCommand!, EnumAddressBookCommand.Clone),
                new("\xE74D"/*Delete*/, "Delete (DEL)", m_RelayCommand!, EnumAddressBookCommand.Delete),
                null,
                new("\xE710"/*add*/, "New Session Token", m_RelayCommand!, EnumAddressBookCommand.New),
                new("\xE8F4"/*Add folder*/, "New Folder", m_RelayCommand!, EnumAddressBookCommand.NewFolder),
                new("\xE72C"/*Refresh*/, "Refresh (F5)", m_RelayCommand!, EnumAddressBookCommand.Refresh)
            ]);
        }

        /// <summary>
        /// Creates the Edit drop-down: a Notes toggle, a separator (the null entry), Save Notes,
        /// and the auto-save indicator. MoveCommandToButtonPart makes the main part of the split
        /// button still run Edit.
        /// </summary>
        private void OnNewToolBarItem_EDIT(RadSplitButton NewButton, IChCommandDescription CmdDesc)
        {
            IChCommandDescription[] arrCmdDesc =
            [
                new("Notes", m_RelayCommand!, EnumAddressBookCommand.ToggleNotes),
                null,
                new("Save Notes", m_RelayCommand!, EnumAddressBookCommand.SaveNotes),
                new("Auto Save Notes When Unfocused", m_RelayCommand!, EnumAddressBookCommand.AutoSaveNotes)
            ];

            RadContextMenu EditContextMenu = arrCmdDesc.CreateContextMenu(OnNewContextMenuItem_EDIT);
            EditContextMenu.Opening += EditContextMenu_Opening;
            NewButton.DropDownContent = EditContextMenu;

            NewButton.MoveCommandToButtonPart();
        }

        /// <summary>
        /// The panel can open or close without this menu, for example through OnLayoutLoaded. The
        /// Notes item's check state is therefore synced with the panel's visibility each time the
        /// menu opens.
        /// </summary>
        private void EditContextMenu_Opening(object? sender, RadRoutedEventArgs e)
        {
            RadContextMenu? contextMenu = sender as RadContextMenu;
            if (contextMenu!= null)
            {
                foreach (object item in contextMenu.Items)
                {
                    ICommandSource? cmdSource = item as ICommandSource;
                    if (cmdSource != null)
                    {
                        object? paramer = cmdSource.CommandParameter;

                        // Only the ToggleNotes item has a check state that follows other state, so
                        // other items are left as they are.
                        if (paramer is EnumAddressBookCommand enParam &&
                            enParam == EnumAddressBookCommand.ToggleNotes)
                        {
                            ((RadMenuItem?)item)!.IsChecked = (SessionTokenTreeView.SplitBottomVisibility == Visibility.Visible);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per new menu item. ToggleNotes becomes checkable, and both its Checked and
        /// Unchecked events go to one handler. AutoSaveNotes starts checked, and because CanExecute
        /// returns false for it, it stays as it is.
        /// </summary>
        private void OnNewContextMenuItem_EDIT(RadMenuItem NewMenuItem, IChCommandDescription CmdDesc)
        {
            switch ((EnumAddressBookCommand)CmdDesc.CommandParameter)
            {
                case EnumAddressBookCommand.ToggleNotes:
                    NewMenuItem.IsCheckable = true;
                    NewMenuItem.Checked += ToggleNotesMenuItem_OnStateChanged;
                    NewMenuItem.Unchecked += ToggleNotesMenuItem_OnStateChanged;
                    break;

                case EnumAddressBookCommand.AutoSaveNotes:
                    NewMenuItem.IsChecked = true;
                    break;
            }
        }

        /// <summary>
        /// Changing visibility raises SplitBottomVisibilityChanged, which loads or saves the notes.
        /// </summary>
        private void ToggleNotesMenuItem_OnStateChanged(object sender, RoutedEventArgs e)
        {
            SessionTokenTreeView.SplitBottomVisibility = ((RadMenuItem)sender).IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Double-clicking a token connects with the default protocol; double-clicking a folder
        /// does nothing here.
        /// </summary>
        private void SessionTokenTreeView_ItemDoubleClick(object? sender, RadRoutedEventArgs e)
        {
            if (SessionTokenTreeView.SelectedItem is IChFileTreeItem selectedItem && 
                selectedItem.IsFolder == false)
            {
                this.DispatchToUI(() =>
                {
                    m_RelayCommand!.Execute(EnumAddressBookCommand.Connect);
                });
            }
        }

        /// <summary>
        /// Connect variants, Edit and Clone need a selected token, not a folder. Rename and Delete
        /// accept any selected item. AutoSaveNotes is always disabled. Every other value, including
        /// null, is enabled.
        /// </summary>
        private bool OnMenu_CanExecute(object? parameter)
        {
            IChFileTreeItem? selectedItem = SessionTokenTreeView.SelectedItem as IChFileTreeItem;

            switch ((EnumAddressBookCommand?)parameter)
            {
                case EnumAddressBookCommand.Connect:
                case EnumAddressBookCommand.Connect_SSH:
                case EnumAddressBookCommand.Connect_TELNET:
                case EnumAddressBookCommand.Connect_TcpDirect:
                case EnumAddressBookCommand.Edit:
                case EnumAddressBookCommand.Clone:
                    return (selectedItem != null && selectedItem.IsFolder == false);

                case EnumAddressBookCommand.Rename:
                case EnumAddressBookCommand.Delete:
                    return (selectedItem != null);

                case EnumAddressBookCommand.AutoSaveNotes:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Entry point for every toolbar, menu and keyboard command; the parameter picks the
        /// action.
        /// </summary>
        private void OnMenu_Executed(object? parameter)
        {
            switch ((EnumAddressBookCommand?)parameter)
            {
                case EnumAddressBookCommand.Connect:
                case EnumAddressBookCommand.Connect_SSH:
                case EnumAddressBookCommand.Connect_TELNET:
                case EnumAddressBookCommand.Connect_TcpDirect:
                    // Notes are saved first, so the file on disk is current before the session
                    // opens.
                    SaveNotes();
                    {
                        if (SessionTokenTreeView.SelectedItem is IChFileTreeItem SelectedItem &&
                            SelectedItem.IsFolder == false)
                        {
                            // Only the specific Connect_* commands set a protocol; plain Connect
                            // keeps UNKNOWN.
                            EnumTcpIpProtocol enProtocol = EnumTcpIpProtocol.UNKNOWN;
                            switch ((EnumAddressBookCommand?)parameter)
                            {
                                case EnumAddressBookCommand.Connect_SSH:
                                    enProtocol = EnumTcpIpProtocol.SSH; break;
                                case EnumAddressBookCommand.Connect_TELNET:
                                    enProtocol = EnumTcpIpProtocol.TELNET; break;
                                case EnumAddressBookCommand.Connect_TcpDirect:
                                    enProtocol = EnumTcpIpProtocol.TCPDirect; break;
                            }

                            Connect?.Invoke(this, new ConnectEventArgs(SelectedItem.UrlPath, enProtocol));
                        }
                    }
                    break;

                case EnumAddressBookCommand.Edit:
                    OnCommand_EditSessionTokenAfloat();
                    break;

                case EnumAddressBookCommand.Rename:
                    // Skipped while an edit is already open; otherwise the item is made visible
                    // and its inline editor opens. The commit comes back through
                    // SessionTokenTreeView_Edited.
                    if (SessionTokenTreeView.IsEditing == false)
                    {
                        SessionTokenTreeView.ExpandToItem();
                        SessionTokenTreeView.BeginSelectedItemEdit();
                    }
                    break;

                case EnumAddressBookCommand.Clone:
                    OnCommand_CloneAfloat();
                    break;

                case EnumAddressBookCommand.Delete:
                    OnCommand_DeleteAfloat();
                    break;

                case EnumAddressBookCommand.New:
                    OnCommand_CreateSessionTokenAfloat();
                    break;

                case EnumAddressBookCommand.NewFolder:
                    OnCommand_CreateFolderAfloat();
                    break;

                case EnumAddressBookCommand.Refresh:
                    // Reloading runs RefreshItemsAsync through the callback set in the
                    // constructor.
                    SessionTokenTreeView.ReloadItems();
                    break;

                case EnumAddressBookCommand.SaveNotes:
                    SaveNotes();
                    break;
            }
        }

        /// <summary>
        /// The base handler runs first. Keys from any TextBox, such as the notes box, are left
        /// alone so typing Enter or Delete does not act on tree items.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (e.OriginalSource is TextBox)
            {
                // NOTE: Ignore all keys for text box.
                return;
            }

            // With Alt held, WPF reports the key in SystemKey, so Alt+Enter opens Edit. The
            // shortcut only acts when the event comes from the selected container and that item is
            // a token.
            switch (e.SystemKey)
            {
                case Key.Enter:
                    if (e.OriginalSource == SessionTokenTreeView.SelectedContainer &&
                        SessionTokenTreeView.SelectedItem is IChFileTreeItem selectedItem && 
                        selectedItem.IsFolder == false)
                    {
                        e.Handled = true;
                        m_RelayCommand!.Execute(EnumAddressBookCommand.Edit);
                    }
                    break;
            }

            // Plain keys: Enter connects a selected token, and Delete and F5 are always marked
            // handled and sent to the command.
            switch (e.Key)
            {
                case Key.Enter:
                    if (e.OriginalSource == SessionTokenTreeView.SelectedContainer &&
                        SessionTokenTreeView.SelectedItem is IChFileTreeItem selectedItem && 
                        selectedItem.IsFolder == false)
                    {
                        e.Handled = true;
                        m_RelayCommand!.Execute(EnumAddressBookCommand.Connect);
                    }
                    break;

                case Key.Delete:
                    e.Handled = true;
                    m_RelayCommand!.Execute(EnumAddressBookCommand.Delete);
                    break;

                case Key.F5:
                    e.Handled = true;
                    m_RelayCommand!.Execute(EnumAddressBookCommand.Refresh);
                    break;
            }
        }

        /// <summary>
        /// A wait cursor shows during the synchronous work. The selected item's connection type is
        /// updated, notes are loaded (saving the old ones first), and the commands are
        /// re-evaluated.
        /// </summary>
        private void SessionTokenTreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Cursor lastCursor = this.Cursor;
            this.Cursor = System.Windows.Input.Cursors.Wait;

            (SessionTokenTreeView.SelectedItem as IChFileTreeItem)?.UpdateConnectionType();
            LoadNotes();

            this.Cursor = lastCursor;

            m_RelayCommand!.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Intercepts a committed inline rename. The tree's edit is cancelled so the item is not
        /// renamed in place. Unchanged or empty names are ignored, reserved names show an error,
        /// and valid names go to OnCommand_RenameAfloat, which renames on disk.
        /// </summary>
        private void SessionTokenTreeView_Edited(object sender, RadTreeViewItemEditedEventArgs e)
        {
            string? strNewDisplayName = (e.NewValue as IChFileTreeItem)?.DisplayName;

            RadTreeViewItem? container = this.SessionTokenTreeView.SelectedContainer;
            if (container != null)
            {
                container.CancelEdit();

                object? itemObject = container.Item;
                if (itemObject is IChFileTreeItem ITEM_sel &&
                    ITEM_sel.DisplayName != strNewDisplayName &&
                    string.IsNullOrEmpty(strNewDisplayName) == false)
                {
                    // The check runs before any rename, so reserved names never reach the file
                    // system.
                    if (IChAppHomeFolderManager.IsReservedFileName(strNewDisplayName))
                    {
                        ShowMsgBoxAfloat_ERROR(new Exception($"'{strNewDisplayName.ToLower()}' is reserved for internal usage. Please enter a different file name."));
                        return;
                    }

                    this.DispatchToUI(() =>
                    {
                        OnCommand_RenameAfloat(ITEM_sel, strNewDisplayName);
                    });
                }
            }
        }

        /// <summary>
        /// The repeated name check stops a rename that became a no-op. The item is selected again
        /// and the layout updated so that its container exists, because RenameSelectedAsync works
        /// on the current selection.
        /// </summary>
        private async void OnCommand_RenameAfloat(IChFileTreeItem SelectedItem, string strNewDisplayName)
        {
            if (SelectedItem.DisplayName == strNewDisplayName)
            {
                return;
            }

            this.SessionTokenTreeView.SelectedItem = SelectedItem;
            this.SessionTokenTreeView.UpdateLayout();

            await this.SessionTokenTreeView.RenameSelectedAsync(IChHomeFolderManager.EnumHomeFolder.AddressBook, strNewDisplayName, LayoutRootGrid);            
        }

        /// <summary>
        /// Clones the selected item through the tree helper; errors and prompts are shown in
        /// LayoutRootGrid.
        /// </summary>
        private async void OnCommand_CloneAfloat()
        {
            await this.SessionTokenTreeView.CloneSelectedAsync(IChHomeFolderManager.EnumHomeFolder.AddressBook, LayoutRootGrid);            
        }

        /// <summary>
        /// Deletes the selected item through the tree helper; LayoutRootGrid hosts any prompt or
        /// error.
        /// </summary>
        private async void OnCommand_DeleteAfloat()
        {
            await this.SessionTokenTreeView.DeleteSelectedAsync(IChHomeFolderManager.EnumHomeFolder.AddressBook, LayoutRootGrid);
        }

        /// <summary>
        /// The previous selection is stored so a newly created item can be detected afterward. If
        /// CreateFileAsync leaves the selection unchanged, nothing is written. If a new item is
        /// selected and a default configuration profile name exists, a TcpIp token using that
        /// profile is saved to the new file.
        /// </summary>
        private async void OnCommand_CreateSessionTokenAfloat()
        {
            IChFileTreeItem? ITEM_LastSel = SessionTokenTreeView.SelectedItem as IChFileTreeItem;

            await SessionTokenTreeView.CreateFileAsync(IChHomeFolderManager.EnumHomeFolder.AddressBook, "New.tkn", LayoutRootGrid);

            if (string.IsNullOrEmpty(App.DefaultConfigurationProfile.FileName) == false)
            {
                if (SessionTokenTreeView.SelectedItem is IChFileTreeItem ITEM_sel &&
                    ITEM_sel != ITEM_LastSel)
                {
                    IChSessionToken SESSION_tkn = new()
                    {
                        FilePath = SharedUtil.AlterFileNameExt(ITEM_sel.FullNamePath),
                        ConnectionType = EnumConnectionType.TcpIp,
                        ConfigurationProfileName = App.DefaultConfigurationProfile.FileName
                    };

                    // Writes the initial token content so the new entry is usable at once rather
                    // than being an empty file.
                    SESSION_tkn.Save(App.HomeFolderManager);
                }
            }
        }

        private async void OnCommand_CreateFolderAfloat()
        {
            await SessionTokenTreeView.CreateFolderAsync(IChHomeFolderManager.EnumHomeFolder.AddressBook, "New folder", LayoutRootGrid);
        }

        /// <summary>
        /// Notes are saved before the editor opens, so the editor sees current notes and the
        /// modified flag is cleared. When the editor reports changed notes and the panel is
        /// visible, LoadNotes rereads them; the cleared flag stops the old box text from
        /// overwriting the edited file.
        /// </summary>
        private void OnCommand_EditSessionTokenAfloat()
        {
            SaveNotes();

            if (!(SessionTokenTreeView.SelectedItem is IChFileTreeItem SelectedItem))
            {
                return;
            }

            SessionTokenTreeView.ExpandToItem(SelectedItem);

            if (ChSessionTokenPane.Show(this, SharedUtil.AlterFileNameExt(SelectedItem.FullNamePath), out EnumConnectionType enChangedConnectionType, out bool bChangedNotes))
            {
                // Applies the connection type returned by the editor, so the tree item reflects
                // the edit.
                SelectedItem.SetConnectionType(enChangedConnectionType);
                if (bChangedNotes &&
                    SessionTokenTreeView.SplitBottomVisibility == Visibility.Visible)
                {
                    this.DispatchToUI(() =>
                    {
                        LoadNotes();
                    });
                }
            }
        }

        /// <summary>
        /// The notes box shows only when an item is selected; otherwise a placeholder text block
        /// shows.
        /// </summary>
        private void UpdateTextBoxVisibility()
        {
            if (SessionTokenTreeView.SelectedItem is IChFileTreeItem)
            {
                NotesTextBox.Visibility = Visibility.Visible;
                NoItemTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                NotesTextBox.Visibility = Visibility.Collapsed;
                NoItemTextBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Saves pending notes, then, if the panel is visible and an item is selected, sets the
        /// notes base path and loads its text. A folder uses a ".notes" entry inside it:
        /// Path.Combine("Lab", ".notes") gives "Lab\.notes". A token uses its path as returned by
        /// SharedUtil.AlterFileNameExt.
        /// </summary>
        private void LoadNotes()
        {
            SaveNotes();

            try
            {
                    if (SessionTokenTreeView.SplitBottomVisibility == Visibility.Visible)
                {
                    UpdateTextBoxVisibility();
                    if (SessionTokenTreeView.SelectedItem is IChFileTreeItem selectedItem)
                    {
                        if (selectedItem.IsFolder)
                        {
                            m_NOTES_strRelFilePathWithoutExt = Path.Combine(selectedItem.FullNamePath, ".notes");
                        }
                        else
                        {
                            m_NOTES_strRelFilePathWithoutExt = SharedUtil.AlterFileNameExt(selectedItem.FullNamePath)!;
                        }
                        NotesTextBox.Text = IChSessionToken.LoadNotes(m_NOTES_strRelFilePathWithoutExt, App.HomeFolderManager);
                        // Cleared after the text is assigned, because that assignment raised
                        // TextChanged and set the flag.
                        m_NOTES_bIsModified = false;
                        return;
                    }
                }
            }
            catch (Exception exError)
            {
                // Load errors are shown through DispatchToUI, and the code then falls through to
                // clear the state below.
                this.DispatchToUI(() =>
                {
                    ShowMsgBoxAfloat_ERROR(exError);
                });
            }

            // Reached when the panel is hidden, nothing is selected, or loading failed; the empty
            // path means later saves write nothing.
            m_NOTES_strRelFilePathWithoutExt = string.Empty;
            NotesTextBox.Text = string.Empty;
            m_NOTES_bIsModified = false;
        }

        /// <summary>
        /// Writes only when the text changed and a target path exists. If there is no path, the
        /// flag is still cleared and the text is dropped. If the write throws, the flag stays set,
        /// so the next SaveNotes tries again.
        /// </summary>
        private void SaveNotes()
        {
            try
            {
                if (m_NOTES_bIsModified)
                {
                    if (string.IsNullOrEmpty(m_NOTES_strRelFilePathWithoutExt) == false)
                    {
                        IChSessionToken.SaveNotes(NotesTextBox.Text, m_NOTES_strRelFilePathWithoutExt, App.HomeFolderManager);
                    }

                    m_NOTES_bIsModified = false;
                }
            }
            catch (Exception exError)
            {
                ShowMsgBoxAfloat_ERROR(exError);
            }
            
        }

        public void OnClosePane()
        {
        }

        private const string _CONST_strSaveStateName_NotesBoxHeight = "NotesBoxHeight";

        /// <summary>
        /// The height is stored only while the panel is visible and rounds to a positive whole
        /// number; for example 123.6 is stored as "124". With no entry, the panel stays hidden on
        /// the next load.
        /// </summary>
        public void OnLayoutSaving(Dictionary<string, string> WritePropertiesTo)
        {
            this.OnClosePane();

            if (SessionTokenTreeView.SplitBottomVisibility == Visibility.Visible)
            {
                int iHeight = (int)Math.Round(SessionTokenTreeView.SplitBottomContentHeight);
                if (iHeight > 0)
                {
                    WritePropertiesTo[_CONST_strSaveStateName_NotesBoxHeight] = iHeight.ToString();
                }
            }
        }

        /// <summary>
        /// A stored height that parses both sizes the panel and opens it, and opening it raises the
        /// visibility handler, which loads notes. A missing or non-numeric value leaves the
        /// defaults.
        /// </summary>
        public void OnLayoutLoaded(Dictionary<string, string> ReadPropertiesFrom)
        {
            if (ReadPropertiesFrom.TryGetValue(_CONST_strSaveStateName_NotesBoxHeight, out string? strNotesBoxHeight) &&
                int.TryParse(strNotesBoxHeight, out int iNotesBoxHeight))
            {
                SessionTokenTreeView.SplitBottomContentHeight = iNotesBoxHeight;
                SessionTokenTreeView.SplitBottomVisibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Drags are accepted only when they carry tree drag options, meaning items from this tree.
        /// Any other data is refused before the tree handles it.
        /// </summary>
        private void SessionTokenTreeView_OnPreviewDragEnter(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions == false)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The same check as on enter, repeated on each drag-over, so unsupported data keeps
        /// showing a no-drop cursor.
        /// </summary>
        private void SessionTokenTreeView_OnDragOver(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            if (DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions == false)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the dragged item on disk and then in the tree. The destination is the address-book
        /// root when there is no drop target. It is the target itself when the target is a folder,
        /// and otherwise the folder given by SharedUtil.RemoveLastPathItem of the target's path.
        /// </summary>
        private void SessionTokenTreeView_OnDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs args)
        {
            if (!(DragDropPayloadManager.GetDataFromObject(args.Data, TreeViewDragDropOptions.Key) is TreeViewDragDropOptions options) ||
                ((options.DragSourceItem as FrameworkElement)?.DataContext is not IChFileTreeItem DRAG_SOURCE_ITEM))
            {
                return;
            }

            // Marks the operation as a move so the tree does not copy the item.
            options.DropAction = DropAction.Move;

            try
            {
                IChFileTreeItem? DROP_TARGET_ITEM = (options.DropTargetItem as FrameworkElement)?.DataContext as IChFileTreeItem;
                string strDirPath_Root = App.HomeFolderManager.DIRPATH_AddressBook;
                string strDestDirPath = strDirPath_Root;

                if (DROP_TARGET_ITEM != null)
                {
                    strDestDirPath = Path.Combine(strDestDirPath, 
                        (DROP_TARGET_ITEM.IsFolder) ? DROP_TARGET_ITEM.FullNamePath : SharedUtil.RemoveLastPathItem(DROP_TARGET_ITEM.FullNamePath));
                }

                // "Move" is the only one we really care about.
                if (DRAG_SOURCE_ITEM.IsFolder)
                {
                    // A folder is moved as a whole, so the notes entry inside it moves too;
                    // Directory.Move throws if the destination already exists.
                    System.IO.Directory.Move(Path.Combine(strDirPath_Root, DRAG_SOURCE_ITEM.FullNamePath),
                                            Path.Combine(strDestDirPath, DRAG_SOURCE_ITEM.Name));
                }
                else
                {
                    string strTokenFilePath_Src = Path.Combine(strDirPath_Root, DRAG_SOURCE_ITEM.FullNamePath);
                    string strTokenFilePath_Dest = Path.Combine(strDestDirPath, DRAG_SOURCE_ITEM.Name);

                    System.IO.File.Move(strTokenFilePath_Src, 
                                        strTokenFilePath_Dest);
                    // A token's notes sit beside it as a ".txt" file with the same base name, and
                    // that file is moved alongside when it exists.
                    strTokenFilePath_Src = SharedUtil.AlterFileNameExt(strTokenFilePath_Src, ".txt");
                    if (System.IO.File.Exists(strTokenFilePath_Src))
                    {
                        // Move the corrisponding notes file as well.
                        System.IO.File.Move(strTokenFilePath_Src, 
                                            SharedUtil.AlterFileNameExt(strTokenFilePath_Dest, ".txt"));
                    }
                }

                // The tree is updated only after the disk moves succeed; any exception skips this
                // step and shows the error instead.
                this.SessionTokenTreeView.MoveItem(DRAG_SOURCE_ITEM, DROP_TARGET_ITEM);
            }
            catch (Exception exError)
            {
                ShowMsgBoxAfloat_ERROR(exError);
            }
        }
    }
}
