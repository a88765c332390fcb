/*
 * Base for SSH key-exchange methods. Subclasses override Init and ProcessReply, whose base
 * versions return false, and ExpectedMsgID holds the message id set through SetExpectedMsgID.
 * CalcHashVec derives key material from the shared secret and exchange hash, and InitCipher and
 * InitMAC use it to set up the session's ciphers and MACs.
 */
using System;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2
{
	public class IChKeyEx
	{
		private byte m_btExpectedMsgID;

		protected string m_strName = string.Empty;

		protected IChKeyEx(string strName)
		{
			m_strName = strName;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool bDisposing)
		{
		}

		public string GetName()
		{
			return m_strName;
		}

		public byte ExpectedMsgID
		{
			get { return m_btExpectedMsgID; }
		}
		protected void SetExpectedMsgID(byte btMsgID = 0)
		{
			m_btExpectedMsgID = btMsgID;
		}

		public virtual bool Init(IChSessionKey INFO_skey, IChPacket PACKET_send)
		{
			return false;
		}

		public virtual bool ProcessReply(IChSessionKey INFO_skey, IChPacket PACKET_rcvd, IChPacket PACKET_send)
		{
			return false;
		}

		protected bool Send_NEWKEYS(IChPacket PACKET_send)
		{
			PACKET_send.WriteStart((byte)EnumPacketType.NEWKEYS);
			PACKET_send.WriteEnd(false);
			// Resets the expected id to 0 once NEWKEYS is written.
			SetExpectedMsgID();
			return true;
		}

		/// <summary>
		/// Derives keys in the RFC 4253 style. The first block hashes the secret, the exchange
		/// hash, the letter byte and the session id; each later block hashes the secret, the
		/// exchange hash and all bytes produced so far. For 48 bytes with a 32-byte hash, pass one
		/// copies 32, pass two has 16 left, copies 16 and returns.
		/// </summary>
		protected byte[] CalcHashVec(HashAlgorithm HashAlg, int iRetBlobSize, byte[] ARR_btSharedSecret, byte[] ARR_btExchangeHash, byte[] ARR_btSessionID, byte btVersion)
		{
			byte[] _ARR_btHash;
			byte[] _ARR_btRet = new byte[iRetBlobSize];
			int iRetBlobOffset = 0;
			// When there is no session id, the exchange hash is used in its place.
			if ((ARR_btSessionID == null) || (ARR_btSessionID.Length == 0))
			{
				ARR_btSessionID = ARR_btExchangeHash;
			}
			while (iRetBlobOffset < iRetBlobSize)
			{
				HashAlg.TransformBlock(ARR_btSharedSecret, 0, ARR_btSharedSecret.Length, null, 0);
				HashAlg.TransformBlock(ARR_btExchangeHash, 0, ARR_btExchangeHash.Length, null, 0);
				if (iRetBlobOffset > 0)
				{
					HashAlg.TransformBlock(_ARR_btRet, 0, iRetBlobOffset, null, 0);
				}
				else
				{
					HashAlg.TransformBlock(new byte[] { btVersion }, 0, 1, null, 0);
					HashAlg.TransformBlock(ARR_btSessionID, 0, ARR_btSessionID.Length, null, 0);
				}
				HashAlg.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
				_ARR_btHash = HashAlg.Hash;
				// A remainder shorter than a full digest is truncated; an exact multiple ends
				// through the while test instead.
				if ((iRetBlobSize - iRetBlobOffset) < _ARR_btHash.Length)
				{
					iRetBlobSize -= iRetBlobOffset;
					Buffer.BlockCopy(_ARR_btHash, 0, _ARR_btRet, iRetBlobOffset, iRetBlobSize);
					return _ARR_btRet;
				}

				Buffer.BlockCopy(_ARR_btHash, 0, _ARR_btRet, iRetBlobOffset, _ARR_btHash.Length);
				iRetBlobOffset += _ARR_btHash.Length;
			}
			return _ARR_btRet;
		}

		protected void InitCipher(HashAlgorithm HashAlg, IChSessionKey INFO_skey, byte[] ARR_btSharedSecretInMpint)
		{
			// If either cipher is missing, neither direction is initialized.
			if (INFO_skey.LOCAL.Cipher == null || INFO_skey.REMOTE.Cipher == null)
			{
				return;
			}
			// LOCAL takes letters A and C and REMOTE takes B and D, so each side's IV and key
			// sizes come from its own cipher.
			INFO_skey.LOCAL.Cipher.Init(
				CalcHashVec(HashAlg, INFO_skey.LOCAL.Cipher.InitVecSize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'A'),
				CalcHashVec(HashAlg, INFO_skey.LOCAL.Cipher.KeySize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'C'),
				true);
			INFO_skey.REMOTE.Cipher.Init(
				CalcHashVec(HashAlg, INFO_skey.REMOTE.Cipher.InitVecSize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'B'),
				CalcHashVec(HashAlg, INFO_skey.REMOTE.Cipher.KeySize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'D'),
				false);
		}

		protected void InitMAC(HashAlgorithm HashAlg, IChSessionKey INFO_skey, byte[] ARR_btSharedSecretInMpint)
		{
			// Each MAC is set independently; a null one is skipped.
			if (INFO_skey.LOCAL.MAC != null)
			{
				INFO_skey.LOCAL.MAC.Init(
					CalcHashVec(HashAlg, INFO_skey.LOCAL.MAC.KeySize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'E'));
			}
			if (INFO_skey.REMOTE.MAC != null)
			{
				INFO_skey.REMOTE.MAC.Init(
					CalcHashVec(HashAlg, INFO_skey.REMOTE.MAC.KeySize, ARR_btSharedSecretInMpint, INFO_skey.COMMON.ExchangeHash, INFO_skey.COMMON.SessionID, (byte)'F'));
			}
		}
	}
}
