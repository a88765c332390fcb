/*
 * Mirrors output from a chosen terminal pane into a text editor, colours keyword matches and, for
 * matching rules with a bookmark type, bookmarks the line and can play a sound. Settings are
 * loaded on a worker thread into one shared keyword highlighting definition, which is detached
 * from the editor while it is rebuilt. Toolbar buttons are created once the toolbar has loaded,
 * and all of them go through a single relay command whose parameter picks the action. Connecting
 * registers FeedOutputLine as the terminal pane's output callback, and disconnecting, closing the
 * pane or saving the layout removes it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ValvoVia;
using ValvoVia.Sockets;
using ValvoVia.Util;
using Telerik.Windows.Controls;
using Drabedex.Controls;

namespace Drabedex.DockPanes
{
	/// <summary>
	/// Interaction logic for WatchbirdPane.xaml
	/// </summary>

	public partial class WatchbirdPane : UserControl, IIChPaneContent
	{
		public const string PaneIcon = "\ue890";    // Telerik:Eye

		/// <summary>
		/// Prefers the pane explicitly selected for capture and falls back to whichever terminal
		/// pane is currently active.
		/// </summary>
		public TerminalPane SourceSessionPane => m_ActiveTerminalPaneMonitor.SelectedPane ?? m_ActiveTerminalPaneMonitor.ActivePane;

		private IChRelayCommand m_RelayCommand;

		/// <summary>
		/// Read from settings by DoApplySettings on a worker thread and passed to the editor by
		/// CheckMaxLineCount.
		/// </summary>
		private int m_iMaxLineCount;
		private readonly Uri m_URI_DefaultWatchbirdSound = new Uri("shared/watchbird-default.wav", UriKind.Relative);
		/// <summary>
		/// Ends with a path separator, so PlayBookmarkSound can append a file name directly.
		/// </summary>
		private readonly string _CONST_strSoundFolderPath = SharedUtil.EnsureLastPathSeparatorChar(App.HomeFolderManager.DIRPATH_BeepSounds);

		/// <summary>
		/// Shared by DoApplySettings, which rebuilds its rules, by the editor as
		/// SyntaxHighlighting, and by FeedOutputLine, which reads the rules for bookmarks and
		/// sounds.
		/// </summary>
		private ValvoVia.Controls.Extensions.IChKeywordHighlightingDefinition m_KeywordHighlightingDefinition;
		private IChActiveTerminalPaneMonitor m_ActiveTerminalPaneMonitor;
		private IChSideSettingsPanelManager m_SideSettingsPanelManager;
		private MediaElement m_MediaElement_SoundPlayer = null;
		/// <summary>
		/// Mirrors the Mute toggle's checked state and is read on every matching output line.
		/// </summary>
		private bool m_bIsSoundMuted = false;

		// ======================================================

		public WatchbirdPane()
		{
			InitializeComponent();

			MainTextEditor.ShowLineNumbers = true;

			// One command serves every toolbar button, and CanExecute always returns true.
			m_RelayCommand = new IChRelayCommand(OnMenu_Executed, OnMenu_CanExecute);

			// To store pre-defined settings
			//
			m_KeywordHighlightingDefinition = new ValvoVia.Controls.Extensions.IChKeywordHighlightingDefinition();

			// NOTE:
			// InitToolbar is done after the toolbar are fully loaded
			// Because where spacers are located depends on the toolbar layout

			m_ActiveTerminalPaneMonitor = new IChActiveTerminalPaneMonitor(App.TerminalPanes);

			MainToolBar.Loaded += MainToolBar_Loaded;
			Focusable = true;

			ChDockPaneExtraProperties.SetAutoUpdateIconText(this);

			// Starts an asynchronous settings load, so the constructor returns before fonts and
			// rules are applied.
			ApplySettingsAfloat();

			// ----

			AppUIHelper.EnsureDockPaneFocusOnLoaded(this);
		}
		
		// ======================================================

		public void OnClosePane()
		{
			SelectSourceTerminalPane(false);
			m_SideSettingsPanelManager?.SaveSettingsIfChanged();
		}

		public void OnLayoutSaving(Dictionary<string, string> WritePropertiesTo)
		{
			// Saving the layout reuses the close logic, which also stops capture and persists
			// changed settings.
			OnClosePane();
		}

		public void OnLayoutLoaded(Dictionary<string, string> ReadPropertiesFrom)
		{
		}

		// ======================================================

		private void ShowProgressRing(bool bShow)
		{
			// The editor is read-only while the ring is shown, so it cannot be edited during a
			// settings reload.
			MainTextEditor.IsReadOnly = bShow;
			UIHelper.ShowProgressRing(LayoutRootGrid, bShow, MainTextEditor);
		}

		private void ShowMsgBoxAfloat_ERROR(Exception exError, string strTitle = null)
		{
			ValvoVia.Controls.ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, exError, string.IsNullOrEmpty(strTitle) ? "Error" : strTitle, null);
		}

		// ======================================================

		protected override void OnPreviewLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			if (AppUIHelper.HandleLostKeyboardFocusEvent(this, e))
			{
				return;
			}

			base.OnPreviewLostKeyboardFocus(e);
		}

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			// Focus is forwarded to the editor, and the base handler is not called.
			MainTextEditor.Focus();
		}
		
		// ======================================================

		private void MainToolBar_Loaded(object sender, RoutedEventArgs e)
		{
			// Unsubscribing first means the toolbar is built only once, even if Loaded fires
			// again.
			MainToolBar.Loaded -= MainToolBar_Loaded;
			InitToolBar();
		}

		// ======================================================

		private void InitToolBar()
		{
			CaptureStartToggleButton.Command = m_RelayCommand;
			CaptureStartToggleButton.CommandParameter = EnumCommonCommand.Connect;
			CaptureStartToggleButton.DataContext = m_ActiveTerminalPaneMonitor;

			AppUIHelper.AddGlyphItems<RadButton>(MainToolBar,
				[
					new IChCommandDescription("\ue74e", "Save", m_RelayCommand, EnumCommonCommand.Save),
					new IChCommandDescription("\ue74d", "Clear", m_RelayCommand, EnumCommonCommand.Discard),
					null,    // NOTE: Null gives right alignment from here

				]);

			// Mute and Settings are toggle buttons because OnMenu_Executed and ShowSettingsPanel
			// later read their IsChecked state.
			AppUIHelper.AddGlyphItems<RadToggleButton>(MainToolBar,
				[
					new IChCommandDescription("\ue74f", "Mute", m_RelayCommand, EnumCommonCommand.Mute),
					new IChCommandDescription("\ue713", "Settings", m_RelayCommand, EnumCommonCommand.Settings, true),

				]);
		}

		// ======================================================

		private bool OnMenu_CanExecute(object parameter)
		{
			return true;
		}

		private void OnMenu_Executed(object parameter)
		{
			// Focus returns to the editor before any command runs, even when the parameter is not
			// a command.
			MainTextEditor.Focus();

			if (parameter is not EnumCommonCommand nCmd)
			{
				return;
			}

			switch (nCmd)
			{
				case EnumCommonCommand.Connect:
					// Null makes SelectSourceTerminalPane adopt the toggle's current checked state
					// rather than compare against it.
					SelectSourceTerminalPane(null);
					break;

				case EnumCommonCommand.Save:
					SaveToFile();
					break;

				case EnumCommonCommand.Discard:
					MainTextEditor.Clear();
					break;

				case EnumCommonCommand.Mute:
					// The flag is copied from the toggle instead of being inverted, so the two
					// cannot drift apart.
					if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Mute) is RadToggleButton MuteToggleButton)
					{
						m_bIsSoundMuted = MuteToggleButton.IsChecked ?? false;
					}
					break;

				case EnumCommonCommand.Settings:
					UIHelper.DispatchToUI(this, ShowSettingsPanel);
					break;
			}
		}

		private void SelectSourceTerminalPane(bool? bSelect)
		{
			// An explicit true or false is ignored when it matches the toggle's state, while null
			// always applies the toggle's state. For example, OnClosePane passing false with the
			// button already unchecked does nothing.
			if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Connect) is not RadToggleButton ConnectToggleButton)
			{
				return;
			}

			// Same as the current state ?
			//
			if (bSelect == null)
			{
				bSelect = ConnectToggleButton.IsChecked ?? false;
			}
			else if (bSelect == (ConnectToggleButton.IsChecked ?? false))
			{
				return;
			}

			ConnectToggleButton.IsChecked = bSelect;

			if (bSelect == true)
			{
				// A callback is attached only when the monitor manages to select a pane.
				if (!m_ActiveTerminalPaneMonitor.SelectActiveTerminalPane())
				{
					return;
				}

				if (m_ActiveTerminalPaneMonitor.SelectedPane is not { } TargetPane)
				{
					return;
				}

				TargetPane.SetFeedOutputLineCallback(FeedOutputLine);
			}
			else
			{
				// The callback is cleared while SelectedPane still refers to the pane, and only
				// then is the pane unselected.
				m_ActiveTerminalPaneMonitor.SelectedPane?.SetFeedOutputLineCallback(null);
				m_ActiveTerminalPaneMonitor.UnselectActiveTerminalPane();
			}
		}

		// ======================================================

		private void ShowSettingsPanel()
		{
			if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Settings) is not RadToggleButton SettingsToggleButton) return;

			// Created on first use, with its events wired once; later clicks reuse the same
			// manager and panel.
			if (m_SideSettingsPanelManager == null)
			{
				m_SideSettingsPanelManager = new IChSideSettingsPanelManager(LayoutRootGrid, typeof(WatchbirdSettingsPanel), 380, 100);
				m_SideSettingsPanelManager.PanelClosed += SideSettingsPanelManager_PanelClosed;

				if (m_SideSettingsPanelManager.SidePanel is WatchbirdSettingsPanel SettingsPanel)
				{
					SettingsPanel.ApplySettingsRequested += WatchbirdSettingsPanel_ApplySettingsRequested;
				}
			}

			// The panel is shown or hidden to match the toggle.
			m_SideSettingsPanelManager.Show(SettingsToggleButton.IsChecked ?? false);
		}

		private void SideSettingsPanelManager_PanelClosed(object sender, EventArgs e)
		{
			if (AppUIHelper.GetItemByCommandParameter(MainToolBar, EnumCommonCommand.Settings) is RadToggleButton SettingsToggleButton)
			{
				// Keeps the toggle in step when the panel closes by some other means.
				SettingsToggleButton.IsChecked = false;
			}
			MainTextEditor.Focus();
		}

		private void WatchbirdSettingsPanel_ApplySettingsRequested(object sender, EventArgs e)
		{
			ApplySettingsAfloat();
		}

		// ======================================================

		private void DoApplySettings()
		{
			// Runs on a worker thread through Task.Run and reloads every setting from the home
			// folder each time.
			WatchbirdSettingsPanel.IChWatchbirdSettings WatchbirdSettings = new();
			WatchbirdSettings.Load(App.HomeFolderManager);

			// Keep the stat values
			//
			m_iMaxLineCount = WatchbirdSettings.MaxLineCount;

			// The font is set through the UI dispatcher because the editor belongs to the UI
			// thread.
			UIHelper.DispatchToUI(this, () => SetFont(WatchbirdSettings.FontName, WatchbirdSettings.FontSize));

			var keywordRules = new List<IChKeywordHighlightingRule>();

			foreach (var kg in WatchbirdSettings.KeywordGroups)
			{
				if (string.IsNullOrEmpty(kg.Keywords))
				{
					continue;
				}

				// Keywords are comma-separated, and Split does not trim, so "error, fail" yields
				// "error" and " fail" with its leading space.
				Regex? rx = ValvoVia.Controls.Extensions.IChKeywordHighlightingDefinition.CreateRegex(
					kg.Keywords.Split(','),
					kg.MatchWholeWord);

				if (rx == null)
				{
					continue;
				}

				var rule = new IChKeywordHighlightingRule()
				{
					Regex = rx,

					Color = new()
					{
						Foreground = new ICSharpCode.AvalonEdit.Highlighting.SimpleHighlightingBrush(kg.TextColor),
						Background = new ICSharpCode.AvalonEdit.Highlighting.SimpleHighlightingBrush(kg.BackgroundColor),
					},

					SoundFileName = kg.SoundFileName,
					BookmarkType = kg.BookmarkType,
				};

				keywordRules.Add(rule);
			}

			// Rules are built off the UI thread and then swapped in on it. Clearing first keeps
			// repeated applies from stacking duplicate rules.
			Dispatcher.Invoke(() =>
			{
				m_KeywordHighlightingDefinition.ClearKeywordRules();

				foreach (var rule in keywordRules)
				{
					m_KeywordHighlightingDefinition.AddKeywordRule(rule);
				}
			});
		}

		private void SetFont(string strFontName, double dFontSize)
		{
			MainTextEditor.FontFamily = new FontFamily(strFontName);
			// The configured size is treated as points and converted to pixels.
			MainTextEditor.FontSize = UIHelper.GetFontPointSizeInPixels(dFontSize);
		}

		private void CheckMaxLineCount()
		{
			MainTextEditor.EnsureLineCount(m_iMaxLineCount);
		}

		// ======================================================

		private async void ApplySettingsAfloat()
		{
			ShowProgressRing(true);
			// The definition is detached during the reload and reattached afterwards, including
			// after an error, so the editor picks up the rebuilt rules.
			MainTextEditor.SyntaxHighlighting = null;

			try
			{
				await Task.Run(DoApplySettings);
			}
			catch (Exception ex)
			{
				// Errors are shown inline, and execution continues so that highlighting and the
				// progress ring are restored.
				ShowMsgBoxAfloat_ERROR(ex);
			}

			MainTextEditor.SyntaxHighlighting = m_KeywordHighlightingDefinition;
			ShowProgressRing(false);
		}

		// ======================================================

		public void FeedOutputLine(string strText, bool bHasLineEnd)
		{
			// strText may be only part of a line. The last line's full text is read back, so
			// feeding "foo" and then "bar" with a line end matches the rules against "foobar" on
			// the second call.
			var strLineText = string.Empty;
			int iLineNumber = -1;

			if (!string.IsNullOrEmpty(strText))
			{
				MainTextEditor.AppendText(strText);

				// LineCount is 1-based while Lines is indexed from 0, hence the minus one.
				iLineNumber = MainTextEditor.LineCount;
				strLineText = MainTextEditor.GetText(MainTextEditor.Lines[iLineNumber - 1]);
			}

			if (bHasLineEnd)
			{
				MainTextEditor.AppendText("\n");
			}

			// Moving the caret to the end keeps the newest output in view.
			MainTextEditor.CaretOffset = MainTextEditor.TextLength;
			MainTextEditor.BringCaretToView();

			if (!string.IsNullOrEmpty(strLineText))
			{
				foreach (var rule in m_KeywordHighlightingDefinition.MainRuleSet.Rules)
				{
					var chRule = (IChKeywordHighlightingRule)rule;

					// Only rules with a bookmark type are checked here, while colour-only rules
					// act solely through highlighting.
					if (chRule.BookmarkType == null || !chRule.Regex.IsMatch(strLineText))
					{
						continue;
					}

					// A sound plays only when the bookmark call returns true, sound is not muted
					// and a file name is set. An empty name selects the default sound.
					if (MainTextEditor.SetBookmarkByLineNumber((ValvoVia.Controls.Extensions.IChBookmarkManager.EnumBookmarkType)chRule.BookmarkType, iLineNumber)
						&& !m_bIsSoundMuted
						&& chRule.SoundFileName != null)
					{
						PlayBookmarkSound(chRule.SoundFileName);
					}
				}
			}

			if (!bHasLineEnd && iLineNumber < 0)
			{
				CheckMaxLineCount();
			}
		}

		/// <summary>
		/// FeedOutputLine casts every rule in MainRuleSet to this type, so the definition must only
		/// ever hold these rules.
		/// </summary>
		private sealed class IChKeywordHighlightingRule : ICSharpCode.AvalonEdit.Highlighting.HighlightingRule
		{
			public string? SoundFileName { get; set; }
			public ValvoVia.Controls.Extensions.IChBookmarkManager.EnumBookmarkType? BookmarkType { get; set; }
		}

		// ======================================================

		private void PlayBookmarkSound(string? strSoundFileName)
		{
			if (m_MediaElement_SoundPlayer == null)
			{
				// Created on first use as a hidden 1x1 element with manual playback control.
				m_MediaElement_SoundPlayer = new()
				{
					Width = 1,
					Height = 1,
					Visibility = Visibility.Collapsed,
					LoadedBehavior = MediaState.Manual,
					UnloadedBehavior = MediaState.Manual,
					Volume = 1,
				};

				// Inserted at index 0 of the root grid, so it sits beneath the other children.
				LayoutRootGrid.Children.Insert(0, m_MediaElement_SoundPlayer);

				// "Forcefully update the layout instead of waiting for aynhronous layouting":
				LayoutRootGrid.UpdateLayout();
			}

			// Stopping first makes a new match restart playback and cut off any sound still
			// playing.
			m_MediaElement_SoundPlayer.Stop();
			// For example, "alert" becomes the sound folder path followed by "alert.wav", while an
			// empty name uses the relative default sound URI.
			m_MediaElement_SoundPlayer.Source = string.IsNullOrEmpty(strSoundFileName)
				? m_URI_DefaultWatchbirdSound
				: new Uri(_CONST_strSoundFolderPath + strSoundFileName + ".wav", UriKind.Absolute);
			m_MediaElement_SoundPlayer.Play();
		}

		// ======================================================

		private void SaveToFile()
		{
			SaveFileDialog dlg = new()
			{
				DefaultExt = ".txt",
				DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
				Filter = "Plain text file|*.txt",
				OverwritePrompt = true,
			};

			if (dlg.ShowDialog() == true)
			{
				// The editor text is written only when the dialog is confirmed, and the dialog
				// asks before overwriting an existing file.
				MainTextEditor.Save(dlg.FileName);
			}
		}
	}
}
