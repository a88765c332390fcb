/*
 * Base type for SSH host-key algorithms: a subclass stores its wire name, parses a public-key blob
 * in Init, checks signatures and serializes the key back. The base versions of these methods
 * report failure or return an empty blob.
 */
using System;
using System.Security.Cryptography;

namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey : IDisposable
	{
		public int Bits { get; protected set; }

		protected string m_strName = string.Empty;

		protected IChHostKey(string strName)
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

		public virtual bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			return false;
		}
		public virtual bool VerifySignature(byte[] ARR_btTargetData, byte[] ARR_btSig)
		{
			return false;
		}

		public virtual byte[] GetPublicKeyBlob()
		{
			return Array.Empty<byte>();
		}

		protected bool CheckSSHKeyIdent(byte[] ARR_btSrc, int iIdentOffset, int iIdentSize)
		{
			return IsSameAsciiString(m_strName, ARR_btSrc, iIdentOffset, iIdentSize);
		}

		/// <summary>
		/// Matches only when the lengths are equal and each char equals its byte, e.g. "ssh-rsa"
		/// against 7 bytes; a null string gives false.
		/// </summary>
		protected static bool IsSameAsciiString(string strCheck, byte[] ARR_btSrc, int iSrcOffset, int iSrcSize)
		{
			if (strCheck != null && (iSrcSize == strCheck.Length))
			{
				for (int idx = 0; idx < iSrcSize; idx++)
				{
					if (strCheck[idx] != ARR_btSrc[iSrcOffset++])
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}
	}
}
