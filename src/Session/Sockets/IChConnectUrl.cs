using System;

using ValvoVia.Sockets;
using ValvoVia;
using ValvoVia.Terminal.Session;

namespace ValvoVia.Sockets
{
//-----------------------------------------------------------------------------
//	ConnectUrl = [スキーム://]ユーザ名[:パスワード]@ホスト名[:ポート番号][/パス][?クエリ部][#フラグメント]
//-----------------------------------------------------------------------------
public class IChConnectUrl
{
public IChConnectUrl()
{
}

public string	Scheme	= string.Empty;
public string	UserName= string.Empty;
public string	Password= string.Empty;
public string	Host	= string.Empty;
public string	Port	= string.Empty;
public string	Path	= string.Empty;
public string	Query	= string.Empty;
public string	Fragment= string.Empty;
	
//---------------------------------------------------------------------------
//	初期化
//---------------------------------------------------------------------------
public void Init()
{
	Scheme	= UserName	= Password	= Host		= Port	= Path	= Query	= Fragment	= string.Empty;
}

//---------------------------------------------------------------------------
//	指定したポート番号をセット
//---------------------------------------------------------------------------
public void SetPort
	(	int iNewPort		// 0以下なら未定義
	,	int iDefaultPort	// 0 なら デフォルトポートチェックを行わない, >0なら デフォルトポートチェックを行う
	,	bool bClearIfSameAsDefPort	// trueなら, iNewPort のポート番号が iDefaultPort と同じならポート番号未定義にセットする
	)
{
	// Precedence reads this as iNewPort <= 0 || (bClear && equal). SetPort(22, 22, true) clears
	// Port, SetPort(22, 22, false) stores "22", and a zero or negative port always clears.
	if (iNewPort <= 0 || bClearIfSameAsDefPort && iNewPort == iDefaultPort) {
		Port	= string.Empty;
		return;
	}
	Port	= iNewPort.ToString();
}

//---------------------------------------------------------------------------
//	このURLをフォーマットして文字列に変換する
//---------------------------------------------------------------------------
public string Format
	(	bool	bIgnoreScheme	= false		// trueならスキーム部を含まない
	,	bool	bIgnoreUserName	= false		// trueならユーザー名部を含まない
	,	bool	bIgnorePort		= false		// trueならポート部を含まない
	,	bool	bIgnorePath		= false		// trueならパス部を含まない
	)
{
	string	strResult		= string.Empty;
	// A whitespace-only port or path counts as absent. The port is trimmed but the path is not.
	string	strPortNumber	= bIgnorePort || string.IsNullOrWhiteSpace(Port) ? string.Empty : Port.Trim();
	string	strPath			= bIgnorePath || string.IsNullOrWhiteSpace(Path) ? string.Empty : Path;

	// ab URLs render as a bare host[:port], with no user info and no IPv6 brackets.
	if (Scheme == "ab") {
		strResult	= Host;
		if (! string.IsNullOrEmpty(strPortNumber)) {
			strResult	+= ":" + strPortNumber;
		}
	} else {
		if (! bIgnoreUserName && ! string.IsNullOrWhiteSpace(UserName)) {
			strResult	+= UserName;
			if (! string.IsNullOrEmpty(Password)) {
				strResult	+= ":" + Password;
			}
			strResult	+= "@";
		}
		// Passing -1 as the default means no default port is added or stripped. A host with two or
		// more colons gets brackets, so Host "::1" with Port "22" gives "[::1]:22".
		strResult	+= FormatHostInfo(Host, strPortNumber, -1, true, false);
	}

	// Query and fragment are written only as part of the path, so bIgnorePath drops them too. A
	// '/' is placed before them only when something comes before. For example, Host "h" and Query
	// "x" give "h/?x".
	if (! bIgnorePath) {
		if (! string.IsNullOrEmpty(Query)) {
			strPath	+= "?" + Query;
		}

		if (! string.IsNullOrEmpty(Fragment)) {
			strPath	+= "#" + Fragment;
		}

		if (! string.IsNullOrEmpty(strPath)) {
			if (! string.IsNullOrEmpty(strResult)) {
				strResult += "/";
			}
			strResult += strPath;
		}
	}
	
	if (! bIgnoreScheme && ! string.IsNullOrWhiteSpace(Scheme)) {
		return	Scheme + "://" + strResult;
	}

	return strResult;
}

//---------------------------------------------------------------------------
//	文字列を接続先URLにパースする
//---------------------------------------------------------------------------
public static IChConnectUrl? Parse(string strUrl)
{
	// Null or empty input returns null. Any other string returns an object, even if no part was
	// recognised.
	if (string.IsNullOrEmpty(strUrl)) {
		return null;
	}

	IChConnectUrl	result	= new IChConnectUrl();
	int				pos;

	pos = strUrl.IndexOf("://");
	if (pos >= 0)
	{	//	スキーム有り
		result.Scheme	= strUrl.Substring(0, pos).ToLower();
		strUrl			= strUrl.Substring(pos + "://".Length);

		if (result.Scheme == "ab") {					// アドレス帳
			ParseForQueryFragment(ref strUrl, result);

			pos	= strUrl.LastIndexOf(':');
			if (pos >= 0) {
				result.Port	= strUrl.Substring(pos + 1).TrimEnd('\\', '/').Trim();
				strUrl		= strUrl.Substring(0, pos);
			}
			
			result.Host	= strUrl.TrimEnd('\\', '/').Trim().Replace('\\', '/');
			
			return result;
		}
		else if (result.Scheme == "winpty") {					// WinPty
			ParseForQueryFragment(ref strUrl, result);
			
			// Everything after the scheme, minus query and fragment, becomes Host with '/' turned
			// into '\'. No user or port is parsed.
			result.Host	= strUrl.TrimEnd('\\', '/').Trim().Replace('/','\\');
			
			return result;
		}
	}

	ParseForQueryFragment(ref strUrl, result);

	// The first '/' ends the host part. Everything after it, trimmed and without that slash,
	// becomes Path.
	pos	= strUrl.IndexOf('/');
	if (pos >= 0)
	{	//	パス付きのURL
		result.Path	= strUrl.Substring(pos + 1).Trim();
		strUrl		= strUrl.Substring(0, pos);
	}
	
	// The first '@' splits user info from the host, and the first ':' inside the user info splits
	// off the password. For example, "u:p@h:22" gives UserName "u" and Password "p", and "h:22"
	// goes on to the port step.
	pos	= strUrl.IndexOf('@');
	if (pos >= 0)
	{	//	IDやパスワード付きのURL
		result.UserName	= strUrl.Substring(0, pos);
		strUrl			= strUrl.Substring(pos + 1);

		pos = result.UserName.IndexOf(':');
		if (pos >= 0) {
			result.Password	= result.UserName.Substring(pos + 1);
			result.UserName	= result.UserName.Substring(0, pos);
		}
	}
	
	strUrl	= strUrl.Trim();
	// A leading '[' marks an IPv6 literal. Host is the text between the brackets and Port is
	// whatever follows the last ':' after ']', so "[::1]:2222" gives Host "::1" and Port "2222".
	// Without a closing bracket, everything after '[' becomes Host.
	if (strUrl.Length > 0 && strUrl[0] == '[')
	{	//	IPv6方式
		pos	= strUrl.LastIndexOf(']');

		if (pos < 0) {			// エラー 閉じかっこが見つからない
			result.Host	= strUrl.Substring(1);
		} else {
			result.Host	= strUrl.Substring(1, pos - 1);
			strUrl	= strUrl.Substring(pos + 1);

			pos	= strUrl.LastIndexOf(':');
			if (pos >= 0) {
				result.Port	= strUrl.Substring(pos + 1);
			}
		}
		return result;
	}

	pos	= strUrl.LastIndexOf(':');
	// A port is split off only when the string has exactly one ':', so "fe80::1" stays whole as
	// Host. pos == 0 covers ":22", which gives an empty Host and Port "22".
	if (pos == 0 || pos > 0 && strUrl.LastIndexOf(':', pos - 1) < 0)
	{	//	ポート番号あり(':'が1つだけの場合)
		result.Port	= strUrl.Substring(pos + 1);
		strUrl		= strUrl.Substring(0, pos);
	}

	result.Host	= strUrl;
	return result;
}

//--------------------------------------------------------------------------
//	末尾から`?`と`#`を検索して、それぞれ Query, Fragment に取り込み、
//	strSource から検索・取り込みした部分を除いた残りをセットする
//--------------------------------------------------------------------------
private static void ParseForQueryFragment(ref string strSource, IChConnectUrl ConnectUrl)
{
	// The fragment is cut at the last '#', then the query at the last '?' of what remains. If the
	// query still contains an earlier '#', the text after it replaces Fragment. For example,
	// "h?a#b#c" ends with Query "a", Fragment "b" and source "h".
	int	pos	= strSource.LastIndexOf('#');
	if (pos >= 0) {
		ConnectUrl.Fragment	= strSource.Substring(pos+1).Trim();
		strSource			= strSource.Substring(0, pos);
	}

	pos	= strSource.LastIndexOf('?');
	if (pos >= 0) {
		ConnectUrl.Query	= strSource.Substring(pos+1).Trim();
		strSource			= strSource.Substring(0, pos);

		pos	= ConnectUrl.Query.IndexOf('#');
		if (pos >= 0) {
			ConnectUrl.Fragment	= ConnectUrl.Query.Substring(pos+1).Trim();
			ConnectUrl.Query	= ConnectUrl.Query.Substring(0, pos);
		}
	}
}

//---------------------------------------------------------------------------
//	ホスト名とポート番号の記号を補いつつ, 1つの文字列に統合した文字列を返す(ex: "example.com:23")
//	IPv6の場合は角かっこ付きでフォーマットして返す(ex: "[2001:db8:85a3::8a2e:370:7334]:4000")
//	開始と終了の角かっこはフォーマットの際に付くので、strHostName には角かっこを含まない文字列を渡す
//---------------------------------------------------------------------------
public static string FormatHostInfo(string strHostName, int iPort, int iDefaultPortNumber, bool bAlwaysAddPortNumber, bool bReturnRawIfPortEmpty)
{
	// A port of zero or less is passed on as null, meaning no port.
	return FormatHostInfo(strHostName, iPort > 0 ? iPort.ToString() : null, iDefaultPortNumber, bAlwaysAddPortNumber, bReturnRawIfPortEmpty);
}

public static string FormatHostInfo(string? strHostName, string? strPort, int iDefaultPortNumber, bool bAlwaysAddPortNumber, bool bReturnRawIfPortEmpty)
{
	if (string.IsNullOrEmpty(strHostName)) {
		return	string.Empty;
	}

	// When bAlwaysAddPortNumber is false and the default is positive, a port whose text equals the
	// default is dropped. When it is true and no port is given, the default is filled in. For
	// example, ("h", "23", 23, false, false) gives "h", and ("h", null, 23, true, false) gives
	// "h:23".
	if (! string.IsNullOrEmpty(strPort)) {
		if (! bAlwaysAddPortNumber && iDefaultPortNumber > 0 && string.Compare(strPort, iDefaultPortNumber.ToString(), StringComparison.OrdinalIgnoreCase) == 0) {
			strPort	= null;		// デフォルトポートと同じならポートの記述を空白にする
		}
	} else {
		if (bAlwaysAddPortNumber && iDefaultPortNumber > 0) {
			strPort	= iDefaultPortNumber.ToString();
		}
	}

	// If bReturnRawIfPortEmpty is true and no port remains, the host is returned without brackets.
	if (! bReturnRawIfPortEmpty || ! string.IsNullOrEmpty(strPort)) {
		int	pos	= strHostName.IndexOf(':');
		if (pos >= 0 && strHostName.IndexOf(':', pos + 1) >= 0) {	// ':'を2つ以上含んでいればIPv6
			strHostName	= "[" + strHostName + "]";
		}
	}
	
	if (! string.IsNullOrWhiteSpace(strPort)) {
		return	strHostName + ":" + strPort;
	}

	return strHostName;
}

//---------------------------------------------------------------------------
// アドレス帳参照URLを生成する
//---------------------------------------------------------------------------
public static string FormatAsAddressBookUrl(string strItemUrlPath, EnumTcpIpProtocol? enTcpIpProtocol = null)
{
	// The port part comes from IChUrlScheme.ToAddressBookUrlPort for the given protocol and is
	// left out when that result is null or empty. Parse's ab branch reads it back through the last
	// ':'.
	string	result	= "ab://" + strItemUrlPath;
	string	strPort	= enTcpIpProtocol != null ? IChUrlScheme.ToAddressBookUrlPort(enTcpIpProtocol.Value) : string.Empty;
	if (! string.IsNullOrEmpty(strPort)) {
		result	+= ":" + strPort;
	}
	return	result;
}

};
}
