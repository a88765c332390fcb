/*
 * Edits one keyboard-mapping file in a modal window. A property grid shows four key groups:
 * function, cursor, edit and number pad. Each row's editor is bound to one key item held in a
 * private data source. LoadKeyMapAfloat sets the file name, reads the file on a worker thread
 * through callbacks that fill the key items and the keypad option, and then gives the data source
 * to the grid. Edits mark the data source modified, closing with unsaved edits asks for
 * confirmation, and the Ok button writes the file back through export callbacks. Binding paths
 * shaped "Prefix.Name" link grid rows, editor templates and dictionaries together.
 */
using ValvoVia;
using ValvoVia.Controls;
using static ValvoVia.Controls.ChCommitButtonsBar;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Animation;
using Telerik.Windows.Controls.Data.PropertyGrid;
using Drabedex.AppTextAssets;

namespace Drabedex
{
	public partial class KeyMapWindow : RadWindow, IIChCommitButtonsHandler
	{
		/// <summary>
		/// Opened in a browser when the user clicks the notes field, through
		/// OnMouseUp_OpenHexEscUrl.
		/// </summary>
		private const string _CONST_strHexEscInfoUrl = "https://help.example/howto/command-macro/#esc";

		/// <summary>
		/// Text added once to the notes field of the function keys group by
		/// MainPropGrid_FieldLoaded.
		/// </summary>
		private const string _CONST_strHexEscInfoNotes = "You can use '\\x{HEX}' escape sequence to enter a control character. For additional information about supported escape sequences, please click here, and visit https://help.example/howto/command-macro/#esc.";

		/// <summary>
		/// Single instance shared by the grid rows, the template selector and the load and save
		/// callbacks. Its own IsModified tracks unsaved edits and is separate from the window's
		/// public IsModified.
		/// </summary>
		private IChDataSource m_DataSource = new();

		/// <summary>
		/// Used only to bind each number pad row's visibility to EmulateTerminalKeypad, so those
		/// rows show while the flag is true.
		/// </summary>
		private IValueConverter m_CVTR_BooleanToVisibility = new Telerik.Windows.Controls.BooleanToVisibilityConverter();

		/// <summary>
		/// Binding paths are a prefix plus "MapLabels", "Notes" or a Key enum name, e.g.
		/// "CursorKeys.Home". No prefix starts with another prefix, so the order of the StartsWith
		/// checks below does not change which one matches.
		/// </summary>
		private const string _CONST_strBindingPathPrefix_FunctionKeys = "FunctionKeys.";

		private const string _CONST_strBindingPathPrefix_CursorKeys = "CursorKeys.";

		private const string _CONST_strBindingPathPrefix_EditKeys = "EditKeys.";

		private const string _CONST_strBindingPathPrefix_NumberPadKeys = "NumberPadKeys.";

		private const string _CONST_strBindingName_Notes = "Notes";

		private const string _CONST_strPropertyGroupName_FunctionKeys = "Function Keys";

		private const string _CONST_strPropertyGroupName_CursorKeys = "Cursor Keys";

		private const string _CONST_strPropertyGroupName_EditKeys = "Edit Keys";

		/// <summary>
		/// Used for two calls in InitPropertyGrid, so the keypad option and the keypad keys share
		/// one group.
		/// </summary>
		private const string _CONST_strPropertyGroupName_NumberPadKeys = "Number Keypad";

		/// <summary>
		/// Becomes true only when Ok saves a modified map. It stays false for Cancel, for a
		/// confirmed discard and for Ok with no edits.
		/// </summary>
		public bool IsModified { get; private set; }

		public KeyMapWindow()
		{
			InitializeComponent();

			// The file name is still empty here, so the title is set again by LoadKeyMapAfloat
			// once a name is known.
			UpdateWindowTitle();
			InitPropertyGrid();

			IsModified = false;

			HideMinimizeButton = true;
		}

		private void ShowProgressRing(bool bShow)
		{
			UIHelper.ShowProgressRing(LayoutRootGrid, bShow);
		}

		public static string FormatWindowTitle(string strTitle)
		{
			return UIDisplayText.FormatWindowTitle(strTitle, "Keyboard Mapping");
		}

		private string GetWindowTitle()
		{
			return FormatWindowTitle(m_DataSource.FileName);
		}

		private void UpdateWindowTitle()
		{
			Header = GetWindowTitle();
		}

		private void ShowMsgBoxAfloat_ERROR(Exception exError)
		{
			_ = ChInlineMsgBox.ShowAfloat_ERROR(LayoutRootGrid, exError);
		}

		/// <summary>
		/// Runs through the dispatcher after a failed load. An XmlException gets a fixed message
		/// about the file content, and any other error uses the system message text. After the user
		/// dismisses the box, the window closes with a false DialogResult.
		/// </summary>
		private async void ShowErrorAndClose(Exception exError)
		{
			string strMsgText = (exError is XmlException)
				? "Selected item includes unsupported options or its source file is corrupted."
				: Win32Helper.GetErrorMessage(exError);
			_ = await ChInlineMsgBox.ShowAsync(
					LayoutRootGrid,
					strMsgText,
					string.Empty,
					MessageBoxImage.Hand,
					MessageBoxButton.OK);
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Returning false cancels this close while the confirmation shows. If the user confirms,
		/// the flag is cleared before Close is called again, so that second call reaches
		/// base.OnClosing.
		/// </summary>
		protected override bool OnClosing()
		{
			if (m_DataSource.IsModified)
			{
				ConfirmDiscardingChangesAfloat();
				return false;
			}
			return base.OnClosing();
		}

		private async void ConfirmDiscardingChangesAfloat()
		{
			// A repeated close attempt while a message box is already open must not stack another
			// box.
			if (ChInlineMsgBox.IsShown(LayoutRootGrid))
				return;

			if ((await ChInlineMsgBox.ShowAsync(
					LayoutRootGrid,
					"Are you sure you want to discard the changes?",
					string.Empty,
					MessageBoxImage.Exclamation,
					MessageBoxButton.OKCancel)) == MessageBoxResult.OK)
			{
				// Discard changes.
				m_DataSource.IsModified = false;
				// Clearing the flag just above is what lets the Close below pass OnClosing instead
				// of asking again.
				DialogResult = false;
				Close();
			}
		}

		/// <summary>
		/// Rows are built by hand because automatic path generation is off. Each pair gives a
		/// caption and a name, and the row path is the group prefix plus that name. Each key group
		/// starts with a MapLabels row with an empty caption, which holds column headings, and the
		/// function group ends with the Notes row.
		/// </summary>
		private void InitPropertyGrid()
		{
			AnimationManager.SetIsAnimationEnabled(MainPropGrid, false);

			MainPropGrid.PropertyDefinitions.Clear();

			// The selector picks each row's editor from its path; MainPropGrid_FieldLoaded then
			// sets the editor's DataContext to the matching key item.
			MainPropGrid.EditorTemplateSelector = new KeyMapDataTemplateSelector(Resources);
			MainPropGrid.FieldLoaded += MainPropGrid_FieldLoaded;

			AppUIHelper.DisableHorizontalScroll(MainPropGrid);

			MainPropGrid.AutoGenerateBindingPaths = false;

			AppUIHelper.AddPropertyItems(
					MainPropGrid,
					_CONST_strPropertyGroupName_FunctionKeys,
					_CONST_strBindingPathPrefix_FunctionKeys,
					[
						new(string.Empty, nameof(IChKeyMapReadOnlyDictionary.MapLabels)),
							new("F1",		nameof(Key.F1)),
							new("F2",		nameof(Key.F2)),
							new("F3",		nameof(Key.F3)),
							new("F4",		nameof(Key.F4)),
							new("F5",		nameof(Key.F5)),
							new("F6",		nameof(Key.F6)),
							new("F7",		nameof(Key.F7)),
							new("F8",		nameof(Key.F8)),
							new("F9",		nameof(Key.F9)),
							new("F10",		nameof(Key.F10)),
							new("F11",		nameof(Key.F11)),
							new("F12",		nameof(Key.F12)),
						new(string.Empty, _CONST_strBindingName_Notes),
					]);

			AppUIHelper.AddPropertyItems(
					MainPropGrid,
					_CONST_strPropertyGroupName_CursorKeys,
					_CONST_strBindingPathPrefix_CursorKeys,
					[
						new(string.Empty, nameof(IChKeyMapReadOnlyDictionary.MapLabels)),
							new("Up (↑)",			nameof(Key.Up)),
							new("Down (↓)",		nameof(Key.Down)),
							new("Right • Forward (→)",		nameof(Key.Right)),
							new("Left • Back (←)",		nameof(Key.Left)),
							new("Home",		nameof(Key.Home)),
							new("End",			nameof(Key.End)),
					]);

			AppUIHelper.AddPropertyItems(
					MainPropGrid,
					_CONST_strPropertyGroupName_EditKeys,
					_CONST_strBindingPathPrefix_EditKeys,
					[
						new(string.Empty, nameof(IChKeyMapReadOnlyDictionary.MapLabels)),
							new("Insert",		nameof(Key.Insert)),
							new("Delete",		nameof(Key.Delete)),
							new("Page up",		nameof(Key.PageUp)),
							new("Page down",	nameof(Key.PageDown)),
							new("Backspace",	nameof(Key.Back)),
					]);

			// No prefix is passed, so the path is "EmulateTerminalKeypad" itself and the row binds
			// straight to that data source property.
			AppUIHelper.AddPropertyItems(
					MainPropGrid,
					_CONST_strPropertyGroupName_NumberPadKeys,
					[
						new("Emulate terminal keypad", nameof(IChDataSource.EmulateTerminalKeypad))
					]);

			// CheckNewPropertyDefinition_NumberPadKeys is passed only for this group, so only the
			// keypad key rows get the visibility binding.
			AppUIHelper.AddPropertyItems(
					MainPropGrid,
					_CONST_strPropertyGroupName_NumberPadKeys,
					_CONST_strBindingPathPrefix_NumberPadKeys,
					[
						new(string.Empty,							nameof(IChKeyMapReadOnlyDictionary.MapLabels)),
							new("Number key [0]",		nameof(Key.NumPad0)),
							new("Number key [1]",		nameof(Key.NumPad1)),
							new("Number key [2]",		nameof(Key.NumPad2)),
							new("Number key [3]",		nameof(Key.NumPad3)),
							new("Number key [4]",		nameof(Key.NumPad4)),
							new("Number key [5]",		nameof(Key.NumPad5)),
							new("Number key [6]",		nameof(Key.NumPad6)),
							new("Number key [7]",		nameof(Key.NumPad7)),
							new("Number key [8]",		nameof(Key.NumPad8)),
							new("Number key [9]",		nameof(Key.NumPad9)),
							new("Divide (/)",		nameof(Key.Divide)),
							new("Multiply (*)",		nameof(Key.Multiply)),
							new("Subtract (-)",		nameof(Key.Subtract)),
							new("Add (+)",		nameof(Key.Add)),
							new("Decimal point (.)",	nameof(Key.Decimal)),
					],
					CheckNewPropertyDefinition_NumberPadKeys);
		}

		/// <summary>
		/// Binds the definition's Visibility one way to EmulateTerminalKeypad with an explicit
		/// source, so toggling the option shows or hides the keypad rows without rebuilding the
		/// grid.
		/// </summary>
		private void CheckNewPropertyDefinition_NumberPadKeys(PropertyDefinition NewPropDef)
		{
			var _argBinding = new Binding(nameof(IChDataSource.EmulateTerminalKeypad))
			{
				Mode = BindingMode.OneWay,
				Source = m_DataSource,
				Converter = m_CVTR_BooleanToVisibility
			};

			_ = BindingOperations.SetBinding(NewPropDef, PropertyDefinition.VisibilityProperty, _argBinding);
		}

		/// <summary>
		/// Splits a path into its dictionary and the rest of the path. For example,
		/// "EditKeys.Delete" returns EditKeys with strKeyId "Delete". A path with no known prefix,
		/// such as "EmulateTerminalKeypad", returns null with a null key id.
		/// </summary>
		private IChKeyMapReadOnlyDictionary? FindSourceKeyMapDictionary(
			string strBindingPath,
			out string? strKeyId)
		{
			if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_FunctionKeys))
			{
				strKeyId = strBindingPath[_CONST_strBindingPathPrefix_FunctionKeys.Length..];
				return m_DataSource.FunctionKeys;
			}
			else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_CursorKeys))
			{
				strKeyId = strBindingPath[_CONST_strBindingPathPrefix_CursorKeys.Length..];
				return m_DataSource.CursorKeys;
			}
			else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_EditKeys))
			{
				strKeyId = strBindingPath[_CONST_strBindingPathPrefix_EditKeys.Length..];
				return m_DataSource.EditKeys;
			}
			else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_NumberPadKeys))
			{
				strKeyId = strBindingPath[_CONST_strBindingPathPrefix_NumberPadKeys.Length..];
				return m_DataSource.NumberPadKeys;
			}

			strKeyId = null;
			return null;
		}

		/// <summary>
		/// "MapLabels" yields the dictionary's labels item. Any other remainder must parse as a Key
		/// name and be present in that dictionary, otherwise the result is null.
		/// </summary>
		private IChKeyMap.IChKeyItem? FindSourceMapItem(string strBindingPath)
		{
			IChKeyMapReadOnlyDictionary? KeyMapDictionary = FindSourceKeyMapDictionary(strBindingPath, out string? strKeyId);
			if (KeyMapDictionary == null)
				return null;

			if (strKeyId == nameof(IChKeyMapReadOnlyDictionary.MapLabels))
				return KeyMapDictionary.MapLabels;

			if (!Enum.TryParse<Key>(strKeyId, out var enKeyId))
				return null;

			return KeyMapDictionary.TryGetValue(enKeyId, out var KeyItem)
				? KeyItem
				: null;
		}

		/// <summary>
		/// Runs as each grid field loads. The notes field is filled and made clickable. Every other
		/// field whose path resolves to a key item gets that item as its editor's DataContext, so
		/// template bindings target that item's values and not the data source. Rows that resolve
		/// to nothing, such as the keypad option, keep their default context.
		/// </summary>
		private void MainPropGrid_FieldLoaded(object? sender, FieldEventArgs e)
		{
			if (e.Field.DataContext is not PropertyDefinition PropDef)
				return;

			if (PropDef.AutoGeneratedPath == _CONST_strBindingPathPrefix_FunctionKeys + _CONST_strBindingName_Notes)
			{
				// Set notes of function keys group.
				if ((((ContentControl)e.Field).Content is System.Windows.Controls.ItemsControl NotesControl) &&
						(NotesControl.Items.Count == 0))
				{
					NotesControl.Items.Add(_CONST_strHexEscInfoNotes);
					NotesControl.Cursor = Cursors.Hand;
					// Removing before adding keeps exactly one handler even if this block runs
					// again for the same control.
					NotesControl.MouseUp -= OnMouseUp_OpenHexEscUrl;
					NotesControl.MouseUp += OnMouseUp_OpenHexEscUrl;
				}
			}
			else if (FindSourceMapItem(PropDef.AutoGeneratedPath) is IChKeyMap.IChKeyItem KeyMapItem &&
					(((ContentControl)e.Field).Content is FrameworkElement KeyMapControl))
			{
				// Apply the key item as data context of the editor.
				KeyMapControl.DataContext = KeyMapItem;
			}
		}

		private void OnMouseUp_OpenHexEscUrl(object sender, MouseButtonEventArgs e)
		{
			_ = UIHelper.OpenUrl(_CONST_strHexEscInfoUrl, true);
		}

		/// <summary>
		/// Cancel still goes through OnClosing, which asks before discarding edits. Ok saves only
		/// when something changed; a save that succeeds clears the flag, so the close is not
		/// blocked.
		/// </summary>
		public void HandleCommitButtonClick(EnumCommit enCommit)
		{
			switch (enCommit)
			{
				case EnumCommit.Cancel:
				{
					DialogResult = false;
					Close();
					break;
				}

				case EnumCommit.Ok:
				{
					if (m_DataSource.IsModified)
					{
						SaveKeyMap();
						IsModified = true;
					}
					DialogResult = true;
					Close();
					break;
				}
			}
		}
		/// <summary>
		/// As an async void method it returns to the caller at the first await, and the caller
		/// cannot await it. The grid item is cleared so no editor is bound while the worker fills
		/// the items. The flag is reset at the end because loading writes through the same
		/// properties that mark the data source modified.
		/// </summary>
		public async void LoadKeyMapAfloat(string strRelFilePathWithoutExt)
		{
			ShowProgressRing(true);
			MainPropGrid.Item = null;

			m_DataSource.FileName = strRelFilePathWithoutExt;

			try
			{
				// DoLoadKeyMap runs on a thread pool thread, and the grid gets the data source
				// only after it finishes.
				await Task.Run(DoLoadKeyMap);
				MainPropGrid.Item = m_DataSource;
			}
			catch (Exception _ex)
			{
				// The error is shown through the UI dispatcher, and ShowErrorAndClose closes the
				// window once the message is dismissed.
				this.DispatchToUI(() => ShowErrorAndClose(_ex));
			}

			UpdateWindowTitle();
			ShowProgressRing(false);

			m_DataSource.IsModified = false;
		}

		/// <summary>
		/// Resolves the stored name against the key map home folder and lets IChKeyMap.LoadFromFile
		/// drive the read, calling back for key values and for options.
		/// </summary>
		private void DoLoadKeyMap()
		{
			string strAbsFilePath = App.HomeFolderManager.GetAbsFilePath(
					IChHomeFolderManager.EnumHomeFolder.KeyMap,
					m_DataSource.FileName);

			IChKeyMap.LoadFromFile(
					strAbsFilePath,
					UpdateFromXml_KeyMap,
					UpdateFromXml_Options);
		}

		/// <summary>
		/// Each attribute name is a key name and its value is a mapping string. enMapValueId says
		/// which of the item's values the attributes hold. The key is looked up in the four
		/// dictionaries in turn, and keys found in none are skipped. Alt values are applied only if
		/// the item's type carries them, and a null value becomes an empty string.
		/// </summary>
		private void UpdateFromXml_KeyMap(XmlReader xmlSource, IChKeyMap.EnumMapValueId enMapValueId)
		{
			while (xmlSource.MoveToNextAttribute())
			{
				Key enKeyId = IChKeyMap.KeyNameToKeyEnum(xmlSource.Name);
				if (!m_DataSource.FunctionKeys.TryGetValue(enKeyId, out var KeyItem))
				{
					if (!m_DataSource.CursorKeys.TryGetValue(enKeyId, out KeyItem))
					{
						if (!m_DataSource.EditKeys.TryGetValue(enKeyId, out KeyItem))
						{
							if (!m_DataSource.NumberPadKeys.TryGetValue(enKeyId, out KeyItem))
							{
								continue;
							}
						}
					}
				}

				switch (enMapValueId)
				{
					case IChKeyMap.EnumMapValueId.Normal:
					{
						KeyItem.Normal = xmlSource.Value ?? string.Empty;
						break;
					}

					case IChKeyMap.EnumMapValueId.Alt_1:
					{
						if (KeyItem is IChKeyMap.IChKeyItem_ALT1 KeyItem_Alt1)
						{
							KeyItem_Alt1.Alt_1 = xmlSource.Value ?? string.Empty;
						}
						break;
					}

					case IChKeyMap.EnumMapValueId.Alt_2:
					{
						if (KeyItem is IChKeyMap.IChKeyItem_ALT2 KeyItem_Alt2)
						{
							KeyItem_Alt2.Alt_2 = xmlSource.Value ?? string.Empty;
						}
						break;
					}
				}
			}
		}

		private void UpdateFromXml_Options(XmlReader xmlSource)
		{
			// A missing attribute gives false, so a file without it loads false even though the
			// data source starts out true.
			m_DataSource.EmulateTerminalKeypad = xmlSource["EmulTermKeypad"]?.ToBool(false) ?? false;
		}

		/// <summary>
		/// Called from the Ok handler. The flag is cleared only after SaveToFile returns; an
		/// exception leaves it set and shows the error through the UI dispatcher.
		/// </summary>
		private void SaveKeyMap()
		{
			try
			{
				string strAbsFilePath = App.HomeFolderManager.GetAbsFilePath(
						IChHomeFolderManager.EnumHomeFolder.KeyMap,
						m_DataSource.FileName);

				IChKeyMap.SaveToFile(
						strAbsFilePath,
						ExportToXml_KeyMap,
						ExportToXml_Options);

				m_DataSource.IsModified = false;
			}
			catch (Exception _ex)
			{
				this.DispatchToUI(() => ShowMsgBoxAfloat_ERROR(_ex));
			}
		}

		/// <summary>
		/// All four groups write into the same element, one attribute per key, for the value kind
		/// given by enMapValueId.
		/// </summary>
		private void ExportToXml_KeyMap(
			System.Xml.Linq.XElement XmlTargetNode,
			IChKeyMap.EnumMapValueId enMapValueId)
		{
			if (XmlTargetNode != null)
			{
				DoExportToXml_KeyMap(m_DataSource.FunctionKeys, XmlTargetNode, enMapValueId);
				DoExportToXml_KeyMap(m_DataSource.CursorKeys, XmlTargetNode, enMapValueId);
				DoExportToXml_KeyMap(m_DataSource.EditKeys, XmlTargetNode, enMapValueId);
				DoExportToXml_KeyMap(m_DataSource.NumberPadKeys, XmlTargetNode, enMapValueId);
			}
		}

		/// <summary>
		/// Keys with no file name are skipped. XElement.SetAttributeValue removes the attribute
		/// when the value is null instead of writing it.
		/// </summary>
		private void DoExportToXml_KeyMap(
			IChKeyMapReadOnlyDictionary KeyMapDictionary,
			System.Xml.Linq.XElement XmlTargetNode,
			IChKeyMap.EnumMapValueId enMapValueId)
		{
			foreach (var KeyItem in KeyMapDictionary.Values)
			{
				string strKeyName = IChKeyMap.KeyEnumToKeyName(KeyItem.KeyId);
				if (string.IsNullOrEmpty(strKeyName))
					continue;

				switch (enMapValueId)
				{
					case IChKeyMap.EnumMapValueId.Normal:
					{
						XmlTargetNode.SetAttributeValue(strKeyName, KeyItem.Normal);
						break;
					}

					case IChKeyMap.EnumMapValueId.Alt_1:
					{
						if (KeyItem is IChKeyMap.IChKeyItem_ALT1 KeyItem_Alt1)
						{
							XmlTargetNode.SetAttributeValue(strKeyName, KeyItem_Alt1.Alt_1);
						}
						break;
					}

					case IChKeyMap.EnumMapValueId.Alt_2:
					{
						if (KeyItem is IChKeyMap.IChKeyItem_ALT2 KeyItem_Alt2)
						{
							XmlTargetNode.SetAttributeValue(strKeyName, KeyItem_Alt2.Alt_2);
						}
						break;
					}
				}
			}
		}

		private void ExportToXml_Options(System.Xml.Linq.XElement XmlTargetNode)
		{
			// Written as the string ToIntString produces; UpdateFromXml_Options reads the same
			// attribute name back with ToBool.
			XmlTargetNode?.SetAttributeValue("EmulTermKeypad", m_DataSource.EmulateTerminalKeypad.ToIntString());
		}

		#region [nested class: IChKeyMapDictionary] ------------------------
		/// <summary>
		/// Mutable map from Key to key item, plus a MapLabels item whose values are the column
		/// headings. Without a labels item it creates an IChKeyItem_ALT2 for them.
		/// </summary>
		public class IChKeyMapDictionary : Dictionary<Key, IChKeyMap.IChKeyItem>, IChKeyMapReadOnlyDictionary
		{
			public IChKeyMap.IChKeyItem MapLabels { get; }

			public IChKeyMapDictionary(IChKeyMap.IChKeyItem? NewMapLabels = null) : base()
			{
				MapLabels = NewMapLabels ?? new IChKeyMap.IChKeyItem_ALT2();
			}
		}

		/// <summary>
		/// Read-only view handed out by IChDataSource, so code outside it can read the key groups
		/// but cannot add or remove keys.
		/// </summary>
		public interface IChKeyMapReadOnlyDictionary : IReadOnlyDictionary<Key, IChKeyMap.IChKeyItem>
		{
			public IChKeyMap.IChKeyItem MapLabels { get; }
		}
		#endregion

		#region [nested class: IChDataSource] ------------------------------
		/// <summary>
		/// The four dictionaries are built in the constructor, and every key item's PropertyChanged
		/// sets IsModified. IsModified itself is a plain property and raises no change notice.
		/// </summary>
		private class IChDataSource : IChNotifyPropertyChanged
		{
			public bool IsModified { get; set; }
			public string FileName { get; set; } = string.Empty;


			public IChKeyMapReadOnlyDictionary FunctionKeys
			{
				get => m_DIC_FunctionKeys;
			}

			public IChKeyMapReadOnlyDictionary CursorKeys
			{
				get => m_DIC_CursorKeys;
			}

			public IChKeyMapReadOnlyDictionary EditKeys
			{
				get => m_DIC_EditKeys;
			}

			public IChKeyMapReadOnlyDictionary NumberPadKeys
			{
				get => m_DIC_NumberPadKeys;
			}

			private IChKeyMapDictionary m_DIC_FunctionKeys, m_DIC_CursorKeys, m_DIC_EditKeys, m_DIC_NumberPadKeys;


			#region [Emulate terminal keypad] --------------------------------
			public bool EmulateTerminalKeypad
			{
				get => m_bEmulateTerminalKeypad;
				set
				{
					if (SetValue(ref m_bEmulateTerminalKeypad, value))
					{
						IsModified = true;
					}
				}
			}
			/// <summary>
			/// Starts true, so keypad rows are visible before a file is loaded.
			/// </summary>
			private bool m_bEmulateTerminalKeypad = true;
			#endregion

			/// <summary>
			/// Each group's labels item gives the column headings and, through its runtime type,
			/// the type of every key item in that group. The function, edit and number pad groups
			/// use IChKeyItem_ALT1 and match the 2-column templates; the cursor group uses
			/// IChKeyItem_ALT2 and matches the 3-column ones.
			/// </summary>
			public IChDataSource() : base()
			{
				#region [Function keys] ------------------
				InitKeyMap(
						out m_DIC_FunctionKeys,
						[Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12],
						new IChKeyMap.IChKeyItem_ALT1()
						{
							Normal		= "Normal",
							Alt_1		= "+SHIFT  (or F13/F14/ ... /F24)"
						});
				#endregion

				#region [Cursor Keys] --------------------
				InitKeyMap(
						out m_DIC_CursorKeys,
						[Key.Up, Key.Down, Key.Right, Key.Left, Key.Home, Key.End],
						new IChKeyMap.IChKeyItem_ALT2()
						{
							Normal		= "Normal",
							Alt_1		= "+CTRL",
							Alt_2		= "Application mode"
						});
				#endregion

				#region [Edit keys] ----------------------
				InitKeyMap(
						out m_DIC_EditKeys,
						[Key.Insert, Key.Delete, Key.PageUp, Key.PageDown, Key.Back],
						new IChKeyMap.IChKeyItem_ALT1()
						{
							Normal		= "Normal",
							Alt_1		= "Application mode"
						});
				#endregion

				#region [Number pad keys] ----------------
				InitKeyMap(
						out m_DIC_NumberPadKeys,
						[Key.NumPad0, Key.NumPad1, Key.NumPad2, Key.NumPad3, Key.NumPad4, Key.NumPad5, Key.NumPad6, Key.NumPad7, Key.NumPad8, Key.NumPad9, Key.Divide, Key.Multiply, Key.Subtract, Key.Add, Key.Decimal],
						new IChKeyMap.IChKeyItem_ALT1()
						{
							Normal		= "Normal",
							Alt_1		= "Application mode"
						});
				#endregion
			}

			/// <summary>
			/// Each key gets a new instance of the labels item's runtime type, created by
			/// Activator, so that type needs a public parameterless constructor. A repeated key in
			/// the array would make Add throw. The labels item itself gets no PropertyChanged
			/// handler, so changes to it do not mark the data source modified.
			/// </summary>
			private void InitKeyMap(out IChKeyMapDictionary KeyMapDictionary, Key[] ARR_enKeyId, IChKeyMap.IChKeyItem MapLabels)
			{
				KeyMapDictionary = new(MapLabels);
				foreach (var enKeyId in ARR_enKeyId)
				{
					if (Activator.CreateInstance(MapLabels.GetType()) is IChKeyMap.IChKeyItem ObjItem)
					{
						ObjItem.KeyId = enKeyId;
						KeyMapDictionary.Add(enKeyId, ObjItem);
						ObjItem.PropertyChanged += KeyMapItem_PropertyChanged;
					}
				}
			}

			private void KeyMapItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
			{
				IsModified = true;
			}
		}
		#endregion

		#region [class: KeyMapDataTemplateSelector] ------------------------
		/// <summary>
		/// Chooses a grid row's editor template from its binding path and looks it up by key in the
		/// window's resources passed in at construction. Paths it does not know fall back to
		/// base.SelectTemplate.
		/// </summary>
		private class KeyMapDataTemplateSelector : DataTemplateSelector
		{
			private ResourceDictionary m_DIC_DataTemplateSource;

			public KeyMapDataTemplateSelector(ResourceDictionary DataTemplateSource) : base ()
			{
				m_DIC_DataTemplateSource = DataTemplateSource;
			}

			public override DataTemplate? SelectTemplate(object item, DependencyObject container)
			{
				if ((item as PropertyDefinition)?.AutoGeneratedPath is {} strBindingPath &&
						GetResourceKey(strBindingPath) is {} strResKey)
				{
					return (DataTemplate)m_DIC_DataTemplateSource[strResKey];
				}
				return base.SelectTemplate(item, container);
			}

			private string? GetResourceKey(string strBindingPath)
			{
				// The Notes and Backspace rows have their own templates and are checked before the
				// group rules below.
				if (strBindingPath == _CONST_strBindingPathPrefix_FunctionKeys + _CONST_strBindingName_Notes)
				{
					return "Notes_EditorTemplate";
				}
				else if (strBindingPath == _CONST_strBindingPathPrefix_EditKeys + nameof(Key.Back))
				{
					return "KeyMap_Backspace_EditorTemplate";
				}

				// Example: "NumberPadKeys.NumPad3" leaves "NumPad3" and gives the 2-column key
				// template. "CursorKeys.MapLabels" matches none of these three prefixes, so
				// strKeyId stays empty and the cursor branch returns the 3-column label template.
				string strKeyId = string.Empty;
				if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_FunctionKeys))
				{
					strKeyId = strBindingPath[_CONST_strBindingPathPrefix_FunctionKeys.Length..];
				}
				else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_EditKeys))
				{
					strKeyId = strBindingPath[_CONST_strBindingPathPrefix_EditKeys.Length..];
				}
				else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_NumberPadKeys))
				{
					strKeyId = strBindingPath[_CONST_strBindingPathPrefix_NumberPadKeys.Length..];
				}
				if (!string.IsNullOrEmpty(strKeyId))
				{
					return (strKeyId == nameof(IChKeyMapReadOnlyDictionary.MapLabels))
						? "KeyMapLabel_2Col_EditorTemplate"
						: "KeyMap_2Col_EditorTemplate";
				}
				else if (strBindingPath.StartsWith(_CONST_strBindingPathPrefix_CursorKeys))
				{
					strKeyId = strBindingPath[_CONST_strBindingPathPrefix_CursorKeys.Length..];
					return (strKeyId == nameof(IChKeyMapReadOnlyDictionary.MapLabels))
						? "KeyMapLabel_3Col_EditorTemplate"
						: "KeyMap_3Col_EditorTemplate";
				}
				return null;
			}
		}
		#endregion
	}
}
