/*
 * Hosts the application's docking surface. Toolbar menus and keyboard shortcuts all feed one
 * command dispatcher. That dispatcher creates and toggles the single address book, line sender and
 * watchbird panes and adds terminal panes. The window keeps focus, the active pane and the window
 * and tool window titles tied to the right pane across the main window and floating tool windows.
 * Layouts are loaded at startup and saved on close through serialization callbacks that tag each
 * pane with its content type, rebuild its content, and leave hidden panes as
 * IChPaneContentCreateArgs placeholders until shown. A background pipeline picks a chosen or
 * random image off the UI thread, cross-fades it through a named transient Border and copies the
 * brush to tool windows, while MergeWindowTitle_CHECK decides whether the title bar merges with a
 * lone document group.
 */
using ValvoVia;
using ValvoVia.Crypto;
using ValvoVia.Sockets;
using ValvoVia.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.Theming.Helpers;
using Drabedex.Controls;
using Drabedex.DataModels;
using Drabedex.DockPanes;

namespace Drabedex
{
	public partial class MainWindow : RadWindow
	{
		/// <summary>
		/// Cap on how many candidate paths the random background search keeps. It is also the
		/// modulus for the replace draws, so BackgroundImage_GetReplaceId yields values 0 to 19.
		/// </summary>
		private const int _CONST_iMaxRandomFileCount = 20;
		/// <summary>
		/// Added to the measured header buttons width in HeaderRootBorder_SizeChanged; for example,
		/// buttons 138 wide give a chrome bar width of 170.
		/// </summary>
		private const double _CONST_dWindowTitleBarGripWidth = 32d;

		/// <summary>
		/// Values travel as CommandParameter through m_RelayCommand. The member names double as
		/// RoutedCommand names for the shortcuts. Numbering starts at 100, so
		/// default(EnumMainCommand), which is 0, matches none of them.
		/// </summary>
		private enum EnumMainCommand
		{
			AddressBook = 100,
			LineSender,
			Watchbird,
			LayoutFreezer,
			Settings,
			LicenseActivation,
			About,
			LoginAgent,
			PrivateKeys,
			KnownHosts,
			NewTerminal,
			ToggleUnpinnedPane,
			ClosePane,
		}


		/// <summary>
		/// Attached bool that defaults to true. The CLR wrapper IsBackdropMaterialEnabled also
		/// switches the window backdrop, so writing this property with SetValue directly changes
		/// only the flag.
		/// </summary>
		public static readonly DependencyProperty IsBackdropMaterialEnabledProperty =
			  DependencyProperty.RegisterAttached("IsBackdropMaterialEnabled" // PropertyName
			, typeof(bool) // PropertyType
			, typeof(MainWindow) // OwnerType
			, new FrameworkPropertyMetadata(true)
			);


		/// <summary>
		/// Placeholder stored as the Content of a hidden pane. It records which content type to
		/// build and the layout properties to hand over. The real control is only built when the
		/// pane is about to show, and on save the properties are written back unchanged.
		/// </summary>
		private class IChPaneContentCreateArgs
		{
			public Type ContentType
			{
				get;
				private set;
			}

			public Dictionary<string, string> Properties
			{
				get;
				private set;
			}

			public IChPaneContentCreateArgs(Type ContentType, Dictionary<string, string> Properties)
			{
				this.ContentType = ContentType;
				// The incoming dictionary must not be null. An empty one is kept as null, which
				// Create and RootDocking_ElementLayoutSaving treat as nothing to restore. A
				// non-empty one is copied, so later changes to the caller's dictionary do not
				// reach the placeholder.
				this.Properties = (Properties.Count == 0 ? null : Properties.ToDictionary());
			}

			public object Create(RadPane RootPane)
			{
				return Create(RootPane, ContentType, this.Properties);
			}

			/// <summary>
			/// Content is built with the type's parameterless constructor and installed in the pane
			/// before OnLayoutLoaded receives the properties, so it is already parented when it
			/// reads them. Content that does not implement IIChPaneContent never sees the
			/// properties.
			/// </summary>
			public static object Create(RadPane RootPane, Type ContentType, Dictionary<string, string> ContentProperties = null)
			{
				object objContent = Activator.CreateInstance(ContentType);
				ArgumentNullException.ThrowIfNull(objContent, nameof(objContent));

				RootPane.Content = objContent;
				if (ContentProperties != null)
				{
					if (objContent is IIChPaneContent objIChPaneContent)
					{
						objIChPaneContent.OnLayoutLoaded(ContentProperties);
					}
				}

				// Icon text is initialised for every created content, whether or not properties
				// were given.
				ChDockPaneExtraProperties.InitIconText(RootPane);
				return objContent;
			}
		}


		/// <summary>
		/// One relay command shared by every toolbar button and menu item; each item's
		/// CommandParameter picks the action in OnCommand_Executed.
		/// </summary>
		private ValvoVia.Util.IChRelayCommand m_RelayCommand;
		/// <summary>
		/// Set by DOCK_CreatePaneContent. RootDocking_ElementLoaded hands this same instance to the
		/// pane when a layout is reloaded instead of building a second address book.
		/// </summary>
		private AddressBookPane m_CTRL_AddressBookPane;
		/// <summary>
		/// Name of the Border that carries an image while it fades in.
		/// BackgroundImage_GetCurrentBrush, ToolWindow_GetBackgroundBrush, ToolWindow_SetBackground
		/// and MergeWindowTitle_SetBackgroundAfloat use this name to recognise a fade still in
		/// progress.
		/// </summary>
		private const string _CONST_strTransientBgImgBrushBorder = "TransientBgImgBrushBorder";
		/// <summary>
		/// Reference time for the 30-second throttle in BackgroundImage_CheckRefreshAfloat;
		/// starting at MinValue lets the first check pass.
		/// </summary>
		private DateTimeOffset m_DTO_LastBackgroundImageChanged;
		/// <summary>
		/// One converter instance shared by the main window and every tool window title binding.
		/// </summary>
		private StringToWindowTitleConverter m_CVTR_StringToWindowTitleConverter;
		/// <summary>
		/// Set when panes or split items arrive while RootDocking.IsLayoutChanging is true, so
		/// RootDocking_LayoutChangeEnded refreshes the UI once instead of once per addition.
		/// </summary>
		private bool m_bPaneDockLayoutChanged;
		/// <summary>
		/// Keys under which the RadDocking element stores the window rectangle and the maximized
		/// flag in the layout file.
		/// </summary>
		private const string _CONST_strPropKey_AppRect = "AppRect";
		private const string _CONST_strPropKey_IsMaximized = "IsMaximized";
		/// <summary>
		/// Built by CreateLicenseStatusPanel when the main menu is created.
		/// OnCommand_LicenseActivation requires it and rebinds it after an activation.
		/// </summary>
		private FrameworkElement m_CTRL_LicenseStatus;
		/// <summary>
		/// Trial label in the header buttons panel. UpdateLicenseStatus inserts it in trial mode,
		/// and removes it and sets the field back to null otherwise.
		/// </summary>
		private FrameworkElement m_CTRL_TrialMode;
		private LineSenderPane m_CTRL_LineSenderPane;
		/// <summary>
		/// Padding given to tool windows that show more than one pane group.
		/// </summary>
		private const double _CONST_dDefaultRootDockingPadding = 3d;
		/// <summary>
		/// Pane to re-activate when an unpinned pane is hidden. RootDocking_ActivePaneChanged and
		/// DOCK_TogglePaneActivation set it. DOCK_HideUnpinnedPane uses it and clears it.
		/// DOCK_OnClosePanes and DOCK_OnLayoutLoaded drop it.
		/// </summary>
		private RadPane m_CTRL_SavedActivePane;
		/// <summary>
		/// Document group currently flagged with MergeTitleBar, kept so the flag can be cleared
		/// when another group takes over or merging ends.
		/// </summary>
		private RadPaneGroup m_CTRL_MergedPaneGroup;
		/// <summary>
		/// Last unpinned pane that became active. OnCommand_ToggleUnpinnedPane reopens it, and
		/// chooses again when it is null, hidden or has since been pinned.
		/// </summary>
		private RadPane m_CTRL_LastSelectedUnpinnedPane;
		/// <summary>
		/// Items collections of the auto-hide areas, ordered by tab strip placement. The field
		/// stays null until RootDocking_Loaded; before then DOCK_GetUnpinnedPanes filters
		/// RootDocking.Panes instead.
		/// </summary>
		private IEnumerable<ItemCollection> m_LIST_AutoHideAreaItems;
		/// <summary>
		/// Hidden player created on the first PlayBeep call and reused for every later beep.
		/// </summary>
		private MediaElement m_MediaElement_SoundPlayer;
		/// <summary>
		/// Tool window taskbar icon, loaded and frozen once by ToolWindow_GetIcon.
		/// </summary>
		private ImageSource m_IMG_ToolWinIcon;
		/// <summary>
		/// Single watchbird content, assigned in DOCK_CreatePaneContent and reused by
		/// RootDocking_ElementLoaded.
		/// </summary>
		private WatchbirdPane m_CTRL_WatchbirdPane;

		public MainWindow()
		{
			// Both fields are set before InitializeComponent.
			m_DTO_LastBackgroundImageChanged = DateTimeOffset.MinValue;
			m_CVTR_StringToWindowTitleConverter = new StringToWindowTitleConverter();

			// Must precede everything below: RootDocking and the header elements used later are
			// not declared in this code and are only reachable after this call.
			InitializeComponent();

			m_RelayCommand = new IChRelayCommand(new Action<object>(OnCommand_Executed), new Predicate<object>(OnCommand_CanExecute));

			RootDocking.PaneActivationMode = ActivationMode.First;
			// Also sets Opacity to 0, so the window stays invisible until RootDocking_Loaded has
			// loaded the layout.
			DOCK_InitEvents();
			// The same shortcut set is installed again on each tool window in
			// RootDocking_ToolWindowCreated.
			SetKeyboardShortcutCommands(CommandBindings);

			// Files can be dropped anywhere on the window; pane groups additionally accept them
			// through DockPaneGroup_PreviewDragOver.
			AllowDrop = true;
			DragOver += MainWindow_DragOver;
			Drop += MainWindow_Drop;

			// Backdrop and title bar tint follow the global background settings before the window
			// first shows.
			BackgroundImage_SetTitleBarBackground();
			if (App.IsTrialMode)
			{
				// The stored license error is taken and cleared here, and shown only after the
				// window has loaded, with this window passed as its owner.
				string strErrorMsg = App.LicenseStatus.ClearLastError();
				if (strErrorMsg != null)
				{
					this.OneTimeEvent_Loaded(() => ChTrialModeInfoPane.ShowErrorWindow(this, strErrorMsg, "Drabedex"));
				}
			}

			App.HomeFolderManager.RefreshRecentSessionList();
		}

		private void MainWindow_DragOver(object sender, DragEventArgs e)
		{
			// Handled in every case, and the effect is always either Move or None.
			e.Handled = true;

			// ファイルドロップ確認
			if (  e.Data.GetDataPresent(DataFormats.FileDrop)
				&& (e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Move)) != 0
			)
			{
				e.Effects = DragDropEffects.Move;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
		}

		private void MainWindow_Drop(object sender, DragEventArgs e)
		{
			e.Handled = true;

			// Only the first dropped path is used.
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
				{
					TerminalPane pane = null;
					// The drop target's own group is preferred: the group itself, or the group of
					// the pane under the pointer.
					RadPaneGroup paneGroup = (e.Source as RadPaneGroup) ?? (e.Source as RadPane)?.PaneGroup;
					if (paneGroup != null)
					{
						pane = TerminalPane.AddPaneTo(paneGroup);
					}

					// When there is no group, or AddPaneTo returns null, the terminal goes to the
					// document host, which is created on demand.
					if (pane == null)
					{
						pane = TerminalPane.AddPaneTo(DOCK_EnsureDocumentHost());
					}

					if (pane != null)
					{
						pane.OpenWinPTY(files[0]);
					}
				}
			}
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			// Focus first goes to a pane on the main window; the loop below only runs when this
			// window's host Window owns other windows.
			ActivatePaneOnMainWindow();

			// モーダルウィンドウを開いたまま、メインウィンドウをクリックすると、モーダルサブウィンドウが背後に隠れてフォーカスが当たらない現象への対応
			if (this.ParentOfType<Window>() is Window parentWin && parentWin.OwnedWindows.Count > 0)
			{
				// モーダルウィンドウが開いている場合は、モーダルウィンドウをアクティブにする
				foreach (Window w in parentWin.OwnedWindows)
				{
					// An owned window counts as modal when its Content is a WindowBase reporting
					// IsModal; the first such window is activated and nothing else happens.
					bool bIsModal = ((w.Content as WindowBase)?.IsModal ?? false);
					if (bIsModal)
					{
						this.DispatchToUI(() =>
						{
							w.Activate();
						});
						return;
					}
				}

				// アクティブペーンがメインウィンドウ上にある場合は何もしない
				if (RootDocking.ActivePane != null && DockingLogicalTreeHelper.GetParentToolWindow(RootDocking.ActivePane) == null)
				{
					// Only an active pane that sits in a tool window, or no active pane at all,
					// lets the search below run.
					return;
				}

				// ドキュメントタブで選択されているペーンをアクティブにする
				foreach (RadPaneGroup documentGroup in DOCK_EnsureDocumentHost().EnumeratePaneGroups())
				{
					if (documentGroup.SelectedPane != null)
					{
						documentGroup.SelectedPane.IsActive = true;
						return;
					}
				}

				// After the document host, the first visible root item that is a group with a
				// selected pane, or a split container holding one, gets activation. With none
				// found, the window itself takes focus.
				foreach (var item in RootDocking.Items)
				{
					if (item is not FrameworkElement element || element.Visibility != Visibility.Visible)
					{
						continue;
					}

					if (item is RadPaneGroup radPaneGroup && radPaneGroup.SelectedPane != null)
					{
						radPaneGroup.SelectedPane.IsActive = true;
						return;
					}

					if (item is RadSplitContainer radSplitContainer)
					{
						foreach (RadPaneGroup targetGroup in radSplitContainer.EnumeratePaneGroups())
						{
							if (targetGroup.SelectedPane != null)
							{
								targetGroup.SelectedPane.IsActive = true;
								return;
							}
						}
					}
				}

				Focus();
			}
		}

		protected override void OnClosed()
		{
			// Saved while RootDocking still holds every pane. Closing this window then shuts down
			// the whole application, whatever other windows are open.
			DOCK_SaveLayout();

			base.OnClosed();
			Application.Current.Shutdown();
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			// Clicks inside a popup only activate the unpinned pane that owns the popup and stop
			// there.
			if (e.OriginalSource is FrameworkElement original && original.IsOnPopup(out var ctrlPopup))
			{
				// NOTE: OnMouseDown_Popup - Popup ウィンドウ上のクリックで、未ピン留めのペーンのとき、アクティブにさせる
				RadPane paneUnpinned = (ctrlPopup == null ? null : DockingLogicalTreeHelper.GetParentPane(ctrlPopup.Child));
				if (paneUnpinned != null && paneUnpinned.IsPinned == false && paneUnpinned.IsActive == false)
				{
					paneUnpinned.IsActive = true;
				}
				return;
			}

			// NOTE: OnMouseDown_PinnedPane - ピン止め済みのペーンがあるとき
			if (RootDocking.ActivePane?.IsPinned == true)
			{
				return;
			}

			// A click outside an active unpinned pane hides it and restores the saved pane. With
			// no active pane, RootDocking takes focus so the title bar area can still focus the
			// window.
			if (RootDocking.ActivePane != null)
			{
				// NOTE: OnMouseDown_UnpinnedPane - 未ピン留めのペーンのとき
				DOCK_HideUnpinnedPane(RootDocking.ActivePane);
			}
			else
			{
				// NOTE: OnMouseDown_NoPane - ペーンがないとき、タイトルバーでもフォーカスを当てられるように
				RootDocking.Focus();
			}
		}

		private void HeaderRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The caption hit area tracks the header border's actual height.
			CaptionHeight = e.NewSize.Height;

			ChWindowExtraProperties.SetTitleBarHeight(this, e.NewSize.Height);
			ChWindowExtraProperties.SetHeaderBarWidth(this, e.NewSize.Width);

			// If PART_HeaderButtonsBorder is absent, the chrome buttons width keeps its previous
			// value.
			if (this.FindChildByName("PART_HeaderButtonsBorder") is FrameworkElement HeaderCompactButtons)
			{
				ChWindowExtraProperties.SetChromeButtonsBarWidth(this, HeaderCompactButtons.ActualWidth + _CONST_dWindowTitleBarGripWidth);
			}
		}

		private void HeaderToolBar_Loaded(object sender, RoutedEventArgs e)
		{
			RadToolBar ctrlToolBar = (RadToolBar)sender;
			// Unsubscribes at once, so a later reload of the toolbar does not add the buttons a
			// second time.
			ctrlToolBar.Loaded -= HeaderToolBar_Loaded;

			// The trial label is placed in the header buttons panel before the toolbar items are
			// added.
			UpdateLicenseStatus();

			// The two drop-down buttons get their menus in the OnNewToolBarItem callbacks. The
			// new-terminal button carries the relay command and EnumMainCommand.NewTerminal
			// directly.
			ctrlToolBar.Items.AddGlyphContentItems<RadDropDownButton, RadToolBarSeparator>([
					new IChCommandDescription("\uE80F", "Settings and more")
				], OnNewToolBarItem_MAIN, null);

			ctrlToolBar.Items.AddGlyphContentItems<RadDropDownButton, RadToolBarSeparator>([
					new IChCommandDescription("\uE7EF", "Security")
				], OnNewToolBarItem_SECURITY, null);

			ctrlToolBar.Items.AddGlyphContentItems<RadButton, RadToolBarSeparator>([
					new IChCommandDescription("\uE710", "New terminal window", m_RelayCommand, EnumMainCommand.NewTerminal)
				], null, null);
		}

		private void OnNewToolBarItem_MAIN(RadDropDownButton NewButton, IChCommandDescription CmdDesc)
		{
			// Shortcut texts shown here match the gestures registered in
			// SetKeyboardShortcutCommands; OnNewMenuItem_MAIN customises each item as it is
			// created.
			var ctrlMenu = CommandUtil.CreateContextMenu([
					new IChCommandDescription("\uE838", "Address Book", m_RelayCommand, EnumMainCommand.AddressBook, "ALT+A"),
					new IChCommandDescription(null, "Line Sender", m_RelayCommand, EnumMainCommand.LineSender, "ALT+C"),
					new IChCommandDescription("\uE890", "Watchbird", m_RelayCommand, EnumMainCommand.Watchbird, "ALT+I"),
					null,
					new IChCommandDescription(null, "Layout Freezer", m_RelayCommand, EnumMainCommand.LayoutFreezer),
					new IChCommandDescription("\uE713", "Settings", m_RelayCommand, EnumMainCommand.Settings),
					null,
					new IChCommandDescription(null, "License Activation", m_RelayCommand, EnumMainCommand.LicenseActivation),
					new IChCommandDescription(null, "About", m_RelayCommand, EnumMainCommand.About),
				], App.SharedResources.TextIconMenuItemStyle, OnNewMenuItem_MAIN);

			// Left-button-up inside the popup does not close the drop-down.
			NewButton.DropDownContent = ctrlMenu;
			NewButton.CloseOnPopupMouseLeftButtonUp = false;
			NewButton.PopupAnimation = PopupAnimation.Slide;
		}

		private void OnNewMenuItem_MAIN(RadMenuItem NewMenuItem, IChCommandDescription CmdDesc)
		{
			// Only the License Activation item is changed. Its header becomes the status panel
			// from CreateLicenseStatusPanel, stretched across the menu width, and that call also
			// fills m_CTRL_LicenseStatus.
			switch ((EnumMainCommand?)CmdDesc.CommandParameter)
			{
			case EnumMainCommand.LicenseActivation:
				NewMenuItem.Header = CreateLicenseStatusPanel();
				NewMenuItem.HorizontalContentAlignment = HorizontalAlignment.Stretch;
				break;

			default:
				break;
			}
		}

		private void OnNewToolBarItem_SECURITY(RadDropDownButton NewButton, IChCommandDescription CmdDesc)
		{
			var ctrlMenu = CommandUtil.CreateContextMenu([
					new IChCommandDescription("\uE77B", "Login Agent", m_RelayCommand, EnumMainCommand.LoginAgent),
					null,
					new IChCommandDescription("\uE8D7", "Private Keys", m_RelayCommand, EnumMainCommand.PrivateKeys),
					new IChCommandDescription("\uE81B", "Known Hosts", m_RelayCommand, EnumMainCommand.KnownHosts),
				], App.SharedResources.TextIconMenuItemStyle, OnContextMenuItem_SECURITY);

			NewButton.DropDownContent = ctrlMenu;
			NewButton.CloseOnPopupMouseLeftButtonUp = false;
			NewButton.PopupAnimation = PopupAnimation.Slide;
		}

		private void OnContextMenuItem_SECURITY(RadMenuItem NewMenuItem, IChCommandDescription CmdDesc)
		{
			// Only the Login Agent item gets a live status indicator; the other security items
			// keep their glyph icons.
			if ((EnumMainCommand?)CmdDesc.CommandParameter != EnumMainCommand.LoginAgent)
			{
				return;
			}

			// Login Agent のステータス
			var CTRL_StatusLed = new ChLoginAgentStatusControl()
			{
				FontSize = 14,
				Padding = new Thickness(0, 2, 0, 0),
			};

			// Both bindings are one-way from LoginAgent.STATUS, so the indicator follows the agent
			// state while the menu is open.
			CTRL_StatusLed.SetBinding(ChLoginAgentStatusControl.CacheSSHLoginDataProperty, new Binding("CacheSSHLoginData")
			{
				Mode = BindingMode.OneWay,
				Source = LoginAgent.STATUS,
			});

			CTRL_StatusLed.SetBinding(ChLoginAgentStatusControl.IsOpenSSHAgentEnabledProperty, new Binding("IsOpenSSHAgentEnabled")
			{
				Mode = BindingMode.OneWay,
				Source = LoginAgent.STATUS,
			});

			NewMenuItem.Icon = CTRL_StatusLed;
			// The icon is the status control itself, with IconTemplate cleared.
			NewMenuItem.IconTemplate = null;
		}

		private void OnCommand_ToggleUnpinnedPane()
		{
			// TAG: #CMD_TOGGLE_UNPINNED_PANE
			RadPane panePinned = RootDocking.ActivePane;
			// Alt+E on a focused unpinned pane hides it, which also re-activates the pane saved
			// before it was opened.
			if (panePinned != null && panePinned.IsPinned == false)
			{
				// NOTE: 未ピン留めペーンをフォーカスしている場合、ペーンを非表示にする
				DOCK_HideUnpinnedPane(panePinned);
				return;
			}

			// NOTE: 直前にフォーカスされた未ピン留めペーンが見当たらないか、クローズされている場合は、改めて取得する
			if (m_CTRL_LastSelectedUnpinnedPane == null || m_CTRL_LastSelectedUnpinnedPane.IsHidden || m_CTRL_LastSelectedUnpinnedPane.IsPinned)
			{
				// The remembered pane is chosen again here. The first terminal among
				// DOCK_GetUnpinnedPanes wins; without one, the first unpinned pane is used; with
				// no unpinned panes, it stays null and nothing is shown.
				RadPane paneFirst = null;
				m_CTRL_LastSelectedUnpinnedPane = null;

				foreach (var radPane in DOCK_GetUnpinnedPanes())
				{
					// NOTE: 最初に取得したペーンは保持しておく
					if (paneFirst == null)
					{
						paneFirst = radPane;
					}

					// NOTE: ターミナルペーンを優先して設定する
					if (radPane.Content is TerminalPane)
					{
						m_CTRL_LastSelectedUnpinnedPane = radPane;
						break;
					}
				}

				// NOTE: ターミナルペーンが見当たらない場合は、最初に取得した未ピン留めペーンを設定する
				if (m_CTRL_LastSelectedUnpinnedPane == null)
				{
					m_CTRL_LastSelectedUnpinnedPane = paneFirst;
				}
			}

			// NOTE: 最後に取得した未ピン留めペーンがある場合は、フォーカスを当てる
			if (m_CTRL_LastSelectedUnpinnedPane != null)
			{
				// Selecting and activating brings the auto-hide pane into view with focus.
				m_CTRL_LastSelectedUnpinnedPane.IsSelected = true;
				m_CTRL_LastSelectedUnpinnedPane.IsActive = true;
			}
		}

		private void OnCommand_ClosePane()
		{
			// NOTE: フォーカスされているペーンを非表示にする
			if (RootDocking.ActivePane is RadPane paneClosed)
			{
				// Ctrl+F4 hides the pane rather than removing it from the layout.
				// DOCK_EnsureActivePane then moves focus to another selected pane or to
				// RootDocking.
				paneClosed.IsHidden = true;
				DOCK_EnsureActivePane();
			}
		}

		private void OnCommand_About()
		{
			ChAboutPane.Show(this);
		}

		private bool OnCommand_CanExecute(object parameter)
		{
			// Every command is always enabled; OnKeyboardShortcutCommand still consults this
			// before executing.
			return true;
		}

		private void OnCommand_Executed(object parameter)
		{
			// The parameter must be null or a boxed EnumMainCommand, otherwise the nullable cast
			// throws. Null or an unlisted value leaves OuterAction null and nothing runs.
			Action OuterAction = null;

			switch ((EnumMainCommand?)parameter)
			{
			case EnumMainCommand.AddressBook:
				OuterAction = OnCommand_AddressBook;
				break;

			case EnumMainCommand.LineSender:
				OuterAction = OnCommand_LineSender;
				break;

			case EnumMainCommand.Watchbird:
				OuterAction = OnCommand_Watchbird;
				break;

			case EnumMainCommand.LayoutFreezer:
				OuterAction = OnCommand_LayoutFreezer;
				break;

			case EnumMainCommand.Settings:
				OuterAction = OnCommand_Settings;
				break;

			case EnumMainCommand.LicenseActivation:
				OuterAction = OnCommand_LicenseActivation;
				break;

			case EnumMainCommand.About:
				OuterAction = OnCommand_About;
				break;

			case EnumMainCommand.LoginAgent:
				OuterAction = OnCommand_LoginAgent;
				break;

			case EnumMainCommand.PrivateKeys:
				OuterAction = OnCommand_PrivateKeys;
				break;

			case EnumMainCommand.KnownHosts:
				OuterAction = OnCommand_KnownHosts;
				break;

			case EnumMainCommand.NewTerminal:
				OuterAction = OnCommand_NewTerminal;
				break;

			case EnumMainCommand.ToggleUnpinnedPane:
				OuterAction = OnCommand_ToggleUnpinnedPane;
				break;

			case EnumMainCommand.ClosePane:
				OuterAction = OnCommand_ClosePane;
				break;
			}

			if (OuterAction != null)
			{
				// The chosen handler goes through DispatchToUI rather than being invoked inline.
				this.DispatchToUI(OuterAction);
			}
		}

		private void SetKeyboardShortcutCommands(CommandBindingCollection TargetCommandBindings)
		{
			// Cleared first, so calling this again on the same collection does not stack duplicate
			// bindings.
			TargetCommandBindings.Clear();

			// Each RoutedCommand is named after its EnumMainCommand member, which is how
			// OnKeyboardShortcutCommand maps a gesture back to an action. ToggleUnpinnedPane and
			// ClosePane have no menu entry and are reached only through these gestures.
			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.AddressBook), typeof(MainWindow),
						new InputGestureCollection() { // alt-A
							new KeyGesture(Key.A, ModifierKeys.Alt),
						}),
						OnKeyboardShortcutCommand));

			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.LineSender), typeof(MainWindow),
						new InputGestureCollection() { // alt-C
							new KeyGesture(Key.C, ModifierKeys.Alt),
						}),
						OnKeyboardShortcutCommand));

			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.Watchbird), typeof(MainWindow),
						new InputGestureCollection() { // alt-I
							new KeyGesture(Key.I, ModifierKeys.Alt),
						}),
						OnKeyboardShortcutCommand));

			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.NewTerminal), typeof(MainWindow),
						new InputGestureCollection() { // alt-N
							new KeyGesture(Key.N, ModifierKeys.Alt),
						}),
						OnKeyboardShortcutCommand));

			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.ToggleUnpinnedPane), typeof(MainWindow),
						new InputGestureCollection() { // alt-E
							new KeyGesture(Key.E, ModifierKeys.Alt),
						}),
						OnKeyboardShortcutCommand));

			TargetCommandBindings.Add(new CommandBinding(new RoutedCommand(nameof(EnumMainCommand.ClosePane), typeof(MainWindow),
						new InputGestureCollection() { // ctrl-F4
							new KeyGesture(Key.F4, ModifierKeys.Control),
						}),
						OnKeyboardShortcutCommand));
		}

		private void OnKeyboardShortcutCommand(object sender, ExecutedRoutedEventArgs e)
		{
			// The routed command's name is parsed back into EnumMainCommand. If parsing falls back
			// to default(EnumMainCommand), its value 0 matches no case in OnCommand_Executed and
			// nothing runs. The event is marked handled either way.
			EnumMainCommand enumCommand = ((e.Command as RoutedCommand)?.Name).GetEnumFromName(default(EnumMainCommand), false);
			e.Handled = true;

			if (OnCommand_CanExecute(enumCommand) == true)
			{
				OnCommand_Executed(enumCommand);
			}
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			// The direct pane keys are tried after base handling, and a consumed key is marked
			// handled.
			if (TryDirectPaneSelection(e))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Shared by the main window and every tool window. The toolWindow argument says which
		/// window's panes may be switched, with null meaning the main window. Returns true when the
		/// key was consumed.
		/// </summary>
		private bool TryDirectPaneSelection(KeyEventArgs e, ToolWindow toolWindow = null)
		{
			switch (e.Key)
			{
			// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
			case Key.System:
				switch (e.SystemKey)
				{
				case Key.D1:
				case Key.D2:
				case Key.D3:
				case Key.D4:
				case Key.D5:
				case Key.D6:
				case Key.D7:
				case Key.D8:
				case Key.D9:
				case Key.D0:
					RadPane paneActive = RootDocking.ActivePane;
					if (paneActive == null)
					{
						return false;
					}

					// NOTE: 対象ウィンドウ上のペーンのみ切り替える
					if (DockingLogicalTreeHelper.GetParentToolWindow(paneActive) != toolWindow)
					{
						return false;
					}

					if (paneActive.PaneGroup is RadPaneGroup paneGroup)
					{
						// Alt+1 to Alt+9 pick the first to ninth pane of the active group, and
						// Alt+0 picks the tenth. Only RadPane items count: for Alt+3, iDigit
						// starts at 2, and the third pane brings it to -1 and is activated. With
						// fewer panes nothing is activated, but the key is still consumed.
						int iDigit = (e.SystemKey == Key.D0) ? 9 : (int)e.SystemKey - (int)Key.D1;
						for (int iIndex = 0, iCount = paneGroup.Items.Count; iIndex < iCount; iIndex++)
						{
							if (paneGroup.Items[iIndex] is RadPane paneTarget)
							{
								if (--iDigit < 0)
								{
									paneTarget.IsActive = true;
									break;
								}
							}
						}
					}
					return true;

				case Key.G:
					// Alt+G moves forward to the next group; holding exactly Alt+Shift moves
					// backward.
					SelectNextPaneGroup(RootDocking.ActivePane?.PaneGroup, (Keyboard.Modifiers != (ModifierKeys.Alt | ModifierKeys.Shift)));
					return true;
				}
				break;

			// NOTE: TAG: #ESC_KEY - Esc キーによるフォーカスペーンの解除処理
			case Key.Escape:
				return OnEscapeKey();

			case Key.Tab:
				// Tab typed inside a LineSenderPane is left alone.
				if (!(e.Source is LineSenderPane))
				{
					switch (Keyboard.Modifiers)
					{
					// Ctrl+Tab cycles forward and Ctrl+Shift+Tab backward: through unpinned panes
					// when the active pane is unpinned, otherwise within the active pane's group.
					case ModifierKeys.Control:
					case ModifierKeys.Control | ModifierKeys.Shift:
						if (RootDocking.ActivePane?.IsPinned == false)
						{
							ActivateNextUnpinnedPane(RootDocking.ActivePane, (Keyboard.Modifiers == ModifierKeys.Control));
							return true;
						}

						RootDocking.ActivePane.ActivateNextPaneWithinGroup((Keyboard.Modifiers == ModifierKeys.Control));
						return true;
					}
				}
				break;
			}

			return false;
		}

		private void ActivateNextUnpinnedPane(RadPane paneCurrent, bool bNext = true)
		{
			// The neighbour follows DOCK_GetUnpinnedPanes order, that is auto-hide tab order by
			// area placement once RootDocking has loaded. A null result changes nothing.
			RadPane paneNext = DOCK_GetUnpinnedPanes().GetNextItem(paneCurrent, true, bNext);
			if (paneNext != null)
			{
				// The current pane is released at once, and the next one is activated through
				// DispatchToUI.
				paneCurrent.IsActive = false;
				paneNext.DispatchToUI(() =>
				{
					paneNext.IsActive = true;
				});
			}
		}

		private void SelectNextPaneGroup(RadPaneGroup groupCurrent, bool bNext)
		{
			if (groupCurrent == null)
			{
				return;
			}

			// Candidate groups must have items and sit in the same tool window as the current
			// group (both null on the main window), so Alt+G never crosses windows.
			ToolWindow twin = DockingLogicalTreeHelper.GetParentToolWindow(groupCurrent);
			if (RootDocking.EnumeratePaneGroups()
					.Where((g) => { return (g.Items.Count > 0 && DockingLogicalTreeHelper.GetParentToolWindow(g) == twin); })
					.GetNextItem(groupCurrent, true, bNext)
				is RadPaneGroup groupNext
			)
			{
				// The next group's selected pane is activated; a group with no selected pane is
				// left as it is.
				if (groupNext?.SelectedPane is RadPane paneFocus)
				{
					paneFocus.IsActive = true;
				}
			}
		}

		private bool OnEscapeKey()
		{
			RadPane paneFocus = RootDocking.ActivePane;
			// Returning false lets Esc reach the pane. Line sender and watchbird panes, and the
			// case with no active pane, always keep Esc.
			if (paneFocus == null || paneFocus.Content is LineSenderPane || paneFocus.Content is WatchbirdPane)
			{
				return false;
			}

			// Terminals keep plain Esc. Only Shift+Esc on an unpinned terminal releases focus, and
			// DOCK_EnsureActivePane then picks another selected pane in the same window.
			if (paneFocus.Content is TerminalPane)
			{
				// NOTE: Shift + Esc - 未ピン留めのターミナルペーンのフォーカスを解除する
				if (Keyboard.Modifiers == ModifierKeys.Shift)
				{
					if (paneFocus.IsPinned == false)
					{
						// NOTE: フォーカスを解除する
						paneFocus.IsActive = false;
						DOCK_EnsureActivePane(paneFocus);

						return true;
					}
				}
			}
			else
			{
				// Other panes release focus on plain Esc unless they float or a text box holds
				// keyboard focus.
				if (paneFocus.IsFloating || Keyboard.FocusedElement is TextBoxBase)
				{
					return false;
				}

				// NOTE: フォーカスを解除する
				paneFocus.IsActive = false;
				if (paneFocus.IsPinned == false)
				{
					// Unpinned panes are also deselected before another pane in the same window is
					// activated.
					paneFocus.IsSelected = false;
				}

				DOCK_EnsureActivePane(paneFocus);
				return true;
			}

			return false;
		}

		private void OnCommand_AddressBook()
		{
			// Found by live content or by a placeholder of the same type, so a hidden, never-shown
			// address book is reused rather than duplicated.
			RadPane radPane = DOCK_GetPane<AddressBookPane>();
			if (radPane == null)
			{
				radPane = DOCK_CreatePane<AddressBookPane>();
				// DOCK_CreatePaneContent stores the new content in m_CTRL_AddressBookPane; if it
				// is still null, nothing is docked.
				if (m_CTRL_AddressBookPane == null)
				{
					return;
				}

				// New instances dock on the left at 380 by 500 before the toggle shows them.
				DOCK_AddNewPane(radPane, DockState.DockedLeft, 380, 500);
			}

			// Toggles: shows and activates a hidden or inactive pane, and hides an active one.
			DOCK_TogglePaneActivation(radPane);
		}

		private void AddressBook_OnConnect(object sender, AddressBookPane.ConnectEventArgs e)
		{
			// TAG: #CMD_NEW_TERMINAL_PANE
			TerminalPane paneNewSession = TerminalPaneOnDocumentHost_GetSelected();
			// The selected document terminal is reused only when its session is closed and Ctrl is
			// not held. Ctrl or a live session always gets a new terminal in the document host.
			if (paneNewSession?.IsSessionClosed != true || Keyboard.Modifiers == ModifierKeys.Control)
			{
				paneNewSession = null;
			}

			if (paneNewSession == null)
			{
				// NOTE: 再利用できるターミナルがない場合、新規ペーンを作成する
				paneNewSession = TerminalPane.AddPaneTo(DOCK_EnsureDocumentHost());
				if (paneNewSession == null)
				{
					return;
				}
			}

			string strUrlWithAddrBookProtocol = IChConnectUrl.FormatAsAddressBookUrl(e.SelectedItemUrl, e.SelectedProtocol);
			// The terminal's tab is selected and activated before Connect is called.
			if (DockingLogicalTreeHelper.GetParentPane(paneNewSession) is RadPane tabCurSel)
			{
				tabCurSel.IsSelected = true;
				tabCurSel.IsActive = true;
			}

			paneNewSession.Connect(strUrlWithAddrBookProtocol);
		}

		public bool IsBackdropMaterialEnabled
		{
			get
			{
				return (bool)GetValue(IsBackdropMaterialEnabledProperty);
			}
			// The private setter is the only shown path that also applies the backdrop; true means
			// Mica and false means none.
			private set
			{
				SetValue(IsBackdropMaterialEnabledProperty, value);
				WindowEffectsHelper.SetBackdropMaterial(this, (value ? BackdropMaterialType.Mica : BackdropMaterialType.None));
			}
		}

		/// <summary>
		/// True only for background mode None; pushed to each pane group in
		/// DockPaneGroup_OnCreated.
		/// </summary>
		private bool IsSolidColorBackground => (App.GlobalSettings.GENERAL.BACKGROUND.Mode == IChGlobalBaseSettings_BACKGROUND.EnumMode.None);

		private void BackgroundImage_SetTitleBarBackground()
		{
			BackgroundImage_SetBackdropMaterial(this);

			// The title bar background is shown only for image modes with TintedTitleBarBackground
			// on; every other combination hides it.
			if (App.GlobalSettings.GENERAL.BACKGROUND.IsImageBackgroundModeSelected && App.GlobalSettings.GENERAL.BACKGROUND.TintedTitleBarBackground)
			{
				ChWindowExtraProperties.SetIsTitleBarBackgroundVisible(this, true);
				return;
			}

			ChWindowExtraProperties.SetIsTitleBarBackgroundVisible(this, false);
		}

		private void BackgroundImage_SetBackdropMaterial(Control ctrlRoot)
		{
			// Backdrop is off for image modes, or for a merged title bar while AlwaysOpaque is
			// off. In every other case it is on, and it is always this window's property that is
			// written.
			if (App.GlobalSettings.GENERAL.BACKGROUND.IsImageBackgroundModeSelected
				 || (App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false && ChWindowExtraProperties.GetMergeTitleBar(this))
			)
			{
				IsBackdropMaterialEnabled = false;
			}
			else
			{
				IsBackdropMaterialEnabled = true;
			}
		}

		private async void BackgroundImage_InitAfloat()
		{
			// With a merged title bar and AlwaysOpaque off, this window stays near-transparent and
			// only the tool windows get the loaded brush. Otherwise a refresh is forced past the
			// 30-second throttle.
			if (ChWindowExtraProperties.GetMergeTitleBar(this) && App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false)
			{
				// NOTE: タイトルバーに背景を適用する場合は、ツールウィンドウの背景のみ更新し、ここでは透明にしておく
				Background = App.SharedResources.NearTransparentBrush;
				ToolWindow_SyncBackground(await BackgroundImage_GetBrushAsync());
			}
			else
			{
				BackgroundImage_CheckRefreshAfloat(true);
			}
		}

		private async void BackgroundImage_CheckRefreshAfloat(bool bIgnoreTimeCheck = false)
		{
			// Skipped before the window has loaded, and in merged transparent mode, where the
			// background belongs to the tool windows.
			if (!IsLoaded)
			{
				return;
			}

			if (ChWindowExtraProperties.GetMergeTitleBar(this) && App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false)
			{
				// NOTE: タイトルバーと三位一体の場合は無効
				return;
			}

			// NOTE: 30秒以上経過している場合のみ、背景画像を差し替える
			const double dMaxWaitSeconds = 30d;
			// For example, an activation 20 seconds after the last change does nothing, while one
			// 45 seconds after fetches and applies a new brush. bIgnoreTimeCheck skips the wait.
			if (bIgnoreTimeCheck || (DateTimeOffset.Now - m_DTO_LastBackgroundImageChanged).TotalSeconds > dMaxWaitSeconds)
			{
				BackgroundImage_Apply(await BackgroundImage_GetBrushAsync());
			}
		}

		private void MainWindowActivated_RefreshBackgroundImage(object sender, EventArgs e)
		{
			// Activation refreshes the background, still subject to the 30-second throttle.
			BackgroundImage_CheckRefreshAfloat(false);
		}

		private Grid BackgroundImage_VisualRootGrid()
		{
			// The grid named BackgroundVisual hosts cross-fades; null when the template lacks it.
			return (this.FindChildByName("BackgroundVisual") as Grid);
		}

		private void BackgroundImage_Apply(Brush NewBgBrush, bool bSyncToolWindows = true)
		{
			// ImageBrushes are cross-faded through the grid. Any other brush, or a missing grid,
			// is assigned straight to Background. Tool windows get the same brush unless
			// bSyncToolWindows is false.
			if (NewBgBrush is ImageBrush imgNewBgBrush && BackgroundImage_VisualRootGrid() is Grid BgVisualGrid)
			{
				BackgroundImage_DoApply(this, BgVisualGrid, imgNewBgBrush);
			}
			else
			{
				Background = NewBgBrush;
			}

			if (bSyncToolWindows)
			{
				ToolWindow_SyncBackground(NewBgBrush);
			}
		}

		/// <summary>
		/// Static, so it serves both the main window and tool windows. The new image fades in on a
		/// Border above the control's current background, then replaces it. The Border's Name is
		/// how other methods tell that a fade is still running.
		/// </summary>
		private static void BackgroundImage_DoApply(Control BgRootCtrl, Grid BgVisualGrid, ImageBrush NewBgImgBrush)
		{
			Border BORDER_NewBg = new Border()
			{
				Name = MainWindow._CONST_strTransientBgImgBrushBorder,
				Background = NewBgImgBrush,
			};

			// Spanning every row and column keeps the fading image as large as the whole grid.
			if (BgVisualGrid.RowDefinitions.Count > 0)
			{
				Grid.SetRowSpan(BORDER_NewBg, BgVisualGrid.RowDefinitions.Count);
			}
			if (BgVisualGrid.ColumnDefinitions.Count > 0)
			{
				Grid.SetColumnSpan(BORDER_NewBg, BgVisualGrid.ColumnDefinitions.Count);
			}

			// Index 0 places the Border first among the grid's children, so it renders beneath the
			// others.
			BgVisualGrid.Children.Insert(0, BORDER_NewBg);

			Storyboard STRYBD_show = new Storyboard();
			DoubleAnimation ANIM_fadeIn = new DoubleAnimation()
			{
				From = 0,
				To = 1,
				Duration = TimeSpan.FromMilliseconds(BgRootCtrl.Background is SolidColorBrush ? 250 : 900),
				EasingFunction = new CubicEase(),
			};

			Storyboard.SetTargetProperty(ANIM_fadeIn, new PropertyPath("Opacity"));
			STRYBD_show.Children.Add(ANIM_fadeIn);

			EventHandler EVENT_OnFadeInCompleted = null;
			EVENT_OnFadeInCompleted = (sender, e) =>
			{
				// The handler unsubscribes itself on completion.
				STRYBD_show.Completed -= EVENT_OnFadeInCompleted;

				// MergeWindowTitle_SetBackgroundAfloat may already have removed the Border. In
				// that case the brush is not copied onto the control.
				if (BgVisualGrid.Children.Contains(BORDER_NewBg))
				{
					BgRootCtrl.Background = BORDER_NewBg.Background;
					BgVisualGrid.Children.Remove(BORDER_NewBg);
				}
			};
			STRYBD_show.Completed += EVENT_OnFadeInCompleted;

			Storyboard.SetTarget(STRYBD_show, BORDER_NewBg);
			STRYBD_show.Begin();
		}

		private async Task<Brush> BackgroundImage_GetBrushAsync()
		{
			// Image modes load a bitmap and wrap it in a UniformToFill brush. A failed load or a
			// null bitmap falls through to the shared overlay brush, which every other mode also
			// gets.
			switch (App.GlobalSettings.GENERAL.BACKGROUND.Mode)
			{
			case IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage:
			case IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage:
				try
				{
					BitmapImage bgBitmap = await BackgroundImage_LoadAsync(App.GlobalSettings.GENERAL.BACKGROUND.ImageFolderPath, App.GlobalSettings.GENERAL.BACKGROUND.ImageFileName, App.GlobalSettings.GENERAL.BACKGROUND.SearchSubfolders);
					if (bgBitmap != null)
					{
						ImageBrush brsh = new ImageBrush(bgBitmap);
						brsh.Stretch = Stretch.UniformToFill;
						// Frozen, so the brush is read-only before it is handed to this window and
						// the tool windows.
						brsh.Freeze();

						return brsh;
					}
				}
				catch
				{
					// NOP
				}
				break;
			}

			return App.SharedResources.OverlayBrush;
		}

		private async Task<BitmapImage> BackgroundImage_LoadAsync(string strImageFolderPath, string strImageFileName, bool bSearchSubfolders)
		{
			// An empty folder setting resolves to the shared\background folder beside the
			// executable, or to the user's Pictures folder when the process path gives no
			// directory.
			if (string.IsNullOrEmpty(strImageFolderPath))
			{
				strImageFolderPath = Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty;
				if (string.IsNullOrEmpty(strImageFolderPath))
				{
					strImageFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
				}
				else
				{
					strImageFolderPath = (strImageFolderPath.EnsureLastPathSeparatorChar() + @"shared\background");		// #ACCESS_DIR_4_BACKGROUND
				}
			}

			// An empty file name means pick one at random from the folder; otherwise the named
			// file is loaded directly.
			if (string.IsNullOrEmpty(strImageFileName))
			{
				return await BackgroundImage_LoadRandomImageAsync(strImageFolderPath, bSearchSubfolders);
			}
			else
			{
				return BackgroundImage_LoadImage(Path.Combine(strImageFolderPath, strImageFileName));
			}
		}

		private System.Windows.Media.Imaging.BitmapImage BackgroundImage_LoadImage(string strAbsImageFilePath)
		{
			// Returns null when the path cannot form an absolute URI or initialisation throws.
			try
			{
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.CacheOption = BitmapCacheOption.None;
				bitmapImage.UriSource = new Uri(strAbsImageFilePath, UriKind.Absolute);
				bitmapImage.EndInit();

				return bitmapImage;
			}
			catch
			{
				// NOP
			}

			return null;
		}

		/// <summary>
		/// The scan runs off the UI thread with Task.Run. Enumeration errors surface through the
		/// await, and BackgroundImage_GetBrushAsync catches them.
		/// </summary>
		private async Task<BitmapImage> BackgroundImage_LoadRandomImageAsync(string strImageFolderPath, bool bSearchSubfolders)
		{
			System.Windows.Media.Imaging.BitmapImage bitmapImage = null;
			List<string> LIST_AbsFilePaths = new List<string>(MainWindow._CONST_iMaxRandomFileCount);
			// The current background's local path is skipped, so a random pick does not show the
			// same picture twice in a row; the path is empty when Background is not an image.
			string strAbsSkipFilePath = ((Background as ImageBrush)?.ImageSource as BitmapImage)?.UriSource?.LocalPath ?? string.Empty;

			await Task.Run(() =>
			{
				BackgroundImage_GetFilesRandomly(
					strImageFolderPath,
					bSearchSubfolders,
					".jpg,.jpeg,.png".ToLowerInvariant().Split(','),
					LIST_AbsFilePaths,
					BackgroundImage_GetReplaceId(),
					BackgroundImage_GetSelectId(),
					strAbsSkipFilePath
				);
			});

			if (LIST_AbsFilePaths.Count > 0)
			{
				// A random index over the collected paths; for example, with 7 paths, a draw of 23
				// gives 23 % 7 = 2, the third path.
				string strAbsFilePath = (LIST_AbsFilePaths.Count > 1 ? LIST_AbsFilePaths[(int)(CryptoHelper.GetRandomUInt32() % LIST_AbsFilePaths.Count)] : LIST_AbsFilePaths[0]);
				bitmapImage = BackgroundImage_LoadImage(strAbsFilePath);
			}

			return bitmapImage;
		}

		private byte BackgroundImage_GetSelectId()
		{
			// Any byte value 0 to 255, so each candidate in BackgroundImage_GetFilesRandomly has a
			// 1 in 256 chance of matching btSelectId.
			return (byte)CryptoHelper.GetRandomUInt32();
		}

		private byte BackgroundImage_GetReplaceId()
		{
			// Values 0 to 19, so once the list is full each later candidate has a 1 in 20 chance
			// of matching btReplaceId.
			return (byte)(CryptoHelper.GetRandomUInt32() % MainWindow._CONST_iMaxRandomFileCount);
		}

		/// <summary>
		/// Each matching file first gets a 1 in 256 chance of becoming the only result and ending
		/// the whole walk. Otherwise it is added while fewer than 20 paths are held. Once full, it
		/// has a 1 in 20 chance of overwriting a random slot. A false return tells every recursion
		/// level to stop at once.
		/// </summary>
		private bool BackgroundImage_GetFilesRandomly(string strAbsFolderPath, bool bSearchSubfolders, IList<string> ImgFileExtList, IList<string> FileList, byte btReplaceId, byte btSelectId, string strAbsSkipFilePath)
		{
			foreach (string imgFilePath in Directory.EnumerateFileSystemEntries(strAbsFolderPath))
			{
				// Subfolders are descended only when bSearchSubfolders is set; a false result from
				// below stops this level too.
				if (bSearchSubfolders && File.GetAttributes(imgFilePath).HasFlag(FileAttributes.Directory))
				{
					if (BackgroundImage_GetFilesRandomly(imgFilePath, bSearchSubfolders, ImgFileExtList, FileList, btReplaceId, btSelectId, strAbsSkipFilePath) == false)
					{
						return false;
					}
					continue;
				}

				// The skip path is compared case-insensitively. The extension is lower-cased and
				// must match a list entry exactly, in the same form as the entries.
				if (string.Compare(imgFilePath, strAbsSkipFilePath, ignoreCase: true) != 0         // 同じ画像ファイルのとき無視
					&& (ImgFileExtList.IndexOf(imgFilePath.GetFileNameExt().ToLowerInvariant()) >= 0)
				)
				{
					if ((BackgroundImage_GetSelectId() == btSelectId))
					{
						// NOTE: ランダムに一つを選択して完了とする
						FileList.Clear();
						FileList.Add(imgFilePath);

						return false;
					}

					if (FileList.Count < _CONST_iMaxRandomFileCount)
					{
						FileList.Add(imgFilePath);
					}
					else if (BackgroundImage_GetReplaceId() == btReplaceId)
					{
						FileList[(int)(CryptoHelper.GetRandomUInt32() % MainWindow._CONST_iMaxRandomFileCount)] = imgFilePath;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns a brush a tool window can reuse without loading. An image still fading in on the
		/// main window comes first. In merged transparent mode without an image Background, an
		/// image found on a tool window is returned, or null. Otherwise the main window's
		/// Background is returned.
		/// </summary>
		private Brush BackgroundImage_GetCurrentBrush()
		{
			Grid BgVisualGrid = BackgroundImage_VisualRootGrid();
			if (BgVisualGrid != null && BgVisualGrid.Children.Count > 0)
			{
				// NOTE: アニメーション中の現在の画像を取得できないか確認する
				if (BgVisualGrid.Children[0] is Border bgStaging && bgStaging.Name == _CONST_strTransientBgImgBrushBorder)
				{
					// NOTE: 取得できた場合は、そのままの背景を再反映する
					if (bgStaging.Background is ImageBrush bgImage)
					{
						return bgImage;
					}
				}
			}

			// NOTE: タイトルバーと三位一体の場合は、ツールウィンドウの背景画像を取得して差し替える
			if (ChWindowExtraProperties.GetMergeTitleBar(this) && App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false && (Background is not ImageBrush))
			{
				switch (App.GlobalSettings.GENERAL.BACKGROUND.Mode)
				{
				case IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage:
				case IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage:
					if (ToolWindow_FindBackgroundImageBrush() is ImageBrush imgBgBrush)
					{
						return imgBgBrush;
					}
					break;
				}

				// Null makes ToolWindow_SetBackgroundAfloat load a fresh brush asynchronously.
				return null;		// #MUST_FORCE_SYNC_TOOLWINDOWS
			}

			return Background;
		}

		/// <summary>
		/// Called on a colour theme change. Non-image modes re-apply the overlay brush to this
		/// window and every tool window; image modes keep their current picture.
		/// </summary>
		public void BackgroundImage_ApplyColorThemeChange()
		{
			switch (App.GlobalSettings.GENERAL.BACKGROUND.Mode)
			{
			case IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage:
			case IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage:
				break;

			default:
				// NOTE: オーバーレイ
			{
				Background = App.SharedResources.OverlayBrush;
				ToolWindow_SyncBackground(App.SharedResources.OverlayBrush);
			}
			break;
			}
		}

		/// <summary>
		/// Called once from the constructor; these subscriptions have no guard against being added
		/// twice.
		/// </summary>
		private void DOCK_InitEvents()
		{
			RootDocking.ActivePaneChanged += RootDocking_ActivePaneChanged;
			RootDocking.PaneStateChange += RootDocking_PaneStateChange;
			RootDocking.PaneGroupCreated += RootDocking_PaneGroupCreated;
			RootDocking.LayoutChangeStarted += RootDocking_LayoutChangeStarted;
			RootDocking.LayoutChangeEnded += RootDocking_LayoutChangeEnded;
			RootDocking.PreviewShow += RootDocking_PreviewShow;
			RootDocking.PreviewClose += RootDocking_PreviewClose;
			RootDocking.Close += RootDocking_Close;

			RootDocking.ToolWindowCreated += RootDocking_ToolWindowCreated;

			RootDocking.Pin += RootDocking_Pin;
			RootDocking.Unpin += RootDocking_Unpin;

			RootDocking.GotFocus += RootDocking_GotFocus;
			RootDocking.Loaded += RootDocking_Loaded;
			RootDocking.ElementLayoutSaving += RootDocking_ElementLayoutSaving;
			RootDocking.ElementLoading += RootDocking_ElementLoading;
			RootDocking.ElementLoaded += RootDocking_ElementLoaded;

			// NOTE: レイアウトの読み込みが完了するまで画面表示を隠す TAG: #FORCE_HIDE_VIEW
			Opacity = 0;
		}

		private void RootDocking_GotFocus(object sender, RoutedEventArgs e)
		{
			// Acts only when RootDocking itself takes focus and no layout change is running, so
			// focus moving into a pane does not trigger it.
			if (e.OriginalSource == RootDocking && RootDocking.IsLayoutChanging == false)
			{
				DOCK_EnsureActivePane();
			}
		}

		private void RootDocking_Pin(object sender, StateChangeEventArgs e)
		{
			foreach (var radPane in e.Panes)
			{
				// Pinned panes lose the click-to-hide handler, and captured drag is turned off for
				// them.
				radPane.PreviewMouseLeftButtonDown -= DockUnpinnedPane_PreviewMouseLeftButtonDown;
				Telerik.Windows.DragDrop.DragDropManager.SetAllowCapturedDrag(radPane, false);
			}
		}

		private void RootDocking_Unpin(object sender, StateChangeEventArgs e)
		{
			foreach (var radPane in e.Panes)
			{
				// Removing before adding keeps at most one subscription per pane, even if a pane
				// is unpinned more than once.
				radPane.PreviewMouseLeftButtonDown -= DockUnpinnedPane_PreviewMouseLeftButtonDown;
				radPane.PreviewMouseLeftButtonDown += DockUnpinnedPane_PreviewMouseLeftButtonDown;
			}
		}

		/// <summary>
		/// The mouse-up handler is armed only when the pane was already active on button down, so
		/// the click that activates a pane does not also hide it.
		/// </summary>
		private void DockUnpinnedPane_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.Source is RadPane pane && pane.IsPinned == false)
			{
				pane.PreviewMouseLeftButtonUp -= DockUnpinnedPane_PreviewMouseLeftButtonUp;
				if (pane.IsActive)
				{
					pane.PreviewMouseLeftButtonUp += DockUnpinnedPane_PreviewMouseLeftButtonUp;
				}
			}
		}

		private void DockUnpinnedPane_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is RadPane pane)
			{
				// Disarms itself first, then hides the pane if it is still unpinned at release.
				pane.PreviewMouseLeftButtonUp -= DockUnpinnedPane_PreviewMouseLeftButtonUp;
				if (pane.IsPinned == false)
				{
					DOCK_HideUnpinnedPane(pane);
				}
			}
		}

		private void RootDocking_PreviewShow(object sender, StateChangeEventArgs e)
		{
			foreach (var radPane in e.Panes)
			{
				// Placeholders turn into real content just before the pane shows.
				if (radPane.Content is IChPaneContentCreateArgs args)
				{
					DOCK_CreatePaneContent(radPane, args);
				}
			}
		}

		private void RootDocking_PreviewClose(object sender, StateChangeEventArgs e)
		{
			foreach (var radPane in e.Panes)
			{
				RadPaneGroup radRootGroup = radPane?.PaneGroup;
				// Only a pane that is the last one in its group triggers this; its replacement is
				// activated before the close.
				if (radRootGroup != null && radRootGroup.Items.Count == 1)
				{
					RadPane paneTarget = null;

					if (radPane.Content is LineSenderPane paneLiceSender)
					{
						// A closing line sender hands activation to the terminal it sends to, and
						// a closing watchbird to its source terminal.
						paneTarget = (paneLiceSender.SelectedSessionPane is TerminalPane paneSession ? DockingLogicalTreeHelper.GetParentPane(paneSession) : null);		// シンプルにクローズできるように、ライン送信元のターミナルをターゲットにする
					}
					else if (radPane.Content is WatchbirdPane paneWatchbird)
					{
						paneTarget = (paneWatchbird.SourceSessionPane is TerminalPane paneSource ? DockingLogicalTreeHelper.GetParentPane(paneSource) : null);			// シンプルにクローズできるように、指定されているターミナルをターゲットにする
					}
					else if (radRootGroup.FindParent<Window>() is Window radWin)
					{
						// Any other pane hands activation to a visible, pinned, selected pane in
						// another group of the same Window.
						paneTarget = RootDocking.Panes.Where(p2 => (p2.PaneGroup != radRootGroup && p2.IsHidden == false && p2.IsPinned && p2.IsSelected && p2.FindParent<Window>() == radWin)).FirstOrDefault();
					}

					if (paneTarget == null)
					{
						// Without a target the loop stops; later panes in this close are not
						// examined.
						break;
					}

					// An unpinned target is replaced by a pinned, selected pane on the main
					// window. If none exists, nothing is activated.
					if (paneTarget.IsPinned == false)
					{
						// NOTE: 未ピン留めペーンの場合は、メインウィンドウ上のピン留め済みの選択ペーンを代わりにアクティブにする
						if ((paneTarget = RootDocking.EnumeratePanesOnWindow(null).Where(p => (p.IsHidden == false && p.IsPinned && p.IsSelected)).FirstOrDefault()) == null)
						{
							return;
						}
					}

					paneTarget.FindParent<Window>()?.Activate();
					paneTarget.IsActive = true;
					return;
				}
			}
		}

		private void RootDocking_Close(object sender, StateChangeEventArgs e)
		{
			// Per-pane cleanup runs first, then tool window and title refresh, then the title
			// reset and the new active pane.
			DOCK_OnClosePanes(e.Panes);
			DOCK_UpdateDockPaneUI();

			// NOTE: MainWindow のタイトルバーにバインディングしているペーンが非表示になったときに、バインディングをリセットする
			if (BindingOperations.GetBinding(this, HeaderedContentControl.HeaderProperty)?.Source is RadPane paneMainWinTitleBinding && paneMainWinTitleBinding.IsHidden)
			{
				UpdateWindowTitleBinding_RESET();
			}

			DOCK_EnsureActivePane();
		}

		private void RootDocking_ActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
		{
			// The old pane is explicitly deactivated; a title change is considered only when it
			// was on the main window.
			if (e.OldPane != null)
			{
				e.OldPane.IsActive = false;

				// メインウィンドウのタイトルバーを置き換える
				if (e.OldPane.PaneGroup?.IsInToolWindow == false)
				{
					UpdateWindowTitleBinding();
				}
			}

			RadPane radActivePane = e.NewPane;
			if (radActivePane != null)
			{
				// Newly active terminals become the active entry in App.TerminalPanes.
				if (radActivePane.Content is TerminalPane terminalPane)
				{
					App.TerminalPanes.UpdateActivePane(terminalPane);
				}

				// NOTE: ツールウィンドウをアクティブにしたときにタイトルバーに表示するタイトルを置き換える
				if (DockingLogicalTreeHelper.GetParentToolWindow(radActivePane) is ToolWindow toolWindow)
				{
					ToolWindow_UpdateTitleBinding(toolWindow);
				}

				// NOTE: 初期起動時にペーンにカーソルを当てられるようにさせる
				this.DispatchToUI(DOCK_FocusActivePaneContent);
			}

			// Example: with pinned terminal A active, opening unpinned pane U saves A and
			// remembers U. Moving on to unpinned V keeps A saved, because U was unpinned. Hiding V
			// later re-activates A through DOCK_HideUnpinnedPane. Activating any pinned pane makes
			// it the saved pane.
			m_CTRL_LineSenderPane?.UpdateSelectedPane(e.NewPane);
			if (e.NewPane?.IsPinned == false)
			{
				m_CTRL_LastSelectedUnpinnedPane = e.NewPane;        // 非表示にしたときに前回表示していたペーンを復帰できるように保存しておく

				if ((e.OldPane?.IsPinned != false))
				{
					// NOTE: 前回ピン留め済みか新規のペーンをフォーカスしたとき、フォーカス中のペーンをバックアップしておく。未ピン留めペーンのときは保存しない。
					m_CTRL_SavedActivePane = e.OldPane;
				}
			}
			else
			{
				m_CTRL_SavedActivePane = e.NewPane;
			}
		}

		private void RootDocking_PaneStateChange(object sender, Telerik.Windows.RadRoutedEventArgs e)
		{
			// A floating-only pane is turned dockable again whenever its state changes.
			if (e.OriginalSource is RadPane pane && pane.IsFloatingOnly)
			{
				pane.IsDockable = true;
			}
		}

		private void DOCK_FocusActivePaneContent()
		{
			RadPane paneSelected = RootDocking.ActivePane;

			// Focus is set only for an active pane with Control content whose host Window is
			// active.
			if (paneSelected == null
				|| !(paneSelected.Content is Control ctrlPaneContent)
				|| paneSelected.ParentOfType<Window>()?.IsActive != true
			)
			{
				return;
			}

			if (ctrlPaneContent.IsLoaded)
			{
				DOCK_FocusPaneContent(paneSelected);
			}
			else
			{
				// NOTE: パネルが Unloaded のときは、先に完全に Loaded になるのを待ってからフォーカスを当てる
				ctrlPaneContent.Loaded -= DockPaneContent_Loaded;
				ctrlPaneContent.Loaded += DockPaneContent_Loaded;
			}
		}

		private void DockPaneContent_Loaded(object sender, RoutedEventArgs e)
		{
			Control ctrlPaneContent = (Control)sender;

			// Unsubscribes itself, then focuses through the pane that now holds the control, if
			// any.
			ctrlPaneContent.Loaded -= DockPaneContent_Loaded;
			if (DockingLogicalTreeHelper.GetParentPane(ctrlPaneContent) is RadPane paneSelected)
			{
				DOCK_FocusPaneContent(paneSelected);
			}
		}

		private void DOCK_FocusPaneContent(RadPane paneSelected)
		{
			// NOTE: アクティブなウィンドウ上のアクティブなペーンにのみフォーカスを当てる
			if (paneSelected.IsActive && paneSelected.FindParent<Window>()?.IsActive == true)
			{
				paneSelected.Focus();
				(paneSelected.Content as Control)?.Focus();
			}
		}

		private void RootDocking_PaneGroupCreated(object sender, ElementCreatedEventArgs e)
		{
			if (e.CreatedElement is RadPaneGroup paneGroup)
			{
				DockPaneGroup_OnCreated(paneGroup);
			}
		}

		/// <summary>
		/// Every handler is removed before being added, so this can safely run again for existing
		/// groups, as DOCK_OnLayoutLoaded does.
		/// </summary>
		private void DockPaneGroup_OnCreated(RadPaneGroup paneGroup)
		{
			// NOTE: ペーングループ上でドラッグドロップできない問題への対応
			paneGroup.PreviewDragOver -= DockPaneGroup_PreviewDragOver;
			paneGroup.PreviewDragOver += DockPaneGroup_PreviewDragOver;

			// NOTE: Header の横のドロップダウンボタンで選択を確定したとき
			paneGroup.DropDownClosed -= DockPaneGroup_DropDownClosed;
			paneGroup.DropDownClosed += DockPaneGroup_DropDownClosed;

			// NOTE: ペーンの数を監視しながら MainWindow 画面タイトルを置き換える
			paneGroup.Items.CollectionChanged -= DockPaneGroupItems_CollectionChanged;
			paneGroup.Items.CollectionChanged += DockPaneGroupItems_CollectionChanged;

			// Visual setup needs the parent split container. When it is not available yet, setup
			// retries on each Loaded until it succeeds.
			if (DOCK_InitPaneGroupVisual(paneGroup) == false)
			{
				paneGroup.Loaded -= DockPaneGroup_Loaded;
				paneGroup.Loaded += DockPaneGroup_Loaded;
			}

			ChWindowExtraProperties.SetIsSolidColorBackground(paneGroup, IsSolidColorBackground);
		}

		private void DockPaneGroup_PreviewDragOver(object sender, DragEventArgs e)
		{
			// File drags over the group, or over one of its panes, are marked handled and shown as
			// Move.
			if ((e.Source == sender || e.Source is RadPane)
				&& e.Data.GetDataPresent(DataFormats.FileDrop)
				&& (e.AllowedEffects & (DragDropEffects.Copy | DragDropEffects.Move)) != 0
			)
			{
				e.Handled = true;
				e.Effects = DragDropEffects.Move;
			}
		}

		private void DockPaneGroup_DropDownClosed(object sender, DropDownEventArgs e)
		{
			// After a choice in the tab drop-down, focus returns to the active pane's content when
			// that pane is in this group.
			if (sender != null && e.DropDownItemsSource != null)
			{
				if (RootDocking.ActivePane?.PaneGroup == sender && RootDocking.ActivePane?.Content is Control ctrlPaneContent)
				{
					ctrlPaneContent.Focus();
				}
			}
		}

		private void DockPaneGroupItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
			case NotifyCollectionChangedAction.Add:
				// Additions during a layout change only set the flag; outside one, the new items
				// are processed at once.
				if (RootDocking.IsLayoutChanging)
				{
					m_bPaneDockLayoutChanged = true;
				}
				else
				{
					DOCK_UpdateDockPaneUI(e.NewItems);
				}

				break;

			case NotifyCollectionChangedAction.Remove:
				// A removal clears any pending flag and does a full refresh immediately.
				m_bPaneDockLayoutChanged = false;
				DOCK_UpdateDockPaneUI();
				break;
			}
		}

		private void DockPaneGroup_Loaded(object sender, RoutedEventArgs e)
		{
			// Keeps listening to Loaded until DOCK_InitPaneGroupVisual succeeds.
			if (sender is RadPaneGroup paneGroup && DOCK_InitPaneGroupVisual(paneGroup))
			{
				paneGroup.Loaded -= DockPaneGroup_Loaded;
			}
		}

		private bool DOCK_InitPaneGroupVisual(RadPaneGroup paneGroup)
		{
			// Succeeds once a parent split container exists: its item changes are hooked
			// (idempotently), and a group in a tool window also sets that window's background.
			if (DockingLogicalTreeHelper.GetParentSplitContainer(paneGroup) is RadSplitContainer radSplitContainer)
			{
				radSplitContainer.Items.CollectionChanged -= DockPaneSplitItems_CollectionChanged;
				radSplitContainer.Items.CollectionChanged += DockPaneSplitItems_CollectionChanged;

				if (paneGroup.IsInToolWindow && DockingLogicalTreeHelper.GetParentToolWindow(paneGroup) is ToolWindow toolWindow)
				{
					ToolWindow_SetBackground(toolWindow);
				}
				return true;
			}

			return false;
		}

		private void RootDocking_LayoutChangeStarted(object sender, EventArgs e)
		{
			this.DispatchToUI(OnDockLayoutChangeStarted);
		}

		private void OnDockLayoutChangeStarted()
		{
			// Across every WPF presentation source, the first WindowBase found has its focus
			// visual style removed when a layout change starts.
			foreach (var ctrlSource in PresentationSource.CurrentSources.OfType<HwndSource>())
			{
				if (ctrlSource.RootVisual.FindFirstVisualTreeChild<Telerik.Windows.Controls.WindowBase>(null, null, false) is Telerik.Windows.Controls.WindowBase ctrlWin)
				{
					// NOTE: フォーカス枠を表示しない
					ctrlWin.FocusVisualStyle = null;
				}
			}
		}

		private void RootDocking_LayoutChangeEnded(object sender, EventArgs e)
		{
			// Runs the refresh deferred by additions made during the change.
			if (m_bPaneDockLayoutChanged)
			{
				m_bPaneDockLayoutChanged = false;
				DOCK_UpdateDockPaneUI();
			}

			// NOTE: メインウィンドウでアクティブ化すべきペインがない場合は、メインウィンドウにフォーカスを当てる
			if (IsActiveWindow && GetFirstPaneOnMainWindow() == null)
			{
				RootDocking.ActivePane = null;
				this.FindParent<Window>()?.Activate();
			}
			else
			{
				DOCK_FocusActivePaneContent();
			}
		}

		private void RootDocking_Loaded(object sender, RoutedEventArgs e)
		{
			// NOTE: 一度だけ処理する
			RootDocking.Loaded -= RootDocking_Loaded;

			// Both the OrderBy and the Select are deferred, so m_LIST_AutoHideAreaItems is
			// re-evaluated on every enumeration and yields the areas' live Items collections
			// rather than a snapshot.
			var enumAutoHideArea = RootDocking.ChildrenOfType<AutoHideArea>().OrderBy(a => a.TabStripPlacement);
			m_LIST_AutoHideAreaItems = enumAutoHideArea.Select(a => a.Items);

			foreach (var area in enumAutoHideArea)
			{
				// NOTE: AutoHideArea 内のタブをドラッグにより並び替え可能にする
				area.AllowDragReorder = true;

				area.SelectionChanged += AutoHideArea_SelectionChanged;
			}

			// NOTE: レイアウトを読み込んで、メインウィンドウの位置・サイズを調整する
			string[] ARR_strCmdLineUrlArgs = App.ParseCommandLineArgs(out string strFileNameWithExt, out bool bMaximize);

			// Startup loads the named layout, or the default one when no name is given, and then
			// adds terminals for the URL arguments.
			DOCK_LoadLayout(strFileNameWithExt, ARR_strCmdLineUrlArgs);
			if (bMaximize)
			{
				WindowState = WindowState.Maximized;
			}

			// NOTE: ロード完了後に画面を表示する TAG: #FORCE_HIDE_VIEW
			if (WindowEffectsHelper.GetBackdropMaterial(this) == BackdropMaterialType.None)
			{
				this.DispatchToUI(ShowWithAnimation);
			}
			else
			{
				this.DispatchToUI(() =>
				{
					Opacity = 1d;
				});
			}
		}

		private void ShowWithAnimation()
		{
			// HoldEnd keeps the final values until the storyboard is removed on completion.
			Storyboard STRYBD_show = new Storyboard() { FillBehavior = FillBehavior.HoldEnd };

			// The window rises from 24 px below its position over 200 ms while fading in over 120
			// ms.
			DoubleAnimation ANIM_top = new DoubleAnimation(Top + 24, Top, TimeSpan.FromMilliseconds(200))
			{
				EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut },
			};
			Storyboard.SetTargetProperty(ANIM_top, new PropertyPath(WindowBase.TopProperty));
			STRYBD_show.Children.Add(ANIM_top);

			DoubleAnimation ANIM_opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
			{
				EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut },
			};
			Storyboard.SetTargetProperty(ANIM_opacity, new PropertyPath(UIElement.OpacityProperty));
			STRYBD_show.Children.Add(ANIM_opacity);

			// Opacity is set to 1 before the storyboard is removed. Removing drops the animated
			// values, so Opacity keeps the local 1 and Top falls back to its unanimated value,
			// which is the same end position.
			STRYBD_show.Completed += (s, e) =>
			{
				Opacity = 1d;
				STRYBD_show.Remove(this);
			};

			// Started as controllable; Remove only works on a controllable storyboard.
			STRYBD_show.Begin(this, true);
		}

		// NOTE: 未ピン留めペーンのタブ選択時に、選択したペーンをアクティブにする
		private void AutoHideArea_SelectionChanged(object sender, RadSelectionChangedEventArgs e)
		{
			// Acts only while an unpinned pane is already active, so selecting an auto-hide tab
			// then moves activation to that tab's pane.
			if (RootDocking.ActivePane?.IsPinned == false)
			{
				if (sender is AutoHideArea area && area.SelectedPane != null)
				{
					area.SelectedPane.IsActive = true;
				}
			}
		}

		private RadPane GetFirstPaneOnMainWindow()
		{
			RadPane paneFirst = null;
			// Considers visible, pinned, selected panes on the main window (a null window
			// argument). The first terminal wins and is also registered in App.TerminalPanes, a
			// side effect every caller triggers. Otherwise the first match is returned, or null.
			foreach (var paneItem in RootDocking.EnumeratePanesOnWindow(null))
			{
				if (paneItem.IsHidden == false
					 && paneItem.IsPinned
					 && paneItem.IsSelected
				)
				{
					if (paneItem.Content is TerminalPane pane)
					{
						App.TerminalPanes.UpdateActivePane(pane);
						return paneItem;
					}
					if (paneFirst == null)
					{
						paneFirst = paneItem;
					}
				}
			}

			return paneFirst;
		}

		private void ActivatePaneOnMainWindow()
		{
			// NOTE: 他のウィンドウからメインウィンドウをアクティブ化しても、使用可能なペーンにフォーカスを当てられるように
			RadPane radActivePane = RootDocking.ActivePane;
			// Runs only when this window is active; the pane bound to the title is preferred when
			// it lives on the main window.
			if (IsActiveWindow)
			{
				// NOTE: タイトルバーにバインドされているペーンを優先してアクティブにする
				RadPane paneSource = (BindingOperations.GetBinding(this, HeaderedContentControl.HeaderProperty)?.Source as RadPane);
				if (paneSource?.PaneGroup.IsInToolWindow == false)
				{
					// The bound pane is used when nothing is active, when it is the active pane,
					// or, outside a layout change, when it is a visible inactive pane while the
					// active pane sits in a tool window.
					if (radActivePane == null || paneSource == radActivePane || (!RootDocking.IsLayoutChanging && paneSource.IsHidden == false && paneSource.IsActive == false && radActivePane.PaneGroup.IsInToolWindow))
					{
						if (paneSource.IsActive)
						{
							DOCK_FocusPaneContent(paneSource);
						}
						else
						{
							paneSource.IsActive = true;
						}

						return;
					}
				}

				// Otherwise the title binding is refreshed, and with no eligible pane the whole
				// docking surface takes focus.
				UpdateWindowTitleBinding();

				if (GetFirstPaneOnMainWindow() == null)
				{
					// NOTE: 使用できるペーンがない場合、メインウィンドウ全体にフォーカスを当てる
					RootDocking.Focus();
				}
			}
		}

		private void UpdateWindowTitleBinding()
		{
			if (IsActiveWindow)
			{
				// The title follows the active pane only when it is pinned and on the main window;
				// otherwise it follows the first eligible main window pane.
				RadPane radActivePane = RootDocking.ActivePane;
				if (radActivePane == null || radActivePane.IsPinned == false || radActivePane.PaneGroup?.IsInToolWindow == true)
				{
					radActivePane = GetFirstPaneOnMainWindow();
				}

				if (radActivePane != null)
				{
					// NOTE: MainWindow のタイトルバーを置き換える
					Binding bindWinTitle = BindingOperations.GetBinding(this, HeaderedContentControl.HeaderProperty);
					// Rebinds only when the source pane changes, so repeated calls do not replace
					// an identical binding.
					if (bindWinTitle == null || !ReferenceEquals(bindWinTitle.Source, radActivePane))
					{
						// NOTE: #BINDING_MAIN_WINDOW_TITLE TAG: #ADD_CHANGED_EVENT_HANDLER_4_WINDOW_TITLE
						BindingOperations.SetBinding(this, HeaderedContentControl.HeaderProperty, new Binding("Title")
						{
							Mode = BindingMode.OneWay,
							Source = radActivePane,
							Converter = m_CVTR_StringToWindowTitleConverter,
						});
					}

					return;
				}

				// With no eligible pane at all, the title falls back to fixed text.
				UpdateWindowTitleBinding_RESET();
			}
		}

		private void UpdateWindowTitleBinding_RESET()
		{
			// The binding must be cleared before Header is set, or the binding would keep
			// overriding the text.
			BindingOperations.ClearBinding(this, HeaderedContentControl.HeaderProperty);
			Header = "Drabedex";
		}

		private RadSplitContainer DOCK_EnsureDocumentHost()
		{
			// NOTE: ドキュメントタブ (TAG: #DOCUMENT_TAB) が未作成の場合は、作成する
			if (!(RootDocking.DocumentHost is RadSplitContainer paneDocHost))
			{
				paneDocHost = new RadSplitContainer();
				paneDocHost.Items.CollectionChanged -= DockPaneSplitItems_CollectionChanged;
				paneDocHost.Items.CollectionChanged += DockPaneSplitItems_CollectionChanged;

				RootDocking.DocumentHost = paneDocHost;
			}
			DOCK_EnsurePaneGroup(paneDocHost);

			return paneDocHost;
		}

		private void DOCK_OnLayoutLoaded()
		{
			// The title bar merge is re-evaluated with a background refresh and tool window sync
			// right after a layout loads.
			MergeWindowTitle_CHECK(bMustUpdateBackground: true, bSyncToolWindows: true);

			RadSplitContainer CTRL_DockableItems = DOCK_EnsureDocumentHost();

			// NOTE: MergeWindowTitle_OnPaneCountChanged の実行／再実行をさせるようにセットする TAG: #call_MergeWindowTitle_OnPaneCountChanged
			CTRL_DockableItems.Items.CollectionChanged -= DockPaneSplitItems_CollectionChanged;
			CTRL_DockableItems.Items.CollectionChanged += DockPaneSplitItems_CollectionChanged;
			RootDocking.Items.CollectionChanged -= DockPaneSplitItems_CollectionChanged;
			RootDocking.Items.CollectionChanged += DockPaneSplitItems_CollectionChanged;

			// Groups restored from the layout did not go through PaneGroupCreated, so they are
			// wired here; tool window groups also get their padding.
			foreach (RadPaneGroup group in RootDocking.EnumeratePaneGroups())
			{
				DockPaneGroup_OnCreated(group);

				if (group.IsInToolWindow && DockingLogicalTreeHelper.GetParentToolWindow(group) is ToolWindow toolWindow)
				{
					ToolWindow_UpdatePadding(toolWindow);
				}
			}

			// NOTE: RadPane コンテンツクリック時にプレビューを非表示にする # TAG: #UNPINNED_PANE_EVENT_HANDLER
			foreach (RadPane radPane in RootDocking.Panes.Where((p) => { return (p.IsPinned == false); }))
			{
				radPane.PreviewMouseLeftButtonDown -= DockUnpinnedPane_PreviewMouseLeftButtonDown;
				radPane.PreviewMouseLeftButtonDown += DockUnpinnedPane_PreviewMouseLeftButtonDown;
			}

			// NOTE: 古いフォーカスペーン情報をクリアしておく
			m_CTRL_SavedActivePane = null;
			m_CTRL_LastSelectedUnpinnedPane = null;
		}

		private void DockPaneSplitItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only additions are handled; a removal from split items triggers nothing here.
			switch (e.Action)
			{
			// TAG: #call_MergeWindowTitle_OnPaneCountChanged
			case NotifyCollectionChangedAction.Add:
				if (RootDocking.IsLayoutChanging)
				{
					// NOTE: レイアウト変更の完了時に再処理される
					m_bPaneDockLayoutChanged = true;
				}
				else
				{
					DOCK_UpdateDockPaneUI(e.NewItems);
				}

				// After any addition, the Window holding the active pane is activated.
				RootDocking.ActivePane?.ParentOfType<Window>()?.Activate();
				break;
			}
		}

		private RadPane DOCK_GetPane<TPaneContent>()
		{
			// Returns the first pane whose content is of the requested type, or a placeholder for
			// that type; null when there is none.
			foreach (var radPane in RootDocking.Panes)
			{
				if (radPane.Content is TPaneContent || (radPane.Content as IChPaneContentCreateArgs)?.ContentType == typeof(TPaneContent))
				{
					return radPane;
				}
			}

			return null;
		}

		private RadPane DOCK_CreatePane<TPaneContent>()
		{
			// The pane is created without a parent; callers dock it through DOCK_AddNewPane.
			RadPane radFirstPane = new RadPane();
			DOCK_CreatePaneContent(radFirstPane, typeof(TPaneContent), null);

			return radFirstPane;
		}

		private void DOCK_CreatePaneContent(RadPane RootPane, IChPaneContentCreateArgs args)
		{
			DOCK_CreatePaneContent(RootPane, args.ContentType, args.Properties);
		}

		private void DOCK_CreatePaneContent(RadPane RootPane, Type ContentType, Dictionary<string, string> ContentProperties = null)
		{
			// Supports four content types, chosen by type name; any other type throws
			// ArgumentException. The first three are also stored in their single-instance fields.
			string strDefHeaderText = string.Empty;
			object objContent = IChPaneContentCreateArgs.Create(RootPane, ContentType, ContentProperties);
			switch (ContentType.Name)
			{
			case nameof(AddressBookPane):
				strDefHeaderText = "Address Book";
				m_CTRL_AddressBookPane = (AddressBookPane)objContent;
				// The Connect event is subscribed each time an AddressBookPane is built here.
				m_CTRL_AddressBookPane.Connect += AddressBook_OnConnect;
				break;

			case nameof(LineSenderPane):
				strDefHeaderText = "Line Sender";
				m_CTRL_LineSenderPane = (LineSenderPane)objContent;
				break;

			case nameof(WatchbirdPane):
				strDefHeaderText = "Watchbird";
				m_CTRL_WatchbirdPane = (WatchbirdPane)objContent;
				break;

			case nameof(TerminalPane):
				strDefHeaderText = "Terminal";
				break;

			default:
				throw new ArgumentException();
			}

			// A header already set, for example one restored from a layout, is kept; only a
			// missing header gets the default text.
			if (RootPane.Header == null)
			{
				RootPane.Header = strDefHeaderText;
			}
		}

		private RadPaneGroup DOCK_EnsurePaneGroup(RadSplitContainer splitContainer)
		{
			// Returns the container's first existing group; otherwise it creates one, adds it and
			// wires it like any new group.
			var enumPaneGroups = splitContainer.EnumeratePaneGroups();
			var paneGroup = enumPaneGroups.FirstOrDefault();
			if (paneGroup == null)
			{
				paneGroup = new RadPaneGroup();
				splitContainer.Items.Add(paneGroup);

				DockPaneGroup_OnCreated(paneGroup);
			}

			return paneGroup;
		}

		private void DOCK_AddNewPane(RadPane NewPane, DockState enDockState, double dPaneWidth, double dPaneHeight)
		{
			RadSplitContainer paneSplitter;
			// Left and right docks split horizontally. Top, bottom and any other non-floating
			// state split vertically.
			Orientation enOrientation = Orientation.Vertical;

			switch (enDockState)
			{
			case DockState.DockedLeft:
			case DockState.DockedRight:
				enOrientation = Orientation.Horizontal;
				break;

			case DockState.DockedTop:
			case DockState.DockedBottom:
				enOrientation = Orientation.Vertical;
				break;

			case DockState.FloatingDockable:
			case DockState.FloatingOnly:
				// NOTE: フロート状態のペーンを配置する RadSplitContainer を作成する
				paneSplitter = new RadSplitContainer();
				AppUIHelper.SetInitialDockPanePosition(paneSplitter, enDockState, dPaneWidth, dPaneHeight, this);
				DOCK_EnsurePaneGroup(paneSplitter).Items.Add(NewPane);
				RootDocking.Items.Add(paneSplitter);

				if (enDockState == DockState.FloatingOnly)
				{
					NewPane.MakeFloatingOnly();
				}
				else
				{
					NewPane.MakeFloatingDockable();
				}

				return;
			}

			// Docked panes get a new container, inserted first among RootDocking items.
			paneSplitter = new RadSplitContainer()
			{
				Orientation = enOrientation,
			};
			AppUIHelper.SetInitialDockPanePosition(paneSplitter, enDockState, dPaneWidth, dPaneHeight, this);
			DOCK_EnsurePaneGroup(paneSplitter).Items.Add(NewPane);
			RootDocking.Items.Insert(0, paneSplitter);
		}

		private void DOCK_RemoveAllPanes()
		{
			// Loading a layout whose RadDocking element is empty clears every pane; the terminal
			// registry is emptied to match.
			using (Stream exDefaultLayout = new MemoryStream(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><RadDocking></RadDocking>")))
			{
				RootDocking.LoadLayout(exDefaultLayout);
			}
			App.TerminalPanes.Clear();
		}

		private void DOCK_OnClosePanes(IEnumerable<RadPane> Panes)
		{
			foreach (var radPane in Panes)
			{
				// For each closing pane, open overlay dialogs are cancelled and OnClosePane is
				// called. The pane is also forgotten as a saved or remembered pane, so neither
				// reference points at a closed pane.
				DOCK_CloseOverlayPanels(radPane);
				(radPane.Content as IIChPaneContent)?.OnClosePane();

				if (m_CTRL_SavedActivePane == radPane)
				{
					m_CTRL_SavedActivePane = null;
				}

				if (m_CTRL_LastSelectedUnpinnedPane == radPane)
				{
					m_CTRL_LastSelectedUnpinnedPane = null;
				}
			}
		}

		private void DOCK_CloseOverlayPanels(RadPane paneRoot)
		{
			if ((paneRoot.Content as ContentControl)?.Content is Grid CTRL_OverlayPanel)
			{
				// Iterates from the end so indexes stay valid if a Cancel removes its dialog from
				// the grid.
				for (int iIndex = (CTRL_OverlayPanel.Children.Count - 1) ; iIndex >= 0 ; iIndex--)
				{
					if (CTRL_OverlayPanel.Children[iIndex] is ValvoVia.Controls.IIChDialogPane ctrlDialogPane)
					{
						ctrlDialogPane.Cancel();
					}
				}
			}
		}

		/// <summary>
		/// With NewItems, only the first item is examined. A visible pane or split container in a
		/// tool window refreshes that tool window and stops. An item in another Window leaves the
		/// title alone. An item in this Window falls through to the title check.
		/// </summary>
		private void DOCK_UpdateDockPaneUI(IList NewItems = null)
		{
			if (NewItems != null)
			{
				foreach (var newItem in NewItems)
				{
					if (newItem is RadPane pane)
					{
						if (!pane.IsHidden)
						{
							RadPaneGroup group = pane.PaneGroup;
							if (group?.IsInToolWindow == true && DockingLogicalTreeHelper.GetParentToolWindow(group) is ToolWindow twinPane)
							{
								ToolWindow_UpdatePaneUI(twinPane);
								return;
							}
						}
					}
					else if (newItem is RadSplitContainer splitter)
					{
						if (splitter.IsInToolWindow && DockingLogicalTreeHelper.GetParentToolWindow(splitter) is ToolWindow twinSplitter)
						{
							if (RootDocking.ActivePane != null && splitter.EnumeratePanes().Contains(RootDocking.ActivePane))
							{
								splitter.Focus();
							}
							ToolWindow_UpdatePaneUI(twinSplitter);
							return;
						}
					}

					if ((newItem as FrameworkElement)?.ParentOfType<Window>() != this.ParentOfType<Window>())
					{
						// NOTE: 別ウィンドウに新規ペーンが追加されたとき、そのままにしておく
						break;
					}

					// NOTE: タイトルバーを更新させるため NewItems を NULL に更新
					NewItems = null;
					break;
				}
			}
			else
			{
				// Without NewItems, every open tool window with content is refreshed before the
				// title check.
				foreach (var win in Application.Current.Windows)
				{
					if (((Window)win).Content is ToolWindow twin && twin.Content != null)
					{
						ToolWindow_UpdatePaneUI(twin);
					}
				}
			}

			// The title merge check runs through DispatchToUI rather than immediately.
			if (NewItems == null)
			{
				// NOTE: タイトルバーも更新する TAG: #CALL_MergeWindowTitle_CHECK_ON_PaneCountChanged
				this.DispatchToUI(MergeWindowTitle_CHECK);
			}
		}

		private IEnumerable<RadPane> DOCK_GetUnpinnedPanes()
		{
			// NOTE: オートハイドペーンのアイテムを取得する
			return (
				  m_LIST_AutoHideAreaItems?.SelectMany(list => list.Cast<RadPane>())
				  ?? RootDocking.Panes.Where((p) => { return (!p.IsHidden && !p.IsPinned); })
			);
		}

		private void DOCK_HideUnpinnedPane(RadPane paneUnpinned)
		{
			// Deactivating and deselecting collapses the unpinned pane.
			paneUnpinned.IsActive = false;
			paneUnpinned.IsSelected = false;

			// The saved pane gets activation back if it is visible and on the main window;
			// otherwise focus is reset to the hidden pane's window. The saved pane is cleared
			// either way.
			if (m_CTRL_SavedActivePane != null && !m_CTRL_SavedActivePane.IsHidden && DockingLogicalTreeHelper.GetParentToolWindow(m_CTRL_SavedActivePane) == null)
			{
				m_CTRL_SavedActivePane.IsActive = true;
			}
			else
			{
				AppUIHelper.ResetPaneFocusToWindow(RootDocking, DockingLogicalTreeHelper.GetParentToolWindow(paneUnpinned));
			}
			m_CTRL_SavedActivePane = null;
		}

		private void DOCK_TogglePaneActivation(RadPane paneTarget)
		{
			// NOTE: ターゲットペーンをアクティブにする
			if (paneTarget.IsHidden || !paneTarget.IsActive)
			{
				RadPane paneActiveOld = RootDocking.ActivePane;
				paneTarget.IsHidden = false;

				paneTarget.IsActive = true;
				if (paneTarget.Content is Control ctrlContent)
				{
					paneTarget.DispatchToUI(() =>
					{
						ctrlContent.Focus();
					});
				}

				if (paneActiveOld != null && paneActiveOld != paneTarget)
				{
					m_CTRL_SavedActivePane = paneActiveOld;     // 非アクティブ化するペーンを保存しておく
				}
				return;
			}


			// NOTE: ピン留め済みのペーンは非表示にする
			if (paneTarget.IsPinned)
			{
				RadPane paneSaved = m_CTRL_SavedActivePane;

				paneTarget.IsHidden = true;
				// The saved pane is released before the hidden pane could be re-activated from it.
				m_CTRL_SavedActivePane = null;              // #MUST_RELEASE_SAVED_PANE

				if (paneSaved != paneTarget && paneSaved?.IsHidden == false)
				{
					paneSaved.IsActive = true;
				}
				return;
			}

			// NOTE: 未ピン留めペーンの処理
			DOCK_HideUnpinnedPane(paneTarget);
		}

		private void DOCK_EnsureActivePane(RadPane paneSkip = null)
		{
			// With no active pane, a visible selected pane in the same window as paneSkip (the
			// main window when paneSkip is null) is activated, never paneSkip itself.
			RadPane paneFocusable = RootDocking.ActivePane;

			if (paneFocusable == null)
			{
				// NOTE: 同じウィンドウ上に選択中のペーンがある場合は、それをフォーカスする
				ToolWindow twin = (paneSkip == null ? null : DockingLogicalTreeHelper.GetParentToolWindow(paneSkip));
				RadPane radFound = RootDocking.Panes.Where(p => (p != paneSkip && p.IsHidden == false && p.IsSelected && DockingLogicalTreeHelper.GetParentToolWindow(p) == twin)).FirstOrDefault();
				if (radFound != null)
				{
					radFound.FindParent<Window>()?.Activate();
					radFound.IsActive = true;

					paneFocusable = radFound;
				}
			}

			if (paneFocusable != null)
			{
				// Content is focused only when the pane's Window is active; every other path ends
				// with RootDocking taking focus.
				if (paneFocusable.FindParent<Window>()?.IsActive == true)
				{
					// NOTE: ターゲットペインにフォーカスを当てる
					DOCK_FocusPaneContent(paneFocusable);
					return;
				}
			}

			// NOTE: メインウィンドウにフォーカスを当てる
			RootDocking.Focus();
		}

		private string DOCK_GetAbsLayoutFilePath(string strFileNameWithExt = null)
		{
			// A named layout lives in the layout freezer folder; no name means the default layout
			// file.
			if (!string.IsNullOrEmpty(strFileNameWithExt))
			{
				return Path.Combine(App.HomeFolderManager.DIRPATH_LayoutFreezer, strFileNameWithExt);
			}
			return App.HomeFolderManager.FILEPATH_DefaultDockingLayout;
		}

		public void DOCK_SaveLayout(string strFileNameWithExt = null)
		{
			try
			{
				// FileMode.Create replaces any existing file.
				using (var exLayoutFile = new FileStream(DOCK_GetAbsLayoutFilePath(strFileNameWithExt), FileMode.Create))
				{
					RootDocking.SaveLayout(exLayoutFile, true);
				}
			}
			catch
			{
				// Errors while saving the default layout, such as on close, are swallowed. Errors
				// for a named layout are rethrown to the caller, the layout freezer dialog.
				if (!string.IsNullOrEmpty(strFileNameWithExt))
				{
					throw;
				}
			}
		}

		private void DOCK_LoadLayout(string strFileNameWithExt = null)
		{
			DOCK_LoadLayout(strFileNameWithExt, null);
		}

		private void DOCK_LoadLayout(string strFileNameWithExt, string[] ARR_strCmdLineUrlArgs)
		{
			// Every current terminal session is closed and overlay dialogs are cancelled before
			// the old panes are replaced.
			foreach (var radPane in RootDocking.Panes)
			{
				if (radPane != null)
				{
					DOCK_CloseOverlayPanels(radPane);
					if ((radPane.Content as TerminalPane) is TerminalPane pane)
					{
						pane.CloseSession();
					}
				}
			}
			App.TerminalPanes.Clear();

			List<RadPane> LIST_StartupTerminalPanes = null;
			// Only a named layout collects its terminal panes for connecting. The list travels
			// through RootDocking.Tag to RootDocking_ElementLoaded and is cleared after loading.
			if (!string.IsNullOrEmpty(strFileNameWithExt))
			{
				// NOTE: レイアウトファイル指定ありの場合は、読み込んだターミナルペーンを接続対象として収集する
				LIST_StartupTerminalPanes = new List<RadPane>();
				RootDocking.Tag = LIST_StartupTerminalPanes;
			}

			try
			{
				using (Stream exLayoutFile = File.OpenRead(DOCK_GetAbsLayoutFilePath(strFileNameWithExt)))
				{
					RootDocking.LoadLayout(exLayoutFile);
				}
			}
			catch (Exception ex)
			{
				// A failed load leaves an empty layout and also drops the collected panes and URL
				// arguments, so nothing is connected afterwards. An error message appears only for
				// a named layout.
				DOCK_RemoveAllPanes();

				LIST_StartupTerminalPanes = null;
				ARR_strCmdLineUrlArgs = null;

				if (!string.IsNullOrEmpty(strFileNameWithExt))
				{
					ValvoVia.Controls.ChInlineMsgBox.ShowInWindow(this, ex.GetErrorMessage(), "Error", MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.None);
				}
			}
			RootDocking.Tag = null;

			DOCK_OnLayoutLoaded();

			// NOTE: 直接コマンドで指定された URL からターミナルを作成する
			if (ARR_strCmdLineUrlArgs != null)
			{
				// Command-line URLs are turned into terminals after the layout is in place,
				// reusing closed terminals where possible.
				LIST_StartupTerminalPanes = DOCK_AddStartupTerminalPanes(LIST_StartupTerminalPanes, ARR_strCmdLineUrlArgs);
			}

			// NOTE: レイアウト中の各ターミナルに接続開始コマンドを伝える
			if (LIST_StartupTerminalPanes != null)
			{
				// Connecting is deferred through DispatchToUI, so every pane is in the tree before
				// any session starts.
				this.DispatchToUI(() =>
				{
					DOCK_ConnectTerminalPanes(LIST_StartupTerminalPanes);
				});
			}

			// TAG: #ACTIVATE_PANE_AFTER_LAYOUT_LOADED
			RadPane paneSelected = GetFirstPaneOnMainWindow();
			// The preferred main window pane is activated; without one, RootDocking takes focus.
			// Activation is then repeated through DispatchToUI.
			if (paneSelected != null)
			{
				paneSelected.IsActive = true;
				RootDocking.ActivePane = paneSelected;
			}
			else
			{
				RootDocking.Focus();
			}
			this.GetParentWindow().Activate();

			this.DispatchToUI(ActivatePaneOnMainWindow);
		}

		private List<RadPane> DOCK_AddStartupTerminalPanes(List<RadPane> StartupTerminalPanes, string[] ARR_strCmdLineUrlArgs)
		{
			// Uses the document host's first group.
			if (DOCK_EnsureDocumentHost().EnumeratePaneGroups().FirstOrDefault() is RadPaneGroup paneError)
			{
				string strUrl;
				RadPane radTab = null;
				int iIndex = (StartupTerminalPanes == null ? 0 : paneError.Items.Count);

				RootDocking.UpdateLayout();

				for (int iTarget = 0 ; iTarget < ARR_strCmdLineUrlArgs.Length ; iTarget++)
				{
					strUrl = ARR_strCmdLineUrlArgs[iTarget];
					if (strUrl.IndexOf("://") < 0)
					{
						strUrl = ("ab://" + strUrl);
					}

					// NOTE: 切断済みのターミナルペーンを再利用する
					radTab = null;
					while (iIndex < paneError.Items.Count)
					{
						radTab = (paneError.Items[iIndex++] as RadPane);
						if (radTab?.Content is TerminalPane pane && !radTab.IsHidden && pane.IsSessionClosed)
						{
							break;
						}
						radTab = null;
					}

					if (radTab == null)
					{
						radTab = TerminalPane.CreateRootPane(true);
						paneError.Items.Add(radTab);
						// After a new pane is appended, the index moves past it, so later URLs
						// never scan back over existing panes.
						iIndex = paneError.Items.Count;
					}

					if (StartupTerminalPanes == null)
					{
						StartupTerminalPanes = new List<RadPane>();
					}

					((TerminalPane)(radTab.Content)).SetRemoteUrl(strUrl);
					StartupTerminalPanes.Add(radTab);
				}

				// NOTE: 作成した最後のタブを選択状態にする
				if (radTab != null)
				{
					radTab.IsSelected = true;
				}
			}

			return StartupTerminalPanes;
		}

		private void DOCK_ConnectTerminalPanes(IEnumerable<RadPane> TerminalPanes)
		{
			// Layout is updated before the Connect calls are queued, each through DispatchToUI.
			RootDocking.UpdateLayout();
			foreach (var radTab in TerminalPanes)
			{
				if (radTab.Content is TerminalPane pane)
				{
					this.DispatchToUI(pane.Connect);
				}
			}
		}

		private void RootDocking_ElementLayoutSaving(object sender, LayoutSerializationSavingEventArgs e)
		{
			if (e.AffectedElement is RadSplitContainer radSplitContainer)
			{
				// NOTE: ペーンの無い Splitter は保存しない
				if (radSplitContainer.EnumeratePanes().FirstOrDefault() == null)
				{
					e.Cancel = true;
				}
			}
			else if (e.AffectedElement is RadPaneGroup radPaneGroup)
			{
				// NOTE: ペーンの無い Group は保存しない
				if (radPaneGroup.EnumeratePanes().FirstOrDefault() == null)
				{
					e.Cancel = true;
				}
			}
			else if (e.AffectedElement is RadDocking radDocking)
			{
				// NOTE: メインウィンドウのサイズ、位置、状態を保存する
				Rect rectAppDockNormal = GetNormalSizeAndPosition();
				rectAppDockNormal = new Rect(
						Math.Round(rectAppDockNormal.Left, 2, MidpointRounding.ToEven),
						Math.Round(rectAppDockNormal.Top, 2, MidpointRounding.ToEven),
						Math.Round(rectAppDockNormal.Width, 2, MidpointRounding.ToEven),
						Math.Round(rectAppDockNormal.Height, 2, MidpointRounding.ToEven)
					);

				RadDocking.SetSerializationTag(e.AffectedElement, nameof(RadDocking));
				e.ElementProperties.Add(_CONST_strPropKey_AppRect, rectAppDockNormal.ToString());

				// IsMaximized is written only when the window is maximized; its absence means not
				// maximized.
				if (WindowState == WindowState.Maximized)
				{
					e.ElementProperties.Add(_CONST_strPropKey_IsMaximized, true.ToIntString());
				}
			}
			else if (e.AffectedElement is RadPane radPane)
			{
				// NOTE: ペーンのコンテンツを特定してコンテンツ毎の保存要求を処理する
				if (radPane.Content is IChPaneContentCreateArgs args)
				{
					RadDocking.SetSerializationTag(radPane, args.ContentType.Name);
					if (args.Properties != null)
					{
						foreach (var kvp in args.Properties)
						{
							e.ElementProperties[kvp.Key] = kvp.Value;
						}
					}
					return;
				}

				// Live content is tagged with its type name and saves its own properties. Panes
				// without content are not saved. Unlisted content types are saved without a tag.
				switch (radPane.Content?.GetType().Name)
				{
				case null:
					e.Cancel = true;
					break;

				case nameof(AddressBookPane):
				case nameof(LineSenderPane):
				case nameof(WatchbirdPane):
				{
					RadDocking.SetSerializationTag(radPane, radPane.Content?.GetType().Name);
					(radPane.Content as IIChPaneContent)?.OnLayoutSaving(e.ElementProperties);
				}
				break;

				case nameof(TerminalPane):
					// NOTE: 非表示のターミナルペーンをスキップ
					if (radPane.IsHidden)
					{
						e.Cancel = true;
						break;
					}

					RadDocking.SetSerializationTag(radPane, radPane.Content?.GetType().Name);
					(radPane.Content as IIChPaneContent)?.OnLayoutSaving(e.ElementProperties);
					break;

				default:
					break;
				}
			}
		}

		private void RootDocking_ElementLoading(object sender, LayoutSerializationLoadingEventArgs e)
		{
			switch (e.AffectedElementSerializationTag)
			{
			// NOTE: メインウィンドウの位置・サイズ・状態を復元する
			case nameof(RadDocking):
				// The saved rectangle is restored only when it parses and is at least MinWidth by
				// MinHeight; a parse failure leaves the window as it was.
				if (e.ElementProperties.TryGetValue(_CONST_strPropKey_AppRect, out string str) && !string.IsNullOrEmpty(str))
				{
					try
					{
						Rect rectAppPosition = Rect.Parse(str);
						if (rectAppPosition.Width >= MinWidth && rectAppPosition.Height >= MinHeight)
						{
							Left = rectAppPosition.Left;
							Top = rectAppPosition.Top;
							Width = rectAppPosition.Width;
							Height = rectAppPosition.Height;

							if (e.ElementProperties.TryGetValue(_CONST_strPropKey_IsMaximized, out string strIsMaximized) && strIsMaximized.ToBool(false))
							{
								WindowState = WindowState.Maximized;
							}
						}
					}
					catch
					{
						// NOP
					}
				}
				return;

			default:
				return;
			}
		}

		private void RootDocking_ElementLoaded(object sender, LayoutSerializationEventArgs e)
		{
			Type typeContent = null;
			object objExistingPane = null;
			// Maps the saved tag back to a content type and, for the single-instance panes, an
			// existing instance. An unknown tag throws ArgumentException.
			switch (e.AffectedElementSerializationTag)
			{
			case nameof(AddressBookPane):
				typeContent = typeof(AddressBookPane);
				objExistingPane = m_CTRL_AddressBookPane;
				break;

			case nameof(LineSenderPane):
				typeContent = typeof(LineSenderPane);
				objExistingPane = m_CTRL_LineSenderPane;
				break;

			case nameof(WatchbirdPane):
				typeContent = typeof(WatchbirdPane);
				objExistingPane = m_CTRL_WatchbirdPane;
				break;

			case nameof(TerminalPane):
				typeContent = typeof(TerminalPane);
				break;

			case nameof(RadDocking):
				break;

			default:
				throw new ArgumentException();
			}

			// The tag is cleared once read.
			RadDocking.SetSerializationTag(e.AffectedElement, null);
			if (e.AffectedElement is not RadPane paneRoot)
			{
				return;
			}

			ArgumentNullException.ThrowIfNull(typeContent, nameof(typeContent));
			// Hidden panes get a placeholder and build their content only when first shown.
			if (paneRoot.IsHidden)
			{
				paneRoot.Content = new IChPaneContentCreateArgs(typeContent, e.ElementProperties);
			}
			else
			{
				// Single-instance content that already exists is moved into the restored pane
				// instead of being built again. Terminals and first-time panes get fresh content.
				if (objExistingPane == null)
				{
					// NOTE: 既存のコンテンツを破棄して新規に作成する
					paneRoot.Content = null;
					DOCK_CreatePaneContent(paneRoot, typeContent, e.ElementProperties);

					// A terminal joins the startup list only while a named layout is loading and
					// only when its saved properties include a TerminalPane key.
					if (RootDocking.Tag is List<RadPane> listResultRoot
							&& e.ElementProperties.ContainsKey(nameof(TerminalPane))
							&& paneRoot.Content is TerminalPane
					)
					{
						listResultRoot.Add(paneRoot);
					}
				}
				else
				{
					paneRoot.Content = objExistingPane;
					ChDockPaneExtraProperties.InitIconText(paneRoot);
				}
			}
		}

		private void OnCommand_LayoutFreezer()
		{
			// The dialog gets DOCK_SaveLayout so it can save named layouts itself, and returns the
			// name of a layout to load, or empty for none.
			string strTarget = ChLayoutFreezerPane.Show(this, this, DOCK_SaveLayout);
			if (!string.IsNullOrEmpty(strTarget))
			{
				DOCK_LoadLayout(strTarget);
			}
		}

		private void OnCommand_LicenseActivation()
		{
			if (ChLicenseActivationPane.Show(this))
			{
				// The status panel must have been built by the main menu; a null here throws.
				ArgumentNullException.ThrowIfNull(m_CTRL_LicenseStatus, nameof(m_CTRL_LicenseStatus));

				// Clearing DataContext before setting the same object again forces the bindings to
				// read the new license state.
				m_CTRL_LicenseStatus.DataContext = null;
				m_CTRL_LicenseStatus.DataContext = App.LicenseStatus;

				UpdateLicenseStatus();
			}
		}

		private FrameworkElement CreateLicenseStatusPanel()
		{
			// The template is taken from this window's resources and then removed from them, so
			// m_CTRL_LicenseStatus is the only reference left to it.
			m_CTRL_LicenseStatus = new System.Windows.Controls.Control
			{
				Template = (ControlTemplate)Resources["LicenseStatus_ControlTemplate"],
				DataContext = App.LicenseStatus,
			};

			Resources.Remove("LicenseStatus_ControlTemplate");

			return m_CTRL_LicenseStatus;
		}

		private void UpdateLicenseStatus()
		{
			// Requires the HeaderButtons panel; without it nothing changes.
			if (this.FindChildByName("HeaderButtons") is StackPanel StackPanel_Chrome)
			{
				// NOTE: ライセンスステータスはボタン群の左端に作成する

				if (App.IsTrialMode)
				{
					// The label is created once, made clickable to list trial limits, and inserted
					// at the left end of the header buttons if not already there.
					if (m_CTRL_TrialMode == null)
					{
						m_CTRL_TrialMode = ChTrialModeInfoPane.CreateLabel();

						// NOTE: 制限事項の一覧を表示できるように
						m_CTRL_TrialMode.Cursor = Cursors.Hand;
						m_CTRL_TrialMode.MouseDown += TrialModeLabel_MouseDown;
						WindowHost.SetHitTestable(m_CTRL_TrialMode, true);
					}

					if (!StackPanel_Chrome.Children.Contains(m_CTRL_TrialMode))
					{
						StackPanel_Chrome.Children.Insert(0, m_CTRL_TrialMode);
					}
				}
				else
				{
					if (m_CTRL_TrialMode != null)
					{
						StackPanel_Chrome.Children.Remove(m_CTRL_TrialMode);
						m_CTRL_TrialMode = null;
					}
				}


				// NOTE: 親階層のレイアウトを再計算
				if (StackPanel_Chrome?.Parent is FrameworkElement headerToolBar)
				{
					// The parent is re-measured so the header makes room for, or reclaims, the
					// label.
					headerToolBar.InvalidateMeasure();
				}
			}
		}

		private void TrialModeLabel_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Limits are listed over the first Grid in this window's visual tree.
			if (this.FindFirstVisualTreeChild<Grid>(null, null, false) is Grid CTRL_RootGrid)
			{
				ChTrialModeInfoPane.ShowLimitationList(CTRL_RootGrid);
			}
		}

		private void OnCommand_LineSender()
		{
			RadPane radPane = DOCK_GetPane<LineSenderPane>();
			if (radPane == null)
			{
				radPane = DOCK_CreatePane<LineSenderPane>();
				if (m_CTRL_LineSenderPane == null)
				{
					return;
				}

				// New line sender panes dock at the bottom, as wide as the window and 150 high.
				DOCK_AddNewPane(radPane, DockState.DockedBottom, ActualWidth, 150);
			}

			DOCK_TogglePaneActivation(radPane);
		}


		private void MergeWindowTitle_CHECK()
		{
			// The form without parameters only rechecks the merge, with no background refresh and
			// no tool window sync.
			MergeWindowTitle_CHECK(bMustUpdateBackground: false, bSyncToolWindows: false);
		}

		private void MergeWindowTitle_CHECK(bool bMustUpdateBackground, bool bSyncToolWindows = false)
		{
			RadPaneGroup CTRL_MergedPaneGroup = null;

			// NOTE: ドキュメントタブ以外に表示中のペーンがあるかどうかを調べて、タイトルバーを統合するのかチェックする
			bool bIsRootDockTarget = true;
			foreach (var item in RootDocking.Items)
			{
				if (item is ISplitItem splitItem)
				{
					foreach (var radPane in splitItem.EnumeratePanes())
					{
						if (!radPane.IsHidden)
						{
							bIsRootDockTarget = false;
							break;
						}
					}

					if (!bIsRootDockTarget)
					{
						break;
					}
				}
			}

			if (bIsRootDockTarget
				 && RootDocking.DocumentHost is RadSplitContainer paneDocHost
			)
			{
				// NOTE: ドキュメントタブのペーンのみであるか？ (DOCUMENT_TAB)
				foreach (var item in paneDocHost.Items)
				{
					// NOTE: 表示中のドキュメントタブが 1個の場合が対象
					if (item is FrameworkElement element && element.Visibility == Visibility.Visible)
					{
						if (CTRL_MergedPaneGroup == null)
						{
							// NOTE: ドキュメントタブ
							CTRL_MergedPaneGroup = (item as RadPaneGroup);
						}
						else
						{
							// NOTE: 後からもう一つドックが見つかった
							bIsRootDockTarget = false;
							break;
						}
					}
				}
			}

			if (bIsRootDockTarget && CTRL_MergedPaneGroup != null && CTRL_MergedPaneGroup.Items.Count > 0)
			{
				// NOTE: タイトルバーを RootDocking と三位一体にするモード
				if (m_CTRL_MergedPaneGroup != null && m_CTRL_MergedPaneGroup != CTRL_MergedPaneGroup)
				{
					ChWindowExtraProperties.SetMergeTitleBar(m_CTRL_MergedPaneGroup, false);
				}

				// Merged mode drops the RootDocking padding. Padding changes in either direction
				// force a background refresh.
				if (RootDocking.Padding.Top != 0)
				{
					RootDocking.Padding = new Thickness(0);
					bMustUpdateBackground = true;
				}
				if (ChWindowExtraProperties.GetMergeTitleBar(this) == false)
				{
					// The backdrop depends on MergeTitleBar, so it is recalculated whenever the
					// flag flips.
					ChWindowExtraProperties.SetMergeTitleBar(this, true);
					BackgroundImage_SetBackdropMaterial(this);
				}

				m_CTRL_MergedPaneGroup = CTRL_MergedPaneGroup;
				// The new group is flagged through DispatchToUI, after this window's own flag is
				// set.
				this.DispatchToUI(() =>
				{
					// TAG: #CONSTRAINT - SetMergeTitleBar
					ChWindowExtraProperties.SetMergeTitleBar(CTRL_MergedPaneGroup, true);
				});
			}
			else
			{
				if (m_CTRL_MergedPaneGroup != null)
				{
					ChWindowExtraProperties.SetMergeTitleBar(m_CTRL_MergedPaneGroup, false);
					m_CTRL_MergedPaneGroup = null;
				}

				if (RootDocking.Padding.Top == 0)
				{
					// NOTE: ボーダーを設定（設定していないと、リサイズするためのマージン幅が無くなるので注意）
					RootDocking.Padding = new Thickness(3);
					bMustUpdateBackground = true;
				}

				if (ChWindowExtraProperties.GetMergeTitleBar(this) == true)
				{
					ChWindowExtraProperties.SetMergeTitleBar(this, false);
					BackgroundImage_SetBackdropMaterial(this);
				}

				// Leaving merged mode while this window is active and only document panes are open
				// moves focus to the window.
				if (bIsRootDockTarget && IsActiveWindow)
				{
					// NOTE: 三位一体モードの解除時の反映
					Focus();
				}
			}

			// NOTE: 必要なら背景画像を再設定
			if (bMustUpdateBackground)
			{
				// bSyncToolWindows decides whether the refreshed brush is also pushed to the tool
				// windows.
				MergeWindowTitle_SetBackgroundAfloat(bSyncToolWindows: bSyncToolWindows);
			}
		}

		private async void MergeWindowTitle_SetBackgroundAfloat(bool bSyncToolWindows)
		{
			// In merged transparent mode, any fade still running on the main window is discarded
			// and the window goes near-transparent. Tool windows are refreshed only when
			// bSyncToolWindows is set.
			if (ChWindowExtraProperties.GetMergeTitleBar(this) && App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false)
			{
				// NOTE: タイトルバーと三位一体の場合は、メインウィンドウの Background を透明にして、ツールウィンドウの背景更新を非同期に実行させる

				if (BackgroundImage_VisualRootGrid() is Grid CTRL_VisualRootGrid && CTRL_VisualRootGrid.Children.Count > 0)
				{
					// NOTE: 処理中のビジュアルが残っている場合は破棄する
					if (CTRL_VisualRootGrid.Children[0] is Border BORDER_NewBg && BORDER_NewBg.Name == _CONST_strTransientBgImgBrushBorder)
					{
						CTRL_VisualRootGrid.Children.RemoveAt(0);
					}
				}

				Background = App.SharedResources.NearTransparentBrush;     // NOTE: 不透明の背景が入るのを防止する

				if (bSyncToolWindows)
				{
					ToolWindow_SyncBackground(await BackgroundImage_GetBrushAsync());
				}
			}
			else
			{
				// NOTE: 必要なら背景画像を取得して更新する #MUST_ASYNC
				Brush BrushSrc = null;
				// Otherwise an image already showing on a tool window is reused before a new one
				// is loaded, so the main window and tool windows match.
				switch (App.GlobalSettings.GENERAL.BACKGROUND.Mode)
				{
				case IChGlobalBaseSettings_BACKGROUND.EnumMode.SelectedImage:
				case IChGlobalBaseSettings_BACKGROUND.EnumMode.RandomImage:
					// NOTE: ツールウィンドウの背景画像があれば、それを表示する。なければ、背景画像を再取得する
					BrushSrc = ToolWindow_FindBackgroundImageBrush();
					break;
				}

				if (BrushSrc == null)
				{
					BrushSrc = await BackgroundImage_GetBrushAsync();
				}

				BackgroundImage_Apply(BrushSrc, bSyncToolWindows);
			}
		}

		// NOTE: 設定画面を呼び出す
		private void OnCommand_Settings()
		{
			this.DispatchToUI(ShowSettingsWindow);
		}

		private void ShowSettingsWindow()
		{
			SettingsWindow settingsDlg = new SettingsWindow()
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			// Runs modally; changes apply only when the dialog returns true.
			settingsDlg.ShowDialog();
			if (settingsDlg.DialogResult == true)
			{
				bool bLayoutLoaded = false;
				// Paths are normalised and compared case-insensitively. If the home folder
				// changed, the layout is saved into the old folder before switching and reloaded
				// from the new one.
				if (string.Compare(IChAppHomeFolderManager.NormalizeHomeFolderPath(settingsDlg.HomeFolder), IChAppHomeFolderManager.NormalizeHomeFolderPath(App.HomeFolderManager.DIRPATH_HomeFolder), true) != 0)
				{
					DOCK_SaveLayout();

					App.HomeFolderManager.SetHomeFolder(settingsDlg.HomeFolder);

					bLayoutLoaded = true;
				}

				// Defaults are reinitialised before the layout reload, so the reloaded panes see
				// the new settings.
				App.InitDefaults();
				if (bLayoutLoaded)
				{
					DOCK_LoadLayout();
				}

				BackgroundImage_SetTitleBarBackground();
				BackgroundImage_InitAfloat();

				// An edited profile is applied at once only to terminals whose session is closed;
				// live sessions keep theirs.
				if (settingsDlg.IsConfigurationProfileEdited)
				{
					// NOTE: 切断中のターミナルには即時反映する
					foreach (var paneClose in RootDocking.Panes.Where(p => (p.Content as TerminalPane)?.IsSessionClosed == true))
					{
						if (paneClose?.Content is TerminalPane pane)
						{
							pane.ApplyConfigurationProfile(App.DefaultConfigurationProfile);
						}
					}
				}
			}
		}

		private void OnCommand_NewTerminal()
		{
			// TAG: #CMD_NEW_TERMINAL_PANE
			TerminalPane.AddPaneTo(DOCK_EnsureDocumentHost());
		}

		// NOTE: #DOCUMENT_TAB - ドキュメントタブで選択されているターミナルタブのコンテンツを取得
		private TerminalPane TerminalPaneOnDocumentHost_GetSelected()
		{
			// Handles a document host that is either a split container or a single group; returns
			// the first selected terminal, or null.
			var enumPane = (RootDocking.DocumentHost as RadSplitContainer)?.EnumeratePanes()
					?? (RootDocking.DocumentHost as RadPaneGroup)?.EnumeratePanes();

			if (enumPane != null)
			{
				foreach (var radPane in enumPane)
				{
					if (radPane.IsSelected && radPane.Content is TerminalPane pane)
					{
						return pane;
					}
				}
			}

			return null;
		}

		public void PlayBeep(string strSoundFileName, int iVolume)
		{
			// The hidden player is created once and inserted first in the first Grid found. If no
			// Grid is found, the player is still used but not placed in the tree.
			if (m_MediaElement_SoundPlayer == null)
			{
				m_MediaElement_SoundPlayer = new MediaElement()
				{
					Width = 1d,
					Height = 1d,
					Visibility = Visibility.Collapsed,
					LoadedBehavior = MediaState.Manual,
					UnloadedBehavior = MediaState.Manual,
				};

				if (this.FindChildByType<Grid>() is Grid CTRL_RootGrid)
				{
					CTRL_RootGrid.Children.Insert(0, m_MediaElement_SoundPlayer);
					CTRL_RootGrid.UpdateLayout();
				}
			}

			try
			{
				Uri uriBeep = null;

				// NOTE: 今鳴らしているビープ音を停止する
				m_MediaElement_SoundPlayer.Stop();

				// A sound name maps to name.wav in the beep folder. An empty name or a missing
				// file falls back to the bundled default.
				if (!string.IsNullOrEmpty(strSoundFileName))
				{
					strSoundFileName = Path.Combine(App.HomeFolderManager.DIRPATH_BeepSounds, strSoundFileName + ".wav");
					if (File.Exists(strSoundFileName))
					{
						uriBeep = new Uri(strSoundFileName, UriKind.Absolute);
					}
				}

				if (uriBeep == null)
				{
					// NOTE: 指定がないか、指定したファイルが見当たらない場合はデフォルトファイル
					uriBeep = new Uri("shared/beep-default.wav", UriKind.Relative);
				}

				m_MediaElement_SoundPlayer.Source = uriBeep;
				// Volume is a percentage; for example, 50 gives 0.5.
				m_MediaElement_SoundPlayer.Volume = Math.Clamp(iVolume / 100d, 0d, 100d);
				m_MediaElement_SoundPlayer.Play();
			}
			catch
			{
				// NOP
			}
		}

		private void OnCommand_LoginAgent()
		{
			ChLoginAgentPane.Show(this);
		}

		private void OnCommand_PrivateKeys()
		{
			ChPrivateKeyManagerPane.Show(this);
		}

		private void OnCommand_KnownHosts()
		{
			ChSSHKnownHostManagerPane.Show(this);
		}

		private ImageSource ToolWindow_GetIcon()
		{
			if (m_IMG_ToolWinIcon == null)
			{
				// Loaded from the application resource stream once, frozen and cached for every
				// tool window.
				BitmapImage IMG_RESX_AppIcon = new BitmapImage();
				IMG_RESX_AppIcon.BeginInit();
				IMG_RESX_AppIcon.CacheOption = BitmapCacheOption.None;
				IMG_RESX_AppIcon.StreamSource = Application.GetResourceStream(new Uri("Assets/TSKI-icon-twin.png", UriKind.Relative)).Stream;
				IMG_RESX_AppIcon.EndInit();
				IMG_RESX_AppIcon.Freeze();

				m_IMG_ToolWinIcon = IMG_RESX_AppIcon;
			}

			return m_IMG_ToolWinIcon;
		}

		private void RootDocking_ToolWindowCreated(object sender, ElementCreatedEventArgs e)
		{
			if (e.CreatedElement is ToolWindow toolWindow)
			{
				// Tool windows get the same shortcut bindings and direct pane keys as the main
				// window.
				SetKeyboardShortcutCommands(toolWindow.CommandBindings);
				toolWindow.PreviewKeyDown += ToolWindow_PreviewKeyDown;

				toolWindow.Activated += ToolWindow_Activated;
				toolWindow.Deactivated += ToolWindow_Deactivated;
				toolWindow.Loaded += ToolWindow_Loaded;

				// Owner is cleared here, and again on the host Window in ToolWindow_Loaded.
				toolWindow.Owner = null;

				BackgroundImage_SetBackdropMaterial(toolWindow);

				// NOTE: ツールウィンドウ化された元ペーンを、ロード後にアクティブにする
				RadPane paneActivate = (e.SourceElement as RadPane) ?? (e.SourceElement as RadPaneGroup)?.EnumeratePanes().Where(p => p.IsHidden == false).FirstOrDefault();
				if (paneActivate != null)
				{
					toolWindow.OneTimeEvent_Loaded(() => paneActivate.IsActive = true);
				}
			}
		}

		private void ToolWindow_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// NOTE: ツールウィンドウ上のペーン切り替え
			if (TryDirectPaneSelection(e, (ToolWindow)sender))
			{
				e.Handled = true;
			}
		}

		private void ToolWindow_Activated(object sender, EventArgs e)
		{
			if (!(sender is ToolWindow toolWindow))
			{
				return;
			}

			// NOTE: アクティブペーンが別のツールウィンドウにある場合は何もしない
			if ((RootDocking.ActivePane == null ? null : DockingLogicalTreeHelper.GetParentToolWindow(RootDocking.ActivePane)) is ToolWindow toolActivePane && toolActivePane != toolWindow)
			{
				return;
			}

			// NOTE: ペーンの切り離し－再配置のとき
			if (RootDocking.IsLayoutChanging)
			{
				if (RootDocking.ActivePane is RadPane radPane && radPane.Content is Control ctrlContent)
				{
					ctrlContent.Focus();
				}
				return;
			}

			// NOTE: ツールウィンドウをアクティブ化した時に、ツールウィンドウに所属しているペーンをフォーカスする
			if (toolWindow.Content != null)
			{
				// The pane bound to this tool window's title is preferred when nothing is active,
				// when it is the active pane, or when it is visible, selected and inactive.
				// Otherwise the title binding is rebuilt.
				if (BindingOperations.GetBinding(toolWindow, HeaderedContentControl.HeaderProperty)?.Source is RadPane paneSource)
				{
					if (RootDocking.ActivePane == null || paneSource == RootDocking.ActivePane || (paneSource.IsHidden == false && paneSource.IsSelected && !paneSource.IsActive))
					{
						if (paneSource.IsActive)
						{
							DOCK_FocusPaneContent(paneSource);
						}
						else
						{
							paneSource.IsActive = true;
						}

						return;
					}
				}

				// NOTE: タイトルバーに表示するタイトルを置き換える
				ToolWindow_UpdateTitleBinding(toolWindow);
			}
		}

		private void ToolWindow_Deactivated(object sender, EventArgs e)
		{
			if (RootDocking.IsLayoutChanging == false && sender is ToolWindow toolWindow)
			{
				if (toolWindow.Content != null)
				{
					// Deactivating a tool window outside a layout change deactivates the pane
					// bound to its title.
					if (BindingOperations.GetBinding(toolWindow, HeaderedContentControl.HeaderProperty)?.Source is RadPane paneSource)
					{
						paneSource.IsActive = false;
					}
				}
			}
		}

		private void ToolWindow_Loaded(object sender, RoutedEventArgs e)
		{
			ToolWindow toolWindow = (ToolWindow)sender;

			// NOTE: ツールウィンドウがメインウィンドウに所有されないようにする
			if (toolWindow.ParentOfType<Window>() is Window window)
			{
				// The host Window is detached from its owner and shown in the taskbar with its own
				// icon.
				window.Owner = null;

				// NOTE: タスクバーに表示するウィンドウのアイコンを設定する
				window.ShowInTaskbar = true;
				window.Icon = ToolWindow_GetIcon();
			}

			// Padding, background and title are set once the window has loaded.
			ToolWindow_UpdatePaneUI(toolWindow);
		}

		private void ToolWindow_UpdateTitleBinding(ToolWindow toolWindow)
		{
			RadPane CurrentPane = RootDocking.ActivePane;
			// An inactive tool window keeps its title while the bound pane still lives in it.
			if (toolWindow.IsActiveWindow == false)
			{
				RadPane HeaderedContentControlBoundPane = (BindingOperations.GetBinding(toolWindow, HeaderedContentControl.HeaderProperty)?.Source as RadPane);
				if (HeaderedContentControlBoundPane != null && HeaderedContentControlBoundPane.FindParent<ToolWindow>() == toolWindow)       // #REMEMBER_BEFORE_LOAD
				{
					// NOTE: 非アクティブなツールウィンドウでは、現在のタイトルバー表示を維持する
					return;
				}
			}

			// NOTE: ツールウィンドウのヘッダをペーンのアクティブ状態を判定して更新する
			if (toolWindow.Content is RadSplitContainer splitContainer)
			{
				// The title follows the active pane when it is in this tool window. Otherwise the
				// first visible active pane is used, and failing that the first visible selected
				// one.
				bool bCurPaneInTW = (CurrentPane != null && DockingLogicalTreeHelper.GetParentToolWindow(CurrentPane) == toolWindow);
				if (!bCurPaneInTW)
				{
					RadPane radTabPane = null;
					CurrentPane = null;
					foreach (var radPane in splitContainer.EnumeratePanes())
					{
						if (radPane.IsHidden == false)
						{
							if (radPane.IsSelected && radTabPane == null)
							{
								radTabPane = radPane;
							}

							if (radPane.IsActive && CurrentPane == null)
							{
								// NOTE: アクティブ状態のペインを現在のペインとする
								CurrentPane = radPane;
								break;
							}
						}
					}
					if (CurrentPane == null)
					{
						// NOTE: アクティブペインがなければタブ選択状態のペインを使用する
						CurrentPane = radTabPane;
					}
				}

				if (CurrentPane != null)
				{
					// NOTE: ツールウィンドウのタイトルバー表示を差し替える
					BindingOperations.SetBinding(toolWindow, HeaderedContentControl.HeaderProperty, new Binding("Title")
					{
						Mode = BindingMode.OneWay,
						Source = CurrentPane,
						Converter = m_CVTR_StringToWindowTitleConverter,
					});
					// Binding the title does not move activation unless this tool window is the
					// active one.
					if (toolWindow.IsActiveWindow)
					{
						CurrentPane.IsActive = true;
					}
				}
			}
		}

		/// <summary>
		/// Counts visible panes, stopping past one, and groups containing them, stopping past one.
		/// Returns whether at most one pane is visible, with bHasSingleGroup and the first such
		/// group as out values. Example: G1 [A visible, B hidden] and G2 [C visible] give two panes
		/// and two groups, so both results are false and G1 is returned.
		/// </summary>
		private bool ToolWindow_HasSinglePane(ToolWindow toolWindow, out bool bHasSingleGroup, out RadPaneGroup paneFirstGroup)
		{
			bool bContainsVisablePanes;
			int iTotalPaneCount = 0;
			int iGroupCount = 0;
			paneFirstGroup = null;

			if (toolWindow.Content is RadSplitContainer splitContainer)
			{
				foreach (var radGroup in splitContainer.EnumeratePaneGroups())
				{
					bContainsVisablePanes = false;
					foreach (var radPane in radGroup.EnumeratePanes())
					{
						if (radPane.IsHidden == false)
						{
							bContainsVisablePanes = true;
							if (++iTotalPaneCount > 1)
							{
								break;
							}
						}
					}

					if (bContainsVisablePanes)
					{
						if (paneFirstGroup == null)
						{
							paneFirstGroup = radGroup;
						}
						if (++iGroupCount > 1)
						{
							break;
						}
					}
				}
			}
			else if (toolWindow.Content is RadPaneGroup paneGroup)
			{
				bContainsVisablePanes = false;
				foreach (var radPane in paneGroup.EnumeratePanes())
				{
					if (radPane.IsHidden == false)
					{
						bContainsVisablePanes = true;
						if (++iTotalPaneCount > 1)
						{
							break;
						}
					}
				}

				if (bContainsVisablePanes)
				{
					paneFirstGroup = paneGroup;
					iGroupCount++;
				}
			}

			bHasSingleGroup = (iGroupCount <= 1);
			return (iTotalPaneCount <= 1);
		}

		private bool ToolWindow_HasSinglePane(ToolWindow toolWindow)
		{
			// Convenience form that discards the group results.
			return ToolWindow_HasSinglePane(toolWindow, out _, out _);
		}

		private void ToolWindow_UpdatePaneUI(ToolWindow toolWindow)
		{
			bool bHasSinglePane;
			bHasSinglePane = ToolWindow_HasSinglePane(toolWindow, out bool bHasSingleGroup, out RadPaneGroup paneFirstGroup);

			// Padding and background are updated immediately; the title rebinding goes through
			// DispatchToUI.
			ToolWindow_UpdatePadding(toolWindow, bHasSinglePane, bHasSingleGroup, paneFirstGroup);
			ToolWindow_SetBackground(toolWindow, bHasSinglePane);

			// NOTE: ツールウィンドウのタイトルを置き換える
			this.DispatchToUI(() => ToolWindow_UpdateTitleBinding(toolWindow));
		}

		private void ToolWindow_UpdatePadding(ToolWindow toolWindow)
		{
			ToolWindow_UpdatePadding(toolWindow, ToolWindow_HasSinglePane(toolWindow, out bool bHasSingleGroup, out RadPaneGroup paneFirstGroup), bHasSingleGroup, paneFirstGroup);
		}

		private void ToolWindow_UpdatePadding(ToolWindow toolWindow, bool bHasSinglePane, bool bHasSingleGroup, RadPaneGroup paneFirstGroup)
		{
			// A single pane or a single group gets no padding; several groups get the default
			// padding. Padding is only written when it actually differs.
			if (bHasSinglePane)
			{
				// NOTE: ドラッグ可能な線を描画しない TAG: #_NO_BORDER_IF_SINGLE_PANE
				if (!toolWindow.Padding.IsUniformThickness(0))
				{
					toolWindow.Padding = new Thickness();
				}
			}
			else
			{
				// NOTE: グループが1個の場合はボーダーなし
				if (bHasSingleGroup)
				{
					if (!toolWindow.Padding.IsUniformThickness(0))
					{
						toolWindow.Padding = new Thickness();
					}
				}
				else
				{
					if (!toolWindow.Padding.IsUniformThickness(_CONST_dDefaultRootDockingPadding))
					{
						toolWindow.Padding = new Thickness(_CONST_dDefaultRootDockingPadding);
					}
				}
			}
		}

		private void ToolWindow_SetBackground(ToolWindow toolWindow, bool bTransparentBackground)
		{
			// A single-pane tool window turns near-transparent unless AlwaysOpaque is set;
			// otherwise it gets the current or a newly loaded brush.
			if (bTransparentBackground && !App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque)
			{
				toolWindow.Background = App.SharedResources.NearTransparentBrush;
			}
			else
			{
				ToolWindow_SetBackgroundAfloat(toolWindow);
			}
		}

		private void ToolWindow_SetBackground(ToolWindow toolWindow)
		{
			ToolWindow_SetBackground(toolWindow, ToolWindow_HasSinglePane(toolWindow));
		}

		private ImageBrush ToolWindow_FindBackgroundImageBrush()
		{
			// Returns the first image found on any tool window, including one still fading in, or
			// null.
			foreach (var spltDoc in RootDocking.SplitContainers)
			{
				if (spltDoc.IsInToolWindow && DockingLogicalTreeHelper.GetParentToolWindow(spltDoc) is ToolWindow twin)
				{
					if (ToolWindow_GetBackgroundBrush(twin) is ImageBrush imgBrushBg)
					{
						return imgBrushBg;
					}
				}
			}

			return null;
		}

		private Brush ToolWindow_GetBackgroundBrush(ToolWindow toolWindow)
		{
			// An image still fading in counts as the tool window's current background.
			if ((toolWindow.FindChildByName("BackgroundVisualGrid") as Grid) is Grid BgVisualGrid && BgVisualGrid.Children.Count > 0)
			{
				// NOTE: アニメーション中は、現在の画像を取得できないか確認する
				if (BgVisualGrid.Children[0] is Border bgStaging && bgStaging.Name == _CONST_strTransientBgImgBrushBorder)
				{
					if (bgStaging.Background is ImageBrush bgImage)
					{
						return bgImage;
					}
				}
			}

			return toolWindow.Background;
		}

		private async void ToolWindow_SetBackgroundAfloat(ToolWindow toolWindow)
		{
			// NOTE: まず、現在の背景画像を取得できないか確認する
			Brush NewBrush = BackgroundImage_GetCurrentBrush();
			if (NewBrush == null)
			{
				// NOTE: 取得できない場合は非同期に取得する
				NewBrush = await BackgroundImage_GetBrushAsync();
			}

			ToolWindow_SetBackground(toolWindow, NewBrush);
		}

		private void ToolWindow_SetBackground(ToolWindow toolWindow, Brush NewBrush)
		{
			// Single-pane check repeated, since the pane count may have changed while a brush was
			// loading.
			if (ToolWindow_HasSinglePane(toolWindow) && App.GlobalSettings.GENERAL.BACKGROUND.AlwaysOpaque == false)
			{
				toolWindow.Background = App.SharedResources.NearTransparentBrush;
				return;
			}

			if (NewBrush is ImageBrush ImageBrushNewBg && toolWindow.FindChildByName("BackgroundVisualGrid") is Grid BgRootGrid)
			{
				// The same image already fading in is not restarted. This matters because
				// ToolWindow_SyncBackground can reach one tool window through several split
				// containers.
				if (BgRootGrid.Children[0] is Border BORDER_NewBg && BORDER_NewBg.Name == _CONST_strTransientBgImgBrushBorder && BORDER_NewBg.Background == NewBrush)
				{
					// NOTE: 遷移先の背景画像が変わらない場合は差し替えない
					return;
				}

				BackgroundImage_DoApply(toolWindow, BgRootGrid, ImageBrushNewBg);
				return;
			}

			// Non-image brushes, or a tool window without BackgroundVisualGrid, are assigned
			// directly.
			toolWindow.Background = NewBrush;
		}

		private void ToolWindow_SyncBackground(Brush NewBrush)
		{
			// Each split container inside a tool window passes that tool window on. Containers on
			// the main window are skipped.
			foreach (var spltDoc in RootDocking.SplitContainers)
			{
				ToolWindow twin = DockingLogicalTreeHelper.GetParentToolWindow(spltDoc);
				if (twin != null)
				{
					ToolWindow_SetBackground(twin, NewBrush);
				}
			}
		}

		private void OnCommand_Watchbird()
		{
			RadPane radPane = DOCK_GetPane<WatchbirdPane>();
			if (radPane == null)
			{
				radPane = DOCK_CreatePane<WatchbirdPane>();
				if (m_CTRL_WatchbirdPane == null)
				{
					return;
				}

				// New watchbird panes start floating and dockable at 480 by 540.
				DOCK_AddNewPane(radPane, DockState.FloatingDockable, 480, 540);
			}

			DOCK_TogglePaneActivation(radPane);
		}
	}
}
