/*
 * Holds the fixed English labels for menus, buttons and options, plus one helper that builds
 * window titles; every member is a compile-time constant except that helper.
 */
namespace Drabedex.AppTextAssets
{
	/// <summary>
	/// The constants are grouped by the menu or panel they label. The newline pairs repeat "CR",
	/// "CR+LF" and "LF" on purpose, so the send and receive menus can be worded separately.
	/// </summary>
	public static class UIDisplayText
	{
		public const string New = "New";
		public const string Edit = "Edit";
		public const string Rename = "Rename";
		public const string Clone = "Clone";
		public const string Delete = "Delete";
		public const string Abort = "Abort";
		public const string Move = "Move";
		public const string Refresh = "Refresh";

		public const string Manage = "Manage";
		public const string Settings = "Settings";

		public const string Open = "Open";
		public const string Change = "Change";
		public const string ResetToDefault = "Reset to default";

		public const string NewTerminal = "New Terminal";
		public const string OneMore = "One More";
		public const string OneMoreWithX11 = "One More with X11";

		public const string Connect = "Connect";
		public const string Disconnect = "Disconnect";
		
		public const string CommandMacro = "Command Macro";

		public const string SessionInfo = "Session Info";
		public const string Snapshot = "Snapshot";

		public const string ToggleFullScreen = "Full Window";
		public const string More = "More";
		public const string Close = "Close";

		public const string Zoom = "Zoom";
		public const string ZoomIn = "In";
		public const string ZoomOut = "Out";
		public const string ZoomReset = "Reset";
		public const string ZoomDirectReset = "Reset Zoom Level";


		public const string HomeFolder = "Home Folder";
		public const string SFTP_SCP = "SFTP/SCP Hybrid";

		public const string Upload = "Upload";
		public const string Download = "Download";

		public const string Copy = "Copy";
		public const string CopyPaste = "Copy & Paste";
		public const string OpenAsWebLink = "Open as Web Link";
		public const string Paste = "Paste";
		public const string TrimWhitespaceOnPaste = "Trim Whitespace on Paste";
		public const string PasteMasterKeyPassphrase = "Paste Login Passphrase from Master Key";
		public const string SlowPaste = "Slow Paste";

		public const string SendBreak = "Send BREAK";
		public const string Find = "Find";
		public const string SelectAll = "Select All";
		
		public const string Terminal = "Terminal";
		public const string LineAutoWrap = "Line Auto-wrap";
		public const string LocalEcho = "Local Echo";
		public const string Reset = "Reset";
		public const string ClearScrollback = "Clear Scrollback";

		public const string LocalNewline = "Local Newline (Send)";
		/// <summary>
		/// The Auto label names CR here, while the receive-side Auto label names CR+LF, so each
		/// shows its own default.
		/// </summary>
		public const string LocalNewline_AUTO = "Auto (CR)";
		public const string LocalNewline_CR = "CR";
		public const string LocalNewline_CRLF = "CR+LF";
		public const string LocalNewline_LF = "LF";

		public const string RemoteNewline = "Remote Newline (Receive)";
		public const string RemoteNewline_AUTO = "Auto (CR+LF)";
		public const string RemoteNewline_CR = "CR";
		public const string RemoteNewline_CRLF = "CR+LF";
		public const string RemoteNewline_LF = "LF";
		
		public const string SessionDataCapture = "Session Data Capture";

		public const string TrialMode = "Trial Mode";


		/// <summary>
		/// A null or empty header returns the base title unchanged, so no separator dangles.
		/// Otherwise the two parts are joined by a bullet with two spaces on each side, e.g.
		/// ("host1", "Terminal") gives "host1  •  Terminal".
		/// </summary>
		public static string FormatWindowTitle(string strHeader, string strBaseTitle)
		{
			return string.IsNullOrEmpty(strHeader) ? strBaseTitle : string.Format("{0}  •  {1}", strHeader, strBaseTitle);
		}
	}
}
