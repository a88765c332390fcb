/*
 * Holds one terminal session's settings profile, made of connection, terminal and screen sections,
 * and keeps an IsModified flag that any change in the profile or its sections turns on.
 * LoadFromFile resets everything, reads the XML profile through a callback that gets each
 * element's slash-joined path and hands it to the SSH, terminal and screen readers in turn, then
 * loads the key map and color map and clears the flag. SaveToFile opens the existing XML file,
 * clears and rebuilds only the Connection, Terminal and Screen groups under the root from the
 * current values, writes the file and clears the flag. Element and attribute names on the write
 * side match the ones the readers look for, so a saved profile loads back to the same values.
 */
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Runtime.CompilerServices;

using ValvoVia;
using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{
//=============================================================================
//
//	設定プロファイル
//
//=============================================================================

//-----------------------------------------------------------------------------
//	設定プロファイル
//-----------------------------------------------------------------------------

public class IChConfigurationProfile : IChNotifyPropertyChanged
{
	//---------------------------------------------------------------------------
	// 接続先アイテムが末端ノードの場合のコードウインドウのタイトル文字列
	//---------------------------------------------------------------------------
	public	const	string	DefaultItemDisplayName		= "*Default";
	
public IChConfigurationProfile()
{
	// The sections are get-only properties created with the object, so these subscriptions hold
	// for the profile's whole life, and every section change reaches MemberPropertyChanged.
	CONNECTION.PropertyChanged	+= MemberPropertyChanged;
	TERMINAL.PropertyChanged	+= MemberPropertyChanged;
	SCREEN.PropertyChanged		+= MemberPropertyChanged;
}

//---------------------------------------------------------------------------
// プロパティ
//---------------------------------------------------------------------------
	public string FileName {
		get { return m_StrFileName; }
		set { SetValue(ref m_StrFileName, value); } }
	private string m_StrFileName = string.Empty;

	public bool IsModified {
		get { return m_bIsModified; }
		set { SetValue(ref m_bIsModified, value); } }
	private bool m_bIsModified = false;

public IChConfigurationProfile_CONNECTION	CONNECTION	{ get; }	= new();	// 接続
public IChConfigurationProfile_TERMINAL		TERMINAL	{ get; }	= new();	// 端末
public IChConfigurationProfile_SCREEN		SCREEN		{ get; }	= new();	// 画面

//---------------------------------------------------------------------------
// プロパティを更新
//---------------------------------------------------------------------------
protected override bool SetValue<T>(ref T TargetProperty, T NewValue, [CallerMemberName] string? StrPropertyName = null)
{
	// Any property change other than IsModified itself sets IsModified to true. Without the name
	// check, setting IsModified to false would pass through here and flip it straight back to
	// true.
	if (base.SetValue(ref TargetProperty, NewValue, StrPropertyName)) {
		if (StrPropertyName != nameof(IsModified)) {
			IsModified = true;
		}
		return true;
	}
	return false;
}

//---------------------------------------------------------------------------
// メンバのプロパティが更新された
//---------------------------------------------------------------------------
private void MemberPropertyChanged(object? sender, PropertyChangedEventArgs e)
{
	// Passes the sender, the three sections with their names, and the changed property name to the
	// base notifier.
	NotifyPropertyChanged(sender,
		new object[]{	CONNECTION	, TERMINAL	, SCREEN	},
		new string[]{	nameof(CONNECTION),	nameof(TERMINAL), nameof(SCREEN) },
		e.PropertyName);

	// Section changes made by Reset and by loading also land here, which is why Reset and
	// LoadFromFile clear IsModified as their last step.
	IsModified = true;
}

//---------------------------------------------------------------------------
//	設定プロファイルを初期化する
//---------------------------------------------------------------------------
public void Reset()
{
	FileName = string.Empty;

	CONNECTION.Reset();
	TERMINAL.Reset();
	SCREEN.Reset();

	IsModified = false;
}

//---------------------------------------------------------------------------
//	設定ファイルを読み込んで各プロパティを初期化する
//---------------------------------------------------------------------------
public void LoadFromFile(string strFileName, IChHomeFolderManager HomeFolderManager)
{
	// Values that the file doesn't contain keep their Reset defaults rather than whatever the
	// previous file loaded.
	Reset();	// 前回読み込んだ値はクリアしておく

	// This must come after Reset, because Reset empties FileName.
	FileName = strFileName;		// これは XML ファイル内の値よりもコンフィギュレーションマネージャから受け取った値を優先したい

	// With an empty name, the XML read is skipped, but the key map and color map below are still
	// loaded, so the profile holds defaults plus those maps.
	if (! string.IsNullOrEmpty(strFileName)) {
		XmlHelper.ReadXmlFromFile(
			HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles, strFileName)
			, "DrabedexConfigurationProfile", OnReadXmlElement_ConfigurationProfile);
	}

	// キーマップ設定の読み込み
	TERMINAL.LoadKeyMap(HomeFolderManager);

	// ScreenColorMap の読み込み
	SCREEN.LoadColorMap(HomeFolderManager);
	
	// The assignments above set IsModified through SetValue and MemberPropertyChanged, so it is
	// cleared here to make a freshly loaded profile unmodified.
	IsModified = false;
}

//---------------------------------------------------------------------------
//	XMLの1要素を読み込んだ
//---------------------------------------------------------------------------
private bool OnReadXmlElement_ConfigurationProfile(string strCurrentElementPath, XmlReader XmlSource, object ObjReadArgs)
{
	// Paths are relative to the DrabedexConfigurationProfile root, for example
	// "Connection/SerialDevice". Every path, recognised or not, ends in a true result.
	switch (strCurrentElementPath) {
		case "Connection/SerialDevice":
			// SerialDeviceConst.BreakSignalLength is passed as the fallback value for the
			// BreakSignalLength attribute.
			CONNECTION.SerialDevice.BreakSignalLength	= StringToValueHelper.ToInt(XmlSource["BreakSignalLength"], Sockets.Serial.SerialDeviceConst.BreakSignalLength);
			return true;
	}
	
	// The readers are tried in order, SSH, then terminal, then screen, and the first one that
	// recognises the path ends the search.
	if (ReadOptions_SSH(CONNECTION.SSH, strCurrentElementPath, XmlSource)) {
		return true;
	}

	if (ReadOptions_TERMINAL(TERMINAL, strCurrentElementPath, XmlSource)) {
		return true;
	}

	if (ReadOptions_SCREEN(SCREEN, strCurrentElementPath, XmlSource)) {
		return true;
	}

	return true;
}

//---------------------------------------------------------------------------
//	XMLから実際に読み込む
//---------------------------------------------------------------------------

//	SSH
private bool ReadOptions_SSH(IChConfigurationProfileProperties_SSH UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
{
	// The SSH2 element itself carries no attributes, so it only counts as handled. In each child
	// case, the XmlReader indexer gives null for a missing Methods attribute, and that null goes
	// through StringUtil.NoNull.
	switch (strCurrentElementPath) {
		case "Connection/TCPIP/SSH/SSH2":
			return true;

		case "Connection/TCPIP/SSH/SSH2/UserAuth":
			CONNECTION.SSH.UserAuthMethods.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;

		case "Connection/TCPIP/SSH/SSH2/Cipher":
			CONNECTION.SSH.Ciphers.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;

		case "Connection/TCPIP/SSH/SSH2/MAC":
			CONNECTION.SSH.MACAlgorithms.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;

		case "Connection/TCPIP/SSH/SSH2/KeyExchange":
			CONNECTION.SSH.KeyExchangeAlgorithms.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;

		case "Connection/TCPIP/SSH/SSH2/HostKeyType":
			CONNECTION.SSH.HostKeyAlgorithms.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;

		case "Connection/TCPIP/SSH/SSH2/Compression":
			CONNECTION.SSH.CompressionMethods.Current = StringUtil.NoNull(XmlSource["Methods"]);
			return true;
	}
	return false;
}

//	Terminal
private bool ReadOptions_TERMINAL(IChConfigurationProfile_TERMINAL UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
{
	switch (strCurrentElementPath) {
		case "Terminal":
			// StringUtil.NoEmpty is given the default answerback as its fallback for a missing or
			// empty attribute.
			TERMINAL.TerminalAnswerback	= StringUtil.NoEmpty(
				XmlSource["TerminalAnswerback"], IChConfigurationProfileProperties_TERMINAL.DefaultTerminalAnswerback);

			TERMINAL.KeyMapFileName		= StringUtil.NoNull(XmlSource["KeyMap"]);
			// Unlike KeyMap, ASCII_BEL is stored as read, so a missing attribute leaves
			// BeepSoundFileName null.
			TERMINAL.BeepSoundFileName	= XmlSource["ASCII_BEL"];
			TERMINAL.BeepSoundVolume	= StringToValueHelper.ToInt(XmlSource["SoundVolume"], IChConfigurationProfileProperties_TERMINAL.DefaultBeepSoundVolume);
			return true;

		case "Terminal/InitialState":
			// Newline modes are stored in the file as integers. SysDef is converted to its integer
			// so it can serve as the ToInt fallback, and each parsed integer is mapped back to an
			// enum value.
			int defNewlineVal = IChTerminal.EnumNewLineModeToInt(EnumNewLineMode.SysDef);
			TERMINAL.LocalNewLineMode	= IChTerminal.IntToEnumNewLineMode(StringToValueHelper.ToInt(XmlSource["Newline_Local"], defNewlineVal));
			TERMINAL.RemoteNewLineMode	= IChTerminal.IntToEnumNewLineMode(StringToValueHelper.ToInt(XmlSource["Newline_Remote"], defNewlineVal));
		
			// When the attribute is absent, the fallback for LineAutowrap is true and the fallback
			// for LocalEcho is false.
			TERMINAL.LineAutowrap		= StringToValueHelper.ToBool(XmlSource["LineAutowrap"], true);
			TERMINAL.LocalEcho			= StringToValueHelper.ToBool(XmlSource["LocalEcho"], false);
			return true;
	}

	return false;
}

//	Screen
private bool ReadOptions_SCREEN(IChConfigurationProfile_SCREEN UpdateTarget, string strCurrentElementPath, XmlReader XmlSource)
{
	// The Screen and OverrideColorMap cases break out to the final return true. Font returns
	// directly, and any other path returns false so the caller keeps looking.
	switch (strCurrentElementPath) {
		case "Screen":
			SCREEN.ColorMapFileName	= StringUtil.NoNull(XmlSource["ColorMap"]);
			break;

		case "Screen/OverrideColorMap":
			System.Windows.Media.Color?	clText		= ColorUtil.ToColorFromRGBString(XmlSource["TextColor"]);
			System.Windows.Media.Color?	clBackground= ColorUtil.ToColorFromRGBString(XmlSource["BackgroundColor"]);
			System.Windows.Media.Color?	clCursor	= ColorUtil.ToColorFromRGBString(XmlSource["CursorColor"]);
			System.Windows.Media.Color?	clSelection	= ColorUtil.ToColorFromRGBString(XmlSource["SelectionColor"]);
			// A value of -1 marks a missing opacity attribute and fails the check below.
			int							iBGOpacity	= StringToValueHelper.ToInt(XmlSource["BackgroundOpacity"], -1);

			// The override is applied only when all four colors parse to non-null values and the
			// opacity is 0 or more. For example, if BackgroundOpacity is absent, iBGOpacity is -1,
			// nothing is applied, and OverrideColorScheme keeps its Reset value.
			if (clText.HasValue && clBackground.HasValue && clCursor.HasValue && clSelection.HasValue && iBGOpacity >= 0) {
				IChColorMap.IChScreenColors ss		= SCREEN.AltScreenColors;
				SCREEN.OverrideColorScheme	= true;

				ss.Text							= clText.Value;
				ss.Background					= clBackground.Value;
				ss.BackgroundOpacity			= iBGOpacity;

				ss.Cursor						= clCursor.Value;
				ss.Selection					= clSelection.Value;
			}
			break;

		case "Screen/Font":
			SCREEN.FONT.FontName		= StringUtil.NoEmpty(XmlSource["Name"], "Consolas");
			SCREEN.FONT.FontSize		= StringToValueHelper.ToDouble(XmlSource["SizeInPixel"], TerminalConst.DefaultFontSize);
			SCREEN.FONT.UseBoldFontStyle= StringToValueHelper.ToBool(XmlSource["UseBoldFontStyle"], true);
			// The code page is read as an integer and cast to CodePage, with 65001 as the
			// fallback.
			SCREEN.FONT.CharCodePage	= (CodePage)StringToValueHelper.ToInt(XmlSource["CharCodePage"], 65001);
			return true;

		default:
			return false;
	}

	return true;
}

//---------------------------------------------------------------------------
//	XMLファイルに設定を保存
//---------------------------------------------------------------------------
public void SaveToFile(IChHomeFolderManager HomeFolderManager)
{
	// A profile with no file name is never written, and its IsModified flag is left unchanged.
	if (string.IsNullOrEmpty(FileName)) {
		return;
	}

	string		strFilePath	= HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles, FileName);

	// The existing file is loaded and only the three groups below are rebuilt, so other content
	// under the root stays as it was loaded.
	XDocument	XmlDocument	= XmlHelper.LoadXmlFromFile(strFilePath, true);
	XElement	XmlRootItem	= XmlHelper.GetXmlNode(XmlDocument, true, "DrabedexConfigurationProfile");

	WriteOptions_CONNECTION	(XmlRootItem);
	WriteOptions_TERMINAL	(XmlRootItem);
	WriteOptions_SCREEN		(XmlRootItem);

	XmlHelper.SaveXmlToFile(XmlDocument, strFilePath);
	IsModified	= false;
}

//---------------------------------------------------------------------------
//	各設定をXMLに保存(option_template.xml参照)
//---------------------------------------------------------------------------

//  接続
private void WriteOptions_CONNECTION(XElement XmlRootItem)
{
	{	// グループget
		XmlRootItem = XmlHelper.GetXmlNode(XmlRootItem, true, "Connection");
	}
	
	if (XmlRootItem == null) {
		return;
	}

	{	// 子要素を全削除
		// XElement.RemoveAll drops both the child elements and the attributes of the group.
		// Everything in it is then rebuilt from current values, so nothing from an earlier save is
		// left behind.
		XmlRootItem.RemoveAll();
	}

	{	// 属性値を更新
		XElement? xeSSH2	= XmlHelper.GetXmlNode(XmlRootItem, true, "TCPIP", "SSH", "SSH2");
		if (xeSSH2 != null) {
			XElement?	xeNode;
			// Each row holds a child element name and its Methods value, so the loop runs over 6
			// rows. The names match the case labels in ReadOptions_SSH.
			string[,]	strNames = {
				{"UserAuth",	CONNECTION.SSH.UserAuthMethods.Current}
				, {"Cipher",	CONNECTION.SSH.Ciphers.Current}
				, {"MAC",		CONNECTION.SSH.MACAlgorithms.Current}
				, {"KeyExchange",	CONNECTION.SSH.KeyExchangeAlgorithms.Current}
				, {"HostKeyType",	CONNECTION.SSH.HostKeyAlgorithms.Current}
				, {"Compression",	CONNECTION.SSH.CompressionMethods.Current}
			};

			for (int i = 0; i < strNames.GetLength(0); i++) {
				if ((xeNode = XmlHelper.GetXmlNode(xeSSH2, true, strNames[i,0])) != null) {
					xeNode.SetAttributeValue("Methods", strNames[i,1]);
				}
			}
		}
	}
	
	XElement?	xeSerial;
	if ((xeSerial = XmlHelper.GetXmlNode(XmlRootItem, true, "SerialDevice")) != null) {
		xeSerial.SetAttributeValue("BreakSignalLength", CONNECTION.SerialDevice.BreakSignalLength.ToString());
	}
}

//  端末
private void WriteOptions_TERMINAL(XElement XmlRootItem)
{
	{	// グループget
		XmlRootItem = XmlHelper.GetXmlNode(XmlRootItem, true, "Terminal");
	}
	
	if (XmlRootItem == null) {
		return;
	}

	{	// 子要素を全削除
		XmlRootItem.RemoveAll();
	}

	{	// 属性値を更新
		XmlRootItem.SetAttributeValue("TerminalAnswerback"	, TERMINAL.TerminalAnswerback);

		XmlRootItem.SetAttributeValue("KeyMap"				, TERMINAL.KeyMapFileName);
		// XElement.SetAttributeValue removes the attribute when the value is null, so a null
		// BeepSoundFileName writes no ASCII_BEL, and a later load reads it back as null.
		XmlRootItem.SetAttributeValue("ASCII_BEL"			, TERMINAL.BeepSoundFileName);
		XmlRootItem.SetAttributeValue("SoundVolume"			, TERMINAL.BeepSoundVolume.ToString());

		// 子要素取得
		XElement?	xeInitialState;
		if ((xeInitialState = XmlHelper.GetXmlNode(XmlRootItem, true, "InitialState")) != null) {
			xeInitialState.SetAttributeValue("Newline_Local"	, IChTerminal.EnumNewLineModeToInt(TERMINAL.LocalNewLineMode).ToString());
			xeInitialState.SetAttributeValue("Newline_Remote"	, IChTerminal.EnumNewLineModeToInt(TERMINAL.RemoteNewLineMode).ToString());

			// The booleans are written through ToIntString and read back with
			// StringToValueHelper.ToBool.
			xeInitialState.SetAttributeValue("LineAutowrap"		, StringToValueHelper.ToIntString(TERMINAL.LineAutowrap));
			xeInitialState.SetAttributeValue("LocalEcho"		, StringToValueHelper.ToIntString(TERMINAL.LocalEcho));
		}
	}
}

//  画面
private void WriteOptions_SCREEN(XElement XmlRootItem)
{
	{	// グループget
		XmlRootItem = XmlHelper.GetXmlNode(XmlRootItem, true, "Screen");
	}
	
	if (XmlRootItem == null) {
		return;
	}

	{	// 子要素を全削除
		XmlRootItem.RemoveAll();
	}

	{	// 属性値を更新
		XmlRootItem.SetAttributeValue("ColorMap", SCREEN.ColorMapFileName);

		// When the override is off, no OverrideColorMap element is written, and RemoveAll has
		// already removed the old one. A later load therefore leaves OverrideColorScheme at its
		// Reset value.
		if (SCREEN.OverrideColorScheme) {
			// 子要素取得
			XElement?	xeOverrideColorMap;
			if ((xeOverrideColorMap = XmlHelper.GetXmlNode(XmlRootItem, true, "OverrideColorMap")) != null) {
				xeOverrideColorMap.SetAttributeValue("TextColor"		, ColorUtil.ToRGBString(SCREEN.AltScreenColors.Text, false));
				xeOverrideColorMap.SetAttributeValue("BackgroundColor"	, ColorUtil.ToRGBString(SCREEN.AltScreenColors.Background, false));
				xeOverrideColorMap.SetAttributeValue("BackgroundOpacity", SCREEN.AltScreenColors.BackgroundOpacity.ToString());
				xeOverrideColorMap.SetAttributeValue("CursorColor"		, ColorUtil.ToRGBString(SCREEN.AltScreenColors.Cursor, false));
				xeOverrideColorMap.SetAttributeValue("SelectionColor"	, ColorUtil.ToRGBString(SCREEN.AltScreenColors.Selection, false));
			}
		}

		XElement?	xeFont;
		if ((xeFont = XmlHelper.GetXmlNode(XmlRootItem, true, "Font")) != null) {
			xeFont.SetAttributeValue("Name"				, SCREEN.FONT.FontName);
			xeFont.SetAttributeValue("SizeInPixel"		, SCREEN.FONT.FontSize.ToString());
			xeFont.SetAttributeValue("UseBoldFontStyle"	, StringToValueHelper.ToIntString(SCREEN.FONT.UseBoldFontStyle));
			xeFont.SetAttributeValue("CharCodePage"		, ((int)SCREEN.FONT.CharCodePage).ToString());
		}
	}
}

}
}
