/*
 * Edits one session token file in a dialog window. A property grid shows the token's settings,
 * grouped by connection type, and a resizable notes panel holds free text that is saved beside the
 * token. Show creates the pane and DoShow picks the window's position reference and defers loading
 * to the Loaded event. LoadSessionTokenAfloat then refreshes the profile, key and macro name lists
 * and loads the token and its notes on a worker thread. Change tracking, through the token's
 * IsModified and IsNotesModified, is paused while loading and feeds NeedToSave, which decides
 * whether closing just closes, saves or asks for confirmation. Notes panel height and visibility
 * and the last window size are kept in static fields, so they carry over to the next pane opened.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Sockets.Serial;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;
using ValvoVia.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Animation;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Telerik.Windows.Controls.Docking;
using Drabedex.AppTextAssets;
using Drabedex.Controls;

namespace Drabedex.DockPanes
{
    public partial class ChSessionTokenPane : ChDialogUserControl
    {
        /// <summary>
        /// Default notes row height in pixels, used until a pane has been closed with another
        /// height recorded.
        /// </summary>
        private const double _CONST_dNotesPanel_InitHeight = 100;
        /// <summary>
        /// Static, so it is shared by every instance: OnWindowClosed writes the last notes height
        /// here and the constructor reads it, so the next pane opens with the same notes size.
        /// </summary>
        static protected double m_dNotesPanel_LastHeight = _CONST_dNotesPanel_InitHeight;
        /// <summary>
        /// Static carry-over of whether the notes panel was open at the last close; panes start
        /// with it hidden until one has been closed with it open.
        /// </summary>
        static protected bool m_bNotesPanel_ShowOnInit = false;
        /// <summary>
        /// Last window size, remembered across panes. It stays null until a pane closes or DoShow
        /// seeds it from a docking pane group; while it is null, OnBeforeShowingWindow falls back
        /// to 400 x 480.
        /// </summary>
        static protected Size? m_sizeLastWindow = null;

        /// <summary>
        /// Command behind the Save and Notes toolbar items, the Remove Notes drop-down entry and
        /// the Ctrl+S shortcut; its parameter is an EnumCommonCommand that OnToolBarMenu_Executed
        /// switches on.
        /// </summary>
        private IChRelayCommand m_RelayCommand_ToolBar;

        /// <summary>
        /// Splitter brushes: the background the splitter had at construction, and the highlight
        /// used while the notes text box has keyboard focus.
        /// </summary>
        private System.Windows.Media.Brush m_BRUSH_SplitterBackground;
        private System.Windows.Media.Brush m_BRUSH_SplitterFocusedBackground;
        /// <summary>
        /// Per-instance notes panel state. The height is refreshed from the grid row only when the
        /// panel is hidden or the window closes, so while the panel is open it can lag behind a
        /// splitter drag.
        /// </summary>
        private bool m_bNotesPanel_IsVisible;
        private double m_dNotesPanel_Height;
        /// <summary>
        /// Set once notes have been written to disk during this session. Show reports it, because a
        /// successful notes save clears IsNotesModified and that flag alone would read false.
        /// </summary>
        private bool m_bNotesSaved;

        public string SessionTokenFilePath
        {
            get { return m_SessionToken.FilePath; }
        }
        /// <summary>
        /// The setter acts only on a real change. Before hiding, it copies the current row height,
        /// which the splitter may have changed, so showing the panel again restores it. For
        /// example, a row dragged to 180 px, then hidden and shown again, comes back at 180 px.
        /// </summary>
        private bool IsNotesPanelVisible
        {
            get { return m_bNotesPanel_IsVisible; }
            set
            {
                if(m_bNotesPanel_IsVisible != value) {
                    if(m_bNotesPanel_IsVisible) {
                        m_dNotesPanel_Height = NotesPanelRowDefinition.Height.Value;
                    }
                    m_bNotesPanel_IsVisible = value;
                    UpdateNotesPanelVisibility();
                }
            }
        }
        /// <summary>
        /// Set by NotesTextBox_TextChanged only while change handlers are attached. It is cleared
        /// after loading and after a notes save.
        /// </summary>
        public bool IsNotesModified { get; private set; }

        protected EnumConnectionType ConnectionType
        {
            get { return m_SessionToken.ConnectionType; }
        }

        /// <summary>
        /// True when either the token settings or the notes text have unsaved edits. It drives
        /// OnCommit_OK, the close guard in RootWindow_PreviewClosed and the confirmation prompt.
        /// </summary>
        private bool NeedToSave
        {
            get { return (m_SessionToken.IsModified || IsNotesModified); }
        }

        //---------------------------------------------------------------------
        public ChSessionTokenPane()
        {
            // Must run first: every named element used below (NotesSplitter, NotesTextBox,
            // MainPropGrid, MainToolBar) is created here.
            InitializeComponent();
            // All three commands exist before any editor loads, because MainPropGrid_FieldLoaded
            // attaches the profile and macro commands to their split buttons.
            m_RelayCommand_ToolBar = new IChRelayCommand(OnToolBarMenu_Executed, OnToolBarMenu_CanExecute);
            m_RelayCommand_ConfigProfile = new IChRelayCommand(OnConfigProfileMenu_Executed, OnConfigProfileMenu_CanExecute);
            m_RelayCommand_MacroFile = new IChRelayCommand(OnMacroFileMenu_Executed, OnMacroFileMenu_CanExecute);

            // Bindings in the markup resolve against the pane itself.
            this.DataContext = this;

            // Remember the splitter's original brush so that NotesTextBox_IsKeyboardFocusedChanged
            // can switch back to it.
            m_BRUSH_SplitterBackground = NotesSplitter.Background;
            m_BRUSH_SplitterFocusedBackground = App.SharedResources.PrimarySolidBackgroundBrush;
            NotesTextBox.IsKeyboardFocusedChanged += this.NotesTextBox_IsKeyboardFocusedChanged;

            // Builds the grid's groups and row definitions now. The item to show is assigned
            // later, after loading.
            InitPropertyGrid();

            // Setting the default visible state of Notes Panel.
            m_dNotesPanel_Height = m_dNotesPanel_LastHeight;
            // The field is assigned directly rather than through IsNotesPanelVisible. The setter
            // would skip an unchanged value, and when hiding it would copy the not-yet-sized row
            // height over the remembered one. UpdateNotesPanelVisibility then applies the state.
            m_bNotesPanel_IsVisible = m_bNotesPanel_ShowOnInit;
            UpdateNotesPanelVisibility();

            // Toolbar items are added only once the toolbar has loaded; see MainToolBar_Loaded.
            MainToolBar.Loaded += MainToolBar_Loaded;

            // A non-focusable pane would not receive keyboard input, and the focus calls in
            // MainToolBar_Loaded would have no effect.
            this.Focusable = true;  // In order for OnPreviewKeyDown to work.
        }   // public ChSessionTokenPane()

        /// <summary>
        /// Escape closes through the window close command. Ctrl+S runs the same Save command as the
        /// toolbar button. Modifiers is compared for equality, so Ctrl+Shift+S or Ctrl+Alt+S is
        /// ignored. Other keys pass through untouched.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            switch(e.Key) {
            case Key.Escape:
                // Marked handled before acting, so the previewed key is not passed on to the
                // focused child control.
                e.Handled = true;
                WindowCommands.Close.Execute(null, this);
                break;
            case Key.S:
                if(Keyboard.Modifiers == ModifierKeys.Control) {
                    e.Handled = true;
                    m_RelayCommand_ToolBar.Execute(EnumCommonCommand.Save);
                }
                break;
            }
        }

        /// <summary>
        /// Shows or collapses the notes border and its splitter together. When shown, the row gets
        /// the remembered pixel height: 100 gives a fixed 100 px row, and a height of zero leaves
        /// the row as it is. When hidden, the row becomes Auto so the collapsed content takes no
        /// space.
        /// </summary>
        private void UpdateNotesPanelVisibility()
        {
            NotesRootBorder.Visibility = NotesSplitter.Visibility = (m_bNotesPanel_IsVisible) ? Visibility.Visible : Visibility.Collapsed;
            if(m_bNotesPanel_IsVisible) {
                if(m_dNotesPanel_Height > 0) {
                    NotesPanelRowDefinition.Height = new GridLength(m_dNotesPanel_Height);
                }
            }
            else {
                NotesPanelRowDefinition.Height = GridLength.Auto;
            }
        }   // private void UpdateNotesPanelVisibility()

        /// <summary>
        /// Unsubscribes itself first so the toolbar is filled only once even if Loaded fires again.
        /// It then takes focus so the pane's shortcut keys work at once.
        /// </summary>
        private void MainToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            MainToolBar.Loaded -= this.MainToolBar_Loaded;
            InitToolBar();
            this.Focus();
        }   // private void MainToolBar_Loaded(object sender, RoutedEventArgs e)

        /// <summary>
        /// Swaps the splitter brush whenever the notes text box gains or loses keyboard focus.
        /// </summary>
        private void NotesTextBox_IsKeyboardFocusedChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            NotesSplitter.Background = (NotesTextBox.IsKeyboardFocused) ? m_BRUSH_SplitterFocusedBackground : m_BRUSH_SplitterBackground;
        }

        /// <summary>
        /// Shows a load error inline over the layout grid and then closes the pane as cancelled.
        /// XML parse errors get a fixed message; any other exception is turned into text by
        /// Win32Helper.GetErrorMessage.
        /// </summary>
        private async void ShowErrorAndClose(Exception exError)
        {
            // NOTE: UI thread access only.
            string strMsg = (exError is System.Xml.XmlException) ? "Selected item includes unsupported options or its source file is corrupted." : Win32Helper.GetErrorMessage(exError);
            // The close waits until the message box has been dismissed.
            await ChInlineMsgBox.ShowAsync(LayoutRootGrid, strMsg, null, MessageBoxImage.Error, MessageBoxButton.OK);
            Close(ChCommitButtonsBar.EnumCommit.Cancel);
        }   // private void ShowErrorAndClose(Exception exError)

        //---------------------------------------------------------------------
        #region Toolbar and Toolbar menu ------------------------------------------

        private void InitToolBar()
        {
            // Adds the Save button, then the Notes split button. The Notes button is finished by
            // OnNewToolBarItem_NOTES, which receives the created button and its description.
            CommandUtil.AddGlyphContentItems<RadButton, RadToolBarSeparator>(
                MainToolBar.Items,
                [new IChCommandDescription("\uE74E", "Save and close", m_RelayCommand_ToolBar, EnumCommonCommand.Save)]
                );
            CommandUtil.AddGlyphContentItems<RadSplitButton, RadToolBarSeparator>(
                MainToolBar.Items,
                [new IChCommandDescription("\uE91C", "Notes", m_RelayCommand_ToolBar, EnumCommonCommand.Notes)],
                OnNewToolBarItem_NOTES
                );
        }   // private void InitToolBar()

        /// <summary>
        /// Gives the Notes split button a drop-down with a single Remove Notes entry mapped to
        /// Discard, with the icon column hidden. It makes the button a toggle and checks it when
        /// the notes panel is already open, so the button and the panel agree from the start.
        /// </summary>
        private void OnNewToolBarItem_NOTES(RadSplitButton NewButton, IChCommandDescription CmdDesc)
        {
            RadContextMenu menu = CommandUtil.CreateContextMenu(
                [new IChCommandDescription("Remove Notes", m_RelayCommand_ToolBar, EnumCommonCommand.Discard)]
            );
            ((RadMenuItem)menu.Items[0]).IconColumnWidth = 0;
            NewButton.DropDownContent = menu;
            NewButton.IsToggle = true;
            NewButton.IsChecked = IsNotesPanelVisible;
        }   // private void OnNewToolBarItem_NOTES(RadSplitButton NewButton, IChCommandDescription CmdDesc)

        /// <summary>
        /// The toolbar commands are never disabled.
        /// </summary>
        private bool OnToolBarMenu_CanExecute(object parameter)
        {
            return true;
        }
        /// <summary>
        /// Focus moves to the property grid first, so an editor that writes its value on losing
        /// focus commits before the command acts; the auto-login password box works that way. Save
        /// hands Close(Ok) to UIHelper.DispatchToUI instead of calling it inline. Notes reads the
        /// toggle state the split button already has after the click. Discard clears the text box,
        /// which raises TextChanged and marks the notes modified, so the empty notes are written on
        /// the next save.
        /// </summary>
        private void OnToolBarMenu_Executed(object parameter)
        {
            MainPropGrid.Focus();
            switch((EnumCommonCommand?)parameter) {
            case EnumCommonCommand.Save:
                UIHelper.DispatchToUI(this, () => Close(ChCommitButtonsBar.EnumCommit.Ok));
                break;
            case EnumCommonCommand.Notes:
                // The button is found by its command parameter; if it is not found, the panel is
                // left as it is.
                RadSplitButton btn = AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Notes) as RadSplitButton;
                if(btn is not null) {
                    IsNotesPanelVisible = btn.IsChecked;
                }
                break;
            case EnumCommonCommand.Discard:
                NotesTextBox.Clear();
                break;
            }
        }   // private void OnToolBarMenu_Executed(object parameter)

        /// <summary>
        /// Hides the panel from the splitter's own close button and unchecks the Notes toggle to
        /// match. Without this, the button would stay checked, and the next click would uncheck it
        /// while the panel stayed hidden, so reopening would need two clicks.
        /// </summary>
        private void OnSplitterCloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.IsNotesPanelVisible = false;
            RadSplitButton btn = AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Notes) as RadSplitButton;
            if(btn is not null) {
                btn.IsChecked = false;
            }
        }

        #endregion ----------------------------------------- Toolbar and Toolbar menu


        //---------------------------------------------------------------------
        #region Properties ------------------------------------------

        private IChSelectableItemSources m_ITEMS = new IChSelectableItemSources();
        /// <summary>
        /// The token being edited. Load fills this instance in place, and the grid item and every
        /// visibility binding from SetSessionTokenBinding point at it, so those bindings stay valid
        /// across loading.
        /// </summary>
        private IChSessionToken m_SessionToken = new IChSessionToken();

        /// <summary>
        /// Shared converter instances used by CheckNewPropertyDefinition. Single-value ones drive
        /// row visibility from an enum or a boolean, the multi-value one combines an enum and a
        /// boolean, and the null-or-empty one supplies placeholder text for unset file names.
        /// </summary>
        private IValueConverter m_CVTR_EnumToVisibility = new EnumToVisibilityConverter();
        private IValueConverter m_CVTR_BooleanToVisibility = new Telerik.Windows.Controls.BooleanToVisibilityConverter();
        private IValueConverter m_CVTR_NullOrEmptyToString = new NullOrEmptyToStringConverter();
        private IMultiValueConverter m_CVTR_EnumBooleanToVisibility = new EnumBooleanToVisibilityConverter();
        /// <summary>
        /// Chooses the editor template for a grid field by its binding path and looks the key up in
        /// the dictionary passed in, which is the pane's Resources. Paths with no entry fall back
        /// to the grid's default editor.
        /// </summary>
        private class SessionTokenDataTemplateSelector : DataTemplateSelector
        {
            private ResourceDictionary m_DIC_DataTemplateSource;
            public SessionTokenDataTemplateSelector(ResourceDictionary DataTemplateSource)
            {
                this.m_DIC_DataTemplateSource = DataTemplateSource;
            }
            /// <summary>
            /// A non-PropertyDefinition item yields a null path, and so the base template.
            /// </summary>
            public override DataTemplate? SelectTemplate(object item, DependencyObject container)
            {
                string? strRsrcKey = GetResourceKey((item as PropertyDefinition)?.AutoGeneratedPath);
                return (strRsrcKey is not null) ?
                    (DataTemplate)this.m_DIC_DataTemplateSource[strRsrcKey] :
                    base.SelectTemplate(item, container);
            }
            /// <summary>
            /// The path strings are built with nameof, so they must match exactly the paths given
            /// in InitPropertyGrid. For example, the private key row is matched by
            /// "TCPIP.SSH.PrivateKeyFileName". Several paths share one template; every plain enum
            /// field, for instance, uses EnumComboBox_EditorTemplate.
            /// </summary>
            private string? GetResourceKey(string? strBindingPath)
            {
                switch(strBindingPath) {
                case nameof(m_SessionToken.ConnectionType):
                    return "EnumComboBox_EditorTemplate";
                case nameof(m_SessionToken.ConfigurationProfileName):
                    return "ComboBoxWithSplitButton_EditorTemplate";
                case nameof(m_SessionToken.MacroFile):
                    return "ComboBoxWithSplitButton_EditorTemplate";
                case nameof(m_SessionToken.DataCaptureMode):
                    return "EnumComboBox_EditorTemplate";
                //---------------------------------
                case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.DefaultProtocol)}":
                    return "EnumComboBox_EditorTemplate";
                case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.PrivateKeyFileName)}":
                    return "PrivateKeyFileName_EditorTemplate";
                case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_DisplayLocation)}":
                case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.TlsRemoteValidationHostName)}":
                    return "WatermarkTextBox_EditorTemplate";
                //---------------------------------
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.StopBits)}":
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Parity)}":
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Handshake)}":
                    return "EnumComboBox_EditorTemplate";
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.PortName)}":
                    return "SerialPortNameComboBox_EditorTemplate";
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.BaudRate)}":
                case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.DataBits)}":
                    return "ComboBox_EditorTemplate";
                //---------------------------------
                case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.ExePath)}":
                    return "WinPTY_ExePath_EditorTemplate";
                case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.CmdLineArgs)}":
                    return "WatermarkTextBox_EditorTemplate";
                case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.StartInFolderPath)}":
                    return "WinPTY_StartInFolderPath_EditorTemplate";
                //---------------------------------
                case $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.ServiceId)}":
                    return "BluetoothServiceId_EditorTemplate";
                case $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.DeviceId)}":
                    return "BluetoothDeviceId_EditorTemplate";
                //---------------------------------
                case $"{nameof(IChSessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.IsEnabled)}":
                    return "AutoLogin_IsEnabled_EditorTemplate";
                case $"{nameof(IChSessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.UserName)}":
                    return "AutoLogin_UserName_EditorTemplate";
                case $"{nameof(IChSessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.Password)}":
                    return "AutoLogin_Password_EditorTemplate";
                }
                return null;
            }
        }   // private class SessionTokenDataTemplateSelector : DataTemplateSelector
        /// <summary>
        /// Holds the name lists offered by the profile, key and macro combo boxes. Each
        /// ObservableCollection is registered with its own lock through
        /// BindingOperations.EnableCollectionSynchronization, so bound combo boxes can observe
        /// collections that the refresh methods fill on a thread-pool thread.
        /// </summary>
        private class IChSelectableItemSources
        {
            private ObservableCollection<string> m_COLL_ConfigProfiles;
            private ObservableCollection<string> m_COLL_SSHAuthKeys;
            private ObservableCollection<string> m_COLL_MacroFiles;

            /// <summary>
            /// Exposed as IList&lt;string&gt; and bound directly as ItemsSource, so the same
            /// collection instances stay bound across refreshes.
            /// </summary>
            public IList<string> ConfigProfiles
            {
                get { return m_COLL_ConfigProfiles; }
            }
            public IList<string> SSHAuthKeys
            {
                get { return m_COLL_SSHAuthKeys; }
            }
            public IList<string> MacroFiles
            {
                get { return m_COLL_MacroFiles; }
            }

            readonly object m_objLock_ConfigProfiles = new();
            readonly object m_objLock_SSHAuthKeys = new();
            readonly object m_objLock_MacroFiles = new();

            /// <summary>
            /// Each collection is created and registered with its lock before anything can bind to
            /// it.
            /// </summary>
            public IChSelectableItemSources()
            {
                m_COLL_ConfigProfiles = [];
                BindingOperations.EnableCollectionSynchronization(m_COLL_ConfigProfiles, m_objLock_ConfigProfiles);
                m_COLL_SSHAuthKeys = [];
                BindingOperations.EnableCollectionSynchronization(m_COLL_SSHAuthKeys, m_objLock_SSHAuthKeys);
                m_COLL_MacroFiles = [];
                BindingOperations.EnableCollectionSynchronization(m_COLL_MacroFiles, m_objLock_MacroFiles);
            }

            /// <summary>
            /// Fills the three lists one after another inside a single Task.Run.
            /// LoadSessionTokenAfloat awaits it before loading so that DoLoadSessionToken checks
            /// names against current lists.
            /// </summary>
            public Task RefreshAllAsync()
            {
                return Task.Run(() =>
                {
                    App.HomeFolderManager.GetFiles_ConfigurationProfile(m_COLL_ConfigProfiles);
                    App.HomeFolderManager.GetFiles_SSHAuthKey(m_COLL_SSHAuthKeys);
                    App.HomeFolderManager.GetFiles_Macro(m_COLL_MacroFiles);
                });
            }

            /// <summary>
            /// Refreshes only the key list; used after the private key manager has been shown.
            /// </summary>
            public Task RefreshSSHAuthKeysAsync()
            {
                return Task.Run(() =>
                {
                    App.HomeFolderManager.GetFiles_SSHAuthKey(m_COLL_SSHAuthKeys);
                });
            }
        }  // private class IChSelectableItemSources

        #endregion ----------------------------------------- Properties


        //---------------------------------------------------------------------
        #region Basic File Handling ------------------------------------------

        private async void LoadSessionTokenAfloat(string strRelFilePathWithoutExt)
        {
            // The progress ring and disabled change handlers cover the whole load. Detaching the
            // grid item keeps editors from writing into the token while Load rewrites it, and
            // clearing undo history keeps undo from stepping back past the loaded notes.
            ShowProgressRing(true);
            EnablePropertyChangedEvents(false);
            MainPropGrid.Item = null;
            NotesTextBox.ClearUndoHistory();
            try {
                // The lists come first, because DoLoadSessionToken checks the stored names against
                // them.
                await m_ITEMS.RefreshAllAsync();
                // Loading and the name checks run on a worker thread; the returned notes text is
                // assigned back after the await. TextChanged is detached at this point, so this
                // assignment does not set IsNotesModified.
                NotesTextBox.Text = await Task.Run(() =>
                {
                    return DoLoadSessionToken(strRelFilePathWithoutExt);
                });
                // The password box has no binding to the token, so its value is pushed by hand if
                // the box has already loaded; otherwise AutoLogin_PasswordBoxLoaded does it when
                // the box appears.
                if(m_CTRL_AutoLoginPasswordBox is not null) {
                    m_CTRL_AutoLoginPasswordBox.Password = m_SessionToken.AutoLogin.Password;
                }
                // Assigned last, so the grid shows the fully loaded token.
                MainPropGrid.Item = m_SessionToken;
            }
            catch(Exception ex) {
                // On any failure the token and the notes are cleared and the error is shown
                // through the dispatcher; ShowErrorAndClose then closes the pane as cancelled.
                m_SessionToken.Reset();
                NotesTextBox.Text = string.Empty;
                UIHelper.DispatchToUI(this, () => ShowErrorAndClose(ex));
                strRelFilePathWithoutExt = string.Empty;
            }
            // Reached on success and on failure alike. It marks the notes clean, then re-attaches
            // change handlers and refreshes the commands' CanExecute.
            IsNotesModified = false;
            EnablePropertyChangedEvents(true);
            ShowProgressRing(false);
        }   // private async void LoadSessionTokenAfloat(string strRelFilePathWithoutExt)

        /// <summary>
        /// Runs off the UI thread. Load fills the token in place from the home folder, and an
        /// unsupported connection type is rejected with an exception that the caller catches. The
        /// profile, private key and macro names are then passed through
        /// StringUtil.CheckIfStringExists against the freshly listed files. IsModified is cleared
        /// only after those assignments, so the adjustments do not count as user edits. Returns the
        /// notes text for the notes box.
        /// </summary>
        private string DoLoadSessionToken(string strRelFilePathWithoutExt)
        {
            m_SessionToken.Load(strRelFilePathWithoutExt, App.HomeFolderManager, true);
            if(IChSession.IsSupportedConnectionType(m_SessionToken.ConnectionType) == false) { throw new Exception("Selected item includes unsupported options or its source file is corrupted."); }
            m_SessionToken.ConfigurationProfileName = StringUtil.CheckIfStringExists(m_ITEMS.ConfigProfiles, m_SessionToken.ConfigurationProfileName);
            m_SessionToken.TCPIP.SSH.PrivateKeyFileName = StringUtil.CheckIfStringExists(m_ITEMS.SSHAuthKeys, m_SessionToken.TCPIP.SSH.PrivateKeyFileName);
            m_SessionToken.MacroFile = StringUtil.CheckIfStringExists(m_ITEMS.MacroFiles, m_SessionToken.MacroFile);
            m_SessionToken.IsModified = false;
            return m_SessionToken.LoadNotes(App.HomeFolderManager);
        }   // private string DoLoadSessionToken(string strRelFilePathWithoutExt)

        /// <summary>
        /// Always detaches first, so calling it with true twice never subscribes twice. Enabling
        /// also re-evaluates the three commands, because the profile and macro names may have
        /// changed while no PropertyChanged handler was attached.
        /// </summary>
        private void EnablePropertyChangedEvents(bool bEnable)
        {
            m_SessionToken.PropertyChanged -= this.SessionToken_PropertyChanged;
            NotesTextBox.TextChanged -= this.NotesTextBox_TextChanged;
            if(bEnable) {
                m_SessionToken.PropertyChanged += this.SessionToken_PropertyChanged;
                NotesTextBox.TextChanged += this.NotesTextBox_TextChanged;
                m_RelayCommand_ToolBar.NotifyCanExecuteChanged();
                m_RelayCommand_ConfigProfile.NotifyCanExecuteChanged();
                m_RelayCommand_MacroFile.NotifyCanExecuteChanged();
            }
        }   // private void EnablePropertyChangedEvents(bool bEnable)

        /// <summary>
        /// Only profile and macro name changes matter here: they decide whether Edit, Copy, Rename
        /// and Delete are enabled in the matching file menu.
        /// </summary>
        private void SessionToken_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName) {
            case nameof(m_SessionToken.ConfigurationProfileName):
                m_RelayCommand_ConfigProfile.NotifyCanExecuteChanged();
                break;
            case nameof(m_SessionToken.MacroFile):
                m_RelayCommand_MacroFile.NotifyCanExecuteChanged();
                break;
            }
        }

        /// <summary>
        /// While the handler is attached, any text change counts as a notes edit, including changes
        /// made in code such as Remove Notes.
        /// </summary>
        private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            IsNotesModified = true;
        }   // private void NotesTextBox_TextChanged(object sender, TextChangedEventArgs e)

        /// <summary>
        /// Writes only what changed: the token settings if IsModified is set, and the notes if
        /// IsNotesModified is set. A notes save sets m_bNotesSaved and clears IsNotesModified. Any
        /// exception is shown in an error box and reported as false; if the notes save throws,
        /// IsNotesModified stays set.
        /// </summary>
        private bool SaveToFile()
        {
            try {
                if(m_SessionToken.IsModified) {
                    m_SessionToken.Save(App.HomeFolderManager);
                }
                if(IsNotesModified) {
                    m_SessionToken.SaveNotes(NotesTextBox.Text, App.HomeFolderManager);
                    m_bNotesSaved = true;
                    IsNotesModified = false;
                }
                return true;
            }
            catch(Exception ex) {
                ShowMsgBoxAfloat_ERROR(ex);
            }
            return false;
        }   // private bool SaveToFile()

        #endregion ----------------------------------------- Basic File Handling


        //---------------------------------------------------------------------
        #region ChDialogUserControl ------------------------------------------

        protected override bool OnCommit_OK()
        {
            // With nothing to save, OK just closes as Cancel and returns false; otherwise the base
            // commit path takes over.
            if(NeedToSave) {
                return base.OnCommit_OK();
            }
            Close(ChCommitButtonsBar.EnumCommit.Cancel);
            return false;
        }   // protected override bool OnCommit_OK()

        /// <summary>
        /// Moves focus first so that a pending editor value is committed, then passes NeedToSave
        /// and OnConfirmResult to ConfirmCloseAsync over the layout grid.
        /// </summary>
        protected async void ConfirmCloseAfloat()
        {
            MainPropGrid.Focus();
            await ConfirmCloseAsync(LayoutRootGrid, "Are you sure you want to discard the changes?", NeedToSave, OnConfirmResult);
        }
        /// <summary>
        /// Ok saves and returns false if saving failed. Cancel clears both modified flags, so
        /// NeedToSave becomes false and RootWindow_PreviewClosed no longer stops the close. Any
        /// other result returns true without changes.
        /// </summary>
        protected bool OnConfirmResult(ChCommitButtonsBar.EnumCommit enConfirmResult)
        {
            switch(enConfirmResult) {
            case ChCommitButtonsBar.EnumCommit.Ok:
                if(SaveToFile() == false) {
                    return false;
                }
                break;
            case ChCommitButtonsBar.EnumCommit.Cancel:
                // Discarding only clears the flags; the token and notes in memory keep the unsaved
                // edits.
                m_SessionToken.IsModified = IsNotesModified = false;
                break;
            }
            return true;
        }   // protected bool OnConfirmResult(ChCommitButtonsBar.EnumCommit enConfirmResult)

        /// <summary>
        /// Cancels any close while there are unsaved changes and starts the confirmation instead.
        /// Once a Cancel answer has cleared the flags, a later close passes through.
        /// </summary>
        private void RootWindow_PreviewClosed(object? sender, WindowPreviewClosedEventArgs e)
        {
            if(NeedToSave) {
                e.Cancel = true;
                ConfirmCloseAfloat();
            }
        }   // private void RootWindow_PreviewClosed(object? sender, WindowPreviewClosedEventArgs e)

        /// <summary>
        /// Uses the remembered size if there is one, otherwise 400 x 480, and never lets the height
        /// drop below 300. PreviewClosed is hooked before the base call, so the close guard is
        /// attached before base.OnBeforeShowingWindow runs.
        /// </summary>
        protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)
        {
            if(m_sizeLastWindow is Size LastWindowSize) {
                RootWindow.Width = LastWindowSize.Width;
                RootWindow.Height = LastWindowSize.Height;
            }
            else {
                RootWindow.Width = 400;
                RootWindow.Height = 480;
            }
            RootWindow.MinHeight = 300;
            SetWindowChromeButtons(false, true, true);

            RootWindow.PreviewClosed += this.RootWindow_PreviewClosed;
            base.OnBeforeShowingWindow(RootWindow, PositionRefControl);
        }   // protected override void OnBeforeShowingWindow(RadWindow RootWindow, FrameworkElement PositionRefControl)

        /// <summary>
        /// Stores the state the next pane starts with. The notes height is read from the row only
        /// when the panel is open and the row is in pixels. A hidden panel's row is Auto, whose
        /// Value is 1, so reading it would store 1 instead of the real height. The window size is
        /// taken from its actual rendered size.
        /// </summary>
        protected override void OnWindowClosed(RadWindow RootWindow)
        {
            if(m_bNotesPanel_IsVisible) {
                if(NotesPanelRowDefinition.Height.IsAbsolute) {
                    m_dNotesPanel_Height = NotesPanelRowDefinition.Height.Value;
                }
            }
            m_dNotesPanel_LastHeight = m_dNotesPanel_Height;
            m_bNotesPanel_ShowOnInit = m_bNotesPanel_IsVisible;
            m_sizeLastWindow = new Size(RootWindow.ActualWidth, RootWindow.ActualHeight);
            base.OnWindowClosed(RootWindow);
        }   // protected override void OnWindowClosed(RadWindow RootWindow)

        /// <summary>
        /// Loading is deferred to the pane's Loaded event, so the grid and the password box exist
        /// before the token is pushed into them.
        /// </summary>
        private bool? DoShow(FrameworkElement PositionRefControl, string strRelFilePathWithoutExt)
        {
            UIHelper.OneTimeEvent_Loaded(this, () => LoadSessionTokenAfloat(strRelFilePathWithoutExt));

            // If an external control is given as it's positioning reference,
            //    smartly adjust the reference control based on native Telerik UI state.
            RadPane? pane = PositionRefControl is null ? null : DockingLogicalTreeHelper.GetParentPane(PositionRefControl);
            // When the reference control sits in a docked pane, the whole pane group becomes the
            // reference. If no size is remembered yet, one is seeded from the group with a minimum
            // of 400 x 640; a 300 x 900 group gives 400 x 900. An unpinned pane switches the
            // reference to the main window.
            if(pane is not null) {
                RadPaneGroup? paneGroup = pane.PaneGroup;
                if(paneGroup is not null) {
                    PositionRefControl = paneGroup;
                }
                if(m_sizeLastWindow is null) {
                    m_sizeLastWindow = new Size(Math.Max(400, PositionRefControl.ActualWidth), Math.Max(640, PositionRefControl.ActualHeight));
                }
                if(pane.IsPinned == false) {
                    PositionRefControl = Application.Current.MainWindow;
                }
            }

            // The title uses only the last item of the relative path. Show treats only a true
            // result as success.
            return ShowInWindow(PositionRefControl, UIDisplayText.FormatWindowTitle(strRelFilePathWithoutExt.GetLastPathItem(), "Session Token"), App.DefaultPopupWindowStyle, 360, 200);
        }   // private bool? DoShow(FrameworkElement PositionRefControl, string strRelFilePathWithoutExt)

        /// <summary>
        /// Opens the editor for one token and reports what the caller may need to refresh.
        /// enConnectionType is filled in both outcomes. bIsNotesModified is true only on a true
        /// result, when the notes are still unsaved or were saved during the session. For example,
        /// notes edited and then saved leave IsNotesModified false but m_bNotesSaved true, so true
        /// is reported.
        /// </summary>
        public static bool Show(FrameworkElement PositionRefControl, string strRelFilePathWithoutExt, out EnumConnectionType enConnectionType, out bool bIsNotesModified)
        {
            var dlg = new ChSessionTokenPane();
            if(dlg.DoShow(PositionRefControl, strRelFilePathWithoutExt) == true) {
                enConnectionType = dlg.ConnectionType;
                bIsNotesModified = dlg.IsNotesModified || dlg.m_bNotesSaved;
                return true;
            }
            enConnectionType = dlg.ConnectionType;
            bIsNotesModified = false;
            return false;
        }

        #endregion ----------------------------------------- ChDialogUserControl







        //---------------------------------------------------------------------
        #region Shared Code Segments -----------------------------------------

        private IChCommonFileTaskHelper? m_FileTaskHelper_ConfigProfile = null;
        /// <summary>
        /// Created in the constructor; drives the file menu on the configuration profile's split
        /// button.
        /// </summary>
        private IChRelayCommand m_RelayCommand_ConfigProfile;
        /// <summary>
        /// Attaches the common file context menu to the split button found inside the profile
        /// editor.
        /// </summary>
        private void ConfigProfile_SetMenu(RadSplitButton SplitButton)
        {
            AppUIHelper.SetCommonFileContextMenu(SplitButton, m_RelayCommand_ConfigProfile);
        }

        /// <summary>
        /// Edit, Copy, Rename and Delete need a profile name to be set. Every other command, and a
        /// null parameter, is allowed.
        /// </summary>
        private bool OnConfigProfileMenu_CanExecute(object? parameter)
        {
            switch((EnumCommonCommand?)parameter) {
            case EnumCommonCommand.Edit:
            case EnumCommonCommand.Copy:
            case EnumCommonCommand.Rename:
            case EnumCommonCommand.Delete:
                return string.IsNullOrEmpty(m_SessionToken.ConfigurationProfileName) == false;
            }
            return true;
        }   // private bool OnConfigProfileMenu_CanExecute(object? parameter)

        /// <summary>
        /// The file-task helper is built on first use and then reused. It is tied to the profile
        /// list, the configuration profiles folder and the name get/set callbacks below. Edit is
        /// routed back to ProcessConfigProfileMenu_EDIT.
        /// </summary>
        private void OnConfigProfileMenu_Executed(object? parameter)
        {
            if(m_FileTaskHelper_ConfigProfile is null) {
                m_FileTaskHelper_ConfigProfile = new IChCommonFileTaskHelper(LayoutRootGrid, m_ITEMS.ConfigProfiles, IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles,
                    ConfigProfileMenu_GetFileName, ConfigProfileMenu_SetFileName);
            }
            m_FileTaskHelper_ConfigProfile.ProcessFileMenu((EnumCommonCommand?)parameter, ProcessConfigProfileMenu_EDIT);
        }   // private void OnConfigProfileMenu_Executed(object? parameter)

        private void ProcessConfigProfileMenu_EDIT()
        {
            // Opens the profile editor through the helper with error, open and close callbacks;
            // the null-conditional call does nothing if no helper has been built.
            m_FileTaskHelper_ConfigProfile?.ProcessFileMenu_EDIT<ConfigurationProfileWindow>(ConfigProfileMenu_ShowError, ConfigProfileMenu_OnNewEditWindow, ConfigProfileMenu_OnCloseEditWindow);
        }
        private void ConfigProfileMenu_OnNewEditWindow(ConfigurationProfileWindow NewWindow)
        {
            // The edit window starts from the profile name currently set in the token.
            NewWindow.InitAfloat(m_SessionToken.ConfigurationProfileName);
        }
        /// <summary>
        /// After an OK close with changes, cached settings are dropped. If the edited file is the
        /// app's default profile, compared by ordinal and case-sensitive name, the default profile
        /// is reloaded too.
        /// </summary>
        private void ConfigProfileMenu_OnCloseEditWindow(ConfigurationProfileWindow SourceWindow, bool? bOk)
        {
            if(bOk == true && SourceWindow.IsModified) {
                App.HomeFolderManager.ClearCachedSettings();
                if(string.CompareOrdinal(App.DefaultConfigurationProfile.FileName, SourceWindow.FileName) == 0) {
                    App.LoadDefaultConfigurationProfile();
                }
            }
        }   // private void ConfigProfileMenu_OnCloseEditWindow(ConfigurationProfileWindow SourceWindow, bool? bOk)

        /// <summary>
        /// The extension is added on request, so "Lab" becomes "Lab.inx".
        /// </summary>
        private string? ConfigProfileMenu_GetFileName(bool bWithFileExt)
        {
            return (bWithFileExt == false) ? m_SessionToken.ConfigurationProfileName : $"{m_SessionToken.ConfigurationProfileName}.inx";
        }   // private string? ConfigProfileMenu_GetFileName(bool bWithFileExt)
        private void ConfigProfileMenu_SetFileName(string? strRelFilePathWithoutExt)
        {
            m_SessionToken.ConfigurationProfileName = strRelFilePathWithoutExt;
        }   // private void ConfigProfileMenu_SetFileName(string? strRelFilePathWithoutExt)
        /// <summary>
        /// The error box is titled with the current profile name.
        /// </summary>
        private void ConfigProfileMenu_ShowError(Exception exError)
        {
            this.ShowMsgBoxAfloat_ERROR(exError, UIDisplayText.FormatWindowTitle(m_SessionToken.ConfigurationProfileName, "Configuration Profile"));
        }   // private void ConfigProfileMenu_ShowError(Exception exError)

        /// <summary>
        /// Macro counterpart of the profile helper, built lazily on the first macro menu command.
        /// </summary>
        private IChCommonFileTaskHelper? m_FileTaskHelper_MacroFile = null;
        private IChRelayCommand m_RelayCommand_MacroFile;
        private void MacroFile_SetMenu(RadSplitButton SplitButton)
        {
            AppUIHelper.SetCommonFileContextMenu(SplitButton, m_RelayCommand_MacroFile);
        }

        /// <summary>
        /// Same rule as the profile menu, keyed on the macro name.
        /// </summary>
        private bool OnMacroFileMenu_CanExecute(object? parameter)
        {
            switch((EnumCommonCommand?)parameter) {
            case EnumCommonCommand.Edit:
            case EnumCommonCommand.Copy:
            case EnumCommonCommand.Rename:
            case EnumCommonCommand.Delete:
                return string.IsNullOrEmpty(m_SessionToken.MacroFile) == false;
            }
            return true;
        }   // private bool OnMacroFileMenu_CanExecute(object? parameter)

        private void OnMacroFileMenu_Executed(object? parameter)
        {
            if(m_FileTaskHelper_MacroFile is null) {
                m_FileTaskHelper_MacroFile = new IChCommonFileTaskHelper(LayoutRootGrid, m_ITEMS.MacroFiles, IChHomeFolderManager.EnumHomeFolder.Macros,
                    MacroFileMenu_GetFileName, MacroFileMenu_SetFileName);
            }
            // Edit is routed back to ProcessMacroFileMenu_EDIT; other commands go to the helper.
            m_FileTaskHelper_MacroFile.ProcessFileMenu((EnumCommonCommand?)parameter, ProcessMacroFileMenu_EDIT);
        }   // private void OnMacroFileMenu_Executed(object? parameter)

        private void ProcessMacroFileMenu_EDIT()
        {
            // Unlike the profile editor, no close callback is passed here.
            m_FileTaskHelper_MacroFile?.ProcessFileMenu_EDIT<MacroEditWindow>(MacroFileMenu_ShowError, MacroFileMenu_OnNewEditWindow);
        }
        private void MacroFileMenu_OnNewEditWindow(MacroEditWindow NewWindow)
        {
            // The file is opened by absolute path: the macros folder combined with the name plus
            // ".txt", so "boot" becomes boot.txt in that folder. GetFileName(true) always returns
            // a string, so the ! only silences the nullable warning.
            NewWindow.LoadFromFile(Path.Combine(App.HomeFolderManager.GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.Macros), MacroFileMenu_GetFileName(true)!));
        }

        private string? MacroFileMenu_GetFileName(bool bWithFileExt)
        {
            // Extension handling matches the profile menu, but with ".txt".
            string strFileNameWithoutExt = m_SessionToken.MacroFile;
            return (bWithFileExt == false) ? strFileNameWithoutExt : $"{strFileNameWithoutExt}.txt";
        }

        private void MacroFileMenu_SetFileName(string? strRelFilePathWithoutExt)
        {
            m_SessionToken.MacroFile = strRelFilePathWithoutExt;
        }

        private void MacroFileMenu_ShowError(Exception exError)
        {
            // The error box is titled with the current macro name.
            this.ShowMsgBoxAfloat_ERROR(exError, UIDisplayText.FormatWindowTitle(m_SessionToken.MacroFile, "Macro File Editor"));
        }

        #endregion ----------------------------------------- Shared Code Segments




        #region 'Session Token' Tab ----------------------------------------

        /// <summary>
        /// Sets up the grid before any item is assigned. Animation is turned off, definitions are
        /// cleared, the editor selector is set over the pane's Resources, and FieldLoaded is hooked
        /// for per-editor setup. One group is then added per area, and every new definition passes
        /// through CheckNewPropertyDefinition for converters and visibility bindings.
        /// </summary>
        private void InitPropertyGrid()
        {
            AnimationManager.SetIsAnimationEnabled(MainPropGrid, false);
            MainPropGrid.PropertyDefinitions.Clear();
            MainPropGrid.EditorTemplateSelector = new SessionTokenDataTemplateSelector(this.Resources);
            MainPropGrid.FieldLoaded += MainPropGrid_FieldLoaded;
            AppUIHelper.DisableHorizontalScroll(MainPropGrid);

            // The paths given here are the keys matched by the template selector,
            // CheckNewPropertyDefinition and MainPropGrid_FieldLoaded; renaming one means changing
            // every switch.
            AppUIHelper.AddPropertyItems(MainPropGrid, "Core Properties",
                [new IChPropertyNewItem("Connection type", nameof(m_SessionToken.ConnectionType)),
                new IChPropertyNewItem("Configuration profile", nameof(m_SessionToken.ConfigurationProfileName))],
                CheckNewPropertyDefinition, null);

            // Connection-type groups take their headers from the enum descriptions. Every TCP/IP,
            // SSH, TELNET and TCP direct row depends on the TcpIp connection type only, not on the
            // default protocol.
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumConnectionType.TcpIp.GetEnumDescription(),
                [new IChPropertyNewItem("Server address", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.RemoteAddress)}"),
                new IChPropertyNewItem("Default protocol", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.DefaultProtocol)}")],
                CheckNewPropertyDefinition, null);
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumTcpIpProtocol.SSH.GetEnumDescription(),
                [new IChPropertyNewItem("Port number (default: 22)", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.RemotePort)}"),
                new IChPropertyNewItem("Private key for 'publickey' user authentication", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.PrivateKeyFileName)}"),
                new IChPropertyNewItem("X11 forwarding", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_EnableForwarding)}"),
                new IChPropertyNewItem("X display location", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_DisplayLocation)}", 1)],
                CheckNewPropertyDefinition, null);
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumTcpIpProtocol.TELNET.GetEnumDescription(),
                [new IChPropertyNewItem("Port number (default: 23)", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TELNET)}.{nameof(m_SessionToken.TCPIP.TELNET.RemotePort)}")],
                CheckNewPropertyDefinition, null);
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumTcpIpProtocol.TCPDirect.GetEnumDescription(),
                [new IChPropertyNewItem("Port number", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.RemotePort)}"),
                new IChPropertyNewItem("SSL/TLS (certificate/encryption)", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.EnableTls)}"),
                new IChPropertyNewItem("Remote hostname for certificate validation", $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.TlsRemoteValidationHostName)}", 1)],
                CheckNewPropertyDefinition, null);

            // Serial rows are shown only for SerialDevice; port name, baud rate and data bits get
            // editable combo boxes in MainPropGrid_FieldLoaded.
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumConnectionType.SerialDevice.GetEnumDescription(),
                [new IChPropertyNewItem("Port number or name (ex. 1, COM1, UART2)", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.PortName)}"),
                new IChPropertyNewItem("Baud rate", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.BaudRate)}"),
                new IChPropertyNewItem("Data bits", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.DataBits)}"),
                new IChPropertyNewItem("Parity", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Parity)}"),
                new IChPropertyNewItem("Stop bits", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.StopBits)}"),
                new IChPropertyNewItem("Flow control", $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Handshake)}")],
                CheckNewPropertyDefinition, null);

            // WinPTY rows are shown only for the WinPTY connection type; the path and folder rows
            // get picker buttons when their editors load.
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumConnectionType.WinPTY.GetEnumDescription(),
                [new IChPropertyNewItem("Console program file path", $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.ExePath)}"),
                new IChPropertyNewItem("Command-line switches", $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.CmdLineArgs)}"),
                new IChPropertyNewItem("Start in folder path", $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.StartInFolderPath)}")],
                CheckNewPropertyDefinition, null);

            // Bluetooth rows are shown only for BluetoothRfcomm.
            AppUIHelper.AddPropertyItems(MainPropGrid, EnumConnectionType.BluetoothRfcomm.GetEnumDescription(),
                [new IChPropertyNewItem("Service ID", $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.ServiceId)}"),
                new IChPropertyNewItem("Paired Bluetooth device", $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.DeviceId)}")],
                CheckNewPropertyDefinition, null);

            // Username and password rows follow the Auto login switch; the password editor is
            // synced by the AutoLogin_ handlers rather than by a binding.
            AppUIHelper.AddPropertyItems(MainPropGrid, "Startup",
                [new IChPropertyNewItem("Auto login", $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.IsEnabled)}"),
                new IChPropertyNewItem("Username", $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.UserName)}", 1),
                new IChPropertyNewItem("Password", $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.Password)}", 1),
                new IChPropertyNewItem("Command macro file", nameof(m_SessionToken.MacroFile)),
                new IChPropertyNewItem("Session data capture", nameof(m_SessionToken.DataCaptureMode))],
                CheckNewPropertyDefinition, null);
            AppUIHelper.AddPropertyItems(MainPropGrid, "Miscellaneous",
                [new IChPropertyNewItem("Ignore XTerm window title change commands", $"{nameof(m_SessionToken.MISC)}.{nameof(m_SessionToken.MISC.NoWindowTitleChange)}")],
                CheckNewPropertyDefinition, null);

        }   // private void InitPropertyGrid()

        /// <summary>
        /// Makes two independent passes over the same path. The first adds a display converter with
        /// a placeholder parameter to the three file-name rows. The second binds row visibility.
        /// They are separate because the private key row needs both.
        /// </summary>
        private void CheckNewPropertyDefinition(PropertyDefinition NewPropDef)
        {
            switch(NewPropDef.AutoGeneratedPath) {
            case nameof(m_SessionToken.ConfigurationProfileName):
                NewPropDef.Binding!.Converter = m_CVTR_NullOrEmptyToString;
                NewPropDef.Binding.ConverterParameter = "*Default";
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.PrivateKeyFileName)}":
                NewPropDef.Binding!.Converter = m_CVTR_NullOrEmptyToString;
                NewPropDef.Binding.ConverterParameter = "<try-all>";
                break;
            case nameof(m_SessionToken.MacroFile):
                NewPropDef.Binding!.Converter = m_CVTR_NullOrEmptyToString;
                NewPropDef.Binding.ConverterParameter = "*None";
                break;
            }
            switch(NewPropDef.AutoGeneratedPath) {
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.RemoteAddress)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.DefaultProtocol)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.RemotePort)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.PrivateKeyFileName)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_EnableForwarding)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TELNET)}.{nameof(m_SessionToken.TCPIP.TELNET.RemotePort)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.RemotePort)}":
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.EnableTls)}":
                // The enum converter receives ConnectionType with TcpIp as its parameter, so these
                // rows follow whether TcpIp is selected.
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumToVisibility, EnumConnectionType.TcpIp, nameof(m_SessionToken.ConnectionType));
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_DisplayLocation)}":
                // Two-value rule: ConnectionType and X11_EnableForwarding, in that order, go to
                // the multi-value converter with TcpIp as its parameter.
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumBooleanToVisibility, EnumConnectionType.TcpIp,
                    nameof(m_SessionToken.ConnectionType), $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_EnableForwarding)}");
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.TlsRemoteValidationHostName)}":
                // Same two-value rule, with EnableTls as the second value.
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumBooleanToVisibility, EnumConnectionType.TcpIp,
                    nameof(m_SessionToken.ConnectionType), $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.TCPDirect)}.{nameof(m_SessionToken.TCPIP.TCPDirect.EnableTls)}");
                break;

            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.PortName)}":
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.BaudRate)}":
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.DataBits)}":
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.StopBits)}":
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Parity)}":
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Handshake)}":
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumToVisibility, EnumConnectionType.SerialDevice, nameof(m_SessionToken.ConnectionType));
                break;

            case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.ExePath)}":
            case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.CmdLineArgs)}":
            case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.StartInFolderPath)}":
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumToVisibility, EnumConnectionType.WinPTY, nameof(m_SessionToken.ConnectionType));
                break;

            case $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.ServiceId)}":
            case $"{nameof(m_SessionToken.BLUETOOTH)}.{nameof(m_SessionToken.BLUETOOTH.DeviceId)}":
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_EnumToVisibility, EnumConnectionType.BluetoothRfcomm, nameof(m_SessionToken.ConnectionType));
                break;

            case $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.UserName)}":
            case $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.Password)}":
                // Boolean converter with no parameter over AutoLogin.IsEnabled.
                SetSessionTokenBinding(NewPropDef, PropertyDefinition.VisibilityProperty, m_CVTR_BooleanToVisibility, null, $"{nameof(m_SessionToken.AutoLogin)}.{nameof(m_SessionToken.AutoLogin.IsEnabled)}");
                break;
            }
        }   // private void CheckNewPropertyDefinition(PropertyDefinition NewPropDef)

        /// <summary>
        /// One path gives a one-way Binding, and objConverter must then be an IValueConverter. Two
        /// or more paths give a MultiBinding whose child bindings supply values in array order, and
        /// objConverter must then be an IMultiValueConverter; otherwise the cast throws. Every
        /// source is m_SessionToken.
        /// </summary>
        private void SetSessionTokenBinding(PropertyDefinition TargetPropDef, DependencyProperty depProp, object? objConverter, object? objConverterParameter, params string[] ARR_strPropPath)
        {
            if(ARR_strPropPath.Length == 1) {
                BindingOperations.SetBinding(TargetPropDef, depProp, new Binding(ARR_strPropPath[0]) {
                    Mode = BindingMode.OneWay,
                    Source = m_SessionToken,
                    Converter = (IValueConverter?)objConverter,
                    ConverterParameter = objConverterParameter,
                });
            }
            else {
                var mb = new MultiBinding() { Converter = (IMultiValueConverter?)objConverter, ConverterParameter = objConverterParameter, };
                for(int i = 0; i < ARR_strPropPath.Length; i++) {
                    mb.Bindings.Add(new Binding(ARR_strPropPath[i]) {
                        Mode = BindingMode.OneWay,
                        Source = m_SessionToken,
                    });
                }
                BindingOperations.SetBinding(TargetPropDef, depProp, mb);
            }
        }   // private void SetSessionTokenBinding(PropertyDefinition TargetPropDef, DependencyProperty depProp, object? objConverter, object? objConverterParameter, params string[] ARR_strPropPath)

        /// <summary>
        /// Finishes each editor as the grid creates it. The ItemsSource-is-null checks, or
        /// Content-is-null for the buttons, make each setup run once per editor control, so a
        /// repeated FieldLoaded adds no second handler, menu or bullet text.
        /// </summary>
        private void MainPropGrid_FieldLoaded(object? sender, FieldEventArgs e)
        {
            if(e.Field.DataContext is not PropertyDefinition propDef) {
                return;
            }
            switch(propDef.AutoGeneratedPath) {
            case nameof(m_SessionToken.ConnectionType):
                // Offers three connection types: TcpIp, SerialDevice and WinPTY.
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_ConnectComboBox && ctrl_ConnectComboBox.ItemsSource is null) {
                    ctrl_ConnectComboBox.ItemsSource = new EnumConnectionType[] { EnumConnectionType.TcpIp, EnumConnectionType.SerialDevice, EnumConnectionType.WinPTY, };
                }
                break;
            case nameof(m_SessionToken.ConfigurationProfileName):
                // Composite editor: finds the inner combo box and split button, binds the profile
                // list, attaches the file menu and appends the note about edits being permanent.
                if((e.Field.Content as DependencyObject) is DependencyObject ctrl_ConfigProfile && (ctrl_ConfigProfile.FindChildByType<RadComboBox>() is RadComboBox ctrl_ConfigProfileComboBox) && ctrl_ConfigProfileComboBox.ItemsSource is null) {
                    ctrl_ConfigProfileComboBox.ItemsSource = m_ITEMS.ConfigProfiles;
                    ConfigProfile_SetMenu(ctrl_ConfigProfile.FindChildByType<RadSplitButton>()!);
                    ChBulletPointItems.Append(ctrl_ConfigProfile, ["If you edit and save the selected profile, it will be permanent and affect all its related settings even if you cancel this window."]);
                }
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.DefaultProtocol)}":
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_DefaultProtocolComboBox && ctrl_DefaultProtocolComboBox.ItemsSource is null) {
                    ctrl_DefaultProtocolComboBox.ItemsSource = new EnumTcpIpProtocol[] { EnumTcpIpProtocol.SSH, EnumTcpIpProtocol.TELNET, EnumTcpIpProtocol.TCPDirect, };
                }
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.PrivateKeyFileName)}":
                // Also wires the editor's button to open the private key manager.
                if((e.Field.Content as DependencyObject) is DependencyObject ctrl_PrivateKeyFile && (ctrl_PrivateKeyFile.FindChildByType<RadComboBox>() is RadComboBox ctrl_PrivateKeyFileComboBox) && ctrl_PrivateKeyFileComboBox.ItemsSource is null) {
                    ctrl_PrivateKeyFileComboBox.ItemsSource = m_ITEMS.SSHAuthKeys;
                    if(ctrl_PrivateKeyFile.FindChildByType<RadButton>() is RadButton ctrl_PrivateKeyFileButton) {
                        ctrl_PrivateKeyFileButton.Click += OnClick_ManagePrivateKeys;
                    }
                }
                break;
            case $"{nameof(m_SessionToken.TCPIP)}.{nameof(m_SessionToken.TCPIP.SSH)}.{nameof(m_SessionToken.TCPIP.SSH.X11_DisplayLocation)}":
                // Only sets a watermark, so no once-only guard is needed.
                if((e.Field.Content as RadWatermarkTextBox) is RadWatermarkTextBox ctrl_X11DisplayTextBox) {
                    ctrl_X11DisplayTextBox.WatermarkContent = "localhost:0.0 (default)";
                }
                break;

            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.PortName)}":
                // The port name is editable free text; its list starts empty and is filled each
                // time the drop-down opens. Setting the error template to null removes the
                // validation adorner, and AutoBindBehavior updates the Text binding when the
                // element loads.
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_PortComboBox && ctrl_PortComboBox.ItemsSource is null) {
                    ctrl_PortComboBox.IsEditable = true;
                    ctrl_PortComboBox.ItemsSource = Array.Empty<string>();
                    ctrl_PortComboBox.DropDownOpened += this.SerialPortNameComboBox_DropDownOpened;
                    Validation.SetErrorTemplate(ctrl_PortComboBox, null);
                    AutoBindBehavior.SetUpdateBindingOnElementLoaded(ctrl_PortComboBox, nameof(ctrl_PortComboBox.Text));
                }
                break;
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.BaudRate)}":
                // Baud rate and data bits are editable too, with suggested values from
                // IChSerialDevice.
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_BaudRateComboBox && ctrl_BaudRateComboBox.ItemsSource is null) {
                    ctrl_BaudRateComboBox.IsEditable = true;
                    ctrl_BaudRateComboBox.ItemsSource = IChSerialDevice.GetSelectableItems_BaudRate();
                    Validation.SetErrorTemplate(ctrl_BaudRateComboBox, null);
                    AutoBindBehavior.SetUpdateBindingOnElementLoaded(ctrl_BaudRateComboBox, nameof(ctrl_BaudRateComboBox.Text));
                }
                break;
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.DataBits)}":
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_DataBitsComboBox && ctrl_DataBitsComboBox.ItemsSource is null) {
                    ctrl_DataBitsComboBox.IsEditable = true;
                    ctrl_DataBitsComboBox.ItemsSource = IChSerialDevice.GetSelectableItems_DataBits();
                    Validation.SetErrorTemplate(ctrl_DataBitsComboBox, null);
                    AutoBindBehavior.SetUpdateBindingOnElementLoaded(ctrl_DataBitsComboBox, nameof(ctrl_DataBitsComboBox.Text));
                }
                break;
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Parity)}":
                // Parity, stop bits and handshake are fixed choice lists from IChSerialDevice, not
                // editable.
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_ParityComboBox && ctrl_ParityComboBox.ItemsSource is null) {
                    ctrl_ParityComboBox.ItemsSource = IChSerialDevice.GetSelectableItems_Parity();
                }
                break;
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.StopBits)}":
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_StopBitsComboBox && ctrl_StopBitsComboBox.ItemsSource is null) {
                    ctrl_StopBitsComboBox.ItemsSource = IChSerialDevice.GetSelectableItems_StopBits();
                }
                break;
            case $"{nameof(m_SessionToken.SERIAL)}.{nameof(m_SessionToken.SERIAL.Handshake)}":
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_FlowControlComboBox && ctrl_FlowControlComboBox.ItemsSource is null) {
                    ctrl_FlowControlComboBox.ItemsSource = IChSerialDevice.GetSelectableItems_Handshake();
                }
                break;

            case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.ExePath)}":
                // A null Content doubles as the once-only guard; setting the glyph marks the
                // button as configured.
                if((e.Field.Content as DependencyObject) is DependencyObject ctrl_WinPTY_ExePath && (ctrl_WinPTY_ExePath.FindChildByType<RadButton>() is RadButton ctrl_WinPTY_ExePathButton) && ctrl_WinPTY_ExePathButton.Content is null) {
                    ctrl_WinPTY_ExePathButton.Content = "\uE756";
                    ctrl_WinPTY_ExePathButton.Click += OnClickWinPTY_SelectExeFile;
                }
                break;
            case $"{nameof(m_SessionToken.WinPTY)}.{nameof(m_SessionToken.WinPTY.StartInFolderPath)}":
                if((e.Field.Content as DependencyObject) is DependencyObject ctrl_WinPTY_Folder && (ctrl_WinPTY_Folder.FindChildByType<RadButton>() is RadButton ctrl_WinPTY_FolderButton) && ctrl_WinPTY_FolderButton.Content is null) {
                    ctrl_WinPTY_FolderButton.Content = "\uF12B";
                    ctrl_WinPTY_FolderButton.Click += OnClickWinPTY_SelectFolder;
                }
                break;

            case nameof(m_SessionToken.MacroFile):
                if((e.Field.Content as DependencyObject) is DependencyObject ctrl_MacroFile && (ctrl_MacroFile.FindChildByType<RadComboBox>() is RadComboBox ctrl_MacroFileComboBox) && ctrl_MacroFileComboBox.ItemsSource is null) {
                    ctrl_MacroFileComboBox.ItemsSource = m_ITEMS.MacroFiles;
                    MacroFile_SetMenu(ctrl_MacroFile.FindChildByType<RadSplitButton>()!);
                    ChBulletPointItems.Append(ctrl_MacroFile, ["If you edit and save the selected macro file, it will be permanent even if you cancel this window."]);
                }
                break;
            case nameof(m_SessionToken.DataCaptureMode):
                // The three capture modes are listed explicitly in display order.
                if((e.Field.Content as RadComboBox) is RadComboBox ctrl_SessionDataCapture && ctrl_SessionDataCapture.ItemsSource is null) {
                    ctrl_SessionDataCapture.ItemsSource = new IChSessionDataCapture.EnumCaptureMode[] {
                        IChSessionDataCapture.EnumCaptureMode.None,
                        IChSessionDataCapture.EnumCaptureMode.RawData,
                        IChSessionDataCapture.EnumCaptureMode.TextOnly
                    };
                }
                break;
            }
        }   // private void MainPropGrid_FieldLoaded(object? sender, FieldEventArgs e)

        /// <summary>
        /// Detaches itself while the port list is refreshed, so opening the drop-down again in the
        /// meantime does not start a second refresh, then re-attaches. The list is filled by
        /// CommonControlHelper, using the NoPortsItemContainerStyle resource.
        /// </summary>
        private async void SerialPortNameComboBox_DropDownOpened(object? sender, EventArgs e)
        {
            if(sender is RadComboBox CTRL_ComboBox) {
                CTRL_ComboBox.DropDownOpened -= this.SerialPortNameComboBox_DropDownOpened;
                await CommonControlHelper.UpdateSerialPortItemsAsync(CTRL_ComboBox, (Style)this.Resources["NoPortsItemContainerStyle"]!);
                CTRL_ComboBox.DropDownOpened += this.SerialPortNameComboBox_DropDownOpened;
            }
        }

        /// <summary>
        /// Selection is delegated to the token's WinPTY settings.
        /// </summary>
        private void OnClickWinPTY_SelectExeFile(object sender, RoutedEventArgs e)
        {
            m_SessionToken.WinPTY.SelectNewExePath();
        }   // private void OnClickWinPTY_SelectExeFile(object sender, RoutedEventArgs e)

        private void OnClickWinPTY_SelectFolder(object sender, RoutedEventArgs e)
        {
            m_SessionToken.WinPTY.SelectNewStartInFolderPath();
        }   // private void OnClickWinPTY_SelectFolder(object sender, RoutedEventArgs e)

        /// <summary>
        /// Kept so that LoadSessionTokenAfloat can fill the box if it loaded before the token did.
        /// </summary>
        private RadPasswordBox? m_CTRL_AutoLoginPasswordBox;
        /// <summary>
        /// Runs once per box: it keeps the reference, unsubscribes, and shows the token's current
        /// password.
        /// </summary>
        private void AutoLogin_PasswordBoxLoaded(object sender, RoutedEventArgs e)
        {
            m_CTRL_AutoLoginPasswordBox = sender as RadPasswordBox;
            if(m_CTRL_AutoLoginPasswordBox is not null) {
                m_CTRL_AutoLoginPasswordBox.Loaded -= this.AutoLogin_PasswordBoxLoaded;
                m_CTRL_AutoLoginPasswordBox.Password = m_SessionToken.AutoLogin.Password;
            }
        }   // private void AutoLogin_PasswordBoxLoaded(object sender, RoutedEventArgs e)

        /// <summary>
        /// Copies the typed password into the token when the box loses focus. The toolbar commands
        /// and the close confirmation move focus away first, so this runs before a save.
        /// </summary>
        private void AutoLogin_PasswordBoxLostFocus(object sender, RoutedEventArgs e)
        {
            m_SessionToken.AutoLogin.Password = ((RadPasswordBox)sender).Password;
        }

        /// <summary>
        /// Unsubscribes first, so at most one LostFocus handler is attached. When enabled, the box
        /// shows the stored password and writes it back on LostFocus. When disabled, only the box's
        /// display is blanked; the token keeps its password because no write-back runs.
        /// </summary>
        private void AutoLogin_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RadPasswordBox ctrl_PasswordBox = (RadPasswordBox)sender;
            ctrl_PasswordBox.LostFocus -= this.AutoLogin_PasswordBoxLostFocus;
            if(ctrl_PasswordBox.IsEnabled) {
                ctrl_PasswordBox.Password = m_SessionToken.AutoLogin.Password;
                ctrl_PasswordBox.LostFocus += this.AutoLogin_PasswordBoxLostFocus;
            }
            else {
                ctrl_PasswordBox.Password = string.Empty;
            }
        }

        /// <summary>
        /// Shows the key manager, passing this pane, then rereads the key list so that added or
        /// removed keys appear in the combo box.
        /// </summary>
        private void OnClick_ManagePrivateKeys(object sender, RoutedEventArgs e)
        {
            ChPrivateKeyManagerPane.Show(this);
            RefreshPrivateKeyFileNamesAfloat();
        }

        /// <summary>
        /// Keeps the selected key name and the modified flag, refreshes the key list and rechecks
        /// the name. IsModified is then true only if it already was or the name changed. An
        /// unchanged name on a clean token leaves it clean, while a check that alters the name
        /// makes the token dirty.
        /// </summary>
        private async void RefreshPrivateKeyFileNamesAfloat()
        {
            string? strPrivateKeyFileName_ORI = m_SessionToken.TCPIP.SSH.PrivateKeyFileName;
            bool bIsModified_ORI = m_SessionToken.IsModified;
            ShowProgressRing(true);
            await m_ITEMS.RefreshSSHAuthKeysAsync();
            m_SessionToken.TCPIP.SSH.PrivateKeyFileName = StringUtil.CheckIfStringExists(m_ITEMS.SSHAuthKeys, strPrivateKeyFileName_ORI);
            m_SessionToken.IsModified = bIsModified_ORI || m_SessionToken.TCPIP.SSH.PrivateKeyFileName != strPrivateKeyFileName_ORI;
            ShowProgressRing(false);
        }   // private async void RefreshPrivateKeyFileNamesAfloat()


        #endregion ----------------------------------------- 'Session Token' Tab
    }   // partial class ChSessionTokenPane : ChDialogUserControl
}   // namespace Drabedex.DockPanes
