/*
 * Implements Ed25519 host keys. DoInit reads the key name and public point strings and imports the
 * point into m_Ed25519, which VerifySignature and GetPublicKeyBlob use afterwards. The core class
 * is shared with the security-key variant, which calls DoInit and then keeps reading from the
 * offset DoInit advanced.
 */
using System;

namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey_ssh_ed25519_core : IChHostKey
	{
		protected Crypto.IChEd25519 m_Ed25519;

		public IChHostKey_ssh_ed25519_core(string strName) : base(strName)
		{
		}

		/// <summary>
		/// iOffset is passed by ref so a caller can continue parsing after the point;
		/// iOffsetUpperBound is an end offset, not a length.
		/// </summary>
		protected bool DoInit(byte[] ARR_btKey, ref int iOffset, int iOffsetUpperBound)
		{
			m_Ed25519?.Dispose();
			m_Ed25519 = null;

			Bits = 0;
			try
			{
				int iPos, iSize;
				iPos = IChPacket.read_STRING(out iSize, ARR_btKey, ref iOffset, iOffsetUpperBound);
				if (CheckSSHKeyIdent(ARR_btKey, iPos, iSize) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btKey, ref iOffset, iOffsetUpperBound);
				byte[] _ARR_btEccPoint = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iSize, true);
				if (_ARR_btEccPoint != null)
				{
					m_Ed25519 = Crypto.IChEd25519.ImportPublicKey(_ARR_btEccPoint);
					Bits = m_Ed25519.KeySizeInBits;
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public override bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			try
			{
				return DoInit(ARR_btKey, ref iOffset, iOffset + iSize);
			}
			catch
			{
			}
			return false;
		}

		public override bool VerifySignature(byte[] ARR_btTargetData, byte[] ARR_btSig)
		{
			try
			{
				byte[] _ARR_btSignature;
				int iPos, iSize;
				int iOffset = 0;
				// Verification needs an imported key, so Init must have succeeded.
				if (m_Ed25519 == null)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if (CheckSSHKeyIdent(ARR_btSig, iPos, iSize) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				// The signature string must be exactly SignatureSize bytes; any other length fails
				// before extraction.
				if ((iSize != Crypto.IChEd25519.SignatureSize) || ((_ARR_btSignature = ByteUtil.ExtractByteArray(ARR_btSig, iPos, iSize, false)) == null))
				{
					return false;
				}
				return m_Ed25519.VerifySignature(ARR_btTargetData, _ARR_btSignature);
			}
			catch
			{
			}
			return false;
		}

		public override byte[] GetPublicKeyBlob()
		{
			// Yields an empty array when the serializer returns null.
			return IChPublicKeyAlgorithm_Ed25519.SerializePublicKey_OpenSSHv1(m_Ed25519) ?? Array.Empty<byte>();
		}
	}

	public class IChHostKey_ssh_ed25519 : IChHostKey_ssh_ed25519_core
	{
		public const string Name = "ssh-ed25519";

		public IChHostKey_ssh_ed25519() : base(Name)
		{
		}
	}
}
