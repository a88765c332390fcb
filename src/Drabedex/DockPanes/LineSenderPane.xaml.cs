/*
 * A docked WPF pane that holds a multi-line editor and sends typed lines to terminal sessions when
 * Enter is pressed or a send command runs. The nested settings object is the pane's DataContext:
 * the toolbar and menus bind to it, and the pane listens to its PropertyChanged events to update
 * the editor and drop cached state. Targets are chosen by send-to mode. It is either the single
 * tracked session, which the host updates through UpdateSelectedPane, or the selected terminal
 * panes found by a search whose results are cached until the mode or selection changes. Keyboard
 * shortcuts and menu commands both end in OnCommand_Executed, which hands the chosen action to the
 * UI dispatcher. Settings are read from an XML file when the settings object is built, and are
 * written back when the pane closes, when a layout is saved or when selection moves to another
 * pane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

using Drabedex;
using Drabedex.Controls;

using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Util;


namespace Drabedex.DockPanes
{
    public partial class LineSenderPane : UserControl, IIChPaneContent
    {
        /// <summary>
        /// Decides which terminals receive sent text; the two "AllVisible" modes send to every
        /// selected terminal pane found in a search scope, while MostRecentlySelectedSession sends
        /// to one tracked session.
        /// </summary>
        public enum EnumSendToMode
        {
            MostRecentlySelectedSession,
            AllVisibleSessionsOnWindow,
            AllVisibleSessions,
        }

        public const string PaneIcon = "\uF0B5";


        /// <summary>
        /// One relay command is shared by every menu item that carries an EnumLineSenderCommand;
        /// the enum value travels as CommandParameter and is switched on in OnCommand_Executed.
        /// </summary>
        IChRelayCommand m_RelayCommand;
        /// <summary>
        /// The session whose text is currently in the editor when ContentPerSession is on; its text
        /// is saved back to it before the editor switches to another session's text.
        /// </summary>
        TerminalPane m_CTRL_LastSelectedSessionPane;

        private const string _CONST_strIcon_MostRecentlySelectedSession = "\uE7E7";
        private const string _CONST_strIcon_AllVisibleSessionsOnWindow = "\uE8BD";
        private const string _CONST_strIcon_AllVisibleSessions = "\uE8F2";



        // ------------------------   [ Settings ] ---------------------------
        // ------------------------------------------------------------------
        public TerminalPane SelectedSessionPane => m_SETTINGS.SelectedSessionPane;

        /// <summary>
        /// Created by a field initializer, so the settings file is read before the constructor body
        /// subscribes to PropertyChanged; values set while loading reach no handler in this pane.
        /// </summary>
        IChSettings m_SETTINGS = new IChSettings();
        /// <summary>
        /// Holds every user option plus the tracked session, and raises change notices that the
        /// bindings and SETTINGS_PropertyChanged rely on. The attribute-name constants are also
        /// passed as the property names in change notices, so each must stay equal to its
        /// property's name or the nameof switch in the pane stops matching.
        /// </summary>
        private class IChSettings : IChNotifyPropertyChanged
        {
            private const string _CONST_strNodeName_LineSender = "LineSender";
            private const string _CONST_strNodePath_LINESENDER = $"{_CONST_strNodeName_LineSender}";
            private const string _CONST_strAttrName_SendToMode = "SendToMode";
            private const string _CONST_strAttrName_AutoSendOnEnter = "AutoSendOnEnter";
            private const string _CONST_strAttrName_UnescapeBackslash = "UnescapeBackslash";
            private const string _CONST_strAttrName_SpellCheck = "SpellCheck";
            private const string _CONST_strAttrName_ContentPerSession = "ContentPerSession";
            private const string _CONST_strAttrName_TextAlignment = "TextAlignment";


            /// <summary>
            /// When the mode changes, all derived properties are re-announced, ContentPerSession
            /// among them, because its getter depends on the mode.
            /// </summary>
            public EnumSendToMode SendToMode
            {
                get => m_enSendToMode;
                set
                {
                    if (SetValue(ref m_enSendToMode, value, _CONST_strAttrName_SendToMode))
                    {
                        NotifyPropertyChanged(nameof(IsSendToMode_MostRecentlySelectedSession));
                        NotifyPropertyChanged(nameof(IsSendToMode_AllVisibleSessionsOnWindow));
                        NotifyPropertyChanged(nameof(IsSendToMode_AllVisibleSessions));
                        NotifyPropertyChanged(nameof(SendToModeButtonIcon));
                        NotifyPropertyChanged(nameof(SendToModeButtonIconBrush));
                        NotifyPropertyChanged(nameof(SelectedSessionTitle));
                        NotifyPropertyChanged(nameof(ContentPerSession));
                    }
                }
            }
            /// <summary>
            /// These three bool properties let checkable menu items act as a radio group: the
            /// setter ignores the bool and always selects its own mode, so even unchecking an item
            /// leaves that mode chosen.
            /// </summary>
            public bool IsSendToMode_MostRecentlySelectedSession
            {
                get => m_enSendToMode == EnumSendToMode.MostRecentlySelectedSession;
                set => SendToMode = EnumSendToMode.MostRecentlySelectedSession;
            }
            public bool IsSendToMode_AllVisibleSessionsOnWindow
            {
                get => m_enSendToMode == EnumSendToMode.AllVisibleSessionsOnWindow;
                set => SendToMode = EnumSendToMode.AllVisibleSessionsOnWindow;
            }
            public bool IsSendToMode_AllVisibleSessions
            {
                get => m_enSendToMode == EnumSendToMode.AllVisibleSessions;
                set => SendToMode = EnumSendToMode.AllVisibleSessions;
            }
            /// <summary>
            /// Any mode not listed falls to the default case, which returns the single-session
            /// icon.
            /// </summary>
            public string SendToModeButtonIcon
            {
                get
                {
                    switch (m_enSendToMode)
                    {
                        case EnumSendToMode.AllVisibleSessionsOnWindow:
                            return _CONST_strIcon_AllVisibleSessionsOnWindow;
                        case EnumSendToMode.AllVisibleSessions:
                            return _CONST_strIcon_AllVisibleSessions;
                        case EnumSendToMode.MostRecentlySelectedSession:
                        default:
                            return _CONST_strIcon_MostRecentlySelectedSession;
                    }
                }
            }
            /// <summary>
            /// The accent brush of the tracked session is used only in single-session mode with a
            /// session set; otherwise the shared foreground brush is used.
            /// </summary>
            public Brush SendToModeButtonIconBrush => (m_enSendToMode == EnumSendToMode.MostRecentlySelectedSession && m_CTRL_SelectedSessionPane != null) ? m_CTRL_SelectedSessionPane.AccentBackground : App.SharedResources.PrimaryForegroundBrush;
            /// <summary>
            /// The setter goes through the overridden SetValue, so a change of tracked session also
            /// sets IsModified, and the next Save rewrites the file.
            /// </summary>
            public TerminalPane SelectedSessionPane
            {
                get => m_CTRL_SelectedSessionPane;
                private set
                {
                    // Re-assigning the same session while its RadPane is hidden clears the
                    // tracking instead of keeping it, so a hidden pane never stays the target.
                    if (m_CTRL_SelectedSessionPane?.GetParentPane()?.IsHidden == true && m_CTRL_SelectedSessionPane == value) value = null;

                    if (SetValue(ref m_CTRL_SelectedSessionPane, value))
                    {
                        NotifyPropertyChanged(nameof(SendToModeButtonIconBrush));
                        NotifyPropertyChanged(nameof(SelectedSessionTitle));
                    }
                }
            }
            /// <summary>
            /// Shows "(none)" only in single-session mode with no session. It is empty in other
            /// modes, and also when the pane header is not a string.
            /// </summary>
            public string SelectedSessionTitle
            {
                get
                {
                    if (m_enSendToMode == EnumSendToMode.MostRecentlySelectedSession)
                    {
                        if (m_CTRL_SelectedSessionPane != null)
                        {
                            return m_CTRL_SelectedSessionPane.GetParentPane()?.Header as string ?? string.Empty;
                        }
                        else
                        {
                            return "(none)";
                        }
                    }
                    return string.Empty;
                }
            }
            public bool AutoSendOnEnter
            {
                get => m_bAutoSendOnEnter;
                set => SetValue(ref m_bAutoSendOnEnter, value, _CONST_strAttrName_AutoSendOnEnter);
            }
            public bool UnescapeBackslash
            {
                get => m_bUnescapeBackslash;
                set => SetValue(ref m_bUnescapeBackslash, value, _CONST_strAttrName_UnescapeBackslash);
            }
            public bool SpellCheck
            {
                get => m_bSpellCheck;
                set => SetValue(ref m_bSpellCheck, value, _CONST_strAttrName_SpellCheck);
            }
            /// <summary>
            /// Reads true only in single-session mode, so per-session text is switched off in both
            /// "AllVisible" modes while the stored flag is kept.
            /// </summary>
            public bool ContentPerSession
            {
                get => m_bContentPerSession && IsSendToMode_MostRecentlySelectedSession;
                set => SetValue(ref m_bContentPerSession, value, _CONST_strAttrName_ContentPerSession);
            }
            public TextAlignment TextAlignment
            {
                get => m_enTextAlignment;
                set
                {
                    if (SetValue(ref m_enTextAlignment, value, _CONST_strAttrName_TextAlignment))
                    {
                        NotifyPropertyChanged(nameof(IsTextAlignment_Left));
                        NotifyPropertyChanged(nameof(IsTextAlignment_Right));
                        NotifyPropertyChanged(nameof(IsTextAlignment_Center));
                    }
                }
            }
            /// <summary>
            /// As with the send-to flags, each setter ignores its bool and selects its own
            /// alignment, so the three items behave like radio buttons.
            /// </summary>
            public bool IsTextAlignment_Left
            {
                get => m_enTextAlignment == TextAlignment.Left;
                set => this.TextAlignment = TextAlignment.Left;
            }
            public bool IsTextAlignment_Right
            {
                get => m_enTextAlignment == TextAlignment.Right;
                set => this.TextAlignment = TextAlignment.Right;
            }
            public bool IsTextAlignment_Center
            {
                get => m_enTextAlignment == TextAlignment.Center;
                set => this.TextAlignment = TextAlignment.Center;
            }
            public bool IsModified { get; set; }

            TerminalPane m_CTRL_SelectedSessionPane;
            /// <summary>
            /// These initial values match Reset and the fallbacks in OnReadXmlElement_SETTINGS, so
            /// a missing file, a missing attribute or a read error all give the same defaults.
            /// </summary>
            EnumSendToMode m_enSendToMode = EnumSendToMode.AllVisibleSessionsOnWindow;
            bool m_bAutoSendOnEnter = true;
            bool m_bUnescapeBackslash = false;
            bool m_bContentPerSession = false;
            TextAlignment m_enTextAlignment = TextAlignment.Left;
            bool m_bSpellCheck = false;


            /// <summary>
            /// Loads before subscribing to title changes. The handler re-announces the title only
            /// when the pane whose title changed is the tracked session.
            /// </summary>
            public IChSettings()
            {
                this.Load();
                App.TerminalPanes.PaneTitleChanged += TerminalPanes_PaneTitleChanged;
            }
            private void TerminalPanes_PaneTitleChanged(object sender, EventArgs e)
            {
                if (m_CTRL_SelectedSessionPane != null && sender == m_CTRL_SelectedSessionPane)
                {
                    NotifyPropertyChanged(nameof(SelectedSessionTitle));
                }
            }

            /// <summary>
            /// Assigns through the property setters, so any value that differs raises its change
            /// notice and sets IsModified; Load clears IsModified afterward.
            /// </summary>
            void Reset()
            {
                this.SendToMode = LineSenderPane.EnumSendToMode.AllVisibleSessionsOnWindow;
                this.AutoSendOnEnter = true;
                this.UnescapeBackslash = false;
                this.SpellCheck = false;
                this.ContentPerSession = false;
                this.TextAlignment = TextAlignment.Left;
            }
            /// <summary>
            /// Wraps the base SetValue so that any real change marks the settings as needing a
            /// save; an assignment that does not change the value leaves IsModified as it was.
            /// </summary>
            protected override bool SetValue<T>(ref T TargetProperty, T NewValue, [CallerMemberName] string strPropertyName = null)
            {
                if (base.SetValue(ref TargetProperty, NewValue, strPropertyName))
                {
                    this.IsModified = true;
                    return true;
                }
                return false;
            }

            public void ClearSelectedPane()
            {
                this.SelectedSessionPane = null;
            }
            /// <summary>
            /// Decides whether a newly selected RadPane becomes the tracked session. A terminal is
            /// accepted when this pane's window holds no terminal at all, or when the terminal sits
            /// in that same window. For example, a sender docked in window A that holds terminals
            /// ignores a selection in window B. A sender in a window with no terminals takes a
            /// terminal from any window.
            /// </summary>
            public void UpdateSelectedPane(LineSenderPane paneLineSender, RadPane paneNew)
            {
                if (paneNew == null) return;
                
                // When the line sender itself is hidden, tracking is cleared even when the new
                // pane is a terminal.
                if (paneLineSender.GetParentPane()?.IsHidden == true)
                {
                    this.SelectedSessionPane = null;
                    return;
                }

                TerminalPane session = paneNew?.Content as TerminalPane;
                if (session != null)
                {
                    Window winRoot = UIHelper.FindParent<Window>(paneLineSender);
                    if (winRoot != null) // if LineSenderPane is included in a window
                    {
                        if (App.TerminalPanes.Panes.Where(p => UIHelper.FindParent<Window>(p) == winRoot).FirstOrDefault() != null) // if that window has at least one SessionPane
                        {
                            if (UIHelper.FindParent<Window>(paneNew) == winRoot) // and selected SessionPane is included in that window
                            {
                                this.SelectedSessionPane = session;
                                return;
                            }
                        }
                        else // that window has no SessionPane
                        {
                            this.SelectedSessionPane = session;
                            return;
                        }
                    }
                }
                // Reached when the new pane was not accepted; the old session is kept unless its
                // own RadPane is now hidden.
                if (this.SelectedSessionPane?.GetParentPane()?.IsHidden == true) // if selected SessionPane is hidden
                {
                    this.SelectedSessionPane = null;
                }
            }


            /// <summary>
            /// Any exception while reading resets everything to defaults, so values read before the
            /// error are discarded rather than mixed with defaults.
            /// </summary>
            void Load()
            {
                try
                {
                    this.Reset();
                    // Each element is passed to OnReadXmlElement_SETTINGS along with its element
                    // path.
                    XmlHelper.ReadXmlFromFile(App.HomeFolderManager.GetAbsFilePath_LineSenderSettings(), "DrabedexGlobalSettings", new XmlHelper.XmlReadElementCallback<object>(this.OnReadXmlElement_SETTINGS));
                }
                catch
                {
                    this.Reset();
                }

                // Reading assigns through the setters and sets IsModified; clearing it here keeps
                // values just loaded from being written straight back.
                this.IsModified = false;
            }
            /// <summary>
            /// Only the LineSender element is read; each attribute falls back to the same default
            /// Reset uses when it is missing or cannot be parsed. It returns true for every
            /// element.
            /// </summary>
            bool OnReadXmlElement_SETTINGS(string strCurrentElementPath, XmlReader XmlSource, object objReadArgs)
            {
                if (strCurrentElementPath == _CONST_strNodeName_LineSender)
                {
                    this.SendToMode = ValvoVia.SharedUtil.GetEnumFromName(XmlSource[_CONST_strAttrName_SendToMode], EnumSendToMode.AllVisibleSessionsOnWindow);
                    this.AutoSendOnEnter = StringToValueHelper.ToBool(XmlSource[_CONST_strAttrName_AutoSendOnEnter], true);
                    this.UnescapeBackslash = StringToValueHelper.ToBool(XmlSource[_CONST_strAttrName_UnescapeBackslash], false);
                    this.SpellCheck = StringToValueHelper.ToBool(XmlSource[_CONST_strAttrName_SpellCheck], false);
                    this.ContentPerSession = StringToValueHelper.ToBool(XmlSource[_CONST_strAttrName_ContentPerSession], false);
                    this.TextAlignment = ValvoVia.SharedUtil.GetEnumFromName(XmlSource[_CONST_strAttrName_TextAlignment], TextAlignment.Left);
                }
                return true;
            }

            /// <summary>
            /// Builds a new document that holds only the LineSender element and writes it to the
            /// settings path. Bools are stored through ToIntString and enums by name, the forms
            /// that the loader parses back.
            /// </summary>
            public void Save()
            {
                if (!this.IsModified) return;
                try
                {
                    string strAbsFilePath = App.HomeFolderManager.GetAbsFilePath_LineSenderSettings();
                    XDocument xmlRoot = new XDocument();
                    XElement xelSettings = XmlHelper.GetXmlNode(xmlRoot, true, "DrabedexGlobalSettings");
                    XElement xelLineSender = XmlHelper.GetXmlNode(xelSettings, true, _CONST_strNodeName_LineSender);
                    if (xelLineSender != null)
                    {
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_SendToMode, this.SendToMode.ToString());
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_AutoSendOnEnter, StringToValueHelper.ToIntString(this.AutoSendOnEnter));
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_UnescapeBackslash, StringToValueHelper.ToIntString(this.UnescapeBackslash));
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_SpellCheck, StringToValueHelper.ToIntString(this.SpellCheck));
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_ContentPerSession, StringToValueHelper.ToIntString(this.ContentPerSession));
                        xelLineSender.SetAttributeValue(_CONST_strAttrName_TextAlignment, this.TextAlignment.ToString());
                    }
                    XmlHelper.SaveXmlToFile(xmlRoot, strAbsFilePath);
                }
                catch
                {
                }

                // Write errors are swallowed and IsModified is cleared anyway, so a failed write
                // is not attempted again until some setting changes.
                this.IsModified = false;
            }
        }



        /// <summary>
        /// The editor's Enter handling is routed to LineEditBox_OnEnterKey, and file drops are
        /// taken over so that a dropped .txt file is opened rather than inserted.
        /// </summary>
        public LineSenderPane()
        {
            InitializeComponent();
            m_RelayCommand = new ValvoVia.Util.IChRelayCommand(this.OnCommand_Executed, this.OnCommand_CanExecute);
            this.MainToolBar.Loaded += MainToolBar_Loaded;
            this.m_SETTINGS.PropertyChanged += SETTINGS_PropertyChanged;

            this.LineEditBox.AllowDrop = true;
            this.LineEditBox.PreviewDragOver += LineEditBox_PreviewDragOver;
            this.LineEditBox.Drop += LineEditBox_Drop;
            this.LineEditBox.SetEnterKeyCallback(LineEditBox_OnEnterKey);

            // Every binding created in code sets Source to the settings object, and the XAML
            // bindings can resolve against it through this DataContext.
            this.DataContext = m_SETTINGS;
            this.Focusable = true;
            this.SetKeyboardShortcutCommands();
            ChDockPaneExtraProperties.SetAutoUpdateIconText(this);
            this.Loaded += LineSenderPane_Loaded;
            AppUIHelper.EnsureDockPaneFocusOnLoaded(this);
        }

        /// <summary>
        /// Picks the first session to track once the pane is in the visual tree. This is the app's
        /// active terminal. If the sender's pane group shows a header and that terminal is missing
        /// or in another window, the first selected terminal in this window is used instead.
        /// Outside a window nothing is chosen, and UpdateSelectedPane exits early on null.
        /// </summary>
        private void LineSenderPane_Loaded(object sender, RoutedEventArgs e)
        {
            TerminalPane activeSessionPane = null;
            RadPane paneLineSender = this.GetParentPane();
            if (paneLineSender == null) return;
            Window winRoot = UIHelper.FindParent<Window>(this);
            if (winRoot != null) // if LineSenderPane is included in a window,
            {
                activeSessionPane = App.TerminalPanes.ActivePane;
                if (paneLineSender.PaneGroup?.IsPaneHeaderVisible == true) // and if LineSenderPane has a visible header
                {
                    if (activeSessionPane == null || UIHelper.FindParent<Window>(activeSessionPane) != winRoot) // and if the most-recent session is not included in that window,
                    {
                        activeSessionPane = App.TerminalPanes.Panes.Where(p => p.GetParentPane()?.IsSelected == true && UIHelper.FindParent<Window>(p) == winRoot).FirstOrDefault(); // select another eligible session
                    }
                }
            }
            this.UpdateSelectedPane(activeSessionPane?.GetParentPane());
        }
        /// <summary>
        /// Saves settings and drops the tracked session; a layout save runs the same steps.
        /// </summary>
        public void OnClosePane()
        {
            this.m_SETTINGS.Save();
            this.m_SETTINGS.ClearSelectedPane();
        }
        public void OnLayoutSaving(Dictionary<string, string> WritePropertiesTo)
        {
            this.OnClosePane();
        }
        public void OnLayoutLoaded(Dictionary<string, string> ReadPropertiesFrom)
        {
        }
        /// <summary>
        /// Property names here arrive as the strings passed to SetValue or NotifyPropertyChanged;
        /// they match the nameof cases only because the attribute constants equal the property
        /// names.
        /// </summary>
        private void SETTINGS_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(m_SETTINGS.TextAlignment):
                    this.LineEditBox.TextAlignment = m_SETTINGS.TextAlignment;
                    break;
                case nameof(m_SETTINGS.SpellCheck):
                    // A language is assigned first when the editor has none, before spell checking
                    // is switched on.
                    if (this.LineEditBox.Language == null) this.LineEditBox.Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
                    this.LineEditBox.SpellCheck.IsEnabled = m_SETTINGS.SpellCheck;
                    break;
                case nameof(m_SETTINGS.AutoSendOnEnter):
                    // Toggling auto-send from the toolbar moves focus back to the editor so typing
                    // can continue.
                    this.LineEditBox.Focus();
                    break;
                // A mode change drops the cached target list so the next Enter searches again. It
                // also resets which session owns the editor's text: that is the tracked session in
                // single-session mode, otherwise none.
                case nameof(m_SETTINGS.SendToMode):
                    m_CTRL_LastSelectedSessionPane = null;
                    if (m_SETTINGS.SendToMode == EnumSendToMode.MostRecentlySelectedSession)
                    {
                        m_CTRL_LastSelectedSessionPane = m_SETTINGS.SelectedSessionPane;
                    }
                    m_LIST_SendToTerminals.Clear();
                    break;
                // Swaps the editor's text between sessions. The text and caret of the session that
                // owned the editor are saved back to it, then the new session's saved text and
                // caret are loaded. Undo history is cleared so undo cannot bring back the other
                // session's text. A null new session leaves the editor and its owner unchanged.
                case nameof(m_SETTINGS.SelectedSessionPane):
                    if (m_SETTINGS.SendToMode == EnumSendToMode.MostRecentlySelectedSession)
                    {
                        if (m_SETTINGS.ContentPerSession)
                        {
                            TerminalPane paneActiveSelectionNew = m_SETTINGS.SelectedSessionPane;
                            if (paneActiveSelectionNew != null)
                            {
                                if (m_CTRL_LastSelectedSessionPane != null && m_CTRL_LastSelectedSessionPane != paneActiveSelectionNew)
                                {
                                    m_CTRL_LastSelectedSessionPane.SaveLineSenderContent(this.LineEditBox.Text, this.LineEditBox.CaretIndex);
                                }
                                m_CTRL_LastSelectedSessionPane = paneActiveSelectionNew;
                                int iCaretIndexToRestore;
                                this.LineEditBox.Text = paneActiveSelectionNew.GetLineSenderContent(out iCaretIndexToRestore);
                                this.LineEditBox.CaretIndex = iCaretIndexToRestore;
                                UIHelper.ClearUndoHistory(this.LineEditBox);
                            }
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Focus returns to the editor before the error shows as a floating message over the layout
        /// grid.
        /// </summary>
        private void ShowMsgBox_ERROR(string strMsg)
        {
            this.LineEditBox.Focus();
            ChInlineMsgBox.ShowAfloat_ERROR(this.LayoutRootGrid, strMsg);
        }
        private void ShowMsgBox_ERROR(Exception exError)
        {
            ShowMsgBox_ERROR(ValvoVia.Win32Helper.GetErrorMessage(exError));
        }

        /// <summary>
        /// The base handling runs only when the shared helper does not claim the event.
        /// </summary>
        protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            if (AppUIHelper.HandleLostKeyboardFocusEvent(this, e)) return;
            base.OnPreviewLostKeyboardFocus(e);
        }
        /// <summary>
        /// Focus given to the pane itself is always passed on to the editor, and the base method is
        /// not called.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            this.LineEditBox.Focus();
        }




        // ------------------------   [ Toolbar ] ---------------------------
        // ------------------------------------------------------------------
        private void MainToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked at once so the toolbar items are added a single time, even if the toolbar
            // is loaded again.
            this.MainToolBar.Loaded -= MainToolBar_Loaded;
            this.InitToolBar();
        }
        /// <summary>
        /// Adds three toolbar buttons. Settings is a drop-down, Send To is a drop-down whose glyph
        /// is bound to the current mode, and auto-send is a split button whose toggle state is
        /// bound to AutoSendOnEnter.
        /// </summary>
        private void InitToolBar()
        {
            var items = this.MainToolBar.Items;

            CommandUtil.AddGlyphContentItems<RadDropDownButton, RadToolBarSeparator>(items, new IChCommandDescription[] {
                new IChCommandDescription("\uE700", "Settings and more", null, null),
            }, OnNewToolBarItem_SETTINGS);
            CommandUtil.AddGlyphContentItems<RadDropDownButton, RadToolBarSeparator>(items, new IChCommandDescription[] {
                new IChCommandDescription("\uE8BD", "Send To", null, "SendToMode"),
            }, OnNewToolBarItem_SENDTO);
            CommandUtil.AddGlyphContentItems<RadSplitButton, RadToolBarSeparator>(items, new IChCommandDescription[] {
                new IChCommandDescription("\uE751", "Auto Send on ENTER", null, "AutoSendOnEnter"),
            }, OnNewToolBarItem_AutoSendOnEnter);
        }
        /// <summary>
        /// Entries with a null command are finished in OnNewContextMenuItem by their parameter. A
        /// string becomes a bound check item; the FileNew enum becomes a submenu of file commands.
        /// The trailing null adds a separator.
        /// </summary>
        void OnNewToolBarItem_SETTINGS(RadDropDownButton NewButton, IChCommandDescription CmdDesc)
        {
            var MenuContent = CommandUtil.CreateContextMenu(new IChCommandDescription[] {
                new IChCommandDescription("Text Alignment", null, "TextAlignment"),
                new IChCommandDescription("Spell Check", null, "SpellCheck"),
                new IChCommandDescription("Interpret '\\' as escape sequence starter", null, "UnescapeBackslash"),
                new IChCommandDescription("Separate content for each session", null, "ContentPerSession"),
                null, // separator
                new IChCommandDescription("File", null, EnumLineSenderCommand.FileNew),
                new IChCommandDescription("Hide Line Sender (ESC)", m_RelayCommand, EnumLineSenderCommand.HideLineSender),
            }, OnNewContextMenuItem);
            NewButton.DropDownContent = MenuContent;
            // Clicking a menu item does not close the popup, so several options can be toggled in
            // one opening.
            NewButton.CloseOnPopupMouseLeftButtonUp = false;
            NewButton.PopupAnimation = PopupAnimation.Slide;
        }
        void OnNewToolBarItem_SENDTO(RadDropDownButton NewButton, IChCommandDescription CmdDesc)
        {
            var MenuContent = CommandUtil.CreateContextMenu(new IChCommandDescription[] {
                new IChCommandDescription("CURRENT WINDOW", null, null),
                new IChCommandDescription("Most recently selected session", null, "IsSendToMode_MostRecentlySelectedSession"),
                new IChCommandDescription("All visible sessions", null, "IsSendToMode_AllVisibleSessionsOnWindow"),
                null, // separator
                new IChCommandDescription("All visible sessions on all windows", null, "IsSendToMode_AllVisibleSessions"),
            }, OnNewContextMenuItem);
            NewButton.DropDownIndicatorVisibility = Visibility.Visible;
            // The button's content is the mode icon string bound in SetBindingToSettings, and this
            // template renders it.
            NewButton.ContentTemplate = (DataTemplate)this.Resources["SendToButtonContentTemplate"];
            NewButton.DropDownContent = MenuContent;
            NewButton.CloseOnPopupMouseLeftButtonUp = false;
            NewButton.PopupAnimation = PopupAnimation.Slide;
            this.SetBindingToSettings(NewButton, (string)CmdDesc.CommandParameter);
        }
        void OnNewToolBarItem_AutoSendOnEnter(RadSplitButton NewButton, IChCommandDescription CmdDesc)
        {
            var MenuContent = CommandUtil.CreateContextMenu(new IChCommandDescription[] {
                new IChCommandDescription("Auto Send on ENTER", null, "AutoSendOnEnter"),
                null, // separator
                new IChCommandDescription("Send the current line (F5)", m_RelayCommand, EnumLineSenderCommand.SendCurrentLine),
                new IChCommandDescription("Send all lines (SHIFT+F5)", m_RelayCommand, EnumLineSenderCommand.SendAllLines),
                null, // separator
                new IChCommandDescription("Insert Line Break (CTRL+ENTER)", m_RelayCommand, EnumLineSenderCommand.InsertLineBreak),
            }, OnNewContextMenuItem);
            NewButton.DropDownContent = MenuContent;
            NewButton.CloseOnPopupMouseLeftButtonUp = false;
            NewButton.PopupAnimation = PopupAnimation.Slide;
            this.SetBindingToSettings(NewButton, (string)CmdDesc.CommandParameter);
            // The split button's main part is made to act as the AutoSendOnEnter toggle, while its
            // menu also offers the send and line-break commands.
            AppUIHelper.MoveCommandToButtonPart(NewButton);
        }
        /// <summary>
        /// Items that already have a command are left alone. A null parameter marks a group label.
        /// A string is a settings property path. Any other parameter is an EnumLineSenderCommand
        /// that opens a submenu.
        /// </summary>
        void OnNewContextMenuItem(RadMenuItem NewMenuItem, IChCommandDescription CmdDesc)
        {
            if (CmdDesc.Command != null) return;
            if (CmdDesc.CommandParameter == null)
            {
                NewMenuItem.Style = App.SharedResources.TextIconMenuItemGroupLabelStyle;
            }
            else if (CmdDesc.CommandParameter is string s)
            {
                switch(s)
                {
                    case "TextAlignment":
                        NewMenuItem.ItemsSource = new RadMenuItem[] {
                            this.CreateMenuItem_CHECKABLE(strDisplayText: "Left", strBindingPropPath: "IsTextAlignment_Left"),
                            this.CreateMenuItem_CHECKABLE(strDisplayText: "Center", strBindingPropPath: "IsTextAlignment_Center"),
                            this.CreateMenuItem_CHECKABLE(strDisplayText: "Right", strBindingPropPath: "IsTextAlignment_Right"),
                        };
                        break;
                    case "ContentPerSession":
                        // The per-session content option is disabled outside single-session mode,
                        // which matches its getter reading false there.
                        BindingOperations.SetBinding(NewMenuItem, RadMenuItem.IsEnabledProperty, new Binding(nameof(IChSettings.IsSendToMode_MostRecentlySelectedSession)) { Mode = BindingMode.OneWay, Source = m_SETTINGS });
                        this.SetBindingToSettings(NewMenuItem, s);
                        break;
                    default:
                        this.SetBindingToSettings(NewMenuItem, s);
                        break;
                }
            }
            else
            {
                Style SubMenuItemStyle = App.SharedResources.TextIconMenuItemStyle;
                switch (CmdDesc.CommandParameter)
                {
                    // The FileNew entry has no command itself, so it ends up here and becomes the
                    // parent of the New, Open and Save commands.
                    case EnumLineSenderCommand.FileNew:
                        NewMenuItem.ItemsSource = new RadMenuItem[] {
                            this.CreateMenuItem_COMMAND(null, "New", EnumLineSenderCommand.FileNew, SubMenuItemStyle),
                            this.CreateMenuItem_COMMAND(null, "Open", EnumLineSenderCommand.FileOpen, SubMenuItemStyle),
                            this.CreateMenuItem_COMMAND("\uE74E", "Save", EnumLineSenderCommand.FileSave, SubMenuItemStyle),
                        }; break;
                }
            }
        }
        /// <summary>
        /// The created item runs the shared relay command with the given enum as its parameter.
        /// </summary>
        RadMenuItem CreateMenuItem_COMMAND(string strIcon, string strDisplayText, EnumLineSenderCommand enCommand, Style MenuItemStyle = null)
        {
            RadMenuItem NewItem = new RadMenuItem()
            {
                Icon = strIcon,
                Header = strDisplayText,
                Style = MenuItemStyle,
                CommandParameter = enCommand,
                Command = m_RelayCommand,
            };
            return NewItem;
        }
        /// <summary>
        /// Bound two-way to a settings bool, so checking the item writes the property; the
        /// alignment setters ignore the value they receive.
        /// </summary>
        RadMenuItem CreateMenuItem_CHECKABLE(string strDisplayText, string strBindingPropPath)
        {
            var NewItem = new RadMenuItem()
            {
                Header = strDisplayText,
                IsCheckable = true,
            };
            this.SetBindingToSettings(NewItem, strBindingPropPath);
            return NewItem;
        }


        /// <summary>
        /// Both special cases apply only to their own control type; any other target must be a
        /// RadMenuItem, because it is cast and bound as a two-way checkable item to the named
        /// settings property, and the cast throws for any other type.
        /// </summary>
        void SetBindingToSettings(DependencyObject depObjTarget, string strBindingPropPath)
        {
            switch (strBindingPropPath)
            {
                case nameof(m_SETTINGS.SendToMode):
                    if (depObjTarget is RadDropDownButton)
                    {
                        // One-way because the button only shows the mode icon; the mode is changed
                        // through the drop-down's check items.
                        BindingOperations.SetBinding(depObjTarget, RadDropDownButton.ContentProperty,
                            new Binding(nameof(m_SETTINGS.SendToModeButtonIcon)) { Mode = BindingMode.OneWay, Source = this.m_SETTINGS });
                        return;
                    }
                    break;
                case nameof(m_SETTINGS.AutoSendOnEnter):
                    if (depObjTarget is RadSplitButton radSplitButton)
                    {
                        // IsToggle makes the split button keep a checked state, which is bound
                        // two-way to AutoSendOnEnter.
                        radSplitButton.IsToggle = true;
                        BindingOperations.SetBinding(depObjTarget, RadSplitButton.IsCheckedProperty,
                            new Binding(nameof(m_SETTINGS.AutoSendOnEnter)) { Mode = BindingMode.TwoWay, Source = this.m_SETTINGS });
                        return;
                    }
                    break;
            }
            RadMenuItem radMenuItem = (RadMenuItem)depObjTarget;
            radMenuItem.IsCheckable = true;
            BindingOperations.SetBinding(depObjTarget, RadMenuItem.IsCheckedProperty,
                new Binding(strBindingPropPath) { Mode = BindingMode.TwoWay, Source = this.m_SETTINGS });
        }








        private bool OnCommand_CanExecute(object parameter)
        {
            return true;
        }
        /// <summary>
        /// The parameter must be an EnumLineSenderCommand or null; null and unlisted values match
        /// no case, so nothing runs. The chosen action goes through UIHelper.DispatchToUI instead
        /// of running inline.
        /// </summary>
        private void OnCommand_Executed(object parameter)
        {
            Action FuncToDispatch = null;
            EnumLineSenderCommand? enCommand = (EnumLineSenderCommand?)parameter;
            switch (enCommand)
            {
                case EnumLineSenderCommand.SendCurrentLine:
                    FuncToDispatch = this.LineEditBox.SendCurrentLine;
                    break;
                case EnumLineSenderCommand.SendAllLines:
                    FuncToDispatch = this.LineEditBox.SendAllLines;
                    break;
                case EnumLineSenderCommand.InsertLineBreak:
                    FuncToDispatch = this.LineEditBox.InsertLineBreak;
                    break;
                case EnumLineSenderCommand.FileNew:
                    // FileNew clears the text without clearing undo history, so the cleared text
                    // can still be undone.
                    FuncToDispatch = () => this.ClearContent();
                    break;
                case EnumLineSenderCommand.FileOpen:
                    FuncToDispatch = this.OpenFromFile;
                    break;
                case EnumLineSenderCommand.FileSave:
                    FuncToDispatch = this.SaveToFile;
                    break;
                case EnumLineSenderCommand.NextTerminal:
                    FuncToDispatch = this.SelectNextTerminal;
                    break;
                case EnumLineSenderCommand.PreviousTerminal:
                    FuncToDispatch = this.SelectPreviousTerminal;
                    break;
                case EnumLineSenderCommand.HideLineSender:
                    FuncToDispatch = this.HideLineSender;
                    break;
            }
            if (FuncToDispatch != null)
            {
                UIHelper.DispatchToUI(this, FuncToDispatch);
            }
        }








        /// <summary>
        /// Called with each newly selected RadPane. It does nothing while the sender pane is
        /// missing or hidden, because IsHidden != false is true for both null and true. A selection
        /// of any other pane drops the cached target list and saves the settings; selecting the
        /// sender's own pane keeps both.
        /// </summary>
        public void UpdateSelectedPane(RadPane paneNew)
        {
            if (this.GetParentPane()?.IsHidden != false) return;
            if (paneNew != this.GetParentPane())
            {
                m_LIST_SendToTerminals.Clear();
                m_SETTINGS.Save();
            }
            m_SETTINGS.UpdateSelectedPane(this, paneNew);
        }


        /// <summary>
        /// Targets found by the last search in the "AllVisible" modes; it is reused on later Enter
        /// presses until a mode change, a selection update or SelectTerminalPane clears it.
        /// </summary>
        List<TerminalPane> m_LIST_SendToTerminals = new List<TerminalPane>();
        /// <summary>
        /// Finds the targets and sends in one pass: each selected terminal pane in the search scope
        /// is added to TargetList and receives the text right away. The scope is the panes from
        /// EnumeratePanesOnWindow or all panes of the sender's docking; single-session mode returns
        /// without sending.
        /// </summary>
        void BuildTerminalList(IList<TerminalPane> TargetList, string strTextToSend, bool bAppendNewLine)
        {
            IEnumerable<RadPane> SearchList;
            RadPane paneLineSender = this.GetParentPane();
            if (paneLineSender == null) return;
            RadDocking dockingLineSender = paneLineSender.GetParentDocking();
            if (dockingLineSender == null) return;
            switch (this.m_SETTINGS.SendToMode)
            {
                case EnumSendToMode.AllVisibleSessionsOnWindow:
                    SearchList = ValvoVia.UIHelper.EnumeratePanesOnWindow(paneLineSender);
                    break;
                case EnumSendToMode.AllVisibleSessions:
                    SearchList = dockingLineSender.Panes;
                    break;
                default:
                    return;
            }
            foreach (RadPane pn in SearchList)
            {
                if (pn.IsSelected)
                {
                    TerminalPane session = pn.Content as TerminalPane;
                    if (session != null)
                    {
                        TargetList.Add(session);
                        SendText(session, strTextToSend, bAppendNewLine);
                    }
                }
            }
        }
        /// <summary>
        /// Ignores Enter when auto-send is off or there is no text. An empty cache triggers a
        /// search that also sends; otherwise each cached terminal still selected is sent to. If no
        /// terminal was selected, the cache stays empty and the next Enter searches again.
        /// </summary>
        void LineEditBox_OnEnterKey(ModifierKeys enModifierKeys, string strText, bool bAppendNewLine)
        {
            if (strText == null) return;
            if (this.m_SETTINGS.AutoSendOnEnter == false) return;
            switch (this.m_SETTINGS.SendToMode)
            {
                case EnumSendToMode.MostRecentlySelectedSession:
                    TerminalPane session = this.m_SETTINGS.SelectedSessionPane;
                    if (session != null) SendText(session, strText, bAppendNewLine);
                    break;
                case EnumSendToMode.AllVisibleSessionsOnWindow:
                case EnumSendToMode.AllVisibleSessions:
                    if (m_LIST_SendToTerminals.Count <= 0) this.BuildTerminalList(this.m_LIST_SendToTerminals, strText, bAppendNewLine);
                    else for (int i = 0, n = m_LIST_SendToTerminals.Count; i < n; i++)
                            if (m_LIST_SendToTerminals[i].GetParentPane()?.IsSelected == true)
                                SendText(m_LIST_SendToTerminals[i], strText, bAppendNewLine);
                    break;
            }
        }
        /// <summary>
        /// Backslash sequences are decoded separately for each target when the option is on, so the
        /// editor text itself is never changed.
        /// </summary>
        void SendText(TerminalPane SendToTerminalPane, string strText, bool bAppendNewLine)
        {
            if (m_SETTINGS.UnescapeBackslash) strText = StringUtil.DecodeBackslashEscapedString(strText);
            SendToTerminalPane.SendText(strText, bAppendNewLine);
        }
        /// <summary>
        /// Returns the pinned terminal panes of the sender's docking, limited to this window when
        /// it holds any. For example, with pinned terminals T1 in this window and T2 elsewhere,
        /// only T1 is returned; with only T2, T2 is returned. Outside a window the result is empty.
        /// </summary>
        IEnumerable<RadPane> GetDockPanes()
        {
            Window winRoot = UIHelper.FindParent<Window>(this);
            if (winRoot != null)
            {
                IEnumerable<RadPane> packPanes = this.GetParentPane()?.GetParentDocking()?.Panes.Where(p => p.IsPinned && p.Content is TerminalPane);
                if (packPanes != null)
                {
                    IEnumerable<RadPane> samewindowPanes = packPanes.Where(p => UIHelper.FindParent<Window>(p) == winRoot);
                    if (samewindowPanes.FirstOrDefault() == null)
                    {
                        return packPanes;
                    }
                    else
                    {
                        return samewindowPanes;
                    }
                }
            }
            return Enumerable.Empty<RadPane>();
        }
        /// <summary>
        /// Searches GetDockPanes relative to the tracked session's RadPane and moves selection to
        /// the pane found after it; SelectPreviousTerminal takes the pane before it instead.
        /// </summary>
        void SelectNextTerminal()
        {
            RadPane paneNext, panePrev;
            UIHelper.FindPane<TerminalPane>(this.GetDockPanes(), this.m_SETTINGS.SelectedSessionPane?.GetParentPane(), out panePrev, false, out paneNext, true, true);
            SelectTerminalPane(paneNext);
        }
        void SelectPreviousTerminal()
        {
            RadPane panePrev, paneNext;
            UIHelper.FindPane<TerminalPane>(this.GetDockPanes(), this.m_SETTINGS.SelectedSessionPane?.GetParentPane(), out panePrev, true, out paneNext, false, true);
            SelectTerminalPane(panePrev);
        }
        void ClearContent(bool bClearUndoHistory = false)
        {
            this.LineEditBox.Text = string.Empty;
            if (bClearUndoHistory)
            {
                UIHelper.ClearUndoHistory(this.LineEditBox);
            }
        }
        /// <summary>
        /// Non-terminal or null panes are ignored. Otherwise the pane is selected, the settings are
        /// updated directly, and the cache is cleared so the next Enter searches again.
        /// </summary>
        void SelectTerminalPane(RadPane SelectedPane)
        {
            TerminalPane session = SelectedPane?.Content as TerminalPane;
            if (session != null)
            {
                SelectedPane.IsSelected = true;
                this.m_SETTINGS.UpdateSelectedPane(this, session.GetParentPane());
                m_LIST_SendToTerminals.Clear();
            }
        }
        void OpenFromFile()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Plain text file|*.txt";
            dlg.DefaultExt = ".txt";
            dlg.Multiselect = false;
            dlg.DefaultDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            if (dlg.ShowDialog() == true)
            {
                this.OpenFromFile(dlg.FileName);
            }
        }
        /// <summary>
        /// Undo history is cleared after loading so undo cannot go back to the text from before the
        /// file; read errors are shown in the pane and the editor keeps its text.
        /// </summary>
        void OpenFromFile(string strAbsFilePath)
        {
            try
            {
                this.LineEditBox.Text = SharedUtil.LoadTextFromFile(strAbsFilePath);
                UIHelper.ClearUndoHistory(this.LineEditBox);
                this.LineEditBox.Focus();
            }
            catch (Exception exError)
            {
                this.ShowMsgBox_ERROR(exError);
            }
        }


        /// <summary>
        /// Returns the first dropped path that is not a directory and ends in .txt, in any case.
        /// For example, dropping a folder, a.log and B.TXT returns B.TXT. Paths whose attributes
        /// cannot be read are skipped, and null means no match.
        /// </summary>
        string SelectValidFilePathFromDrop(DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                FileAttributes enFlag;
                foreach (string path in paths)
                {
                    try
                    {
                        enFlag = File.GetAttributes(path);
                        if (enFlag.HasFlag(FileAttributes.Directory)) continue;
                        if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return path;
                    }
                    catch
                    {
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Marked handled so the editor's own drag handling does not override the result. Move is
        /// offered only for file drops that allow copy or move and contain a usable .txt file;
        /// everything else shows no drop.
        /// </summary>
        private void LineEditBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && 
                ((e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Move)) != DragDropEffects.None) && 
                !string.IsNullOrEmpty(SelectValidFilePathFromDrop(e)))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        /// <summary>
        /// The same path check as drag-over is repeated here, and only the chosen file is opened.
        /// </summary>
        private void LineEditBox_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string strAbsFilePath = this.SelectValidFilePathFromDrop(e);
                if (strAbsFilePath != null)
                {
                    this.OpenFromFile(strAbsFilePath);
                }
            }
        }

        /// <summary>
        /// The editor text is written to the chosen file; a write error is shown in the pane and
        /// focus stays wherever it was.
        /// </summary>
        void SaveToFile()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            dlg.OverwritePrompt = true;
            dlg.Filter = "Plain text file|*.txt";
            dlg.DefaultExt = ".txt";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    SharedUtil.SaveTextToFile(dlg.FileName, this.LineEditBox.Text);
                    this.LineEditBox.Focus();
                }
                catch (Exception exError)
                {
                    this.ShowMsgBox_ERROR(exError);
                }
            }
        }
        /// <summary>
        /// A pinned sender pane is hidden. An unpinned one stays as it is and focus moves away
        /// instead: to the tracked session's pane when that is pinned and inactive, or else back to
        /// the docking's window.
        /// </summary>
        void HideLineSender()
        {
            if (this.GetParentPane() is RadPane paneLineSender)
            {
                if (paneLineSender.IsPinned == false)
                {
                    if (this.m_SETTINGS.SelectedSessionPane?.GetParentPane() is RadPane paneSession && paneSession.IsPinned == true && paneSession.IsActive == false)
                    {
                        paneSession.IsActive = true;
                    }
                    else
                    {
                        AppUIHelper.ResetPaneFocusToWindow(paneLineSender.GetParentDocking(), paneLineSender.GetParentToolWindow());
                    }
                }
                else
                {
                    paneLineSender.IsHidden = true;
                }
            }
        }


        /// <summary>
        /// Each RoutedCommand's name must equal an EnumLineSenderCommand member name, because
        /// OnKeyboardShortcutCommand turns the name back into the enum; renaming either side breaks
        /// that shortcut.
        /// </summary>
        void SetKeyboardShortcutCommands()
        {
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("SendCurrentLine", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.F5),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("SendAllLines", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.F5, ModifierKeys.Shift),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("FileNew", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.N, ModifierKeys.Control),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("FileOpen", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.O, ModifierKeys.Control),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("FileSave", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.S, ModifierKeys.Control),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("NextTerminal", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.Tab, ModifierKeys.Control),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("PreviousTerminal", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.Tab, ModifierKeys.Control|ModifierKeys.Shift),
                }), OnKeyboardShortcutCommand)
            );
            this.CommandBindings.Add(new CommandBinding(
                new RoutedCommand("HideLineSender", typeof(LineSenderPane), new InputGestureCollection()
                {
                    new KeyGesture(Key.Escape),
                }), OnKeyboardShortcutCommand)
            );
        }
        /// <summary>
        /// The event is marked handled even when the name does not match an enum value, so these
        /// keys never reach other handlers; a matched value runs through the same path as the menu
        /// commands.
        /// </summary>
        void OnKeyboardShortcutCommand(object sender, ExecutedRoutedEventArgs e)
        {
            EnumLineSenderCommand? Command = SharedUtil.GetEnumFromName<EnumLineSenderCommand>((e.Command as RoutedCommand)?.Name);
            e.Handled = true;
            if (Command.HasValue && this.OnCommand_CanExecute(Command)) this.OnCommand_Executed(Command);
        }
    }
}
