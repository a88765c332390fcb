/*
 * Base type for one SSH2 user-authentication method: it holds the user name, host key, login-agent
 * query callback and UI feedback callbacks, and gives subclasses shared helpers. The setters are
 * expected to run before Start, Process and the reply checks, since those rely on the stored
 * state. The virtual protocol steps default to trivial success or refusal until a subclass
 * overrides them. The helpers tag status lines with the method name, add a retry warning after
 * failures, and derive SHA-1 hashes, including a lookup key built from the user name and host
 * public key.
 */
using System;
using System.Text;
using System.Collections.Generic;

using ValvoVia.Crypto;
using ValvoVia.Terminal.Session;


namespace ValvoVia.Sockets.SSH2
{
	public class IChUserAuth
	{
//////////////////////////////////////////////////////////////////////////

		// [MEMBER]...
		public bool IsUserAborted { get; protected set; }

		protected string m_strName = string.Empty;
		protected string m_strUserName = string.Empty;

		/// <summary>
		/// Only AppendAuthFailedMsg reads this here; any value above zero makes it add the retry
		/// warning.
		/// </summary>
		protected int m_iFailureCount = 0;
		protected bool m_bLoginAgentEnabled = false;
		protected bool m_bLoginAgentUsed = false;
		protected IChHostKey m_HostKey;

		// [CALLBACK]...
		protected IChLoginAgent.QueryCallback m_FUNC_LoginAgentQuery;

		protected UserInputAsyncCallback m_FUNC_UserInputAsync;
		protected DispatchMsgBoxCallback m_FUNC_DispatchMsgBox;
		protected Action<string[]> m_FUNC_WriteStatusMultiLines;

//////////////////////////////////////////////////////////////////////////

		// [Init]...
		protected IChUserAuth(string strName)
		{
			m_strName = strName;
			IsUserAborted = false;
		}

		// [Init]...
		public string GetName()
		{
			return(m_strName);
		}

		// [Init]...
		public void SetUserName(string strUserName)
		{
			m_strUserName = strUserName;
		}

		protected bool IsLoginAgentEnabled()
		{
			// Checks the callback itself, so this is true exactly when SetLoginAgentQueryCallback
			// received a non-null query function.
			return(m_FUNC_LoginAgentQuery != null);
		}

		// [Init]...
		public void SetLoginAgentQueryCallback(IChHostKey HostKey, IChLoginAgent.QueryCallback LoginAgentQueryFunc)
		{
			m_HostKey = HostKey;
			m_bLoginAgentEnabled = (LoginAgentQueryFunc != null);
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
			// With no callback registered the message is silently dropped.
			m_FUNC_DispatchMsgBox?.Invoke(strMsg, strTitle);
		}

		// [FeedbackMsg]...
		protected void WriteStatusMultiLines(params string[] ARR_strLines)
		{
			// A null or empty array is not forwarded at all, so the callback never receives an
			// empty batch from here.
			if(ARR_strLines != null && ARR_strLines.Length > 0)
			{
			  string strHeader = GetName();
  			for(int i = 0; i < ARR_strLines.Length; ++i)
	  		{
  				// The caller's array is rewritten in place, and null entries stay null; with name
  				// "password", the line "ok" becomes "[password] ok".
  				if(ARR_strLines[i] != null)
  					ARR_strLines[i] = string.Format("[{0}] {1}", strHeader, ARR_strLines[i]);
  			}
	  		m_FUNC_WriteStatusMultiLines?.Invoke(ARR_strLines);
			}
		}

//////////////////////////////////////////////////////////////////////////

		// [Client]...
		public virtual bool Start(out IChUserInputPrompts UserInputPrompts, IChPacket PACKET_send)
		{
			// The default start offers no prompts and reports success without writing anything to
			// PACKET_send.
			UserInputPrompts = null;
			return(true);
		}

		// [AbstractVirtual]...
		public virtual bool Process(byte btMsgID, IChPacket PACKET_rcvd, IChPacket PACKET_send, out IChUserInputPrompts UserInputPrompts)
		{
			UserInputPrompts = null;
			return(true);
		}

	  //=====================================================================

		// [REPLY] 프롬프트 응답에 대한 최종 검증을 수행하는 함수 [REQUEST]...
		public virtual bool CheckUserInputForRequest(IList<string> UserInputResponseList, out string strMsg, IChPacket PACKET_send)
		{
			strMsg = null;
			return(false);
		}

		// [REPLY] ...
		public virtual bool CheckUserInputForReply(IList<string> UserInputResponseList, out string strMsg, out IChUserInputPrompts NewUserInputPrompts, out bool bSkipToNextMethod)
		{
			strMsg = null;
			NewUserInputPrompts = null;
			// A null response list means the user gave no answer, so the method asks to skip to
			// the next method and returns false; any non-null list passes.
			bSkipToNextMethod = (UserInputResponseList == null);
			return(!bSkipToNextMethod);
		}

		// [REPLY] 프롬프트 응답이 가해졌음을 서버에 알림. «완전히 서버로 넘어감»...
		public virtual bool SendReply(IList<string> UserInputResponseList, IChPacket PACKET_send)
		{
			return(false);
		}

//////////////////////////////////////////////////////////////////////////

		// [Local] 인증처리가 실패(=프로바이더 문제 포함)했을때는 << 인증이 실패했소.\n\n다시 한 번 입력해 주시오. >> 문자열을 추가함...
		protected string AppendAuthFailedMsg(string strSrc)
		{
			strSrc = strSrc?.Trim() ?? string.Empty;
			// Example: with a failure count of 0, " Enter " gives "Enter"; with a count of 1, ""
			// gives just the warning and "Enter" gives "Enter" plus a blank line and the warning.
			return((m_iFailureCount <= 0) ? strSrc : (string.IsNullOrEmpty(strSrc) ? "⚠ User authentication failed. Please try again." : (strSrc + "\n\n⚠ User authentication failed. Please try again.")));
		}

		// [Local]...
		protected byte[] CalcHash(byte[] ARR_btCalcSrc, int iOffset, int iSize)
		{
			// The range must lie inside the array: offset 2 with size 4 fits a 6-byte array
			// (2+4=6), but size 5 returns null.
			if(ARR_btCalcSrc != null && iOffset >= 0 && iSize > 0 && ((iOffset + iSize) <= ARR_btCalcSrc.Length))
				return(CryptoHelper.CalcHash_SHA1(ARR_btCalcSrc, iOffset, iSize));
			return(null);
		}

		// [Local] '사용자명'과 '호스트 키'을 조합해서 SHA1 검색 키를 생성해서 리턴하는 함수...
		protected byte[] GenerateSearchKey(byte[] ARR_btExtraSalt = null)
		{
			// The result is null unless the user name is non-empty and the host key yields a
			// non-empty public key blob; the user name's UTF-8 bytes, the blob and the optional
			// salt are hashed together.
			if(!string.IsNullOrEmpty(m_strUserName))
			{
			  byte[] ARR_btUserName = Encoding.UTF8.GetBytes(m_strUserName);
			  if(ARR_btUserName != null && ARR_btUserName.Length > 0)
			  {
				  byte[] ARR_btPublicKeyBlob = m_HostKey?.GetPublicKeyBlob();
				  if(ARR_btPublicKeyBlob != null && ARR_btPublicKeyBlob.Length > 0)
				  {
						return(ValvoVia.Crypto.CryptoHelper.CalcHash_SHA1(ARR_btUserName, ARR_btPublicKeyBlob, ARR_btExtraSalt));
				  }
			  }
			}
			return(null);
		}

		// [CachedItem with AGENT]...
		public virtual IChLoginAgent.IChCachedItem CreateLoginAgentCachedItem()
		{
			// By default a method offers nothing for the login agent to cache.
			return(null);
		}

		// [CachedItem with AGENT]...
		public virtual void OnUserAuthSuccess()
		{
		}

//////////////////////////////////////////////////////////////////////////
	}
}
