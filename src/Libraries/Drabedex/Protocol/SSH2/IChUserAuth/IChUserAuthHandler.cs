using System;
using System.Collections.Generic;

using ValvoVia.Terminal.Session;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// SSH2 'user authentication' 을 핸들링하기 위한 클래스...
	/// </summary>
	public class IChUserAuthHandler
	{
//////////////////////////////////////////////////////////////////////////

		// [MEMBER]...
		protected readonly byte[] m_ARR_btSessionID;

		protected IChUserAuth m_UserAuthMethod;
		protected string[] m_ARR_strMethods_LOCAL;
		protected string[] m_ARR_strMethods_REMOTE;

		// [SessionToken]...
		protected readonly string m_strUserName;
		protected IChSessionTokenProperties_AutoLogin m_AutoLoginProperties;
		protected readonly string m_strPrivateKeyAbsFolderPath;
		protected readonly string m_strPrivateKeyFileName;

		// [HostKey]...
		protected IChHostKey m_HostKey;

		// [CALLBACK]...
		protected IChLoginAgent.QueryCallback m_FUNC_LoginAgentQuery;

		protected UserInputAsyncCallback m_FUNC_UserInputAsync;
		protected DispatchMsgBoxCallback m_FUNC_DispatchMsgBox;
		protected Action<string[]> m_FUNC_WriteStatusMultiLines;

		protected readonly Func<IChHostKey_rsa.EnumSignatureHashFlags> m_FUNC_GetRsaSigHashFlags;

//////////////////////////////////////////////////////////////////////////

		// [리턴] ...
		public string UserName { get { return(m_strUserName); } }
		public IChUserAuth Method { get { return(m_UserAuthMethod); } } // 왜 이따구 네이밍으로 정했을꺄... 그래서 아래 isBlaBla 네이밍을 추가하는 바임...

		private IChHostKey_rsa.EnumSignatureHashFlags RsaSigHashFlags { get { return(m_FUNC_GetRsaSigHashFlags()); } }

//////////////////////////////////////////////////////////////////////////

	  // [Init]...
	  public IChUserAuthHandler(string strUserName, IChSessionTokenProperties_AutoLogin AutoLoginProperties, IChProtocolSettings ProtocolSettings, Func<IChHostKey_rsa.EnumSignatureHashFlags> GetRsaSigHashFlagsCallback)
	  {
			string strUserAuth = ProtocolSettings.PREF.UserAuth;
			if(string.IsNullOrEmpty(strUserAuth))
				strUserAuth = IChMethodsManager_USERAUTH.GetDefaultMethodNames(); // [디폴트 옵션 사용]...
			if(ProtocolSettings.PrivateKeyFileName == "<none>") // 사용자 개인키가 없으면...
			{
				// 우선 순위에 'publickey'가 포함되어 있다면 이 제거...
				strUserAuth = strUserAuth.Replace("publickey", string.Empty);
			}
			else // 사용자 개인키가 있으면...
			{
			  m_strPrivateKeyAbsFolderPath = ProtocolSettings.PrivateKeyFolderPath;
			  m_strPrivateKeyFileName = ProtocolSettings.PrivateKeyFileName;
			}
		  m_ARR_strMethods_LOCAL = strUserAuth.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			m_ARR_btSessionID = ProtocolSettings.COMMON.SessionID ?? Array.Empty<byte>();
			m_strUserName = strUserName;
			m_AutoLoginProperties = AutoLoginProperties;

			m_FUNC_GetRsaSigHashFlags = GetRsaSigHashFlagsCallback;
	  }

		// [Init]...
		public void SetLoginAgentQueryCallback(IChHostKey HostKey, IChLoginAgent.QueryCallback LoginAgentQueryFunc)
		{
			m_HostKey = HostKey;
			m_FUNC_LoginAgentQuery = LoginAgentQueryFunc;
		}

		// [Init]...
		public void SetFeedbackMsgCallback(UserInputAsyncCallback UserInputAsyncFunc, DispatchMsgBoxCallback DispatchMsgBoxFunc, Action<string[]> WriteStatusMultiLinesFunc)
		{
			m_FUNC_UserInputAsync = UserInputAsyncFunc;
			m_FUNC_DispatchMsgBox = DispatchMsgBoxFunc;
			m_FUNC_WriteStatusMultiLines = WriteStatusMultiLinesFunc;
		}

		//=====================================================================

		// [FeedbackMsg]...
		protected void DispatchMsgBox(string strMsg, string strTitle = null)
		{
			m_FUNC_DispatchMsgBox?.Invoke(strMsg, strTitle);
		}

		// [FeedbackMsg]...
		protected void WriteStatusMultiLines(params string[] strLines)
		{
			m_FUNC_WriteStatusMultiLines?.Invoke(strLines);
		}

//////////////////////////////////////////////////////////////////////////

		// [검사] 패스워드 변경 요청 중인지 여부를 확인하는 함수...
		public bool IsPasswordChangeRequest()
		{
			return((m_UserAuthMethod != null && m_UserAuthMethod is IChUserAuth_password PasswordMethod && PasswordMethod.IsPasswordChangeRequest()) ? true : false);
		}

		// [검사] 인증 방식이 결정되었는지 여부를 확인하는 함수...
		// => 만약 true 라면, UserAuquest 대신 UserAuthReply 가 주고 받아지게 됨...
		public bool IsMethodSelected()
		{
			return((m_UserAuthMethod != null) ? true : false);
		}

//////////////////////////////////////////////////////////////////////////

	  // [Client] "SSH_MSG_SERVICE_ACCEPT" 받으면 최초 한 번만 실행되는 함수...
	  public bool Start(IChPacket PACKET_send)
	  {
			// [REMARK] 방식은 나중에 "SSH_MSG_USERAUTH_FAILURE"을 받아서 수정됨...
			m_UserAuthMethod = null;

		  PACKET_send.WriteStart(SSH2.MessageId.SSH_MSG_USERAUTH_REQUEST);
		  PACKET_send.append_STRING_UTF8(m_strUserName);
		  PACKET_send.append_STRING_ASCII("ssh-connection");
		  PACKET_send.append_STRING_ASCII("none");
		  PACKET_send.WriteEnd();

		  return(true);
	  }

	  //=====================================================================

	  // [Client] 유저 인증 관련 패킷 수신 후, 다시 이 클래스의 함수를 호출해서 리턴 패킷이 있는지 확인하는 함수...
	  public bool Process(byte btMsgID, IChPacket PACKET_rcvd, IChPacket PACKET_send, out IChUserInputPrompts UserInputPrompts)
	  {
			UserInputPrompts = null;

			// SUCCESS...
		  if(btMsgID == MessageId.SSH_MSG_USERAUTH_SUCCESS)
				return(true);

			// BANNER...
			// https://www.rfc-editor.org/rfc/rfc4252 'Page 19'...
			// https://datatracker.ietf.org/doc/html/rfc4252#section-5.4...
			if(btMsgID == MessageId.SSH_MSG_USERAUTH_BANNER)
			{
				Process_UserAuthBanner(PACKET_rcvd);
				return(true);
			}

			// FAILURE...
			// https://www.rfc-editor.org/rfc/rfc4252 'Page 15, 16'...
			// https://datatracker.ietf.org/doc/html/rfc4252#section-5.1...
			if(btMsgID == MessageId.SSH_MSG_USERAUTH_FAILURE)
			{
				string strMethodFromResponse;
				int iOffset, iCount;
				byte[] ARR_btMethods = PACKET_rcvd.read_STRING(out iOffset, out iCount);
				bool bPartialSuccess = PACKET_rcvd.read_BOOL();

				strMethodFromResponse = SetRemoteMethods(ByteUtil.ByteArrayToAsciiString(ARR_btMethods, iOffset, iCount));
			  if(m_UserAuthMethod != null)
			  {
				  if(strMethodFromResponse == m_UserAuthMethod.GetName()) // ★ 마지막 USERAUTH 계열이 response일 떼에만 현재의 'USERAUTH'를 재사용하는게 맞을 듯함... request일 때는 새로 만드는게 맞을 듯함... openssh에서 패킷을 보낸 시점의 USERAUTH에서 명시한 'method name'이 새로 본 패킷 리턴에도 동일한지 항상 확인하고 있음...
	  			{
			  		if(m_UserAuthMethod.Process(btMsgID, PACKET_rcvd, PACKET_send, out UserInputPrompts) == true)
			  			return(true);
	  			}

				  // 기존 'USERAUTH'의 처리가 실패면, 다음 항목으로 시도하기...
				  if(bPartialSuccess == true && ((m_FUNC_LoginAgentQuery?.Invoke(IChLoginAgent.EnumQueryCommand.CanAdd, null)) ?? false) == true)
					  m_FUNC_LoginAgentQuery.Invoke(IChLoginAgent.EnumQueryCommand.Add, m_UserAuthMethod.CreateLoginAgentCachedItem()); // [한 번만 실행됨]
				  RemoveFromLocalMethodList(m_UserAuthMethod.GetName());
				  m_UserAuthMethod = null;
			  }
			  return(CreateMethod(out UserInputPrompts, PACKET_send)); // 새롭게 만들기...
		  }

			// 그 외 메시지는 현재 인증 방식에 위임...
			if(m_UserAuthMethod != null)
			{
				if(m_UserAuthMethod.Process(btMsgID, PACKET_rcvd, PACKET_send, out UserInputPrompts) == true)
			  	return(true);

				RemoveFromLocalMethodList(m_UserAuthMethod.GetName());
				m_UserAuthMethod = null;
			}

		  return(false);
	  }

	  //=====================================================================

		// [Local] 리모트 지원 유저 인증 타입 목록 설정과 함께 현재 인증 방식 선택하고 리턴하는 함수...
	  protected string SetRemoteMethods(string strRemoteMethodList)
		{
			m_ARR_strMethods_REMOTE = string.IsNullOrEmpty(strRemoteMethodList) ? null : strRemoteMethodList.Split(',');
			return(SelectMethod());
		}

		// [Local] 둘(m_ARR_strMethods_LOCAL, m_ARR_strMethods_REMOTE)의 교집합 추출해 현재 인증 방식 선택 하고 리턴하는 함수...
		// => if the client successfully completes authentication, but the server does not like the packet, the server MUST send a disconnect message -- https://www.rfc-editor.org/rfc/rfc4252 'Page 8'...
		// => 그러므로 'SelectMethod()' 항상 조심하고 사용해야 함...
		protected string SelectMethod()
	  {
			if(m_ARR_strMethods_REMOTE != null && m_ARR_strMethods_REMOTE.Length != 0 && m_ARR_strMethods_LOCAL != null)
		  {
				for(int i = 0; i < m_ARR_strMethods_LOCAL.Length; ++i)
					if(!string.IsNullOrEmpty(m_ARR_strMethods_LOCAL[i]) && Array.IndexOf(m_ARR_strMethods_REMOTE, m_ARR_strMethods_LOCAL[i]) >= 0)
						return(m_ARR_strMethods_LOCAL[i]);
		  }
			return(null);
	  }

		// [Local]...
		protected void RemoveFromLocalMethodList(string strMethodName)
		{
			if(string.IsNullOrEmpty(strMethodName) || m_ARR_strMethods_LOCAL == null)
				return;

			for(int i = 0; i < m_ARR_strMethods_LOCAL.Length; ++i)
			{
				if(m_ARR_strMethods_LOCAL[i] == strMethodName)
				{
					m_ARR_strMethods_LOCAL[i] = null;
					break;
				}
			}
		}

		// [Local] 여러 이유로 현재 처리중인 USERAUTH 를 버리고, 또 다른 USERAUTH 를 선택함...
		// => REMARK("INVALID" 처리를 포함). 무효한 'authentication data' 라고 했을 때는 리턴값이 fasle여도 버리면 안 됨...
		protected bool CreateMethod(out IChUserInputPrompts UserInputPrompts, IChPacket PACKET_send, string strSkipMethodName = null)
		{
			UserInputPrompts = null;

			m_UserAuthMethod = null;
			RemoveFromLocalMethodList(strSkipMethodName);

			while(true) // 핸드쉐이킹 성공할 때까지 무한 루프...
			{
				string strMethod = SelectMethod();

				if(string.IsNullOrEmpty(strMethod))
					return(false);

				m_UserAuthMethod = IChMethodsManager_USERAUTH.CreateFromName(strMethod);
				if(InitAuthMethod(m_UserAuthMethod) == true)
				{
					if(m_UserAuthMethod.Start(out UserInputPrompts, PACKET_send) == true)
			  			return(true);
				}

				RemoveFromLocalMethodList(strMethod);
			}
		}

		// [Local]...
		protected bool InitAuthMethod(IChUserAuth UserAuthMethod)
		{
			if(UserAuthMethod == null)
				return(false);

			UserAuthMethod.SetUserName(m_strUserName);
			UserAuthMethod.SetFeedbackMsgCallback(m_FUNC_UserInputAsync, m_FUNC_DispatchMsgBox, m_FUNC_WriteStatusMultiLines);
			UserAuthMethod.SetLoginAgentQueryCallback(m_HostKey, m_FUNC_LoginAgentQuery);

			if(UserAuthMethod is IChUserAuth_password UserAuth_password)
			{
				UserAuth_password.FirstTryPassword = m_AutoLoginProperties?.Password ?? string.Empty;
				m_AutoLoginProperties = null; // 비밀번호가 있든 말든, 한 번만 실행되어져야 함...
				return(true);
			}

			if(UserAuthMethod is IChUserAuth_keyboard_interactive UserAuth_keyboard_interactive)
			{
				UserAuth_keyboard_interactive.AutoLoginProperties = m_AutoLoginProperties;
				m_AutoLoginProperties = null; // 한 번만 실행되어져야 함...
				return(true);
			}

			m_AutoLoginProperties = null; // 어찌되었든, 한 번만 실행되어져야 함...

			if(UserAuthMethod is IChUserAuth_publickey UserAuth_publickey)
			{
			  UserAuth_publickey.SessionID = m_ARR_btSessionID;
			  UserAuth_publickey.SetRsaSigHashFlags(RsaSigHashFlags);
				if(UserAuth_publickey.SetPrivateKeyFile(m_strPrivateKeyAbsFolderPath, m_strPrivateKeyFileName) == false)
					return(false);
			}

			return(true);
		}

		// [Local]...
		protected void Process_UserAuthBanner(IChPacket PACKET_rcvd)
		{
			int iOffset, iCount;
			byte[] ARR_btBanner = PACKET_rcvd.read_STRING(out iOffset, out iCount);
			if(ARR_btBanner != null && iCount > 0)
			{
				try
				{
					int iStartOffset = iOffset;
					string strLine = null;

					WriteStatusMultiLines(Array.Empty<string>()); // [BLANK LINE]...
					for(iCount += iOffset; iOffset < iCount;)
					{
						// 줄바꿈 검사...
						if(ARR_btBanner[iOffset] == ChConst.BYTE_CR || ARR_btBanner[iOffset] == ChConst.BYTE_LF)
						{
							strLine = StringUtil.GetAsUtf8String(ARR_btBanner, iStartOffset, iOffset - iStartOffset);
							WriteStatusMultiLines(strLine);

							if((ARR_btBanner[iOffset] == ChConst.BYTE_CR) && ((iOffset + 1) < iCount) && ARR_btBanner[iOffset + 1] == ChConst.BYTE_LF)
								++iOffset; // SKIP CR + LF...
							iOffset++;
							iStartOffset = iOffset;
						}
						else
							iOffset++;
					}
					if(iStartOffset < iOffset)
					{
						strLine = StringUtil.GetAsUtf8String(ARR_btBanner, iStartOffset, iOffset - iStartOffset);
						WriteStatusMultiLines(strLine);
					}
					if(!string.IsNullOrWhiteSpace(strLine))
						WriteStatusMultiLines(Array.Empty<string>()); // [BLANK LINE]...
				}
				catch // NO ERROR…
				{}
			}
		}

	  //=====================================================================

		// [Local] 사용자가 선택 가능한 유저 인증 옵션 목록을 리턴하는 함수...
		public IList<string> GetAvailableMethods()
		{
			List<string> List = new List<string>();

			if(m_ARR_strMethods_LOCAL != null && m_ARR_strMethods_REMOTE != null)
		  {
				foreach(string strMethodName_LOCAL in m_ARR_strMethods_LOCAL)
					if(strMethodName_LOCAL != null && (Array.IndexOf(m_ARR_strMethods_REMOTE, strMethodName_LOCAL) >= 0))
						List.Add(strMethodName_LOCAL);
		  }

		  return(List);
		}

	  //=====================================================================

		// [REQUEST] ...
		public bool CheckUserInputForRequest(IList<string> UserInputResponseList, out string strMsg, IChPacket PACKET_send)
		{
			if(m_UserAuthMethod == null) throw(new ArgumentNullException("m_UserAuthMethod"));

			return(m_UserAuthMethod.CheckUserInputForRequest(UserInputResponseList, out strMsg, PACKET_send));
		}

		// [REPLY] 사용자 프롬프트 설정을 대리 실행함...
		public bool CheckUserInputForReply(IList<string> UserInputResponseList, out string strMsg, out IChUserInputPrompts NewUserInputPrompts, IChPacket PACKET_send)
		{
			if(m_UserAuthMethod == null) throw(new ArgumentNullException("m_UserAuthMethod"));

			if(m_UserAuthMethod.CheckUserInputForReply(UserInputResponseList, out strMsg, out NewUserInputPrompts, out bool bSkipToNextMethod) == true)
				return(true);

			if(bSkipToNextMethod == true)
				CreateMethod(out NewUserInputPrompts, PACKET_send, m_UserAuthMethod.GetName());

			return(false);
		}

		// [REQUEST] ...
		public bool SetMethod(string strMethodName, out IChUserInputPrompts UserInputPrompts, IChPacket PACKET_send)
		{
	  	if(m_ARR_strMethods_REMOTE == null || m_ARR_strMethods_LOCAL == null)
			{
				UserInputPrompts = null;
				m_UserAuthMethod = null;
				return(false);
			}

			int iIndex = Array.IndexOf(m_ARR_strMethods_LOCAL, strMethodName);
			if(iIndex > 0)
			{
				Array.Copy(m_ARR_strMethods_LOCAL, 0, m_ARR_strMethods_LOCAL, 1, iIndex);
				m_ARR_strMethods_LOCAL[0] = strMethodName;
			}

			return(CreateMethod(out UserInputPrompts, PACKET_send));
		}

		// [REQUEST] 사용자가 선택한 유저 인증 방식으로 요청을 계속 진행하도록 리드하는 함수...
		public bool SendUserAuthReply(IList<string> UserInputResponseList, IChPacket PACKET_send)
		{
			return(m_UserAuthMethod?.SendReply(UserInputResponseList, PACKET_send) ?? false);
		}

//////////////////////////////////////////////////////////////////////////
	}
}
