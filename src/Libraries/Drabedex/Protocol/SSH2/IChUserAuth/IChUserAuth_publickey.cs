/*
 * Signs an SSH "publickey" user-authentication request with a private key and writes the request
 * into the outgoing packet. SetPrivateKeyFile picks the key source first: a PIV card key is
 * created at once, while a file key is only remembered by path. Start then tries the key already
 * set, then the login agent, then the file without a passphrase; if the file needs a passphrase,
 * it returns prompts. CheckUserInputForReply loads the key with the answer, and SendReply signs.
 * The key object and path fields carry state across these calls, and CreateLoginAgentCachedItem
 * later offers a key unlocked here to the agent.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ValvoVia.Crypto;
using ValvoVia.Security.SmartCards;
using ValvoVia.Terminal.Session;

namespace ValvoVia.Sockets.SSH2
{
	/// <summary>
	/// SSH2 'publickey' user authentication (RFC 4252, 7): the request is signed with the private key file (or the
	/// PIV card key) named in the session settings; a passphrase is asked for when the key file needs one.
	/// </summary>
	public class IChUserAuth_publickey : IChUserAuth
	{
		public const string Name = "publickey";

		private const string _CONST_strInputPrompt_Passphrase = "Passphrase:";

		public byte[] SessionID { get; set; } = Array.Empty<byte>();

		/// <summary>
		/// This stays SHA1 until SetRsaSigHashFlags is called, so without that call an RSA key
		/// signs as "ssh-rsa" with SHA-1.
		/// </summary>
		private IChHostKey_rsa.EnumSignatureHashFlags m_enRsaSigHashFlags = IChHostKey_rsa.EnumSignatureHashFlags.SHA1;
		private string m_strPrivateKeyAbsFilePath;
		private IChPrivateKeyFile m_PrivateKeyFile;

		public IChUserAuth_publickey()
			: base(Name)
		{
		}

		public void SetRsaSigHashFlags(IChHostKey_rsa.EnumSignatureHashFlags enRsaSigHashFlags)
		{
			m_enRsaSigHashFlags = enRsaSigHashFlags;
		}

		// False when no key can be used (none named, or it is to be selected on login).
		public bool SetPrivateKeyFile(string strAbsFolderPath, string strFileName)
		{
			m_PrivateKeyFile = null;
			m_strPrivateKeyAbsFilePath = null;

			if (string.IsNullOrEmpty(strFileName) || strFileName == "<none>" || strFileName == "<select-on-login>")
				return false;

			// A reserved file name stands for a PIV card key: its public key blob is read from the
			// card, blocking on the async call. The path stays null, so TryLoginAgent never asks
			// the agent and CreateLoginAgentCachedItem never offers this key.
			if (PivCard.KeyRefId_FromReservedFileName(strFileName, out byte btKeyRefId))
			{
				byte[] ARR_btPublicKeyBlob = PivCard.OpenSSH_GetPublicKeyBlobAsync(btKeyRefId).GetAwaiter().GetResult();
				m_PrivateKeyFile = (ARR_btPublicKeyBlob?.Length > 0) ? IChPrivateKeyFile_PivCard.Create(ARR_btPublicKeyBlob, m_FUNC_UserInputAsync) : null;
				return m_PrivateKeyFile != null;
			}

			// A null folder becomes empty, so Path.Combine yields the bare file name. Only
			// existence is checked here; the file is read in Start.
			m_strPrivateKeyAbsFilePath = Path.Combine(strAbsFolderPath ?? string.Empty, strFileName);
			return File.Exists(m_strPrivateKeyAbsFilePath);
		}

		public override bool Start(out IChUserInputPrompts UserInputPrompts, IChPacket PACKET_send)
		{
			UserInputPrompts = null;

			// A key set earlier, such as a PIV card key, is used as is. Otherwise TryLoginAgent
			// may set m_PrivateKeyFile, and only when it fails is the file read.
			if (m_PrivateKeyFile == null && !TryLoginAgent())
			{
				try
				{
					// A null passphrase is tried first. A null result means the key needs a
					// passphrase, while an exception (an unreadable or bad file) ends this method
					// with a status message.
					m_PrivateKeyFile = IChPrivateKeyFile.Load(m_strPrivateKeyAbsFilePath, null);
				}
				catch (Exception ex)
				{
					WriteStatusMultiLines(Win32Helper.GetErrorMessage(ex));
					return false;
				}

				if (m_PrivateKeyFile == null)
				{
					// This returns true with prompts but no packet. The answers come back through
					// CheckUserInputForReply, and only this first prompt allows auto-fill.
					UserInputPrompts = CreatePassphrasePrompts(true);
					return true;
				}
			}

			return SendSignedRequest(PACKET_send);
		}

		// The server refused the key: the next method is tried.
		public override bool Process(byte btMsgID, IChPacket PACKET_rcvd, IChPacket PACKET_send, out IChUserInputPrompts UserInputPrompts)
		{
			UserInputPrompts = null;
			// The server refusing the key means MSG_USERAUTH_FAILURE returns false; any other
			// message returns true.
			return btMsgID != SSH2Protocol.MSG_USERAUTH_FAILURE;
		}

		public override bool CheckUserInputForReply(IList<string> UserInputResponseList, out string strMsg, out IChUserInputPrompts NewUserInputPrompts, out bool bSkipToNextMethod)
		{
			strMsg = null;
			NewUserInputPrompts = null;
			// A null or empty answer list skips to the next method rather than retrying.
			bSkipToNextMethod = (UserInputResponseList == null || UserInputResponseList.Count == 0);
			if (bSkipToNextMethod)
				return false;

			// The first answer is the passphrase. A null result counts one failure and asks again
			// with a prompt that disallows auto-fill.
			m_PrivateKeyFile = IChPrivateKeyFile.Load(m_strPrivateKeyAbsFilePath, UserInputResponseList[0]);
			if (m_PrivateKeyFile == null)
			{
				m_iFailureCount++;
				NewUserInputPrompts = CreatePassphrasePrompts(false);
				return false;
			}

			return true;
		}

		public override bool SendReply(IList<string> UserInputResponseList, IChPacket PACKET_send)
		{
			// Signing happens only if CheckUserInputForReply left a loaded key.
			return m_PrivateKeyFile != null && SendSignedRequest(PACKET_send);
		}

		private IChUserInputPrompts CreatePassphrasePrompts(bool bAllowAutoFill)
		{
			IChUserInputPrompts UserInputPrompts = new IChUserInputPrompts(Name,
				AppendAuthFailedMsg($"The private key '{Path.GetFileName(m_strPrivateKeyAbsFilePath)}' is protected by a passphrase."), true);
			// The blob of the ".pub" file beside the key goes into the passphrase box in place of
			// a host key. A missing or unreadable file gives null, since TryLoadPublicKeyBlob
			// catches every exception.
			string strPublicKeyFilePath = m_strPrivateKeyAbsFilePath + ".pub";
			UserInputPrompts.AddSSHUserAuthPassphraseBox(_CONST_strInputPrompt_Passphrase, File.Exists(strPublicKeyFilePath) ? TryLoadPublicKeyBlob(strPublicKeyFilePath) : null,
				bAllowAutoFill, Path.GetFileName(m_strPrivateKeyAbsFilePath));
			return UserInputPrompts;
		}

		private static byte[] TryLoadPublicKeyBlob(string strPublicKeyFilePath)
		{
			try
			{
				return IChPublicKeyFile.Load(strPublicKeyFilePath)?.GetAsBlob();
			}
			catch (Exception)
			{
				return null;
			}
		}

		// The key unlocked earlier in this program run, from the login agent.
		private bool TryLoginAgent()
		{
			// The agent is searched with the key type and blob from the ".pub" file.
			// CreateLoginAgentCachedItem stores the private key's type and blob, so a hit needs
			// the ".pub" file to hold the same key.
			if (!IsLoginAgentEnabled() || m_strPrivateKeyAbsFilePath == null || !File.Exists(m_strPrivateKeyAbsFilePath + ".pub"))
				return false;

			IChPublicKeyFile PublicKeyFile;
			try
			{
				PublicKeyFile = IChPublicKeyFile.Load(m_strPrivateKeyAbsFilePath + ".pub");
			}
			catch (Exception)
			{
				return false;
			}
			IChLoginAgent.IChCachedItem CachedItem = new IChLoginAgent.IChCachedItem(PublicKeyFile.SSHKeyIdent, PublicKeyFile.GetAsBlob());
			if (m_FUNC_LoginAgentQuery(IChLoginAgent.EnumQueryCommand.Find, CachedItem) && CachedItem.AuthData is IChPrivateKeyFile PrivateKeyFile)
			{
				m_PrivateKeyFile = PrivateKeyFile;
				// This marks the key as taken from the agent, so that CreateLoginAgentCachedItem
				// does not offer it back.
				m_bLoginAgentUsed = true;
				return true;
			}
			return false;
		}

		public override IChLoginAgent.IChCachedItem CreateLoginAgentCachedItem()
		{
			// Only a file key unlocked by this method is offered. Nothing is offered when caching
			// is off, when the key came from the agent, or for a PIV card key, whose path is null.
			if (m_bLoginAgentEnabled && !m_bLoginAgentUsed && m_PrivateKeyFile != null && m_strPrivateKeyAbsFilePath != null)
				return new IChLoginAgent.IChCachedItem(m_PrivateKeyFile.SSHKeyIdent, m_PrivateKeyFile.GetPublicKeyBlob(), m_PrivateKeyFile, null, Path.GetFileName(m_strPrivateKeyAbsFilePath));
			return null;
		}

		// The signature algorithm for the key: an RSA key signs with the strongest hash the server accepts (a Windows Hello
		// key signs with SHA-256 only).
		private string GetSignatureAlgorithm(out object objSignArgs)
		{
			objSignArgs = null;
			// Keys other than "ssh-rsa" sign under their own key type name. For RSA with flags
			// SHA512|SHA256, a file key gives "rsa-sha2-512" with SHA512, a Windows Hello key
			// gives "rsa-sha2-256" with SHA256, and SHA1 alone gives "ssh-rsa".
			if (m_PrivateKeyFile.SSHKeyIdent != IChHostKey_ssh_rsa.Name)
				return m_PrivateKeyFile.SSHKeyIdent;

			if (m_enRsaSigHashFlags.HasFlag(IChHostKey_rsa.EnumSignatureHashFlags.SHA512) && !(m_PrivateKeyFile.Algorithm is IChPublicKeyAlgorithm_RSA_WH))
			{
				objSignArgs = CryptoConst.EnumHashTypeNid.SHA512;
				return IChHostKey_rsa_sha2_512.Name;
			}
			if (m_enRsaSigHashFlags.HasFlag(IChHostKey_rsa.EnumSignatureHashFlags.SHA256))
			{
				objSignArgs = CryptoConst.EnumHashTypeNid.SHA256;
				return IChHostKey_rsa_sha2_256.Name;
			}
			objSignArgs = CryptoConst.EnumHashTypeNid.SHA1;
			return IChHostKey_ssh_rsa.Name;
		}

		private bool SendSignedRequest(IChPacket PACKET_send)
		{
			// The same algorithm name and blob go into both the signed data and the packet. The
			// server rebuilds the signed data from the packet, so the two must match.
			byte[] ARR_btPublicKeyBlob = m_PrivateKeyFile.GetPublicKeyBlob();
			string strAlgorithm = GetSignatureAlgorithm(out object objSignArgs);

			// The signed data: session id, then the request as it is sent (without the signature).
			IChBlobWriter writer = new IChBlobWriter();
			writer.write_STRING(SessionID);
			writer.write_BYTE(SSH2Protocol.MSG_USERAUTH_REQUEST);
			writer.write_STRING_UTF8(m_strUserName);
			writer.write_STRING_ASCII(SSH2Protocol.SERVICE_NAME_ssh_connection);
			writer.write_STRING_ASCII(Name);
			// Byte 1 is the boolean TRUE, matching append_BOOL(true) in the packet.
			writer.write_BYTE(1);
			writer.write_STRING_ASCII(strAlgorithm);
			writer.write_STRING(ARR_btPublicKeyBlob);
			byte[] ARR_btSignedData = writer.Detach();

			// The owner window is passed only when a user-input callback exists, and the call
			// blocks until signing ends.
			byte[] ARR_btSignature = m_PrivateKeyFile.SignDataAsync(
				m_FUNC_UserInputAsync != null ? IChUserInterfaceArgs.GetOwnerWindow(m_FUNC_UserInputAsync) : null,
				ARR_btSignedData, 0, ARR_btSignedData.Length, objSignArgs).GetAwaiter().GetResult();
			if (ARR_btSignature == null || ARR_btSignature.Length == 0)
			{
				// A null signature means the user aborted. An empty signature is a plain failure,
				// and in both cases no packet is written.
				IsUserAborted = (ARR_btSignature == null);
				return false;
			}

			PACKET_send.WriteStart(SSH2Protocol.MSG_USERAUTH_REQUEST);
			PACKET_send.append_STRING_UTF8(m_strUserName);
			PACKET_send.append_STRING_ASCII(SSH2Protocol.SERVICE_NAME_ssh_connection);
			PACKET_send.append_STRING_ASCII(Name);
			PACKET_send.append_BOOL(true);
			PACKET_send.append_STRING_ASCII(strAlgorithm);
			PACKET_send.append_STRING(ARR_btPublicKeyBlob);
			PACKET_send.append_STRING(ARR_btSignature);
			PACKET_send.WriteEnd(false);
			return true;
		}
	}
}
