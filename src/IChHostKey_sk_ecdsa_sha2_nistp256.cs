/*
 * Verifies ECDSA P-256 signatures for security-key SSH host keys, where the signed bytes are a
 * blob built from the key's application id, the signature's flags and counter, optional extension
 * bytes, and a SHA-256 hash. Init must run first, because it stores the application id that
 * VerifySignature later puts into that blob. VerifySignature parses the signature and then calls
 * three virtual hooks in order: ReadSignatureExt, CalcHash and GetSignatureExt. The webauthn
 * variant overrides all three so that it hashes checked client data instead of the target data.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using ValvoVia.Crypto;

namespace ValvoVia.Sockets.SSH2
{
	public class IChHostKey_sk_ecdsa_sha2_nistp256_core : IChHostKey_ecdsa_sha2_core
	{
		protected byte[] m_ARR_btApplicationId = ByteUtil.Empty;

		public IChHostKey_sk_ecdsa_sha2_nistp256_core(string strName)
			: base(strName, Crypto.CryptoConst.EnumCurveNameNid.nistp256)
		{
		}

		public override bool Init(byte[] ARR_btKey, int iOffset, int iSize)
		{
			try
			{
				// iSize becomes an end offset, which is the upper bound DoInit and read_STRING
				// take.
				iSize += iOffset;

				if (DoInit(ARR_btKey, ref iOffset, iSize) == false)
				{
					return false;
				}

				int iPos, iBlobFieldSize;
				iPos = IChPacket.read_STRING(out iBlobFieldSize, ARR_btKey, ref iOffset, iSize);
				// An empty application id makes Init return false, as does any exception thrown
				// while parsing.
				if (iBlobFieldSize > 0)
				{
					m_ARR_btApplicationId = ByteUtil.ExtractByteArray(ARR_btKey, iPos, iBlobFieldSize, false);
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
				byte[] _ARR_btInfo;
				int iPos, iSize;
				int iOffset = 0;
				if (m_ECDSA == null)
				{
					return false;
				}

				// The signature is read as a key-type string, then a string wrapping r and s, then
				// a flags byte, a uint32 counter and any fields the subclass reads.
				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				if (CheckSSHKeyIdent(ARR_btSig, iPos, iSize) == false)
				{
					return false;
				}

				iPos = IChPacket.read_STRING(out iSize, ARR_btSig, ref iOffset, ARR_btSig.Length);
				_ARR_btInfo = ByteUtil.ExtractByteArray(ARR_btSig, iPos, iSize, false);
				// A null result from the extract ends verification with false.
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
					// Flags and counter come from the outer signature, after the r/s blob and not
					// inside it.
					byte btFlags = IChPacket.read_BYTE(ARR_btSig, ref iOffset, ARR_btSig.Length);
					uint uiCounter = IChPacket.read_UINT32(ARR_btSig, ref iOffset, ARR_btSig.Length);
					ReadSignatureExt(ARR_btSig, ref iOffset, ARR_btSig.Length);

					byte[] _ARR_btHash;
					if (CalcHash(ARR_btTargetData, out _ARR_btHash, btFlags))
					{
						// The ECDSA check runs over this rebuilt blob rather than over
						// ARR_btTargetData itself.
						IChBlobWriter writer = Security.WinWebAuthN.BuildSigningBlob(m_ARR_btApplicationId, btFlags, uiCounter, GetSignatureExt(), _ARR_btHash);
						return m_ECDSA.VerifySignature(writer.GetBytes(), 0, writer.Length, _ARR_btR, _ARR_btS);
					}
				}
			}
			catch
			{
			}
			return false;
		}

		protected virtual void ReadSignatureExt(byte[] ARR_btSource, ref int iOffset, int iOffsetUpperBound)
		{
		}
		/// <summary>
		/// By default the signing blob gets no extension bytes.
		/// </summary>
		protected virtual byte[] GetSignatureExt()
		{
			return null;
		}
		protected virtual bool CalcHash(byte[] ARR_btTargetData, out byte[] ARR_btHash, byte btSigFlags)
		{
			ARR_btHash = CryptoHelper.CalcHash_SHA256(ARR_btTargetData);
			return true;
		}
	}

	public class IChHostKey_sk_ecdsa_sha2_nistp256 : IChHostKey_sk_ecdsa_sha2_nistp256_core
	{
		public const string Name = "sk-ecdsa-sha2-nistp256@openssh.com";
		public IChHostKey_sk_ecdsa_sha2_nistp256() : base(Name)
		{
		}
	}

	public class IChHostKey_webauthn_sk_ecdsa_sha2_nistp256 : IChHostKey_sk_ecdsa_sha2_nistp256_core
	{
		public const string Name = "webauthn-sk-ecdsa-sha2-nistp256@openssh.com";

		/// <summary>
		/// ReadSignatureExt sets these fields on each verification, and CalcHash and
		/// GetSignatureExt read them afterwards.
		/// </summary>
		byte[] m_ARR_btOrigin;
		byte[] m_ARR_btClientData;
		byte[] m_ARR_btExtensions;

		public IChHostKey_webauthn_sk_ecdsa_sha2_nistp256() : base(Name)
		{
			m_ARR_btOrigin = m_ARR_btClientData = m_ARR_btExtensions = ByteUtil.Empty;
		}

		/// <summary>
		/// Reads origin, client data and extensions in that order, directly after the counter.
		/// </summary>
		protected override void ReadSignatureExt(byte[] ARR_btSignature, ref int iOffset, int iOffsetUpperBound)
		{
			int iPos, iSize;
			iPos = IChPacket.read_STRING(out iSize, ARR_btSignature, ref iOffset, iOffsetUpperBound);
			m_ARR_btOrigin = ByteUtil.ExtractByteArray(ARR_btSignature, iPos, iSize, false);
			iPos = IChPacket.read_STRING(out iSize, ARR_btSignature, ref iOffset, iOffsetUpperBound);
			m_ARR_btClientData = ByteUtil.ExtractByteArray(ARR_btSignature, iPos, iSize, false);
			iPos = IChPacket.read_STRING(out iSize, ARR_btSignature, ref iOffset, iOffsetUpperBound);
			m_ARR_btExtensions = ByteUtil.ExtractByteArray(ARR_btSignature, iPos, iSize, false);
		}
		protected override byte[] GetSignatureExt()
		{
			return m_ARR_btExtensions;
		}
		protected override bool CalcHash(byte[] ARR_btTargetData, out byte[] ARR_btHash, byte btSigFlags)
		{
			ARR_btHash = ByteUtil.Empty;
			// Rejects the signature when the origin is empty or starts with a quote, when flag bit
			// 0x40 is set, or when flag bit 0x80 does not match the extensions: with the bit set
			// they must be non-empty, and with it clear they must be empty.
			if (m_ARR_btOrigin.Length == 0 || m_ARR_btOrigin[0] == '"' || ((btSigFlags & 0x40) != 0) || (((btSigFlags & 0x80) == 0) != (m_ARR_btExtensions.Length == 0)))
			{
				return false;
			}

			IChBlobWriter writer = new IChBlobWriter();

			// The challenge is unpadded base64url, so bytes FB FF encode to "+/8=", are trimmed to
			// "+/8" and become "-_8".
			var b64 = new System.Text.StringBuilder(ByteUtil.EncodeToBase64String(ARR_btTargetData).TrimEnd('='));
			for (int i = b64.Length - 1; i >= 0; i--)
			{
				if (b64[i] == '+')
				{
					b64[i] = '-';
				}
				else if (b64[i] == '/')
				{
					b64[i] = '_';
				}
			}

			writer.write_BYTES(ByteUtil.StringToAsciiByteArray(@"{""type"":""webauthn.get"",""challenge"":"""));
			writer.write_BYTES(ByteUtil.StringToAsciiByteArray(b64.ToString()));
			writer.write_BYTES(ByteUtil.StringToAsciiByteArray(@""",""origin"":"""));
			writer.write_BYTES(m_ARR_btOrigin);
			writer.write_BYTES(ByteUtil.StringToAsciiByteArray(@""""));

			// Client data passes only if it is at least as long as the built JSON prefix and
			// starts with it byte for byte. The SHA-256 is then taken over the whole client data.
			if (m_ARR_btClientData.Length >= writer.Length && Windows.Security.Cryptography.CryptographicBuffer.Compare(writer.GetBytes().AsBuffer(0, writer.Length), m_ARR_btClientData.AsBuffer(0, writer.Length)))
			{
				return base.CalcHash(m_ARR_btClientData, out ARR_btHash, btSigFlags);
			}

			return false;
		}
	}
}
