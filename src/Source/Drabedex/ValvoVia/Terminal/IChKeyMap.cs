/*
 * Holds a terminal key map that turns WPF key presses into the byte sequences sent to a remote
 * host. The instance loaders read an XML document: they find the root element without regard to
 * case, and its NormalSet, AlternativeSet, AlternativeSet2 and Options children fill a two-column
 * core table, a six-slot Ctrl table and the keypad-emulation flag. GetKeyMap then resolves a key
 * through, in order, a number-pad shortcut, the Ctrl table, the core table and finally a fixed raw
 * table. Static helpers convert key names, build the xterm and VT100 default XML, and walk or
 * rewrite a key-map file through caller callbacks without touching instance state.
 */
using System;
using System.Windows.Input;
using System.IO;
using System.Xml;

using static ValvoVia.Text.CharacterEncoding;


namespace ValvoVia.Terminal
{
	/////////////////////////////////////////////////////////////////////////
	public class IChKeyMap
	{
		#region Internal classes, enums...

		#region Internal enums

		/// <summary>
		/// Column selector for m_ARR_strKeyMap: Normal is column 0, filled from NormalSet, and Alt
		/// is column 1, filled from AlternativeSet.
		/// </summary>
		private enum EnumKeyMapValue
		{
			Normal = 0,
			Alt = 1,
			Count
		};

		/// <summary>
		/// Tells a callback of the static LoadFromFile or SaveToFile which set element it is
		/// handling: Normal for NormalSet, Alt_1 for AlternativeSet, Alt_2 for AlternativeSet2.
		/// </summary>
		public enum EnumMapValueId
		{
			Normal = 0,
			Alt_1,
			Alt_2,
		}

		/// <summary>
		/// Row index into m_ARR_strKeyMap. Count (39) sizes the table, and Invalid, one past it,
		/// marks a key that has no row; Invalid must never be used as an index.
		/// </summary>
		private enum EnumKeyMapIndex
		{
			F1 = 0,
			F2,
			F3,
			F4,
			F5,
			F6,
			F7,
			F8,
			F9,
			F10,
			F11,
			F12,
			ArrowLeft,
			ArrowRight,
			ArrowUp,
			ArrowDown,
			Ins,
			Del,
			Backspace,
			Home,
			End,
			PgUp,
			PgDn,
			NumPad0,
			NumPad1,
			NumPad2,
			NumPad3,
			NumPad4,
			NumPad5,
			NumPad6,
			NumPad7,
			NumPad8,
			NumPad9,
			NumPadDivide,
			NumPadMultiply,
			NumPadMinus,
			NumPadPlus,
			NumPadPoint,
			NumPadNumLock,
			Count,
			Invalid
		};

		/// <summary>
		/// Slots of the Ctrl table, limited to the six navigation keys that AlternativeSet2 can
		/// set; Invalid means the key has no slot.
		/// </summary>
		private enum EnumExtraKeyMapIndex
		{
			ArrowLeft = 0,
			ArrowRight,
			ArrowUp,
			ArrowDown,
			Home,
			End,
			Count,
			Invalid
		};

		/// <summary>
		/// Indexes into the static raw byte table used when no mapping string applies; the order
		/// must match the initializer in GetRawKeyMap.
		/// </summary>
		private enum EnumRawKeyMapIndex
		{
			Escape = 0,
			Tab,
			TabWithShift,
			Back,
			Delete,
			Count
		};

		#endregion

		#region IChKeyItem

		/// <summary>
		/// Bindable row for editing one key: KeyId names the key and Normal holds its NormalSet
		/// string. Each setter goes through SetValue with the property name.
		/// </summary>
		public class IChKeyItem : IChNotifyPropertyChanged
		{
			public string					Normal
			{
				get { return m_strNormal; }
				set
				{
					SetValue(ref m_strNormal, value, nameof(Normal));
				}
			}
			private string					m_strNormal = string.Empty;

			public Key						KeyId
			{
				get { return m_enKeyId; }
				set
				{
					SetValue(ref m_enKeyId, value, nameof(KeyId));
				}
			}
			private Key						m_enKeyId = Key.None;
		}

		/// <summary>
		/// Adds the AlternativeSet string for the key.
		/// </summary>
		public class IChKeyItem_ALT1 : IChKeyItem
		{
			public string					Alt_1
			{
				get { return m_strAlt_1; }
				set
				{
					SetValue(ref m_strAlt_1, value, nameof(Alt_1));
				}
			}
			private string					m_strAlt_1 = string.Empty;
		}

		/// <summary>
		/// Adds the AlternativeSet2 string, so an instance of this type carries all three sets for
		/// one key.
		/// </summary>
		public class IChKeyItem_ALT2 : IChKeyItem_ALT1
		{
			public string					Alt_2
			{
				get { return m_strAlt_2; }
				set
				{
					SetValue(ref m_strAlt_2, value, nameof(Alt_2));
				}
			}
			private string					m_strAlt_2 = string.Empty;
		}

		#endregion

		#endregion I.C. classes, enums...


		#region Constants

		public const string DefaultItemDisplayName = "*Default";


		/// <summary>
		/// Name of the root element. It is matched without regard to case when loading, while the
		/// child names below are matched case-sensitively by the switch statements.
		/// </summary>
		private const string									_CONST_strXmlNodeName_ROOT = "DrabedexKeyMap";

		private const string									_CONST_strXmlNodeName_NORMAL = "NormalSet";
		private const string									_CONST_strXmlNodeName_ALT1 = "AlternativeSet";
		private const string									_CONST_strXmlNodeName_ALT2 = "AlternativeSet2";

		private const string									_CONST_strXmlNodeName_OPTIONS = "Options";
		/// <summary>
		/// Attribute of the Options element. Any value that StringToValueHelper.ToBool reads as
		/// true turns keypad emulation on, and a missing attribute leaves it false.
		/// </summary>
		public const string										XmlAttrName_EmulTermKeypad = "EmulTermKeypad";

		#endregion


		#region Public properties

		/// <summary>
		/// False after each LoadFromXml until an Options element sets it. While false, GetKeyMap
		/// sends number-pad keys as plain characters.
		/// </summary>
		public bool EmulTermKeypad
		{
			get { return m_bEmulTermKeypad; }
		}

		#endregion


		#region Public methods

		/// <summary>
		/// A zero-length file is skipped without calling LoadFromXml, so the map and flag loaded
		/// earlier stay in place instead of being cleared.
		/// </summary>
		public void LoadFromFile(string strAbsFilePath)
		{
			using (FileStream aStreamSrc = File.OpenRead(strAbsFilePath))
			{
				if (aStreamSrc.Length > 0)
				{
					LoadFromStream(aStreamSrc);
				}
			}
		}

		public void LoadFromStream(Stream streamSourceKeyMap)
		{
			using (XmlReader xmlSrc = XmlReader.Create(streamSourceKeyMap))
			{
				LoadFromXml(xmlSrc);
			}
		}

		/// <summary>
		/// Parses a key map held as text, in the same format that the default-map builders below
		/// return.
		/// </summary>
		public void LoadFromXmlText(string strKeyMapXml)
		{
			using (StringReader strmSrc = new(strKeyMapXml))
			{
				using (XmlReader xmlSrc = XmlReader.Create(strmSrc))
				{
					LoadFromXml(xmlSrc);
				}
			}
		}

		public void LoadFromXml(XmlReader xmlSourceKeyMap)
		{
			// Every load starts from an empty map, so keys absent from the new XML become unmapped
			// and fall through to the raw table in GetKeyMap.
			Array.Clear(m_ARR_strKeyMap, 0, m_ARR_strKeyMap.Length);
			Array.Clear(m_ARR_strExtraKeyMap, 0, m_ARR_strExtraKeyMap.Length);
			m_bEmulTermKeypad = false;

			// Skips everything up to the root element. If no root is found, this loop consumes the
			// whole input and the map stays empty.
			while (xmlSourceKeyMap.Read())
			{
				if (XmlNodeType.Element == xmlSourceKeyMap.NodeType &&
					!string.IsNullOrEmpty(xmlSourceKeyMap.Name))
				{
					if (string.Compare(xmlSourceKeyMap.Name, _CONST_strXmlNodeName_ROOT, StringComparison.OrdinalIgnoreCase) == 0)
					{
						break;
					}
				}
			}

			// Each recognised child is applied where it appears. A set element repeated later
			// overwrites only the keys it names, and unknown elements are ignored.
			while (xmlSourceKeyMap.Read())
			{
				if (XmlNodeType.Element == xmlSourceKeyMap.NodeType &&
					!string.IsNullOrEmpty(xmlSourceKeyMap.Name))
				{
					switch (xmlSourceKeyMap.Name)
					{
					case _CONST_strXmlNodeName_NORMAL:
						CoreKeyMap_LOAD(xmlSourceKeyMap, true);
						break;
					case _CONST_strXmlNodeName_ALT1:
						CoreKeyMap_LOAD(xmlSourceKeyMap, false);
						break;
					case _CONST_strXmlNodeName_ALT2:
						ExtraKeyMap_LOAD(xmlSourceKeyMap);
						break;
					case _CONST_strXmlNodeName_OPTIONS:
						string strEmulTermKeypad = xmlSourceKeyMap[XmlAttrName_EmulTermKeypad];
						// The null check keeps a missing attribute at false instead of passing
						// null to ToBool.
						m_bEmulTermKeypad = (strEmulTermKeypad != null) && StringToValueHelper.ToBool(strEmulTermKeypad, false);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Copies each attribute of the current element into one column of the core table. An
		/// attribute name goes through KeyNameToKeyEnum and then GetAsKeyMapIndex_CORE, so an
		/// unknown name becomes Key.None, then Invalid, and is skipped. Values pass through
		/// StringUtil.DecodeBackslashEscapedString before they are stored.
		/// </summary>
		private void CoreKeyMap_LOAD(XmlReader xmlSourceKeyMap, bool bNormal)
		{
			EnumKeyMapIndex enKeyMapIndex;
			int iKeyMapValueIndex = (bNormal ?
							(int)EnumKeyMapValue.Normal :
							(int)EnumKeyMapValue.Alt);

			// MoveToNextAttribute leaves the reader on an attribute; the caller's next Read then
			// moves on past this element.
			while (xmlSourceKeyMap.MoveToNextAttribute())
			{
				enKeyMapIndex = GetAsKeyMapIndex_CORE(KeyNameToKeyEnum(xmlSourceKeyMap.Name));
				if (enKeyMapIndex != EnumKeyMapIndex.Invalid)
				{
					m_ARR_strKeyMap[(int)enKeyMapIndex, iKeyMapValueIndex] = StringUtil.DecodeBackslashEscapedString(xmlSourceKeyMap.Value);
				}
			}
		}

		/// <summary>
		/// Works like CoreKeyMap_LOAD but fills the Ctrl table, which has slots only for the
		/// arrows, Home and End; attributes with any other name are dropped.
		/// </summary>
		private void ExtraKeyMap_LOAD(XmlReader xmlSourceKeyMap)
		{
			EnumExtraKeyMapIndex enKeyMapIndex;

			while (xmlSourceKeyMap.MoveToNextAttribute())
			{
				enKeyMapIndex = GetAsKeyMapIndex_EXTRA(KeyNameToKeyEnum(xmlSourceKeyMap.Name));
				if (enKeyMapIndex != EnumExtraKeyMapIndex.Invalid)
				{
					m_ARR_strExtraKeyMap[(int)enKeyMapIndex] = StringUtil.DecodeBackslashEscapedString(xmlSourceKeyMap.Value);
				}
			}
		}

		/// <summary>
		/// Case-sensitive inverse of KeyEnumToKeyName. It also accepts NumPadSlash, NumPadMult and
		/// NumPadDot as aliases, and any other name gives Key.None.
		/// </summary>
		public static Key KeyNameToKeyEnum(string strName)
		{
			switch (strName)
			{
			case "F1": return Key.F1;
			case "F2": return Key.F2;
			case "F3": return Key.F3;
			case "F4": return Key.F4;
			case "F5": return Key.F5;
			case "F6": return Key.F6;
			case "F7": return Key.F7;
			case "F8": return Key.F8;
			case "F9": return Key.F9;
			case "F10": return Key.F10;
			case "F11": return Key.F11;
			case "F12": return Key.F12;
			case "ArrowLeft": return Key.Left;
			case "ArrowRight": return Key.Right;
			case "ArrowUp": return Key.Up;
			case "ArrowDown": return Key.Down;
			case "Ins": return Key.Insert;
			case "Del": return Key.Delete;
			case "Backspace": return Key.Back;
			case "Home": return Key.Home;
			case "End":	return Key.End;
			case "PgUp": return Key.PageUp;
			case "PgDn": return Key.PageDown;
			case "NumPad0": return Key.NumPad0;
			case "NumPad1": return Key.NumPad1;
			case "NumPad2": return Key.NumPad2;
			case "NumPad3": return Key.NumPad3;
			case "NumPad4": return Key.NumPad4;
			case "NumPad5": return Key.NumPad5;
			case "NumPad6": return Key.NumPad6;
			case "NumPad7": return Key.NumPad7;
			case "NumPad8": return Key.NumPad8;
			case "NumPad9": return Key.NumPad9;
			case "NumPadMinus": return Key.Subtract;
			case "NumPadPlus": return Key.Add;
			case "NumPadNumLock": return Key.NumLock;
			case "NumPadSlash":
			case "NumPadDivide": return Key.Divide;
			case "NumPadMult":
			case "NumPadMultiply": return Key.Multiply;
			case "NumPadDot":
			case "NumPadPoint": return Key.Decimal;
			default: return Key.None;
			}
		}

		/// <summary>
		/// Returns the canonical attribute name, never an alias, for each key in the core table,
		/// and null for any other key, so converting a name to a key and back is stable.
		/// </summary>
		public static string KeyEnumToKeyName(Key enKey)
		{
			switch (enKey)
			{
			case Key.F1: return "F1";
			case Key.F2: return "F2";
			case Key.F3: return "F3";
			case Key.F4: return "F4";
			case Key.F5: return "F5";
			case Key.F6: return "F6";
			case Key.F7: return "F7";
			case Key.F8: return "F8";
			case Key.F9: return "F9";
			case Key.F10: return "F10";
			case Key.F11: return "F11";
			case Key.F12: return "F12";
			case Key.Left: return "ArrowLeft";
			case Key.Right: return "ArrowRight";
			case Key.Up: return "ArrowUp";
			case Key.Down: return "ArrowDown";
			case Key.Insert: return "Ins";
			case Key.Delete: return "Del";
			case Key.Back: return "Backspace";
			case Key.Home: return "Home";
			case Key.End: return "End";
			case Key.PageUp: return "PgUp";
			case Key.PageDown: return "PgDn";
			case Key.NumPad0: return "NumPad0";
			case Key.NumPad1: return "NumPad1";
			case Key.NumPad2: return "NumPad2";
			case Key.NumPad3: return "NumPad3";
			case Key.NumPad4: return "NumPad4";
			case Key.NumPad5: return "NumPad5";
			case Key.NumPad6: return "NumPad6";
			case Key.NumPad7: return "NumPad7";
			case Key.NumPad8: return "NumPad8";
			case Key.NumPad9: return "NumPad9";
			case Key.Subtract: return "NumPadMinus";
			case Key.Add: return "NumPadPlus";
			case Key.NumLock: return "NumPadNumLock";
			case Key.Divide: return "NumPadDivide";
			case Key.Multiply: return "NumPadMultiply";
			case Key.Decimal: return "NumPadPoint";
			default: return null;
			}
		}

		/// <summary>
		/// Relies on the order of the WPF Key enum. NumPad0 through Add covers the ten digits,
		/// Multiply and Add. Subtract through Divide covers Subtract, Decimal and Divide. Separator
		/// lies between the two ranges and is left out.
		/// </summary>
		public static bool IsNumberPadKey(Key enKey)
		{
			if ((enKey >= Key.NumPad0 && enKey <= Key.Add) ||
				(enKey >= Key.Subtract && enKey <= Key.Divide) ||
				Key.NumLock == enKey)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Resolves a key press to bytes in this order: plain number-pad characters when keypad
		/// emulation is off, then a mapped string encoded in enCharCodePage, then the fixed raw
		/// table. A null return means nothing is sent. With the xterm defaults loaded, Up with
		/// bNormal true gives the NormalSet ArrowUp string, and with bNormal false it gives the
		/// AlternativeSet one.
		/// </summary>
		public byte[] GetKeyMap(Key enKey, CodePage enCharCodePage, bool bNormal, ModifierKeys enKeyMod)
		{
			// With emulation off, NumPad7 returns the single byte for '7' whatever the map holds,
			// and NumLock returns null so nothing is sent. All other keys continue to the lookup
			// below.
			if (!m_bEmulTermKeypad)
			{
				char? chToStrOnDemand = null;
				switch (enKey)
				{
				case Key.NumPad0:		chToStrOnDemand = '0'; break;
				case Key.NumPad1:		chToStrOnDemand = '1'; break;
				case Key.NumPad2:		chToStrOnDemand = '2'; break;
				case Key.NumPad3:		chToStrOnDemand = '3'; break;
				case Key.NumPad4:		chToStrOnDemand = '4'; break;
				case Key.NumPad5:		chToStrOnDemand = '5'; break;
				case Key.NumPad6:		chToStrOnDemand = '6'; break;
				case Key.NumPad7:		chToStrOnDemand = '7'; break;
				case Key.NumPad8:		chToStrOnDemand = '8'; break;
				case Key.NumPad9:		chToStrOnDemand = '9'; break;
				case Key.Divide:		chToStrOnDemand = '/'; break;
				case Key.Multiply:		chToStrOnDemand = '*'; break;
				case Key.Subtract:		chToStrOnDemand = '-'; break;
				case Key.Add:			chToStrOnDemand = '+'; break;
				case Key.Decimal:		chToStrOnDemand = '.'; break;
				case Key.NumLock:		return null;
				}
				if (chToStrOnDemand.HasValue)
				{
					// The cast keeps the character exactly because every character set above is
					// ASCII.
					return new byte[] { (byte)chToStrOnDemand.Value };
				}
			}

			string strAssigned;
			// An unmapped or empty entry falls back to GetRawKeyMap. For example, Backspace with
			// the VT100 defaults has an empty value, so it yields the single raw Back byte.
			if (!TryGetKeyMapValue(enKey, bNormal, enKeyMod, out strAssigned))
			{
				return GetRawKeyMap(enKey, enKeyMod);
			}
			return strAssigned.GetAsByteArray(enCharCodePage);
		}

		/// <summary>
		/// Backspace always reads the normal column and ignores bNormal and the modifiers. For
		/// other keys, a held Control first consults the Ctrl table, so Ctrl+Left with the xterm
		/// defaults gets the AlternativeSet2 value. An empty or missing Ctrl entry falls through to
		/// the core column chosen by bNormal. Empty strings count as unmapped.
		/// </summary>
		private bool TryGetKeyMapValue(Key enKey, bool bNormal, ModifierKeys enKeyMod, out string strAssigned)
		{
			if (Key.Back == enKey)
			{
				strAssigned = GetKeyMapValue_CORE(Key.Back, true);
				return !string.IsNullOrEmpty(strAssigned);
			}
			else
			{
				if (enKeyMod.HasFlag(ModifierKeys.Control))
				{
					strAssigned = GetKeyMapValue_EXTRA(enKey);
					if (!string.IsNullOrEmpty(strAssigned))
					{
						return true;
					}
				}

				strAssigned = GetKeyMapValue_CORE(enKey, bNormal);
				return !string.IsNullOrEmpty(strAssigned);
			}
		}

		/// <summary>
		/// Returns null for keys with no row, and null or empty for rows the loaded XML did not
		/// fill.
		/// </summary>
		private string GetKeyMapValue_CORE(Key enKey, bool bNormal)
		{
			EnumKeyMapIndex enKeyMapIndex = GetAsKeyMapIndex_CORE(enKey);
			if (EnumKeyMapIndex.Invalid == enKeyMapIndex)
			{
				return null;
			}
			return m_ARR_strKeyMap[(int)enKeyMapIndex, (int)(bNormal ? EnumKeyMapValue.Normal : EnumKeyMapValue.Alt)];
		}

		/// <summary>
		/// Must stay in step with EnumKeyMapIndex and KeyNameToKeyEnum. A key left out here could
		/// be named in XML but would never be stored or looked up.
		/// </summary>
		private EnumKeyMapIndex GetAsKeyMapIndex_CORE(Key enKey)
		{
			switch (enKey)
			{
			case Key.F1:				return EnumKeyMapIndex.F1;
			case Key.F2:				return EnumKeyMapIndex.F2;
			case Key.F3:				return EnumKeyMapIndex.F3;
			case Key.F4:				return EnumKeyMapIndex.F4;
			case Key.F5:				return EnumKeyMapIndex.F5;
			case Key.F6:				return EnumKeyMapIndex.F6;
			case Key.F7:				return EnumKeyMapIndex.F7;
			case Key.F8:				return EnumKeyMapIndex.F8;
			case Key.F9:				return EnumKeyMapIndex.F9;
			case Key.F10:				return EnumKeyMapIndex.F10;
			case Key.F11:				return EnumKeyMapIndex.F11;
			case Key.F12:				return EnumKeyMapIndex.F12;
			case Key.Left:				return EnumKeyMapIndex.ArrowLeft;
			case Key.Right:				return EnumKeyMapIndex.ArrowRight;
			case Key.Up:				return EnumKeyMapIndex.ArrowUp;
			case Key.Down:				return EnumKeyMapIndex.ArrowDown;
			case Key.Insert:			return EnumKeyMapIndex.Ins;
			case Key.Delete:			return EnumKeyMapIndex.Del;
			case Key.Back:				return EnumKeyMapIndex.Backspace;
			case Key.Home:				return EnumKeyMapIndex.Home;
			case Key.End:				return EnumKeyMapIndex.End;
			case Key.PageUp:			return EnumKeyMapIndex.PgUp;
			case Key.PageDown:			return EnumKeyMapIndex.PgDn;
			case Key.NumPad0:			return EnumKeyMapIndex.NumPad0;
			case Key.NumPad1:			return EnumKeyMapIndex.NumPad1;
			case Key.NumPad2:			return EnumKeyMapIndex.NumPad2;
			case Key.NumPad3:			return EnumKeyMapIndex.NumPad3;
			case Key.NumPad4:			return EnumKeyMapIndex.NumPad4;
			case Key.NumPad5:			return EnumKeyMapIndex.NumPad5;
			case Key.NumPad6:			return EnumKeyMapIndex.NumPad6;
			case Key.NumPad7:			return EnumKeyMapIndex.NumPad7;
			case Key.NumPad8:			return EnumKeyMapIndex.NumPad8;
			case Key.NumPad9:			return EnumKeyMapIndex.NumPad9;
			case Key.Divide:			return EnumKeyMapIndex.NumPadDivide;
			case Key.Multiply:			return EnumKeyMapIndex.NumPadMultiply;
			case Key.Subtract:			return EnumKeyMapIndex.NumPadMinus;
			case Key.Add:				return EnumKeyMapIndex.NumPadPlus;
			case Key.Decimal:			return EnumKeyMapIndex.NumPadPoint;
			case Key.NumLock:			return EnumKeyMapIndex.NumPadNumLock;
			default:					return EnumKeyMapIndex.Invalid;
			}
		}

		private EnumExtraKeyMapIndex GetAsKeyMapIndex_EXTRA(Key enKey)
		{
			switch (enKey)
			{
			case Key.Left:				return EnumExtraKeyMapIndex.ArrowLeft;
			case Key.Right:				return EnumExtraKeyMapIndex.ArrowRight;
			case Key.Up:				return EnumExtraKeyMapIndex.ArrowUp;
			case Key.Down:				return EnumExtraKeyMapIndex.ArrowDown;
			case Key.Home:				return EnumExtraKeyMapIndex.Home;
			case Key.End:				return EnumExtraKeyMapIndex.End;
			default:					return EnumExtraKeyMapIndex.Invalid;
			}
		}

		private string GetKeyMapValue_EXTRA(Key enKey)
		{
			EnumExtraKeyMapIndex enKeyMapIndex = GetAsKeyMapIndex_EXTRA(enKey);
			if (EnumExtraKeyMapIndex.Invalid == enKeyMapIndex)
			{
				return null;
			}
			return m_ARR_strExtraKeyMap[(int)enKeyMapIndex];
		}

		/// <summary>
		/// Fallback for keys that no mapping string covers: Escape, Tab, Back and Delete get fixed
		/// sequences, and every other key gets null. The table is built on first use and shared by
		/// all instances.
		/// </summary>
		public static byte[] GetRawKeyMap(Key enKey, ModifierKeys enKeyMod)
		{
			if (m_ARR_btRawKeyMap == null)
			{
				m_ARR_btRawKeyMap = new byte[(int)EnumRawKeyMapIndex.Count][]{
					new byte[1]{(byte)0x1B},
					new byte[1]{(byte)0x09},
					new byte[3]{(byte)0x1B, (byte)0x5B, (byte)0x5A},
					new byte[1]{(byte)0x08},
					new byte[1]{(byte)0x7F},
				};
			}


			switch (enKey)
			{
			case Key.Escape:
				return m_ARR_btRawKeyMap[(int)EnumRawKeyMapIndex.Escape];

			case Key.Tab:
				// Only Shift on its own selects the back-tab sequence; Shift combined with another
				// modifier gets plain Tab.
				if (ModifierKeys.Shift == enKeyMod)
				{
					return m_ARR_btRawKeyMap[(int)EnumRawKeyMapIndex.TabWithShift];
				}
				return m_ARR_btRawKeyMap[(int)EnumRawKeyMapIndex.Tab];

			case Key.Back:
				return m_ARR_btRawKeyMap[(int)EnumRawKeyMapIndex.Back];

			case Key.Delete:
				return m_ARR_btRawKeyMap[(int)EnumRawKeyMapIndex.Delete];
			}
			return null;
		}

		#endregion


		#region Members

		/// <summary>
		/// Core table with one row per EnumKeyMapIndex value and two columns, normal and
		/// alternative; entries stay null until loaded.
		/// </summary>
		private string[,]				m_ARR_strKeyMap = new string[(int)EnumKeyMapIndex.Count, 2];
		/// <summary>
		/// Ctrl table filled from AlternativeSet2, with one slot per EnumExtraKeyMapIndex value.
		/// </summary>
		private string[]				m_ARR_strExtraKeyMap = new string[(int)EnumExtraKeyMapIndex.Count];


		private bool					m_bEmulTermKeypad;

		/// <summary>
		/// Built lazily by GetRawKeyMap and shared across instances.
		/// </summary>
		private static byte[][]			m_ARR_btRawKeyMap;

		#endregion


		#region Methods

		/// <summary>
		/// Wraps the set elements in an XML declaration and the root element, so the result can be
		/// passed to LoadFromXmlText.
		/// </summary>
		private static string FormatAsKeyMapXml(string strKeyMapXmlContent)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
				"<" + _CONST_strXmlNodeName_ROOT + ">" +
				strKeyMapXmlContent +
				"</" + _CONST_strXmlNodeName_ROOT + ">";
		}

		/// <summary>
		/// Default map for xterm-style terminals. NormalSet and AlternativeSet fill both core
		/// columns, AlternativeSet2 gives Ctrl sequences for the arrows, Home and End, and keypad
		/// emulation is on. NumPadNumLock is not set, so with this map NumLock falls through to
		/// GetRawKeyMap and sends nothing.
		/// </summary>
		public static string GetDefaultKeyMapXml_XTERM()
		{
			return FormatAsKeyMapXml(
@"<NormalSet
	F1=""\eOP""
	F2=""\eOQ""
	F3=""\eOR""
	F4=""\eOS""
	F5=""\e[15~""
	F6=""\e[17~""
	F7=""\e[18~""
	F8=""\e[19~""
	F9=""\e[20~""
	F10=""\e[21~""
	F11=""\e[23~""
	F12=""\e[24~""
	ArrowUp=""\e[A""
	ArrowDown=""\e[B""
	ArrowRight=""\e[C""
	ArrowLeft=""\e[D""
	PgUp=""\e[5~""
	PgDn=""\e[6~""
	Home=""\e[H""
	End=""\e[F""
	Ins=""\e[2~""
	Del=""\e[3~""
	Backspace=""\x7f""
	NumPad0=""0""
	NumPad1=""1""
	NumPad2=""2""
	NumPad3=""3""
	NumPad4=""4""
	NumPad5=""5""
	NumPad6=""6""
	NumPad7=""7""
	NumPad8=""8""
	NumPad9=""9""
	NumPadDivide=""/""
	NumPadMultiply=""*""
	NumPadMinus=""-""
	NumPadPlus=""+""
	NumPadPoint="".""
	/>
<AlternativeSet
	F1=""\e[1;2P""
	F2=""\e[1;2Q""
	F3=""\e[1;2R""
	F4=""\e[1;2S""
	F5=""\e[15;2~""
	F6=""\e[17;2~""
	F7=""\e[18;2~""
	F8=""\e[19;2~""
	F9=""\e[20;2~""
	F10=""\e[21;2~""
	F11=""\e[23;2~""
	F12=""\e[24;2~""
	ArrowUp=""\eOA""
	ArrowDown=""\eOB""
	ArrowRight=""\eOC""
	ArrowLeft=""\eOD""
	PgUp=""\e[5~""
	PgDn=""\e[6~""
	Home=""\eOH""
	End=""\eOF""
	Ins=""\e[2~""
	Del=""\e[3~""
	NumPad0=""\e[2~""
	NumPad1=""\e[F""
	NumPad2=""\e[B""
	NumPad3=""\e[6~""
	NumPad4=""\e[D""
	NumPad5=""\e[E""
	NumPad6=""\e[C""
	NumPad7=""\e[H""
	NumPad8=""\e[A""
	NumPad9=""\e[5~""
	NumPadDivide=""\eOo""
	NumPadMultiply=""\eOj""
	NumPadMinus=""\eOm""
	NumPadPlus=""\eOk""
	NumPadPoint=""\e[3~""
	/>
<AlternativeSet2
	ArrowUp=""\e[1;5A""
	ArrowDown=""\e[1;5B""
	ArrowRight=""\e[1;5C""
	ArrowLeft=""\e[1;5D""
	Home=""\e[1;5H""
	End=""\e[1;5F""
	/>
<Options
	EmulTermKeypad=""1""
	/>"
			);
		}

		/// <summary>
		/// Default map for VT100. It has no AlternativeSet2, and many entries are empty strings,
		/// which GetKeyMap treats as unmapped. As a result, Backspace and Del fall back to the raw
		/// table, while keys such as F11 or PgUp send nothing.
		/// </summary>
		public static string GetDefaultKeyMapXml_VT100()
		{
			return FormatAsKeyMapXml(
@"<NormalSet
	F1=""\eOP""
	F2=""\eOQ""
	F3=""\eOR""
	F4=""\eOS""
	F5=""\eOt""
	F6=""\eOu""
	F7=""\eOv""
	F8=""\eOl""
	F9=""\eOw""
	F10=""\eOx""
	F11=""""
	F12=""""
	ArrowUp=""\e[A""
	ArrowDown=""\e[B""
	ArrowRight=""\e[C""
	ArrowLeft=""\e[D""
	PgUp=""""
	PgDn=""""
	Home=""""
	End=""""
	Ins=""""
	Del=""""
	Backspace=""""
	NumPad0=""0""
	NumPad1=""1""
	NumPad2=""2""
	NumPad3=""3""
	NumPad4=""4""
	NumPad5=""5""
	NumPad6=""6""
	NumPad7=""7""
	NumPad8=""8""
	NumPad9=""9""
	NumPadDivide=""/""
	NumPadMultiply=""*""
	NumPadMinus=""-""
	NumPadPlus=""+""
	NumPadPoint="".""
	/>
<AlternativeSet
	F1=""""
	F2=""""
	F3=""""
	F4=""""
	F5=""""
	F6=""""
	F7=""""
	F8=""""
	F9=""""
	F10=""""
	F11=""""
	F12=""""
	ArrowUp=""\eOA""
	ArrowDown=""\eOB""
	ArrowRight=""\eOC""
	ArrowLeft=""\eOD""
	PgUp=""""
	PgDn=""""
	Home=""""
	End=""""
	Ins=""""
	Del=""""
	NumPad0=""\eOp""
	NumPad1=""\eOq""
	NumPad2=""\eOr""
	NumPad3=""\eOs""
	NumPad4=""\eOt""
	NumPad5=""\eOu""
	NumPad6=""\eOv""
	NumPad7=""\eOw""
	NumPad8=""\eOx""
	NumPad9=""\eOy""
	NumPadDivide=""\eOo""
	NumPadMultiply=""\eOj""
	NumPadMinus=""\eOm""
	NumPadPlus=""\eOk""
	NumPadPoint=""\eOn""
	/>
<Options
	EmulTermKeypad=""1""
	/>"
			);
		}

		/// <summary>
		/// Walks a key-map file without changing any instance. It hands the reader to
		/// OnXmlNode_KeyMap for each set element, with its EnumMapValueId, and to OnXmlNode_Options
		/// for Options; the callbacks read the attributes of the current element. A zero-length
		/// file produces no callbacks.
		/// </summary>
		public static void LoadFromFile(
									string strAbsFilePath,
									Action<XmlReader, EnumMapValueId>	OnXmlNode_KeyMap,
									Action<XmlReader>	OnXmlNode_Options)
		{
			try
			{
				using (FileStream aStreamSrc = File.OpenRead(strAbsFilePath))
				{
					if (aStreamSrc.Length > 0)
					{
						using (XmlReader xmlSrc = XmlReader.Create(aStreamSrc))
						{
							while (xmlSrc.Read())
							{
								if (XmlNodeType.Element == xmlSrc.NodeType &&
									!string.IsNullOrEmpty(xmlSrc.Name))
								{
									if (string.Compare(xmlSrc.Name, _CONST_strXmlNodeName_ROOT, StringComparison.OrdinalIgnoreCase) == 0)
									{
										break;
									}
								}
							}

							while (xmlSrc.Read())
							{
								if (XmlNodeType.Element == xmlSrc.NodeType &&
									!string.IsNullOrEmpty(xmlSrc.Name))
								{
									switch (xmlSrc.Name)
									{
									case _CONST_strXmlNodeName_NORMAL:
										OnXmlNode_KeyMap(xmlSrc, EnumMapValueId.Normal);
										break;
									case _CONST_strXmlNodeName_ALT1:
										OnXmlNode_KeyMap(xmlSrc, EnumMapValueId.Alt_1);
										break;
									case _CONST_strXmlNodeName_ALT2:
										OnXmlNode_KeyMap(xmlSrc, EnumMapValueId.Alt_2);
										break;
									case _CONST_strXmlNodeName_OPTIONS:
										OnXmlNode_Options(xmlSrc);
										break;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				// A failure is swallowed only when SharedUtil.IsFileEmpty reports the file as
				// empty; any other failure, such as malformed XML in a non-empty file, is
				// rethrown.
				if (!SharedUtil.IsFileEmpty(strAbsFilePath))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Loads the existing file through XmlHelper and gives the callbacks the root's NormalSet,
		/// AlternativeSet, AlternativeSet2 and Options nodes, in that order, so they can write
		/// their values. It then saves the document back to the same path.
		/// </summary>
		public static void SaveToFile(
			string strAbsFilePath,
			Action<System.Xml.Linq.XElement, EnumMapValueId>	OnXmlNode_KeyMap,
			Action<System.Xml.Linq.XElement>					OnXmlNode_Options)
		{
			var xmlDocKeyMap = XmlHelper.LoadXmlFromFile(strAbsFilePath, true);
			var xmlNodeKeyMap = xmlDocKeyMap.GetXmlNode(true,
							_CONST_strXmlNodeName_ROOT);
			// When no root node is returned, the callbacks are skipped but the document is still
			// saved.
			if (xmlNodeKeyMap != null)
			{
				OnXmlNode_KeyMap(
									xmlNodeKeyMap.GetXmlNode(true, _CONST_strXmlNodeName_NORMAL),
									EnumMapValueId.Normal);
				OnXmlNode_KeyMap(
									xmlNodeKeyMap.GetXmlNode(true, _CONST_strXmlNodeName_ALT1),
									EnumMapValueId.Alt_1);
				OnXmlNode_KeyMap(
									xmlNodeKeyMap.GetXmlNode(true, _CONST_strXmlNodeName_ALT2),
									EnumMapValueId.Alt_2);

				OnXmlNode_Options(
									xmlNodeKeyMap.GetXmlNode(true, _CONST_strXmlNodeName_OPTIONS));
			}

			XmlHelper.SaveXmlToFile(xmlDocKeyMap, strAbsFilePath);
		}

		#endregion
	}
}
