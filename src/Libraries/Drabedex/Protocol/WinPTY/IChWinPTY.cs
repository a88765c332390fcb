using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security.Cryptography;

using Microsoft.Win32.SafeHandles;

using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session.SessionToken;


namespace ValvoVia.Sockets.WinPTY
{
	/// <summary>
	/// [WinPTY Link]...
	/// </summary>
	public class IChWinPTY : IChLink
	{
//////////////////////////////////////////////////////////////////////////

		// [CONST]...
		private const string _CONST_strUrlArg_CmdLineArgs = "args";
		private const string _CONST_strUrlArg_StartInFolderPath = "startin";

		// [MEMBER]...
		private string m_strExePath = string.Empty;             //< 기본값(SettingsForm에서 입력하지 않았을 때 사용될 기본값)으로는...
		private string m_strCmdLineArgs = string.Empty;         //< 기본값(SettingsForm에서 입력하지 않았을 때 사용될 기본값)으로는...
		private string m_strStartInFolderPath = string.Empty;   //< 기본값(SettingsForm에서 입력하지 않았을 때 사용될 기본값)으로는...

		private ConPTY.IChPseudoConsole m_PseudoConsole;

		private bool m_bDisposed;

//////////////////////////////////////////////////////////////////////////

		// [AbstractImple]...
		public override string ConnectionTypeIdentName { get { return("WinPTY"); } }

		// [AbstractImple] 세션 정보 뷰어에서 나옴...
		public override string ConnectionTypeDisplayName { get { return("Windows PTY"); } }


		// [보기] ...
		public string ExePath { get { return(m_strExePath); } }                                           //< TokenV1로 입력한 경로값(myexe.exe)...
		public string ProcessExePath { get { return(m_PseudoConsole?.ExePathFromProcess ?? string.Empty); } } //< "QueryFullProcessImageName"로 얻어온 경로값(c:/temp/myexe.exe) (Windows console window + Executed file process)...
		public string CmdLineArgs { get { return(m_strCmdLineArgs); } }                                   //< -?option value...
		public string StartInFolderPath { get { return(m_strStartInFolderPath); } }                       //< 실행 시 폴더 경로... [e.g] "c:/temp/1234" (without ending backslash character)

//////////////////////////////////////////////////////////////////////////

		// [Init]...
		public IChWinPTY(IIChTerminalScreen TerminalScreen) : base(TerminalScreen)
		{
		}

		// [AbstractImple]...
		public override string GetRemoteAddressCaption(bool bLongText = false)
		{
			return(m_strExePath);
		}

		// [AbstractImple]...
		public override Task<string> GetConnectionInfoAsync()
		{
			string strExePath = m_strExePath;
			string strProcessExePath = m_PseudoConsole?.ExePathFromProcess ?? string.Empty;
			string strCmdLineArgs = m_strCmdLineArgs;
			string strStartInFolderPath = m_strStartInFolderPath;

			// [출력할 경로 설정]...
			if(string.IsNullOrEmpty(strExePath))
				strExePath = strProcessExePath; // ① WinPTY의 실제로 동작(process) 중인 임의의 경로...
			if(strExePath.Length > 0 && strProcessExePath.Length > 0 && (string.Compare(strExePath, strProcessExePath, true) != 0))
				strExePath = string.Format("{0} [ {1} ]", strExePath, strProcessExePath);
			if(string.IsNullOrEmpty(strExePath))
				strExePath = "(unknown)";

			// [출력할 명령행 인자 설정]...
			if(string.IsNullOrEmpty(strCmdLineArgs))
				strCmdLineArgs = "(none)";

			// [출력할 시작 경로 폴더 설정]...
			if(string.IsNullOrEmpty(strStartInFolderPath))
				strStartInFolderPath = "(unspecified)"; // [%USERPROFILE%]...

			// [출력문 생성]...
			return(Task.FromResult(FormatAsConnectionInfoLine("Executable Path", strExePath)
				+ FormatAsConnectionInfoLine("Command-line Switches", strCmdLineArgs, true)
				+ FormatAsConnectionInfoLine("Start in Folder Path", strStartInFolderPath, true)));
		}

		// [OVERRIDE]...
		protected override void CoreDispose(bool bDirectDispose)
		{
			base.CoreDispose(bDirectDispose);

			if(m_bDisposed == false)
			{
				Close();
				m_bDisposed = true;
				GC.SuppressFinalize(this);
			}
		}

		// [OVERRIDE]...
		public override void Close()
		{
			using(m_AccessLock.EnterScope())
			{
				var PseudoConsoleToDispose = m_PseudoConsole;
				m_PseudoConsole = null;
				PseudoConsoleToDispose?.Dispose();
				base.Close();
			}
		}

		// [AbstractImple] 접속...
		public override void Connect(IChSessionToken SessionToken)
		{
			m_bIsClosed = false;

			// [Token] 실행 파일 명(또는 전체 파일명[v1.1]) 이 비어 있으면...
			m_strExePath = SessionToken.WinPTY.ExePath.Trim();
			if(string.IsNullOrEmpty(m_strExePath))
			{
				m_strExePath = SharedUtil.GetLastPathItem(Environment.GetEnvironmentVariable("COMSPEC") ?? string.Empty);
				if(string.IsNullOrEmpty(m_strExePath))
					m_strExePath = "cmd.exe";
			}

			// [Token] 명령행 인자가 존재하면...
			m_strCmdLineArgs = SessionToken.WinPTY.CmdLineArgs.Trim();
			if(!StringUtil.IsDoubleQuoted(m_strCmdLineArgs))
				m_strCmdLineArgs = Environment.ExpandEnvironmentVariables(m_strCmdLineArgs);

			// [Token] 시작 경로값이 비어 있으면...
			m_strStartInFolderPath = SessionToken.WinPTY.StartInFolderPath.Trim();
			if(string.IsNullOrEmpty(m_strStartInFolderPath))
				m_strStartInFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); // [!...] 이렇게 하면 [Directory.SetCurrentDirectory()] 과 다른 결과를 보임...
			else if(!StringUtil.IsDoubleQuoted(m_strStartInFolderPath))
				m_strStartInFolderPath = Environment.ExpandEnvironmentVariables(m_strStartInFolderPath);

			SetLinkState(EnumLinkState.Connecting);
			_ = Task.Run(() => { CreateProcess(); });
		}

		// [ASync]...
		private void CreateProcess()
		{
			try
			{
				if(!string.IsNullOrEmpty(m_strStartInFolderPath))
				{
					if(Directory.Exists(m_strStartInFolderPath) == false)
						throw(new DirectoryNotFoundException($"[ERROR] Invalid start in folder path:\n{m_strStartInFolderPath}"));
				}

				// [생성]...
				m_PseudoConsole = ConPTY.IChPseudoConsole.Create(
					StringUtil.IsDoubleQuoted(m_strExePath) ? m_strExePath : Environment.ExpandEnvironmentVariables(m_strExePath),
					m_strCmdLineArgs,
					SharedUtil.EnsureLastPathSeparatorChar(m_strStartInFolderPath),
					m_TerminalScreen.WidthInChar,
					m_TerminalScreen.HeightInChar);

				SetLinkState(EnumLinkState.Connected);
				OnConnected();

				_ = Task.Run(() => { ClientLoop(); });
				_ = Task.Run(() => { m_PseudoConsole?.WaitForProcessExit(); Close(); }); // the process has exited: the link ends
			}
			catch(Exception ex)
			{
				PostErrorEvent(EnumErrorCode.ErrorMsg, ex);
			}
		}

		// [ASync]...
		protected void ClientLoop()
		{
			uint NumberOfBytesRead;
			byte[] ARR_btReceive = new byte[8192];

			SafePipeHandle ClientStream = m_PseudoConsole?.ReadPipe;
			try
			{
				if(ClientStream != null)
				{
					while(Win32Helper.ReadFile(ClientStream, ARR_btReceive, (uint)ARR_btReceive.Length, out NumberOfBytesRead, IntPtr.Zero) && NumberOfBytesRead > 0)
						m_FUNC_ProcessData.Invoke(ARR_btReceive, 0, (int)NumberOfBytesRead);
				}
			}
			catch(Exception ex)
			{
				// «연결 소프트웨어에 의해 연결이 중단되었습니다» 이외의 오류는 보고...
				if(!(ex.InnerException is SocketException InnerException) || InnerException.SocketErrorCode != SocketError.ConnectionAborted)
				{
					PostErrorEvent(EnumErrorCode.ErrorMsg, ex);
					return;
				}
			}
			Close();
		}

		// [AbstractImple]...
		public override unsafe void SendData(byte[] ARR_btSend, int iOffset, int iSize)
		{
			using(m_AccessLock.EnterScope())
			{
				uint dwBytesWritten;
				SafePipeHandle ClientStream = m_PseudoConsole?.WritePipe;
				if(ClientStream == null)
					return;
				ResetIdleCounter();
				if(iOffset > 0)
				{
  				fixed(byte* pBuffer = ARR_btSend) // 메모리 무른 첫 번째 아이템에 고정(Lock)
  					Win32Helper.WriteFile(ClientStream, pBuffer + iOffset, (uint)iSize, &dwBytesWritten, null); // :fixed: + &변수 조합으로...
				}
				else
					Win32Helper.WriteFile(ClientStream, ARR_btSend, (uint)iSize, out dwBytesWritten, IntPtr.Zero);
			}
		}

		// [AbstractImple] 해상도 변경 알림...
		public override void NotifyScreenSizeChange(int iWidthInChar, int iHeightInChar, int iWidthInPixel = 0, int iHeightInPixel = 0)
		{
			m_PseudoConsole?.NotifyConsoleSizeChange(iWidthInChar, iHeightInChar);
		}

//////////////////////////////////////////////////////////////////////////

		// [URL LIB]...
		// https://ko.wikipedia.org/wiki/%EB%B0%B1%EB%B6%84%EC%9C%A8_%EC%9D%B8%EC%BD%94%EB%94%A9...
		// https://developer.mozilla.org/en-US/docs/Glossary/Percent-encoding...
		public static string EncodeAsUrl(string strExePath, string strCmdLineArgs, string strStartInFolderPath)
		{
			// [1단계 분기문 - 이전 버전 호환 대응]...
			string strCurExePath = strExePath.Trim();
			string strCurQueryString = string.Empty;

			// [2단계 분기문 - 개별 데이터 입력]...
			// [2단계 분기문 - 개별 데이터 입력] ...명령행 인자 : 필요 없고, 간편 포기 버전(스크립트)로 지원처리 할려했는데, 확장성을 위해 입력...
      strCmdLineArgs = strCmdLineArgs.Trim();
			if(!string.IsNullOrEmpty(strCmdLineArgs))
				UrlHelper.AppendUrlQueryParam(ref strCurQueryString, _CONST_strUrlArg_CmdLineArgs, strCmdLineArgs);
			// [2단계 분기문 - 개별 데이터 입력] ...시작 경로 : 필요...
			strStartInFolderPath = strStartInFolderPath.Trim();
			if(!string.IsNullOrEmpty(strStartInFolderPath))
				UrlHelper.AppendUrlQueryParam(ref strCurQueryString, _CONST_strUrlArg_StartInFolderPath, strStartInFolderPath);

			// https://www.systutorials.com/280266/invalid-uri-invalid-format/
			// https://tmapmobile.github.io/documents/common/android_deeplink/#deeplink%EC%9D%98-%ED%95%94%EC%9A%94%EC%84%B1...
			// [2단계 분기문 - Query String] 쿼리 스트링이 하나라도 있으면...
			if(!string.IsNullOrEmpty(strCurQueryString))
			{
  			// [1단계 분기문 - 이전 버전 호환 대응] 가상 경로 : 필요 없고, 포기 버전(일반 윈도우 프로그램 처럼)로 지원처리 할려했는데, 확장성을 위해 입력...
  			if(!string.IsNullOrEmpty(strCurExePath))
  				strCurExePath += "/";
  			strCurExePath = (strCurExePath + "?" + strCurQueryString);
			}

			// [인코드된 URL 리턴]...
			return("winpty://" + strCurExePath);
		}

		// [일반 사용 함수]...
		public static void DecodeUrlQuery(string strUrlQuery, out string strCmdLineArgs, out string strStartInFolderPath, bool bUnescapeDataString = true)
		{
			strCmdLineArgs = strStartInFolderPath = string.Empty;
			if(!string.IsNullOrEmpty(strUrlQuery))
			{
				bool bAdded_CmdLineArgs = false;
			  bool bAdded_StartInFolderPath = false;

				int iOffset = 0;
				while(UrlHelper.ParseUriQuery(strUrlQuery, ref iOffset, out string strQueryName, out string strQueryValue))
				{
					// [CmdLineArgs]...
					if(strQueryName == _CONST_strUrlArg_CmdLineArgs)
					{
						if(bAdded_CmdLineArgs == false)
						{
							bAdded_CmdLineArgs = true;
							if(bUnescapeDataString && !string.IsNullOrEmpty(strQueryValue))
								strQueryValue = Uri.UnescapeDataString(strQueryValue);
							strCmdLineArgs = strQueryValue;
						}
						continue;
					}

					// [StartInFolderPath]...
				  if(strQueryName == _CONST_strUrlArg_StartInFolderPath)
				  {
					  if(bAdded_StartInFolderPath == false)
					  {
						  bAdded_StartInFolderPath = true;
							if(bUnescapeDataString && !string.IsNullOrEmpty(strQueryValue))
								strQueryValue = Uri.UnescapeDataString(strQueryValue);
						  strStartInFolderPath = strQueryValue;
					  }

					  continue;
				  }
				}
			}
		}

//////////////////////////////////////////////////////////////////////////
	}
}
