/*
 * Runs the client side of SSH keyboard-interactive authentication as a small state machine. Start
 * writes the user-auth request and clears the info-request flag. Process then answers each server
 * message: it resends the request after a failure, or answers an info request in one of four ways:
 * an empty reply, a stored auto-login password, responses cached by the login agent, or prompts
 * handed back to the caller for the user. SendReply writes the responses and keeps a copy so that
 * CreateLoginAgentCachedItem can later store them under a key derived from the info-request
 * packet.
 */
using System;
using System.Collections.Generic;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets.SSH2
{
	public class IChUserAuth_keyboard_interactive : IChUserAuth
	{
		public const string Name = "keyboard-interactive";

		private const string _CONST_strDisplayName = "keyboard-interactive";

		/// <summary>
		/// Hash of the last info-request packet's raw bytes from offset 5 on; it is passed to
		/// GenerateSearchKey both when looking up and when storing login agent entries.
		/// </summary>
		private byte[] m_ARR_btLoginAgent_SearchKeyExtraSalt;


		/// <summary>
		/// Responses typed by the user, held so they can be cached; it stays null when the
		/// responses came from the login agent or the reply was empty.
		/// </summary>
		private object m_objLoginAgent_AuthData;


		// set once the server has sent an information request; a failure before that is an error.
		private bool m_bGotInfoRequest;



		public IChUserAuth_keyboard_interactive()
			: base(_CONST_strDisplayName)
		{
		}




		

		private IChSessionTokenProperties_AutoLogin m_AutoLoginProperties;
		/// <summary>
		/// Write-only, and Process reads it and clears it on its next call, so a value set here
		/// applies to one server message only.
		/// </summary>
		public IChSessionTokenProperties_AutoLogin AutoLoginProperties { set { m_AutoLoginProperties = value; } }




















		// override
		public override bool Start(
			out IChUserInputPrompts UserInputPrompts,
			IChPacket PACKET_send
		)
		{
			UserInputPrompts = null;

			FormatStartPacket(PACKET_send);

			// Reset on every start, so a failure that arrives before any info request makes
			// Process return false.
			m_bGotInfoRequest = false;

			return true;
		}

		protected void FormatStartPacket(IChPacket PACKET_send)
		{
			PACKET_send.WriteStart(SshMessageCodes.SSH_MSG_USERAUTH_REQUEST);
			PACKET_send.append_STRING_UTF8(m_strUserName);
			PACKET_send.append_STRING_ASCII("ssh-connection");
			PACKET_send.append_STRING_ASCII("keyboard-interactive");
			// Both trailing fields are sent as empty strings, which asks the server to pick its
			// own language and submethods.
			PACKET_send.append_STRING(null); // language tag
			PACKET_send.append_STRING(null); // submethods
			PACKET_send.WriteEnd(false);
		}




		// return = packet successfully processed?
		// UserInputPrompts is left null in each branch that doesn't need user input.
		public override bool Process(
			byte btMsgID,
			IChPacket PACKET_rcvd,
			IChPacket PACKET_send,
			out IChUserInputPrompts UserInputPrompts
		)
		{
			var session_token_autologin_properties = m_AutoLoginProperties;
			// Cleared before any branch runs, so a stored password can be offered at most once per
			// assignment of AutoLoginProperties.
			m_AutoLoginProperties = null;

			UserInputPrompts = null;

			if (btMsgID == SshMessageCodes.SSH_MSG_USERAUTH_FAILURE)
			{
				if (m_bGotInfoRequest == false)
				{ // Oops, something is wrong...
					return false;
				}

				m_iFailureCount++;

				// After the first info request, a failure counts as a rejected answer, and
				// authentication restarts with a fresh request instead of ending.
				FormatStartPacket(PACKET_send);
				return true;
			}
			else if (btMsgID == SshMessageCodes.SSH_MSG_USERAUTH_INFO_REQUEST)
			{
				m_bGotInfoRequest = true;

				int iPtrStart;
				int iLength;

				var ARR_str = StringUtil.GetAsUtf8String(PACKET_rcvd.read_STRING(out iPtrStart, out iLength), iPtrStart, iLength);
				var ARR_strInst = StringUtil.GetAsUtf8String(PACKET_rcvd.read_STRING(out iPtrStart, out iLength), iPtrStart, iLength);
				// The three strings and the count must be read in this order, because the prompt
				// records that follow are read from the same packet position.
				PACKET_rcvd.read_STRING(out iPtrStart, out iLength); // language tag

				int iPrompts = (int)PACKET_rcvd.read_UINT32();

				// server fallback
				if (iPrompts == 0 && (string.IsNullOrEmpty(ARR_strInst) == true))
					return SendReply(null, PACKET_send);

				// if we already know the password, don't ask the user for it.
				if ((iPrompts == 1) && (session_token_autologin_properties != null) && (string.IsNullOrEmpty(session_token_autologin_properties.Password) == false))
				{
					// Reads the first prompt, so the loop further down only sees the remaining
					// ones.
					var ARR_strPromptText = StringUtil.GetAsUtf8String(PACKET_rcvd.read_STRING(out iPtrStart, out iLength), iPtrStart, iLength);
					// An empty PromptForPassword matches any prompt; otherwise the prompt text
					// must contain it, ignoring case. For example "password" matches "Password for
					// bob:".
					if ((string.IsNullOrEmpty(session_token_autologin_properties.PromptForPassword) == true) ||
						(ARR_strPromptText.IndexOf(session_token_autologin_properties.PromptForPassword, StringComparison.OrdinalIgnoreCase) >= 0))
					{
						if (m_bLoginAgentEnabled == true)
							SetSearchKeyExtraSalt(PACKET_rcvd);
						return SendReply(new string[] { session_token_autologin_properties.Password ?? string.Empty }, PACKET_send);
					}
					else
					{ // server asks for something else - ask the user
						EnsureUserInputPromptsVariable(ref UserInputPrompts, ARR_str, ARR_strInst);
						UserInputPrompts?.AddTextBox(ARR_strPromptText, PACKET_rcvd.read_BOOL(), null, "server prompt", "your reply");
						// That prompt is now queued for the user, so one fewer record is left to
						// read.
						--iPrompts;
					}
				}

				// try login agent
				if (m_bLoginAgentEnabled == true)
				{
					IChLoginAgent.QueryCallback callback = m_FUNC_LoginAgentQuery;
					// The callback is taken and cleared, so the agent is asked at most once per
					// assignment of the callback.
					m_FUNC_LoginAgentQuery = null;
					if (callback != null)
					{
						SetSearchKeyExtraSalt(PACKET_rcvd);

						byte[] key = GenerateSearchKey(m_ARR_btLoginAgent_SearchKeyExtraSalt);
						if (key != null)
						{
							var cached_item = new IChLoginAgent.IChCachedItem("ssh-kbdint", key);
							// A hit whose data is not a list of strings is deleted, and control
							// falls through to asking the user.
							if (callback(IChLoginAgent.EnumQueryCommand.Find, cached_item) == true)
							{
								var l = cached_item.AuthData as IList<string>;
								if (l != null)
								{
									m_bLoginAgentUsed = true;
									UserInputPrompts = null;
									return SendReply(l, PACKET_send);
								}
								else
									callback(IChLoginAgent.EnumQueryCommand.Delete, cached_item);
							}
						}
					}
					m_bLoginAgentUsed = false;
				}

				// ask the user
				EnsureUserInputPromptsVariable(ref UserInputPrompts, ARR_str, ARR_strInst);
				// Runs once per remaining prompt; with 3 prompts it reads 3 prompt/echo pairs.
				// With 0 prompts and a non-empty instruction, the user only sees the instruction.
				for (; iPrompts-- > 0;)
				{
					var ARR_btPromptText = PACKET_rcvd.read_STRING(out iPtrStart, out iLength);
					bool bEcho = PACKET_rcvd.read_BOOL();

					var strPromptText = StringUtil.GetAsUtf8String(ARR_btPromptText, iPtrStart, iLength);

					UserInputPrompts?.AddTextBox(strPromptText, bEcho, null, "server prompt", "your reply");
				}
				return true;
			}
			// yuck! errors.
			return false;
		}

		private void EnsureUserInputPromptsVariable(ref IChUserInputPrompts UserInputPrompts, string strName, string strInst)
		{
			if (UserInputPrompts == null)
			{
				// Falls back to the method name when the server sends no name.
				UserInputPrompts = new IChUserInputPrompts(string.IsNullOrEmpty(strName) ? _CONST_strDisplayName : strName, AppendAuthFailedMsg(strInst), true);
			}
		}


		private void SetSearchKeyExtraSalt(IChPacket PACKET_rcvd)
		{
			byte[] ARR_bt;
			int iLength;

			ARR_bt = PACKET_rcvd.GetRawData(out iLength);
			// The salt depends on the whole info-request body, so cached answers are matched only
			// to a request with identical content.
			m_ARR_btLoginAgent_SearchKeyExtraSalt = CalcHash(ARR_bt, 5, iLength - 5);
		}




		// return = packet successfully processed?
		public override bool SendReply(
			IList<string> UserInputResponseList,
			IChPacket PACKET_send
		)
		{
			PACKET_send.WriteStart(SshMessageCodes.SSH_MSG_USERAUTH_INFO_RESPONSE);
			if ((UserInputResponseList == null) || (UserInputResponseList.Count <= 0))
				PACKET_send.append_UINT32(0);
			else
			{
				m_objLoginAgent_AuthData = null; // in case 'process' is called multiple times
				// Stores responses only when the agent did not supply them, so cached data is
				// never stored again as new data.
				if ((m_bLoginAgentEnabled == true) && (m_bLoginAgentUsed == false))
					m_objLoginAgent_AuthData = UserInputResponseList;

				PACKET_send.append_UINT32((uint)(UserInputResponseList.Count));

				for (int i = 0; i < UserInputResponseList.Count; ++i)
					PACKET_send.append_STRING_UTF8(UserInputResponseList[i]);
			}
			PACKET_send.WriteEnd(false);
			return true;
		}













		public override IChLoginAgent.IChCachedItem CreateLoginAgentCachedItem()
		{
			// Returns null unless an info request set the salt and the user's non-empty responses
			// were sent in this round.
			if ((m_bLoginAgentEnabled == true) && (m_bLoginAgentUsed == false) && (m_ARR_btLoginAgent_SearchKeyExtraSalt != null) && (m_objLoginAgent_AuthData != null))
			{
				byte[] key = GenerateSearchKey(m_ARR_btLoginAgent_SearchKeyExtraSalt);
				if (key != null)
					return new IChLoginAgent.IChCachedItem("ssh-kbdint", key, m_objLoginAgent_AuthData);
			}
			return null;
		}
	}
}
