/*
 * Performs SSH "password" user authentication on the client side. Start first sends a one-shot
 * preset password. If there is none, it tries a password cached by the login agent, and failing
 * that it returns a prompt asking the user for the password. Process handles a failure reply by
 * retrying the agent or prompting again, and handles a password-change request by prompting for
 * both the old and the new password. m_bPasswordChangeRequest, which Process sets, decides which
 * form of USERAUTH_REQUEST SendReply writes. A password the user typed is kept so that
 * CreateLoginAgentCachedItem can hand it to the agent afterwards.
 */
using System;
using System.Collections.Generic;

namespace ValvoVia.Sockets.SSH2
{
	public class IChUserAuth_password : IChUserAuth
	{
		public const string Name = "password";

		private const string _CONST_strDisplayName = "password";

		private const string _CONST_strInputPrompt_RequestPassword = "Password:";

		private const string _CONST_strInputPrompt_RequestToChangePassword = "Your current password is expired. Please enter a new password for '{0}'.";


		/// <summary>
		/// Start uses this once and clears it, so a later failure never resends it.
		/// </summary>
		private string m_strFirstTryPassword;

		public string FirstTryPassword { set { m_strFirstTryPassword = value; } }


		/// <summary>
		/// When true, SendReply needs two responses, old then new, and writes the change form. A
		/// failure message clears it.
		/// </summary>
		private bool m_bPasswordChangeRequest;

		public bool IsPasswordChangeRequest()
		{
			return m_bPasswordChangeRequest;
		}


		/// <summary>
		/// Holds the responses the user typed, for CreateLoginAgentCachedItem. It stays null when
		/// the reply came from the agent cache.
		/// </summary>
		private object m_objLoginAgent_AuthData;


		public IChUserAuth_password()
			: base(_CONST_strDisplayName)
		{
		}


		






























		// override
		public override bool Start(
			out IChUserInputPrompts UserInputPrompts,
			IChPacket PACKET_send
		)
		{
			if (string.IsNullOrEmpty(m_strFirstTryPassword) == false)
			{
				string strTryPswd = m_strFirstTryPassword;
				// Cleared before sending, so the preset password is tried only on the first
				// attempt.
				m_strFirstTryPassword = null;
				UserInputPrompts = null;
				return SendReply(new string[] { strTryPswd }, PACKET_send);
			}
			else if (TryLoginAgent(out UserInputPrompts, PACKET_send) == false)
			{
				UserInputPrompts = new IChUserInputPrompts(_CONST_strDisplayName, null, true);
				UserInputPrompts.AddSSHUserAuthPassphraseBox(_CONST_strInputPrompt_RequestPassword, m_HostKey?.GetPublicKeyBlob(), true);
			}

			// Returns true both when the agent supplied a reply and when a prompt was built for
			// the caller to show.
			return true;
		}

		private bool TryLoginAgent(out IChUserInputPrompts UserInputPrompts, IChPacket PACKET_send)
		{
			if (m_bLoginAgentEnabled == true)
			{
				// The callback is taken and cleared, so the agent is consulted at most once per
				// callback set. A repeated failure then falls through to prompting.
				IChLoginAgent.QueryCallback callback = m_FUNC_LoginAgentQuery;
				m_FUNC_LoginAgentQuery = null;
				if (callback != null)
				{
					byte[] key = GenerateSearchKey(null);
					if (key != null)
					{
						var cached_item = new IChLoginAgent.IChCachedItem("ssh-password", key);
						if (callback(IChLoginAgent.EnumQueryCommand.Find, cached_item) == true)
						{
							// A cache hit must carry a string list. Any other AuthData makes the
							// entry useless, so it is deleted.
							var l = cached_item.AuthData as IList<string>;
							if (l != null)
							{
								UserInputPrompts = null;
								m_bLoginAgentUsed = true;
								return SendReply(l, PACKET_send);
							}
							else
								callback(IChLoginAgent.EnumQueryCommand.Delete, cached_item);
						}
					}
				}
				// Nothing usable was cached, so the password will be prompted for and SendReply
				// will record it for caching.
				m_bLoginAgentUsed = false;
			}
			UserInputPrompts = null;
			return false;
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
			UserInputPrompts = null;

			if (btMsgID == SshMessageCodes.SSH_MSG_USERAUTH_FAILURE)
			{
				// A failure also ends any password-change exchange, so the next reply uses the
				// plain form.
				m_iFailureCount++;
				m_bPasswordChangeRequest = false;

				if (TryLoginAgent(out UserInputPrompts, PACKET_send) == true)
					return true;

				UserInputPrompts = new IChUserInputPrompts(_CONST_strDisplayName, AppendAuthFailedMsg(null), true);
				UserInputPrompts.AddSSHUserAuthPassphraseBox(_CONST_strInputPrompt_RequestPassword, m_HostKey?.GetPublicKeyBlob(), false);
			}
			else if (btMsgID == SshMessageCodes.SSH_MSG_USERAUTH_PASSWD_CHANGEREQ)
			{
				string strMsg = null;

				int iStart, iLength;
				// This is the server's own prompt text. If it is empty or only whitespace, the
				// default message naming the user is used instead.
				var bt = PACKET_rcvd.read_STRING(out iStart, out iLength);
				if (iLength > 0)
					strMsg = StringUtil.GetAsUtf8String(bt, iStart, iLength).Trim();
				if (string.IsNullOrWhiteSpace(strMsg) == true)
					strMsg = string.Format(_CONST_strInputPrompt_RequestToChangePassword, m_strUserName);

				UserInputPrompts = new IChUserInputPrompts(_CONST_strDisplayName, strMsg, true);
				UserInputPrompts.AddTextBox("Old password:", false, null, "server prompt", "your reply");
				UserInputPrompts.AddSSHUserAuthPassphraseBox("New password:", m_HostKey?.GetPublicKeyBlob(), false);

				// The failure count restarts for the change exchange. The flag makes the next
				// SendReply read response [0] as the old password and [1] as the new one.
				m_iFailureCount = 0;
				m_bPasswordChangeRequest = true;
			}

			return true;
		}























		// return = packet successfully processed?
		public override bool SendReply(
			IList<string> UserInputResponseList,
			IChPacket PACKET_send
		)
		{
			m_objLoginAgent_AuthData = null; // in case 'process' is called multiple times

			if (m_bPasswordChangeRequest == true)
			{
				// With fewer than two responses nothing is written and false is returned.
				if (UserInputResponseList == null || UserInputResponseList.Count < 2)
					return false;
				// - - - - - - - - - - - - - - - - - - - 
				PACKET_send.WriteStart(SshMessageCodes.SSH_MSG_USERAUTH_REQUEST);
				PACKET_send.append_STRING_UTF8(m_strUserName);
				PACKET_send.append_STRING_ASCII("ssh-connection");
				PACKET_send.append_STRING_ASCII("password");
				PACKET_send.append_BOOL(true); // password-change request
				PACKET_send.append_STRING_UTF8(UserInputResponseList[0]); // old password
				PACKET_send.append_STRING_UTF8(UserInputResponseList[1]); // new password
				PACKET_send.WriteEnd(false);
				// - - - - - - - - - - - - - - - - - - - 
				return true;
			}
			else
			{
				// An empty list also returns false without writing a packet.
				if (UserInputResponseList == null || UserInputResponseList.Count < 1)
					return false;

				// (has been prompted for - i.e. not reused)
				if ((m_bLoginAgentEnabled == true) && (m_bLoginAgentUsed == false))
					m_objLoginAgent_AuthData = UserInputResponseList;

				// - - - - - - - - - - - - - - - - - - - 
				PACKET_send.WriteStart(SshMessageCodes.SSH_MSG_USERAUTH_REQUEST);
				PACKET_send.append_STRING_UTF8(m_strUserName);
				PACKET_send.append_STRING_ASCII("ssh-connection");
				PACKET_send.append_STRING_ASCII("password");
				PACKET_send.append_BOOL(false); // ignore password-change request
				// Only the first response is sent; any further entries are ignored.
				PACKET_send.append_STRING_UTF8(UserInputResponseList[0]);
				PACKET_send.WriteEnd(false);
				// - - - - - - - - - - - - - - - - - - - 
				return true;
			}
		}



		public override IChLoginAgent.IChCachedItem CreateLoginAgentCachedItem()
		{
			// An item is produced only for a password that was typed in during this session, not
			// one reused from the cache. It returns null if the search key cannot be generated.
			if ((m_bLoginAgentEnabled == true) && (m_bLoginAgentUsed == false) && (m_objLoginAgent_AuthData != null))
			{
				byte[] key = GenerateSearchKey(null);
				if (key != null)
					return new IChLoginAgent.IChCachedItem("ssh-password", key, m_objLoginAgent_AuthData);
			}
			return null;
		}
	}
}
