/*
 * Implements ECDSA host keys for three NIST curves; the three classes differ only in wire name and
 * curve. Init bounds parsing to iOffset+iSize and calls DoInit, which reads the key name, curve
 * name and point strings in that order and imports the point into m_ECDSA. VerifySignature needs
 * that key, so Init must succeed first. Any exception while parsing or verifying is caught and
 * turned into false.
 */
using System;

namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey_ecdsa_sha2_core : IChHostKey
	{
		protected Crypto.IChECDSA m_ECDSA;
		/// <summary>
		/// The nistp256 initializer is always replaced by the constructor argument.
		/// </summary>
		protected readonly Crypto.CryptoConst.EnumCurveNameNid m_enCurveNameNid = Crypto.CryptoConst.EnumCurveNameNid.nistp256;

		protected IChHostKey_ecdsa_sha2_core(string strName, Crypto.CryptoConst.EnumCurveNameNid enCurveNameNid) : base(strName)
		{
			m_enCurveNameNid = enCurveNameNid;
		}

		protected string CurveName
		{
			get
			{
				return Crypto.CryptoConst.GetCurveName(m_enCurveNameNid);
			}
		}

		protected virtual Crypto.IChECDSA ImportPublicKey(byte[] ARR_btEccPointBlob)
		{
			return Crypto.IChECDSA.ImportPublicKey(m_enCurveNameNid, ARR_btEccPointBlob);
		}

		protected bool DoInit(byte[] ARR_btKey, ref int iOffset, int iOffsetUpperBound)
		{
			// Clearing the key and Bits first means a failed parse keeps no key from an earlier
			// Init, and VerifySignature then returns false.
			m_ECDSA?.Dispose();
			m_ECDSA = null;

			Bits = 0;

			int iPos, iSize;
			iPos = IChPacket.read_STRING(out iSize, ARR_btKey, ref iOffset, iOffsetUpperBound);
			if (CheckSSHKeyIdent(ARR_btKey, iPos, iSize) == false)
			{
				return false;
			}

			iPos = IChPacket.read_STRING(out iSize, ARR_btKey, ref iOffset, iOffsetUpperBound);
			// The second string must spell this instance's curve name, so a nistp384 key is
			// rejected by the nistp256 class.
			if (IsSameAsciiString(CurveName, ARR_btKey, iPos, iSize) == false)
			{
				return false;
			}

			iPos = IChPacket.read_STRING(out iSize, ARR_btKey, ref iOffset, iOffsetUpperBound);
			byte[] _ARR_btEccPoint = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iSize, true);
			if (_ARR_btEccPoint != null)
			{
				m_ECDSA = ImportPublicKey(_ARR_btEccPoint);
				Bits = m_ECDSA.KeySizeInBits;
				return true;
			}

			return false;
		}

		public override bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			try
			{
				// iOffset + iSize turns the length into an exclusive end bound for every read.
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
				byte[] _ARR_btInfo;
				int iPos, iSize;
				int iOffset = 0;
				if (m_ECDSA == null)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if (CheckSSHKeyIdent(ARR_btSig, iPos, iSize) == false)
				{
					return false;
				}

				// The second string is itself a blob holding r then s, each length-prefixed, and
				// it is parsed with a fresh offset starting at zero.
				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				_ARR_btInfo = ByteUtil.ExtractByteArray(ARR_btSig, iPos, iSize, false);
				if (_ARR_btInfo == null)
				{
					return false;
				}

				byte[] _ARR_btR, _ARR_btS;
				int iOffsetSig = 0;
				iPos = IChPacket.read_STRING(out iSize, _ARR_btInfo, ref iOffsetSig, _ARR_btInfo.Length);
				_ARR_btR = ByteUtil.ExtractByteArray(_ARR_btInfo, iPos, iSize, false);
				iPos = IChPacket.read_STRING(out iSize, _ARR_btInfo, ref iOffsetSig, _ARR_btInfo.Length);
				_ARR_btS = ByteUtil.ExtractByteArray(_ARR_btInfo, iPos, iSize, false);
				if ((_ARR_btR != null) && (_ARR_btS != null))
				{
					return m_ECDSA.VerifySignature(ARR_btTargetData, _ARR_btR, _ARR_btS);
				}
			}
			catch
			{
			}
			return false;
		}

		public override byte[] GetPublicKeyBlob()
		{
			// Returns an empty array instead of null when the serializer yields null.
			return IChPublicKeyAlgorithm_ECDSA.SerializePublicKey_OpenSSHv1(m_ECDSA) ?? Array.Empty<byte>();
		}
	}

	public class IChHostKey_ecdsa_sha2_nistp256 : IChHostKey_ecdsa_sha2_core
	{
		public const string Name = "ecdsa-sha2-nistp256";
		public IChHostKey_ecdsa_sha2_nistp256() : base(Name, Crypto.CryptoConst.EnumCurveNameNid.nistp256)
		{
		}
	}

	public class IChHostKey_ecdsa_sha2_nistp384 : IChHostKey_ecdsa_sha2_core
	{
		public const string Name = "ecdsa-sha2-nistp384";
		public IChHostKey_ecdsa_sha2_nistp384() : base(Name, Crypto.CryptoConst.EnumCurveNameNid.nistp384)
		{
		}
	}

	public class IChHostKey_ecdsa_sha2_nistp521 : IChHostKey_ecdsa_sha2_core
	{
		public const string Name = "ecdsa-sha2-nistp521";
		public IChHostKey_ecdsa_sha2_nistp521() : base(Name, Crypto.CryptoConst.EnumCurveNameNid.nistp521)
		{
		}
	}
}
