/*
 * Wraps a native RSA key handle from ValvoViaLib for signing, verifying and exporting. Instances
 * are built by the static factories, which store the generated or imported handle and the
 * signature hash in the object. Sign and VerifySignature then work through that handle, and
 * Dispose frees it and zeroes the field so a second call does nothing. Keys move in and out as
 * byte arrays in PublicKeyParams and PrivateKeyParams. ComputeCrtParams can fill the two CRT
 * exponents from d, p and q before an import.
 */
using System;
using System.Numerics;

using ValvoVia.LibInterop;

using Windows.Security.Cryptography.Core;

namespace ValvoVia.Crypto
{
	public class IChRSA : IDisposable
	{
		/// <summary>
		/// Modulus and public exponent as byte arrays; both start empty rather than null.
		/// </summary>
		public class PublicKeyParams
		{
			public byte[] n { get; set; }
			public byte[] e { get; set; }
			public PublicKeyParams()
			{
				n = e = Array.Empty<byte>();
			}
		}
		public class PrivateKeyParams : PublicKeyParams
		{
			public byte[] d { get; set; }
			public byte[] p { get; set; }
			public byte[] q { get; set; }
			public byte[] dmp1 { get; set; } //# exponent1 (inverse of e in mod p-1)
			public byte[] dmq1 { get; set; } //# exponent2 (inverse of e in mod q-1)
			public byte[] iqmp { get; set; } //# coefficient (inverse of q in mod p)
			public PrivateKeyParams()
			{
				p = q = Array.Empty<byte>();
				d = Array.Empty<byte>();
				dmq1 = iqmp = Array.Empty<byte>();
				dmp1 = Array.Empty<byte>();
			}
			// ALLOCATED(ON-HEAP) CRT MEMBERS
			// - dmp1, dmq1 will be allocated and filled if d, p and q are not empty
			public bool ComputeCrtParams()
			{
				if (d.Length > 0 && p.Length > 0 && q.Length > 0)
				{
					nint pDmp1 = IntPtr.Zero;
					nint pDmq1 = IntPtr.Zero;
					nint BIGNUM_d = ValvoViaLib.CryptoBigNum_bin2bn(d);
					nint BIGNUM_p = ValvoViaLib.CryptoBigNum_bin2bn(p);
					nint BIGNUM_q = ValvoViaLib.CryptoBigNum_bin2bn(q);
					// The native call fills pDmp1 and pDmq1 with newly made numbers; if either
					// stays zero, the dmp1 and dmq1 fields keep their earlier values.
					ValvoViaLib.CryptoRsa_CalculateCrtParams(BIGNUM_d, BIGNUM_p, BIGNUM_q, ref pDmp1, ref pDmq1);
					if (pDmp1 != IntPtr.Zero && pDmq1 != IntPtr.Zero)
					{
						this.dmp1 = new byte[ValvoViaLib.CryptoBigNum_num_bytes(pDmp1)];
						ValvoViaLib.CryptoBigNum_bn2bin(pDmp1, this.dmp1);
						this.dmq1 = new byte[ValvoViaLib.CryptoBigNum_num_bytes(pDmq1)];
						ValvoViaLib.CryptoBigNum_bn2bin(pDmq1, this.dmq1);
					}
					// All five native numbers are released whether or not the copy ran, so the
					// byte arrays are the only copies left.
					ValvoViaLib.CryptoBigNum_free(BIGNUM_d);
					ValvoViaLib.CryptoBigNum_free(BIGNUM_p);
					ValvoViaLib.CryptoBigNum_free(BIGNUM_q);
					ValvoViaLib.CryptoBigNum_free(pDmp1);
					ValvoViaLib.CryptoBigNum_free(pDmq1);
					// iqmp is not computed here, only the two exponents.
					return this.dmp1.Length > 0 && this.dmq1.Length > 0;
				}
				return false;
			}
		}
		/// <summary>
		/// Hash used by both VerifySignature overloads and by the Sign overloads that take no hash
		/// argument; it stays SHA1 unless a factory sets it.
		/// </summary>
		public CryptoConst.EnumHashTypeNid SignatureHashType { get; private set; } = CryptoConst.EnumHashTypeNid.SHA1;
		public int KeySizeInBits
		{
			get
			{
				// Zero when no native key is held.
				if (m_pRSA == IntPtr.Zero)
					return 0;
				return ValvoViaLib.CryptoRsa_GetBitsCount(m_pRSA);
			}
		}
		protected IntPtr m_pRSA = IntPtr.Zero;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool bDisposing)
		{
			if (m_pRSA != IntPtr.Zero)
			{
				ValvoViaLib.CryptoRsa_Free(m_pRSA);
				m_pRSA = IntPtr.Zero;
			}
		}
		public bool VerifySignature(byte[] ARR_btData, byte[] ARR_btSig)
		{
			return VerifySignature(ARR_btData, 0, ARR_btData.Length, ARR_btSig);
		}
		public bool VerifySignature(byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig)
		{
			// The hash id is passed as its enum number, so verification always uses the instance
			// hash rather than one chosen per call.
			return ValvoViaLib.CryptoRsa_Verify(m_pRSA, (int)SignatureHashType, ARR_btData, iDataOffset, iDataLen, ARR_btSig, ARR_btSig.Length);
		}
		public byte[] Sign(byte[] ARR_btData)
		{
			return Sign(SignatureHashType, ARR_btData, 0, ARR_btData.Length);
		}
		public byte[] Sign(byte[] ARR_btData, int iDataOffset, int iDataLen)
		{
			return Sign(SignatureHashType, ARR_btData, iDataOffset, iDataLen);
		}
		public byte[] Sign(CryptoConst.EnumHashTypeNid enSignatureHashType, byte[] ARR_btData)
		{
			return Sign(enSignatureHashType, ARR_btData, 0, ARR_btData.Length);
		}
		public byte[] Sign(CryptoConst.EnumHashTypeNid enSignatureHashType, byte[] ARR_btData, int iDataOffset, int iDataLen)
		{
			// The buffer is sized to the modulus, e.g. 256 bytes for a 2048-bit key, which is the
			// length of an RSA signature.
			int iSignBufSize = ValvoViaLib.CryptoRsa_GetKeySizeInBytes(m_pRSA);
			byte[] ARR_btSig = new byte[iSignBufSize];
			int iSigLen = ValvoViaLib.CryptoRsa_Sign(m_pRSA, (int)enSignatureHashType, ARR_btData, iDataOffset, iDataLen, ARR_btSig, iSignBufSize);
			// A key size of 0 gives an empty array; otherwise a signature shorter than the buffer
			// is cut to the length the native call reported.
			if (iSignBufSize > 0)
			{
				if (iSigLen < iSignBufSize)
				{
					Array.Resize(ref ARR_btSig, iSigLen);
				}
				return ARR_btSig;
			}
			return Array.Empty<byte>();
		}
		public PrivateKeyParams? ExportPrivateKey()
		{
			IntPtr BIGNUM_n = IntPtr.Zero;
			IntPtr BIGNUM_e = IntPtr.Zero;
			IntPtr BIGNUM_d = IntPtr.Zero;
			IntPtr BIGNUM_p = IntPtr.Zero;
			IntPtr BIGNUM_q = IntPtr.Zero;
			IntPtr BIGNUM_dmp1 = IntPtr.Zero;
			IntPtr BIGNUM_dmq1 = IntPtr.Zero;
			IntPtr BIGNUM_iqmp = IntPtr.Zero;
			// A false result from the native library gives null, and no byte arrays are made.
			if (ValvoViaLib.CryptoRsa_GetPrivateKey(m_pRSA, ref BIGNUM_n, ref BIGNUM_e, ref BIGNUM_d, ref BIGNUM_p, ref BIGNUM_q, ref BIGNUM_dmp1, ref BIGNUM_dmq1, ref BIGNUM_iqmp) == false)
			{
				return null;
			}
			return new PrivateKeyParams()
			{
				n = ValvoViaLib.BigNumToByteArray(BIGNUM_n, true),
				e = ValvoViaLib.BigNumToByteArray(BIGNUM_e, true),
				d = ValvoViaLib.BigNumToByteArray(BIGNUM_d, true),
				p = ValvoViaLib.BigNumToByteArray(BIGNUM_p, true),
				q = ValvoViaLib.BigNumToByteArray(BIGNUM_q, true),
				dmp1 = ValvoViaLib.BigNumToByteArray(BIGNUM_dmp1, true),
				dmq1 = ValvoViaLib.BigNumToByteArray(BIGNUM_dmq1, true),
				iqmp = ValvoViaLib.BigNumToByteArray(BIGNUM_iqmp, true)
			};
		}
		public PublicKeyParams? ExportPublicKey()
		{
			IntPtr BIGNUM_n = IntPtr.Zero;
			IntPtr BIGNUM_e = IntPtr.Zero;
			if (ValvoViaLib.CryptoRsa_GetPublicKey(m_pRSA, ref BIGNUM_n, ref BIGNUM_e) == false)
			{
				return null;
			}
			return new PublicKeyParams()
			{
				n = ValvoViaLib.BigNumToByteArray(BIGNUM_n, true),
				e = ValvoViaLib.BigNumToByteArray(BIGNUM_e, true)
			};
		}
		/// <summary>
		/// Key generation runs in the native library at the given size; the hash choice only
		/// affects later Sign and VerifySignature calls.
		/// </summary>
		public static IChRSA GeneratePrivateKey(CryptoConst.EnumHashTypeNid enSignatureHashType, int iKeySizeInBits)
		{
			return new IChRSA()
			{
				m_pRSA = ValvoViaLib.CryptoRsa_GeneratePrivateKey(iKeySizeInBits),
				SignatureHashType = enSignatureHashType
			};
		}
		/// <summary>
		/// The parameter order is n, e, d, iqmp, p, q; dmp1 and dmq1 are not taken here.
		/// </summary>
		public static IChRSA ImportPrivateKey(CryptoConst.EnumHashTypeNid enSignatureHashType, byte[] ARR_btBN_n, byte[] ARR_btBN_e, byte[] ARR_btBN_d, byte[] ARR_btBN_iqmp, byte[] ARR_btBN_p, byte[] ARR_btBN_q)
		{
			return new IChRSA()
			{
				m_pRSA = ValvoViaLib.CryptoRsa_ImportPrivateKey(ARR_btBN_n, ARR_btBN_n.Length, ARR_btBN_e, ARR_btBN_e.Length, ARR_btBN_d, ARR_btBN_d.Length, ARR_btBN_iqmp, ARR_btBN_iqmp.Length, ARR_btBN_p, ARR_btBN_p.Length, ARR_btBN_q, ARR_btBN_q.Length),
				SignatureHashType = enSignatureHashType
			};
		}
		public static IChRSA? ImportPrivateKey(CryptoConst.EnumHashTypeNid enSignatureHashType, PrivateKeyParams SourceParams)
		{
			if (SourceParams == null)
			{
				return null;
			}
			// The params are unpacked in the order the array overload expects, with iqmp before p
			// and q; their dmp1 and dmq1 are not used.
			return ImportPrivateKey(enSignatureHashType, SourceParams.n, SourceParams.e, SourceParams.d, SourceParams.iqmp, SourceParams.p, SourceParams.q);
		}
		public static IChRSA ImportPublicKey(CryptoConst.EnumHashTypeNid enSignatureHashType, byte[] ARR_btBN_n, byte[] ARR_btBN_e)
		{
			return new IChRSA()
			{
				m_pRSA = ValvoViaLib.CryptoRsa_ImportPublicKey(ARR_btBN_n, ARR_btBN_n.Length, ARR_btBN_e, ARR_btBN_e.Length),
				SignatureHashType = enSignatureHashType
			};
		}
	}
}
