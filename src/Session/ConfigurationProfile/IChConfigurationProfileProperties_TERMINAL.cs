/*
 * Holds the terminal settings of a session profile: answerback string, key-map file name and the
 * loaded key map, bell sound file and volume, local and remote newline modes, autowrap and local
 * echo. Each setter goes through SetValue from IChNotifyPropertyChanged. Reset puts the values
 * back to the defaults given by the constants. LoadKeyMap reads the file named by KeyMapFileName
 * into the KeyMap object, and falls back to the built-in xterm map when the name is empty or any
 * step of loading throws.
 */
using ValvoVia;

namespace ValvoVia.Terminal.Session.ConfigurationProfile
{

//=============================================================================
//
//	Terminal 設定プロファイル
//
//=============================================================================

//-----------------------------------------------------------------------------
//	Terminal 設定プロファイル
//-----------------------------------------------------------------------------

public class IChConfigurationProfileProperties_TERMINAL : IChNotifyPropertyChanged
{
	//---------------------------------------------------------------------------
	// Terminalの初期応答文字列に設定するデフォルト値
	//---------------------------------------------------------------------------
	public const string		DefaultTerminalAnswerback		= "xterm-256color";

	//---------------------------------------------------------------------------
	// キーマップファイルに設定するデフォルト値
	//---------------------------------------------------------------------------
	public const string		DefaultKeyMapFileName			= "xterm";

	//---------------------------------------------------------------------------
	// BELサウンド音量のデフォルト値
	//---------------------------------------------------------------------------
	public const int		DefaultBeepSoundVolume			= 50;

public IChConfigurationProfileProperties_TERMINAL()
{

}

//---------------------------------------------------------------------------
// プロパティ
//---------------------------------------------------------------------------
	// Terminalの初期応答文字列
public string TerminalAnswerback {
		get { return m_strTerminalAnswerback; }
		set { SetValue(ref m_strTerminalAnswerback, value); } }
	/// <summary>
	/// Starts at the same default that Reset assigns, so a new instance and a reset one agree.
	/// </summary>
	private	string					m_strTerminalAnswerback			= DefaultTerminalAnswerback;

	// キーマップファイル
public string KeyMapFileName {
		get { return m_strKeyMapFileName; }
		set { SetValue(ref m_strKeyMapFileName, value); } }
	private	string					m_strKeyMapFileName				= DefaultKeyMapFileName;

	// キーマップ(読み込み済みのキーマップファイルを保持するのに使用)
public IChKeyMap KeyMap {
		get { return m_KeyMap; } }
	/// <summary>
	/// Created once with the object and only refilled in place by LoadKeyMap; there is no setter,
	/// so loading it makes no SetValue call.
	/// </summary>
	private	IChKeyMap				m_KeyMap						= new IChKeyMap();

	// BELサウンドファイル名
public string BeepSoundFileName {
		get { return m_strBeepSoundFileName; }
		set { SetValue(ref m_strBeepSoundFileName, value); } }
	string m_strBeepSoundFileName = string.Empty;

	// BELサウンド音量(0～100)
public int BeepSoundVolume {
		get { return m_iBeepSoundVolume; }
		set { SetValue(ref m_iBeepSoundVolume, value); } }
	int m_iBeepSoundVolume = DefaultBeepSoundVolume;

	// Local側の改行コード
public EnumNewLineMode LocalNewLineMode {
		get { return m_enLocalNewLineMode; }
		set { SetValue(ref m_enLocalNewLineMode, value); } }
	/// <summary>
	/// Has no initializer, so it holds the enum's zero value until Reset assigns SysDef.
	/// </summary>
	private	EnumNewLineMode			m_enLocalNewLineMode;

	// Remote側の改行コード
public EnumNewLineMode RemoteNewLineMode {
		get { return m_enRemoteNewLineMode; }
		set { SetValue(ref m_enRemoteNewLineMode, value); } }
	private	EnumNewLineMode			m_enRemoteNewLineMode;

	// 右端での自動改行モード
public bool LineAutowrap {
		get { return m_bLineAutowrap; }
		set { SetValue(ref m_bLineAutowrap, value); } }
	bool m_bLineAutowrap = true;

	// ローカルエコーのデフォルト値
public bool LocalEcho {
		get { return m_bLocalEcho; }
		set { SetValue(ref m_bLocalEcho, value); } }
	private	bool					m_bLocalEcho					= false;

//---------------------------------------------------------------------------
// リセット
//---------------------------------------------------------------------------
public void Reset()
{
	// Every value is assigned through its property setter and SetValue rather than to the field.
	// KeyMap is not reloaded here, so LoadKeyMap must be called afterwards if the loaded map has
	// to follow the reset file name.
	TerminalAnswerback	= DefaultTerminalAnswerback;

	KeyMapFileName		= DefaultKeyMapFileName;

	BeepSoundFileName	= string.Empty;
	BeepSoundVolume		= DefaultBeepSoundVolume;

	LocalNewLineMode	= EnumNewLineMode.SysDef;
	RemoteNewLineMode	= EnumNewLineMode.SysDef;

	LineAutowrap		= true;
	LocalEcho			= false;
}

//---------------------------------------------------------------------------
//	キーマップ設定を KeyMap プロパティに読み込む
//---------------------------------------------------------------------------
public void LoadKeyMap(IChHomeFolderManager HomeFolderManager)
{
	try {
		// A non-empty name is resolved against the KeyMap home folder. A successful load returns
		// at once and leaves TerminalAnswerback untouched.
		if (! string.IsNullOrEmpty(KeyMapFileName)) {
			m_KeyMap.LoadFromFile( HomeFolderManager.GetAbsFilePath(IChHomeFolderManager.EnumHomeFolder.KeyMap, KeyMapFileName) );
			return;
		}
	} catch {
	}

	// Reached when the name is empty or when resolving or loading threw, since the catch swallows
	// every exception. For example, KeyMapFileName "" skips the try body, loads the built-in xterm
	// map and sets the answerback back to DefaultTerminalAnswerback.
	m_KeyMap.LoadFromXmlText(IChKeyMap.GetDefaultKeyMapXml_XTERM());
	TerminalAnswerback = DefaultTerminalAnswerback;
}

};

}
