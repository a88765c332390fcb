/*
 * Implements RSA host keys for ssh-rsa and the rsa-sha2-256 and rsa-sha2-512 signature names. All
 * three parse the same key blob, whose name must be ssh-rsa, followed by e and then n. The
 * subclasses only change the hash type passed to the RSA import, so VerifySignature uses that
 * hash. The signature blob, unlike the key blob, must carry the instance's own name.
 */
using System;

namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey_rsa : IChHostKey
	{
		/// <summary>
		/// Flag values combine by bitwise OR, e.g. SHA256 | SHA512 is 6.
		/// </summary>
		[Flags]
		public enum EnumSignatureHashFlags : byte
		{
			NONE = 0,
			SHA1 = 1,
			SHA256 = 2,
			SHA512 = 4
		}

		private Crypto.IChRSA m_RSA;

		public IChHostKey_rsa(string strName)
			: base(strName)
		{
		}

		/// <summary>
		/// Disposes the imported RSA key only on explicit disposal, then defers to the base.
		/// </summary>
		protected override void Dispose(bool bDisposing)
		{
			if (bDisposing)
			{
				m_RSA?.Dispose();
				m_RSA = null;
			}
			base.Dispose(bDisposing);
		}

		protected virtual Crypto.IChRSA ImportPublicKey(byte[] ARR_btBN_n, byte[] ARR_btBN_e)
		{
			return Crypto.IChRSA.ImportPublicKey(Crypto.CryptoConst.EnumHashTypeNid.SHA1, ARR_btBN_n, ARR_btBN_e);
		}

		public override bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			byte[] _ARR_btN, _ARR_btE;
			int iPos, iLen;

			int iOffsetUpperBound = iOffset + iSize;

			// Dispose previous one if exist
			m_RSA?.Dispose();
			m_RSA = null;

			Bits = 0;
			try
			{
				iPos = IChPacket.read_STRING(out iLen, ARR_btKey, ref iOffset, iOffsetUpperBound);
				// Compared with ssh-rsa rather than m_strName, so rsa-sha2-256 and rsa-sha2-512
				// instances accept the same ssh-rsa key blob.
				if (IsSameAsciiString(IChHostKey_ssh_rsa.Name, ARR_btKey, iPos, iLen) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iLen, ARR_btKey, ref iOffset, iOffsetUpperBound);
				// The exponent comes before the modulus in the blob, but ImportPublicKey takes n
				// first.
				_ARR_btE = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iLen, true);

				iPos = IChPacket.read_STRING(out iLen, ARR_btKey, ref iOffset, iOffsetUpperBound);
				_ARR_btN = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iLen, true);

				// Both numbers must be extracted; if either is null, Init returns false with Bits
				// still 0.
				if ((_ARR_btN != null) && (_ARR_btE != null))
				{
					m_RSA = ImportPublicKey(_ARR_btN, _ARR_btE);
					Bits = m_RSA.KeySizeInBits;
					return true;
				}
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
				byte[] _ARR_btS;
				int iPos, iSize;
				int iOffset = 0;
				if (m_RSA == null)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if (CheckSSHKeyIdent(ARR_btSig, iPos, iSize) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				_ARR_btS = ByteUtil.ExtractByteArray(ARR_btSig, iPos, iSize, false);
				if (_ARR_btS == null)
				{
					return false;
				}

				return m_RSA.VerifySignature(ARR_btTargetData, _ARR_btS);
			}
			catch
			{
			}
			return false;
		}

		public override byte[] GetPublicKeyBlob()
		{
			return IChPublicKeyAlgorithm_RSA.SerializePublicKey_OpenSSHv1(m_RSA) ?? Array.Empty<byte>();
		}
	}

	public class IChHostKey_ssh_rsa : IChHostKey_rsa
	{
		public const string Name = "ssh-rsa";
		public IChHostKey_ssh_rsa() : base(Name)
		{
		}
	}

	public class IChHostKey_rsa_sha2_256 : IChHostKey_rsa
	{
		public const string Name = "rsa-sha2-256";
		public IChHostKey_rsa_sha2_256() : base(Name)
		{
		}

		/// <summary>
		/// Same key as the base, but imported with SHA-256 so that signatures are checked with that
		/// hash.
		/// </summary>
		protected override Crypto.IChRSA ImportPublicKey(byte[] ARR_btBN_n, byte[] ARR_btBN_e)
		{
			return Crypto.IChRSA.ImportPublicKey(Crypto.CryptoConst.EnumHashTypeNid.SHA256, ARR_btBN_n, ARR_btBN_e);
		}
	}

	public class IChHostKey_rsa_sha2_512 : IChHostKey_rsa
	{
		public const string Name = "rsa-sha2-512";
		public IChHostKey_rsa_sha2_512() : base(Name)
		{
		}

		protected override Crypto.IChRSA ImportPublicKey(byte[] ARR_btBN_n, byte[] ARR_btBN_e)
		{
			return Crypto.IChRSA.ImportPublicKey(Crypto.CryptoConst.EnumHashTypeNid.SHA512, ARR_btBN_n, ARR_btBN_e);
		}
	}
}
