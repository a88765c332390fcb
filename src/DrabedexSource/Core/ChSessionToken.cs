/*
 * Holds one address-book session entry: connection type, profile, macro and capture settings, six
 * per-transport property groups, change notification and a dirty flag. Load resets everything and
 * then feeds the entry's XML through a per-element callback that routes each element path to the
 * matching group. After parsing, it moves any user name and password embedded in a TCP/IP address
 * into auto-login, loads the named configuration profile and derives auto-login's enabled state.
 * Save rewrites the Connection and Misc nodes of the existing XML document and clears IsModified.
 * Auto-login passwords are stored as hex text produced by a Blowfish round trip. Notes live in a
 * separate file per entry, and the connection type can be read without a full load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;

using ValvoVia.Crypto;
using ValvoVia.Sockets;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session.ConfigurationProfile;

namespace ValvoVia.Terminal.Session.SessionToken
{
	/// <summary>
	/// Property setters go through the overridden SetValue, so a real change raises PropertyChanged
	/// and marks the token modified. Changes inside the six child groups reach this object through
	/// MemberPropertyChanged.
	/// </summary>
	public class IChSessionToken : IChNotifyPropertyChanged
	{
		/// <summary>
		/// Path relative to the address-book home folder, as Load and Save resolve it. The notes
		/// methods also use it as their file key.
		/// </summary>
		private string m_strFilePath = string.Empty;
		public string FilePath
		{
			get
			{
				return m_strFilePath;
			}
			set
			{
				// FileNameOnly and FolderPathToDisplayText are computed from this path, so they
				// get their own notifications only when SetValue reports a change.
				if (SetValue(ref m_strFilePath, value))
				{
					NotifyPropertyChanged(nameof(FileNameOnly));
					NotifyPropertyChanged(nameof(FolderPathToDisplayText));
				}
			}
		}

		public string FileNameOnly => GetFileNameOnly();

		public string FolderPathToDisplayText => GetFolderPathAsDisplayText();

		/// <summary>
		/// Stays UNKNOWN until Load or Reset runs; Reset sets it to TcpIp.
		/// </summary>
		private EnumConnectionType m_en_ConnectionType = EnumConnectionType.UNKNOWN;
		public EnumConnectionType ConnectionType
		{
			get
			{
				return m_en_ConnectionType;
			}
			set
			{
				SetValue(ref m_en_ConnectionType, value);
			}
		}

		private string m_strConfigurationProfileName = string.Empty;
		public string ConfigurationProfileName
		{
			get
			{
				return m_strConfigurationProfileName;
			}
			set
			{
				SetValue(ref m_strConfigurationProfileName, value);
			}
		}

		/// <summary>
		/// A plain auto-property, not routed through SetValue, so assigning it neither raises
		/// PropertyChanged nor sets IsModified.
		/// </summary>
		public IChConfigurationProfile? ConfigurationProfile { get; set; }

		private string m_strMacroFile = string.Empty;
		public string MacroFile
		{
			get
			{
				return m_strMacroFile;
			}
			set
			{
				SetValue(ref m_strMacroFile, value);
			}
		}

		private IChSessionDataCapture.EnumCaptureMode m_enDataCaptureMode = IChSessionDataCapture.EnumCaptureMode.None;
		public IChSessionDataCapture.EnumCaptureMode DataCaptureMode
		{
			get
			{
				return m_enDataCaptureMode;
			}
			set
			{
				SetValue(ref m_enDataCaptureMode, value);
			}
		}

		/// <summary>
		/// The six groups are created once and never replaced, because the constructor subscribes
		/// to them. Reset clears them in place instead of swapping instances.
		/// </summary>
		public IChSessionTokenProperties_TCPIP TCPIP { get; } = new IChSessionTokenProperties_TCPIP();

		public IChSessionTokenProperties_SerialDevice SERIAL { get; } = new IChSessionTokenProperties_SerialDevice();

		public IChSessionTokenProperties_BluetoothRfcomm BLUETOOTH { get; } = new IChSessionTokenProperties_BluetoothRfcomm();

		public IChSessionTokenProperties_WinPTY WinPTY { get; } = new IChSessionTokenProperties_WinPTY();

		public IChSessionTokenProperties_AutoLogin AutoLogin { get; } = new IChSessionTokenProperties_AutoLogin();

		public IChSessionTokenProperties_MISC MISC { get; } = new IChSessionTokenProperties_MISC();

		private bool m_bIsModified = false;
		public bool IsModified
		{
			get
			{
				return m_bIsModified;
			}
			set
			{
				SetValue(ref m_bIsModified, value);
			}
		}

		/// <summary>
		/// Hooks every child group so that an edit inside any of them marks the whole token
		/// modified.
		/// </summary>
		public IChSessionToken()
		{
			TCPIP.PropertyChanged += MemberPropertyChanged;
			BLUETOOTH.PropertyChanged += MemberPropertyChanged;
			SERIAL.PropertyChanged += MemberPropertyChanged;
			WinPTY.PropertyChanged += MemberPropertyChanged;
			AutoLogin.PropertyChanged += MemberPropertyChanged;
			MISC.PropertyChanged += MemberPropertyChanged;
		}

		/// <summary>
		/// Passes the base setter's result through unchanged, and on true also sets IsModified. The
		/// name check skips IsModified itself so that setting the flag does not re-enter this path.
		/// </summary>
		protected override bool SetValue<T>(ref T TargetProperty, T NewValue, [CallerMemberName] string? strPropertyName = null)
		{
			if (base.SetValue(ref TargetProperty, NewValue, strPropertyName))
			{
				if (strPropertyName != nameof(IsModified))
					IsModified = true;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Hands the sender, the six groups and their property names to the base helper so the
		/// change is re-announced on this object. The token is then marked modified whichever group
		/// sent the event.
		/// </summary>
		private void MemberPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			NotifyPropertyChanged(sender, [TCPIP, BLUETOOTH, SERIAL, WinPTY, AutoLogin, MISC], [nameof(TCPIP), nameof(BLUETOOTH), nameof(SERIAL), nameof(WinPTY), nameof(AutoLogin), nameof(MISC)], e.PropertyName);
			IsModified = true;
		}

		/// <summary>
		/// Takes the text after the last separator. On Windows, where the separator is a backslash,
		/// "Servers\Lab\router" gives "router"; a path with no separator comes back whole.
		/// </summary>
		private string GetFileNameOnly()
		{
			int nPos = m_strFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

			if (nPos >= 0)
			{
				return m_strFilePath.Substring(nPos + 1);
			}

			return m_strFilePath;
		}

		/// <summary>
		/// Replaces separators in the folder part with a chevron. "Servers\Lab\router" gives
		/// "Servers » Lab". A path with no separator, including an empty one, gives "&lt;top&gt;",
		/// and a path like "\router" gives an empty string.
		/// </summary>
		private string GetFolderPathAsDisplayText()
		{
			int nPos = m_strFilePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

			if (nPos >= 0)
			{
				return m_strFilePath.Substring(0, nPos).Replace(System.IO.Path.DirectorySeparatorChar.ToString(), " » ");
			}

			return "<top>";
		}

		/// <summary>
		/// Applies settings carried in a connect URL's query on top of the loaded ones. It must
		/// follow Load, because Load starts with Reset and would wipe these overrides. An empty or
		/// null query changes nothing.
		/// </summary>
		public void OverrideSettingsFromUrl(IChConnectUrl ConnectUrl)
		{
			// Should be run after Load()

			if (string.IsNullOrEmpty(ConnectUrl.Query))
			{
				return;
			}

			// Only TCP/IP entries whose default protocol is SSH use the query; every other type or
			// protocol ignores it.
			if (ConnectionType == EnumConnectionType.TcpIp)
			{
				switch (TCPIP.DefaultProtocol)
				{
					case EnumTcpIpProtocol.SSH:
						{
							string? strCommand;
							bool? bX11_EnableForwarding;
							string? strX11_DisplayLocation, strPrivateKeyFilePath;

							IChSSH2.DecodeSettings(ConnectUrl.Query, out strCommand, out bX11_EnableForwarding, out strX11_DisplayLocation, out strPrivateKeyFilePath);

							// Each decoded value overrides only when present. The command must be
							// non-empty, while the display location and key path are taken
							// whenever they are non-null, so an empty string clears them.
							if (!string.IsNullOrEmpty(strCommand))
							{
								TCPIP.SSH.ExecCommand = strCommand;
							}

							if (bX11_EnableForwarding.HasValue == true)
							{
								TCPIP.SSH.X11_EnableForwarding = bX11_EnableForwarding.Value;
							}

							if (strX11_DisplayLocation != null)
							{
								TCPIP.SSH.X11_DisplayLocation = strX11_DisplayLocation;
							}

							if (strPrivateKeyFilePath != null)
							{
								TCPIP.SSH.PrivateKeyFileName = strPrivateKeyFilePath;
							}

							break;
						}
				}
			}
		}

		/// <summary>
		/// IsModified is cleared last because every earlier assignment, including each group's
		/// Reset raising change events, can set it.
		/// </summary>
		public void Reset()
		{
			FilePath = string.Empty;
			ConnectionType = EnumConnectionType.TcpIp;
			ConfigurationProfileName = string.Empty;
			ConfigurationProfile = null;

			TCPIP.Reset();
			BLUETOOTH.Reset();
			SERIAL.Reset();
			WinPTY.Reset();
			AutoLogin.Reset();
			MISC.Reset();

			MacroFile = string.Empty;

			DataCaptureMode = IChSessionDataCapture.EnumCaptureMode.None;

			IsModified = false;
		}

		/// <summary>
		/// Loading starts from Reset so that anything missing from the file keeps its default. The
		/// relative path is stored before parsing, so it survives even when the file turns out to
		/// be empty.
		/// </summary>
		public void Load(string strRelFilePath, IChHomeFolderManager HomeFolderManager, bool bRawTcpIpRemoteAddress = false)
		{
			Reset();

			FilePath = strRelFilePath;

			// Set after Reset and before parsing, so the SSH group's key folder always comes from
			// the home folder manager.
			TCPIP.SSH.PrivateKeyFolderPath = HomeFolderManager.DIRPATH_SSHAuthKeys;

			string strFile = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.AddressBook, strRelFilePath);

			// XML Read
			try
			{
				XmlHelper.ReadXmlFromFile(strFile, "DrabedexSessionToken", OnReadXmlElement_SessionToken);

				// Unless the caller asks for the raw address, a TCP/IP address that parses as a
				// connect URL is split. Its user name and password fill auto-login only where the
				// file left them empty, and the stored address is replaced by the host alone. The
				// split form reaches disk only on a later Save, because IsModified is cleared at
				// the end of Load.
				if (ConnectionType == EnumConnectionType.TcpIp && bRawTcpIpRemoteAddress == false)
				{
					IChConnectUrl? connectUrl = IChConnectUrl.Parse(TCPIP.RemoteAddress);
					if (connectUrl != null)
					{
						if (string.IsNullOrEmpty(AutoLogin.UserName) && string.IsNullOrEmpty(connectUrl.UserName) == false)
						{
							AutoLogin.UserName = connectUrl.UserName;
						}
						if (string.IsNullOrEmpty(AutoLogin.Password) && string.IsNullOrEmpty(connectUrl.Password) == false)
						{
							AutoLogin.Password = connectUrl.Password;
						}
						// Setting "Remote Address" from the URL without ID/Pass
						TCPIP.RemoteAddress = connectUrl.Host;
					}
				}
			}
			catch
			{
				// A read failure is tolerated only for an empty file, which loads as a fresh entry
				// keeping just its path. Any other failure is rethrown with the token partly
				// filled.
				if (SharedUtil.IsFileEmpty(strFile) == true)
				{
					Reset();
					FilePath = strRelFilePath;
				}
				else
				{
					throw;
				}
			}

			// If the named profile fails to load, the name and object are dropped so the entry
			// still opens. A later Save then writes an empty profile name.
			if (string.IsNullOrEmpty(ConfigurationProfileName) == false)
			{
				try
				{
					ConfigurationProfile = new IChConfigurationProfile();
					ConfigurationProfile.LoadFromFile(ConfigurationProfileName, HomeFolderManager);
				}
				catch
				{
					ConfigurationProfileName = string.Empty;
					ConfigurationProfile = null;
				}
			}

			// The enabled flag is not stored in the XML; it is derived from whether any auto-login
			// string was loaded.
			AutoLogin.SyncEnabledState();

			// Cleared last because parsing, the URL split, the profile fallback and
			// SyncEnabledState all run through setters or notifications that can mark the token
			// modified.
			IsModified = false;
		}

		/// <summary>
		/// Called once per element with its path below the root. Missing attributes become empty
		/// strings through NoNull, and enums, ints and bools fall back to the given defaults. It
		/// always returns true.
		/// </summary>
		private bool OnReadXmlElement_SessionToken(string strCurrentElementPath, XmlReader XmlSource, object? objReadArgs)
		{
			switch (strCurrentElementPath)
			{
				case "Connection":
					// A missing or unrecognised type leaves the entry as UNKNOWN, and Save then
					// writes no transport subnode for it.
					ConnectionType = SharedUtil.GetEnumFromName<EnumConnectionType>(XmlSource["Type"], EnumConnectionType.UNKNOWN, true);
					ConfigurationProfileName = StringUtil.NoNull(XmlSource["ConfigurationProfile"]);
					MacroFile = StringUtil.NoNull(XmlSource["MacroFile"]);
					DataCaptureMode = SharedUtil.GetEnumFromName(XmlSource["StartupCaptureMode"], IChSessionDataCapture.EnumCaptureMode.None);
					break;

				case "Connection/TCPIP":
					TCPIP.RemoteAddress = StringUtil.NoNull(XmlSource["Address"]);
					TCPIP.DefaultProtocol = SharedUtil.GetEnumFromName(XmlSource["DefaultProtocol"], EnumTcpIpProtocol.SSH);
					break;

				case "Connection/SerialDevice":
					SERIAL.DecodeSettings(XmlSource["PortName"], XmlSource["Settings"]);
					break;

				case "Connection/BluetoothRfcomm":
					BLUETOOTH.DeviceId = StringUtil.NoNull(XmlSource["DeviceId"]);
					BLUETOOTH.ServiceId = StringUtil.NoNull(XmlSource["ServiceId"]);
					break;

				case "Connection/WinPTY":
					WinPTY.ExePath = StringUtil.NoNull(XmlSource["ExePath"]);
					WinPTY.CmdLineArgs = StringUtil.NoNull(XmlSource["CmdLineArgs"]);
					WinPTY.StartInFolderPath = StringUtil.NoNull(XmlSource["StartInFolderPath"]);
					break;

				case "Misc":
					MISC.NoWindowTitleChange = StringToValueHelper.ToBool(XmlSource["NoWindowTitleChange"], false);
					break;

				default:
					// Paths not handled above are tried against SSH, Telnet and TCPDirect in turn,
					// and the first match stops the chain. Only then is auto-login tried; a path
					// matching none of them is ignored.
					if (ReadOptions_SSH(TCPIP.SSH, strCurrentElementPath, XmlSource) == false
						&& ReadOptions_TELNET(TCPIP.TELNET, strCurrentElementPath, XmlSource) == false
						&& ReadOptions_TCPDirect(TCPIP.TCPDirect, strCurrentElementPath, XmlSource) == false
						)
					{
						ReadOptions_AutoLogin(AutoLogin, strCurrentElementPath, XmlSource);
					}
					break;
			}

			return true;
		}

		private bool ReadOptions_SSH(IChSessionTokenProperties_SSH UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
		{
			if (strCurrentElementPath == "Connection/TCPIP/SSH")
			{
				// A missing or unparsable port falls back to the SSH default port.
				UpdateTarget.RemotePort = StringToValueHelper.ToInt(XmlSource["Port"], SSHConst.DefaultPortNumber);
				UpdateTarget.ExecCommand = StringUtil.NoNull(XmlSource["ExecCommand"]);
				UpdateTarget.PrivateKeyFileName = StringUtil.NoNull(XmlSource["KeyFile_publickey"]);
				UpdateTarget.X11_EnableForwarding = StringToValueHelper.ToBool(XmlSource["X11_EnableForwarding"], false);
				UpdateTarget.X11_DisplayLocation = StringUtil.NoNull(XmlSource["X11_DisplayLocation"]);
				return true;
			}
			return false;
		}

		private bool ReadOptions_TELNET(IChSessionTokenProperties_TELNET UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
		{
			if (strCurrentElementPath == "Connection/TCPIP/Telnet")
			{
				// A missing port falls back to the Telnet default.
				UpdateTarget.RemotePort = StringToValueHelper.ToInt(XmlSource["Port"], Sockets.TELNET.TelnetConst.DefaultPortNumber);
				return true;
			}
			return false;
		}

		private bool ReadOptions_TCPDirect(IChSessionTokenProperties_TCPDirect UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
		{
			if (strCurrentElementPath == "Connection/TCPIP/TCPDirect")
			{
				// TCPDirect is the only group whose read includes TLS settings.
				UpdateTarget.RemotePort = StringToValueHelper.ToInt(XmlSource["Port"], Sockets.TCPDirect.TCPDirectConst.DefaultPortNumber);
				UpdateTarget.EnableTls = StringToValueHelper.ToBool(XmlSource["EnableTls"], false);
				UpdateTarget.TlsRemoteValidationHostName = StringUtil.NoNull(XmlSource["TlsRemoteValidationHostName"]);
				return true;
			}
			return false;
		}

		private bool ReadOptions_AutoLogin(IChSessionTokenProperties_AutoLogin UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
		{
			switch (strCurrentElementPath)
			{
				case "Connection/AutoLogin/UserID":
					UpdateTarget.UserName = StringUtil.NoNull(XmlSource["Send"]);
					UpdateTarget.PromptForUserName = StringUtil.NoNull(XmlSource["Prompt"]);
					return true;

				case "Connection/AutoLogin/Password":
					// The file holds the hex-encrypted form; it is decrypted here, so the
					// in-memory Password is plain text.
					UpdateTarget.Password = EncryptPassword(XmlSource["Send"], false);
					UpdateTarget.PromptForPassword = StringUtil.NoNull(XmlSource["Prompt"]);
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reversible password encoding. The key is the 16-byte MD5 hash of a fixed ASCII string.
		/// Null or empty input returns an empty string in both directions.
		/// </summary>
		protected static string EncryptPassword(string? strSrc, bool bEncrypt)
		{
			// bEncrypt = true  : Encrypts "strInput" and returns a HEX string.
			// bEncrypt = false : Decrypts "strInput(a HEX string)" and returns a Unicode string.

			if (string.IsNullOrEmpty(strSrc))
			{
				return string.Empty;
			}

			byte[] bytedata;
			byte[] KEY = Encoding.ASCII.GetBytes("<PASSWORD_ENCRYPTION_KEY>");
			KEY = CryptoHelper.CalcHash_MD5(KEY);

			if (bEncrypt == true)
			{
				// The appended NUL marks the end of the text so that decoding can drop the block
				// padding added later (the #0 tag ties the two places together).
				strSrc += '\0';
				// UTF-16 gives two bytes per character. For example, "ab" plus the NUL is 3
				// characters, or 6 bytes, before padding.
				bytedata = Encoding.Unicode.GetBytes(strSrc);
			}
			else
			{
				// Each group of four hex digits yields two bytes, so 16 hex characters fill 8
				// bytes. Parsing stops at a trailing partial group or at non-hex text, and the
				// remaining bytes stay zero.
				bytedata = new byte[strSrc.Length / 2];
				int j = 0;
				ushort cval;
				for (int i = 0; i < strSrc.Length; i += 4)
				{
					if ((i + 4 > strSrc.Length) || (ushort.TryParse(strSrc.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, null, out cval) == false))
					{
						break;
					}
					// BitConverter uses the machine byte order, which mirrors how the encrypt
					// branch turns byte pairs into hex below.
					Array.Copy(BitConverter.GetBytes(cval), 0, bytedata, j, 2);
					j += 2;
				}
			}

			// Pads the buffer to a multiple of 8 bytes, the Blowfish block size. The 6-byte
			// example becomes 8 bytes.
			CryptoHelper.AlignArraySize(ref bytedata, 8, true); // #0

			CryptoHelper.Encrypt_Blowfish(bEncrypt, KEY, bytedata, null);

			string TrgResultString = string.Empty;

			if (bEncrypt == true)
			{
				// Every two encrypted bytes become four uppercase hex digits, so the 8-byte
				// example is stored as 16 hex characters.
				for (int i = 0; i < bytedata.Length; i += 2)
				{
					TrgResultString += string.Format("{0:X4}", BitConverter.ToUInt16(bytedata, i));
				}			
			}
			else
			{
				char c;
				for (int i = 0; i < bytedata.Length; i += 2)
				{
					c = BitConverter.ToChar(bytedata, i);
					// Stops at the first NUL, which drops the terminator added on encryption and
					// any padding after it.
					if (c == '\0')
					{
						break; // #0
					}
					TrgResultString += c;
				}
			}

			return TrgResultString;
		}

		/// <summary>
		/// Does nothing for an entry with no path. The existing file is loaded and edited rather
		/// than rebuilt, so root children other than Connection and Misc are left as they were.
		/// </summary>
		public void Save(IChHomeFolderManager HomeFolderManager)
		{
			if (string.IsNullOrEmpty(FilePath))
			{
				return;
			}

			string strFile = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.AddressBook, FilePath);

			// Load XML
			XDocument XmlDoc = XmlHelper.LoadXmlFromFile(strFile, true);
			XElement? XmlRootItem = XmlHelper.GetXmlNode(XmlDoc, true, "DrabedexSessionToken");

			// Save settings to XML
			if (XmlRootItem != null)
			{
				WriteOptions_CONNECTION(XmlRootItem);
				WriteOptions_MISC(XmlRootItem, MISC);
			}

			// Save XML
			XmlHelper.SaveXmlToFile(XmlDoc, strFile);

			// Reset
			IsModified = false;
		}

		/// <summary>
		/// Empties the Connection node of all attributes and children, then writes only the current
		/// type's subnode. Settings of other transport types are therefore dropped from the file.
		/// </summary>
		private void WriteOptions_CONNECTION(XElement XmlRootItem)
		{
			// Delete XML node "Connection" and sub-nodes
			XElement? itemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "Connection");
			if (itemXml == null)
			{
				return;
			}
			itemXml.RemoveAll();

			// Re-add XML node "Connection"
			itemXml.SetAttributeValue("Type", ConnectionType.ToString());
			itemXml.SetAttributeValue("ConfigurationProfile", ConfigurationProfileName);
			itemXml.SetAttributeValue("MacroFile", MacroFile);
			// A null value removes the attribute, so the default capture mode None is simply
			// omitted.
			itemXml.SetAttributeValue("StartupCaptureMode", (DataCaptureMode == IChSessionDataCapture.EnumCaptureMode.None) ? null : DataCaptureMode.ToString());

			// An UNKNOWN type matches no case and writes no subnode; auto-login is still written
			// below.
			switch (ConnectionType)
			{
				case EnumConnectionType.TcpIp:
					{
						// Add XML node "Connection/TCPIP"
						XElement? SubItemXml = XmlHelper.GetXmlNode(itemXml, true, "TCPIP");
						if (SubItemXml != null)
						{
							SubItemXml.SetAttributeValue("Address", TCPIP.RemoteAddress);
							SubItemXml.SetAttributeValue("DefaultProtocol", TCPIP.DefaultProtocol.ToString());

							WriteOptions_SSH(SubItemXml, TCPIP.SSH);
							WriteOptions_TELNET(SubItemXml, TCPIP.TELNET);
							WriteOptions_TCPDirect(SubItemXml, TCPIP.TCPDirect);
						}

						break;
					}

				case EnumConnectionType.SerialDevice:
					{
						// Re-add XML node "Connection/SerialDevice"
						XElement? SubItemXml = XmlHelper.GetXmlNode(itemXml, true, "SerialDevice");
						if (SubItemXml != null)
						{
							SubItemXml.SetAttributeValue("PortName", SERIAL.PortName);
							SubItemXml.SetAttributeValue("Settings", SERIAL.EncodeSettings());
						}

						break;
					}

				case EnumConnectionType.BluetoothRfcomm:
					{
						// Re-add XML node "Connection/BluetoothRfcomm"
						XElement? SubItemXml = XmlHelper.GetXmlNode(itemXml, true, "BluetoothRfcomm");
						if (SubItemXml != null)
						{
							SubItemXml.SetAttributeValue("DeviceId", BLUETOOTH.DeviceId);
							SubItemXml.SetAttributeValue("ServiceId", BLUETOOTH.ServiceId);;
						}

						break;
					}

				case EnumConnectionType.WinPTY:
					{
						// Re-add XML node "Connection/WinPTY"
						XElement? SubItemXml = XmlHelper.GetXmlNode(itemXml, true, "WinPTY");
						if (SubItemXml != null)
						{
							SubItemXml.SetAttributeValue("ExePath", WinPTY.ExePath);
							SubItemXml.SetAttributeValue("CmdLineArgs", WinPTY.CmdLineArgs);
							SubItemXml.SetAttributeValue("StartInFolderPath", WinPTY.StartInFolderPath);
						}

						break;
					}
			}

			// Add XML node "Connection/AutoLogin"
			WriteOptions_AutoLogin(itemXml, AutoLogin);
		}

		/// <summary>
		/// The X11 flag is written as an XML boolean, unlike EnableTls and NoWindowTitleChange,
		/// which go through ToIntString.
		/// </summary>
		private void WriteOptions_SSH(XElement XmlRootItem, IChSessionTokenProperties_SSH SourceOptions)
		{
			XElement? SubItemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "SSH");
			if (SubItemXml == null)
			{
				return;
			}

			SubItemXml.SetAttributeValue("Port", SourceOptions.RemotePort);
			SubItemXml.SetAttributeValue("ExecCommand", SourceOptions.ExecCommand);
			SubItemXml.SetAttributeValue("KeyFile_publickey", SourceOptions.PrivateKeyFileName);
			SubItemXml.SetAttributeValue("X11_EnableForwarding", SourceOptions.X11_EnableForwarding);
			SubItemXml.SetAttributeValue("X11_DisplayLocation", SourceOptions.X11_DisplayLocation);
		}

		private void WriteOptions_TELNET(XElement XmlRootItem, IChSessionTokenProperties_TELNET SourceOptions)
		{
			XElement? SubItemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "Telnet");
			if (SubItemXml == null)
			{
				return;
			}

			SubItemXml.SetAttributeValue("Port", SourceOptions.RemotePort);
		}

		private void WriteOptions_TCPDirect(XElement XmlRootItem, IChSessionTokenProperties_TCPDirect SourceOptions)
		{
			XElement? SubItemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "TCPDirect");
			if (SubItemXml == null)
			{
				return;
			}

			SubItemXml.SetAttributeValue("Port", SourceOptions.RemotePort);
			SubItemXml.SetAttributeValue("EnableTls", StringToValueHelper.ToIntString(SourceOptions.EnableTls));
			SubItemXml.SetAttributeValue("TlsRemoteValidationHostName", SourceOptions.TlsRemoteValidationHostName);
		}

		/// <summary>
		/// When all four auto-login strings are empty, any existing AutoLogin node is removed
		/// instead of being written blank, so Load will see it as disabled.
		/// </summary>
		private void WriteOptions_AutoLogin(XElement XmlRootItem, IChSessionTokenProperties_AutoLogin SourceOptions)
		{
			if (SourceOptions.IsEmpty())
			{
				XElement? oldItemXml = XmlHelper.GetXmlNode(XmlRootItem, false, "AutoLogin");
				if (oldItemXml != null)
				{
					oldItemXml.Remove();
				}
				return;
			}

			// Add XML node "Connection/AutoLogin"
			XElement? SubItemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "AutoLogin");

			if (SubItemXml != null)
			{
				// Add XML node "Connection/AutoLogin/UserID"
				XElement? SubSubItemXml = XmlHelper.GetXmlNode(SubItemXml, true, "UserID");

				if (SubSubItemXml != null)
				{
					SubSubItemXml.SetAttributeValue("Prompt", SourceOptions.PromptForUserName);
					SubSubItemXml.SetAttributeValue("Send", SourceOptions.UserName);

					// Add XML node "Connection/AutoLogin/Password"
					SubSubItemXml = XmlHelper.GetXmlNode(SubItemXml, true, "Password");

					if (SubSubItemXml != null)
					{
						SubSubItemXml.SetAttributeValue("Prompt", SourceOptions.PromptForPassword);
						SubSubItemXml.SetAttributeValue("Send", EncryptPassword(SourceOptions.Password, true));
					}
				}
			}
		}

		/// <summary>
		/// Empties the Misc node before writing, so attributes no longer in use disappear from it.
		/// </summary>
		private void WriteOptions_MISC(XElement XmlRootItem, IChSessionTokenProperties_MISC SourceOptions)
		{
			XElement? itemXml = XmlHelper.GetXmlNode(XmlRootItem, true, "Misc");
			if (itemXml == null)
			{
				return;
			}

			// Add XML node "Misc"
			itemXml.RemoveAll();
			itemXml.SetAttributeValue("NoWindowTitleChange", StringToValueHelper.ToIntString(MISC.NoWindowTitleChange));
		}

		/// <summary>
		/// Notes are looked up in the notes home folder under the same relative path as the entry.
		/// A missing path or missing file yields an empty string.
		/// </summary>
		public string LoadNotes(IChHomeFolderManager HomeFolderManager)
		{
			return LoadNotes(FilePath, HomeFolderManager);
		}

		public static string LoadNotes(string strRelFilePathWithoutExt, IChHomeFolderManager HomeFolderManager)
		{
			if (string.IsNullOrEmpty(strRelFilePathWithoutExt) == false)
			{
				string strAbsFilePath = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.SessionTokenNotes, strRelFilePathWithoutExt);
				if (File.Exists(strAbsFilePath))
				{
					return SharedUtil.LoadTextFromFile(strAbsFilePath);
				}
			}
			return string.Empty;
		}

		public void SaveNotes(string strNotes, IChHomeFolderManager HomeFolderManager)
		{
			SaveNotes(strNotes, FilePath, HomeFolderManager);
		}

		/// <summary>
		/// An empty path throws. Saving empty notes deletes the notes file instead of writing an
		/// empty one, and File.Delete does not fail when the file is already absent.
		/// </summary>
		public static void SaveNotes(string strNotes, string strRelFilePathWithoutExt, IChHomeFolderManager HomeFolderManager)
		{
			ArgumentException.ThrowIfNullOrEmpty(strRelFilePathWithoutExt, nameof(strRelFilePathWithoutExt));
			string strAbsFilePath = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.SessionTokenNotes, strRelFilePathWithoutExt);

			if (string.IsNullOrEmpty(strNotes))
			{
				File.Delete(strAbsFilePath);
			}
			else
			{
				SharedUtil.SaveTextToFile(strAbsFilePath, strNotes);
			}
		}

		/// <summary>
		/// The one-element array acts as a mutable box passed through the reader's object argument.
		/// Any read failure returns UNKNOWN.
		/// </summary>
		public static EnumConnectionType ReadConnectionType(string strRelFilePath, IChHomeFolderManager HomeFolderManager)
		{
			EnumConnectionType[] connectionType = [EnumConnectionType.UNKNOWN];

			string strAbsFilePath = HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.AddressBook, strRelFilePath);

			// XML Read
			try
			{
				XmlHelper.ReadXmlFromFile(strAbsFilePath, "DrabedexSessionToken", OnReadXmlElement_GetConnectionType, connectionType);
			}
			catch
			{
				// Just pass the default value
			}

			return connectionType[0];
		}

		/// <summary>
		/// Fills the box from the Connection element's Type attribute. It returns false once that
		/// element is handled and true for every other element.
		/// </summary>
		private static bool OnReadXmlElement_GetConnectionType(string strCurrentElementPath, XmlReader XmlSource, object? objReadArgs)
		{
			if (strCurrentElementPath == "Connection")
			{
				((EnumConnectionType[])objReadArgs)[0] = SharedUtil.GetEnumFromName<EnumConnectionType>(XmlSource["Type"], EnumConnectionType.UNKNOWN, true);
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Auto-login settings for one entry. Setting IsEnabled through its setter has side effects on
	/// the other four strings, which is why loading uses SyncEnabledState instead.
	/// </summary>
	public class IChSessionTokenProperties_AutoLogin : IChNotifyPropertyChanged
	{
		private bool m_bIsEnabled = false;
		public bool IsEnabled
		{
			get
			{
				return m_bIsEnabled;
			}
			set
			{
				// The side effects run only on a real change. Enabling fills in default prompts,
				// overwriting any existing ones, and disabling clears all four strings.
				if (SetValue(ref m_bIsEnabled, value))
				{
					// When creating a new entry, that will enable autologin and set prompt strings to default values.
					if (m_bIsEnabled)
					{
						PromptForUserName = "login:";
						PromptForPassword = "password";
					}
					else
					{
						UserName = Password = PromptForUserName = PromptForPassword = string.Empty;
					}
				}
			}
		}

		private string m_strUserName = string.Empty;
		public string UserName
		{
			get
			{
				return m_strUserName;
			}
			set
			{
				SetValue(ref m_strUserName, value);
			}
		}

		private string m_strPassword = string.Empty;
		public string Password
		{
			get
			{
				return m_strPassword;
			}
			set
			{
				SetValue(ref m_strPassword, value);
			}
		}

		private string m_strPromptForUserName = string.Empty;
		public string PromptForUserName
		{
			get
			{
				return m_strPromptForUserName;
			}
			set
			{
				SetValue(ref m_strPromptForUserName, value);
			}
		}

		private string m_strPromptForPassword = string.Empty;
		public string PromptForPassword
		{
			get
			{
				return m_strPromptForPassword;
			}
			set
			{
				SetValue(ref m_strPromptForPassword, value);
			}
		}

		/// <summary>
		/// Clears the strings first; if the flag was true, turning it off then clears them again
		/// through the setter.
		/// </summary>
		public void Reset()
		{
			UserName = Password = PromptForUserName = PromptForPassword = string.Empty;
			IsEnabled = false;
		}

		/// <summary>
		/// Used both by Save, to decide whether to drop the AutoLogin node, and by
		/// SyncEnabledState.
		/// </summary>
		public bool IsEmpty()
		{
			return ((string.IsNullOrEmpty(UserName) == true)
				&& (string.IsNullOrEmpty(PromptForUserName) == true)
				&& (string.IsNullOrEmpty(Password) == true)
				&& (string.IsNullOrEmpty(PromptForPassword) == true)
				);
		}

		/// <summary>
		/// Writes the field directly so that loading neither overwrites the loaded prompts with
		/// defaults nor clears them, while still raising the IsEnabled notification. Load calls
		/// this before clearing the token's IsModified.
		/// </summary>
		public void SyncEnabledState()
		{
			bool newValue = (IsEmpty() == false);
			if (m_bIsEnabled != newValue)
			{
				m_bIsEnabled = newValue;
				NotifyPropertyChanged(nameof(IsEnabled));
			}
		}
	}

	/// <summary>
	/// Holds the two Bluetooth identifiers, which Load and Save copy to and from the
	/// Connection/BluetoothRfcomm attributes.
	/// </summary>
	public class IChSessionTokenProperties_BluetoothRfcomm : IChNotifyPropertyChanged
	{
		private string m_strServiceId = string.Empty;
		public string ServiceId
		{
			get
			{
				return m_strServiceId;
			}
			set
			{
				SetValue(ref m_strServiceId, value);
			}
		}

		private string m_strDeviceId = string.Empty;
		public string DeviceId
		{
			get
			{
				return m_strDeviceId;
			}
			set
			{
				SetValue(ref m_strDeviceId, value);
			}
		}

		public void Reset()
		{
			ServiceId = string.Empty;
			DeviceId = string.Empty;
		}
	}

	/// <summary>
	/// Holds the one setting stored under the Misc node; Reset turns it off.
	/// </summary>
	public class IChSessionTokenProperties_MISC : IChNotifyPropertyChanged
	{
		private bool m_bNoWindowTitleChange;
		public bool NoWindowTitleChange
		{
			get
			{
				return m_bNoWindowTitleChange;
			}
			set
			{
				SetValue(ref m_bNoWindowTitleChange, value);
			}
		}

		public void Reset()
		{
			NoWindowTitleChange = false;
		}
	}
}
