/*
 * Every Create, Generate, Import and bin2bn call wraps a managed object in a GCHandle and returns
 * its IntPtr value. Later calls turn that handle back into the object, and the matching Free call
 * releases it, so a handle that is never freed keeps its object alive. Getters that return big
 * numbers hand out new handles the caller must free. Failures come back as 0, false or a zero
 * count, depending on the call, except where an exception is left to propagate.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace ValvoVia.LibInterop
{
	// The project's crypto interop, as managed code: keys, big numbers and cipher contexts are handed out as handles.
	// RSA, ECDSA and ECDH hand on to .NET; Ed25519, X25519 and Blowfish to BouncyCastle.
	public static class ValvoViaLib
	{
		/// <summary>
		/// Holds what a cipher context needs until the first Update or Final, when GetCipher builds
		/// the BouncyCastle cipher once and keeps it.
		/// </summary>
		private sealed class IChCipherCtx
		{
			public IBlockCipher BlockCipher;
			public ICipherParameters Parameters;
			public bool Encrypt;
			public bool Padding = true;
			public BufferedBlockCipher Cipher;

			/// <summary>
			/// Padding and Encrypt are read only here, on the first call, so
			/// CryptoCipher_SetPaddingCtx must come before any Update or Final to take effect.
			/// </summary>
			public BufferedBlockCipher GetCipher()
			{
				if (Cipher == null)
				{
					Cipher = Padding ? new PaddedBufferedBlockCipher(BlockCipher, new Pkcs7Padding()) : new BufferedBlockCipher(BlockCipher);
					Cipher.Init(Encrypt, Parameters);
				}
				return Cipher;
			}
		}

		/// <summary>
		/// A normal, unpinned handle: it keeps Target reachable but gives no address into it, so
		/// the value serves only as a token for FromHandle.
		/// </summary>
		private static nint AllocHandle(object Target) => GCHandle.ToIntPtr(GCHandle.Alloc(Target));

		private static T FromHandle<T>(nint pHandle) where T : class => (T)GCHandle.FromIntPtr(pHandle).Target;

		/// <summary>
		/// A 0 handle is ignored, so failed creations can be freed unconditionally.
		/// </summary>
		private static void FreeHandle(nint pHandle)
		{
			if (pHandle != 0)
				GCHandle.FromIntPtr(pHandle).Free();
		}

		//
		// CIPHER CONTEXTS
		//
		public static nint CryptoCipher_CreateCtx_BLOWFISH_CBC(byte[] ARR_btKey, byte[] ARR_btIV, bool bEncrypt)
		{
			// The same context type serves both directions; bEncrypt alone decides whether Update
			// and Final encrypt or decrypt.
			return AllocHandle(new IChCipherCtx()
			{
				BlockCipher = new CbcBlockCipher(new BlowfishEngine()),
				Parameters = new ParametersWithIV(new KeyParameter(ARR_btKey), ARR_btIV),
				Encrypt = bEncrypt
			});
		}

		/// <summary>
		/// Any nonzero iPadding selects PKCS#7 padding and zero selects none; without padding the
		/// total input must be a whole number of 8-byte Blowfish blocks, or Final fails.
		/// </summary>
		public static void CryptoCipher_SetPaddingCtx(nint pCtx, int iPadding) => FromHandle<IChCipherCtx>(pCtx).Padding = iPadding != 0;

		public static bool CryptoCipher_EncryptUpdate(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize, byte[] ARR_btIn, int iInSize)
			=> CryptoCipher_Update(pCtx, ARR_btOut, iOutOffset, out iOutSize, ARR_btIn, iInSize);

		public static bool CryptoCipher_DecryptUpdate(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize, byte[] ARR_btIn, int iInSize)
			=> CryptoCipher_Update(pCtx, ARR_btOut, iOutOffset, out iOutSize, ARR_btIn, iInSize);

		public static bool CryptoCipher_EncryptFinal(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize)
			=> CryptoCipher_Final(pCtx, ARR_btOut, iOutOffset, out iOutSize);

		public static bool CryptoCipher_DecryptFinal(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize)
			=> CryptoCipher_Final(pCtx, ARR_btOut, iOutOffset, out iOutSize);

		public static void CryptoCipher_FreeCtx(nint pCtx) => FreeHandle(pCtx);

		/// <summary>
		/// Input is always read from offset 0. The buffered cipher holds back a partial block, and
		/// on padded decryption also the last full block, so iOutSize can be smaller than iInSize.
		/// BouncyCastle CryptoException subclasses, such as a too-short output buffer, become
		/// false.
		/// </summary>
		private static bool CryptoCipher_Update(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize, byte[] ARR_btIn, int iInSize)
		{
			try
			{
				iOutSize = FromHandle<IChCipherCtx>(pCtx).GetCipher().ProcessBytes(ARR_btIn, 0, iInSize, ARR_btOut, iOutOffset);
				return true;
			}
			catch (CryptoException)
			{
				iOutSize = 0;
				return false;
			}
		}

		/// <summary>
		/// Emits whatever the cipher held back; with padding, encryption appends the PKCS#7 block
		/// and decryption checks and removes it, and a bad pad gives false.
		/// </summary>
		private static bool CryptoCipher_Final(nint pCtx, byte[] ARR_btOut, int iOutOffset, out int iOutSize)
		{
			try
			{
				iOutSize = FromHandle<IChCipherCtx>(pCtx).GetCipher().DoFinal(ARR_btOut, iOutOffset);
				return true;
			}
			catch (CryptoException)
			{
				iOutSize = 0;
				return false;
			}
		}

		//
		// BLOWFISH STATE (the steps of OpenBSD's blf.h that bcrypt-pbkdf needs: the initial state, the expensive key
		// schedule with and without salt, and ECB encryption of 32-bit word pairs). The state is P (18 words) then the
		// four S-boxes (4 x 256 words); its initial value is the fraction of pi in hexadecimal.
		//
		private const int _CONST_iBlowfishStateWords = 18 + 4 * 256;

		/// <summary>
		/// Computed once on first use; each state receives a clone, so expanding a state never
		/// alters the shared initial value.
		/// </summary>
		private static readonly Lazy<uint[]> m_ARR_uBlowfishInitState = new Lazy<uint[]>(() => PiFractionWords(_CONST_iBlowfishStateWords));

		// The first iWords 32-bit words of the fraction of pi, by Machin's formula in fixed point (64 guard bits).
		private static uint[] PiFractionWords(int iWords)
		{
			// For the 1042 state words this is 1042 * 32 + 64 = 33408 bits of precision, and Pi
			// holds pi scaled by 2^iBits.
			int iBits = iWords * 32 + 64;
			BigInteger One = BigInteger.One << iBits;
			BigInteger Pi = 16 * ArcTanInverse(5, One) - 4 * ArcTanInverse(239, One);
			// Subtracting 3 * One leaves the fraction, and dropping the 64 guard bits absorbs the
			// truncation error of the series.
			BigInteger Fraction = (Pi - 3 * One) >> 64;
			uint[] ARR_uWords = new uint[iWords];
			// Word 0 takes the highest 32 bits of the fraction, so the words come out in the order
			// the digits run.
			for (int i = 0; i < iWords; i++)
				ARR_uWords[i] = (uint)((Fraction >> (32 * (iWords - 1 - i))) & uint.MaxValue);
			return ARR_uWords;
		}

		// arctan(1/x) in fixed point.
		private static BigInteger ArcTanInverse(int x, BigInteger One)
		{
			// Sums the series 1/x - 1/(3x^3) + 1/(5x^5) - ... Power holds One / x^n through
			// repeated integer division by x^2, and the loop ends when Power falls to zero. For x
			// = 5 the second term is One / 125 / 3, which is subtracted.
			BigInteger Power = One / x, Sum = Power;
			int iSquare = x * x;
			for (int n = 3, iSign = -1; !Power.IsZero; n += 2, iSign = -iSign)
			{
				Power /= iSquare;
				Sum += iSign * (Power / n);
			}
			return Sum;
		}

		/// <summary>
		/// The four S-boxes start at words 18, 274, 530 and 786; the top byte of x indexes the
		/// first and the lowest byte the last.
		/// </summary>
		private static uint Blowfish_F(uint[] ARR_uState, uint x)
			=> ((ARR_uState[18 + (x >> 24)] + ARR_uState[18 + 256 + ((x >> 16) & 0xff)]) ^ ARR_uState[18 + 512 + ((x >> 8) & 0xff)]) + ARR_uState[18 + 768 + (x & 0xff)];

		private static void Blowfish_Encipher(uint[] ARR_uState, ref uint xl, ref uint xr)
		{
			// Sixteen rounds are done two per loop pass, with each pass alternating which half is
			// mixed, so no swap is needed inside the loop; the closing lines apply P[17] to R and
			// return the halves crossed over.
			uint L = xl ^ ARR_uState[0], R = xr;
			for (int i = 1; i <= 16; i += 2)
			{
				R ^= Blowfish_F(ARR_uState, L) ^ ARR_uState[i];
				L ^= Blowfish_F(ARR_uState, R) ^ ARR_uState[i + 1];
			}
			xl = R ^ ARR_uState[17];
			xr = L;
		}

		// Four bytes big-endian from a byte stream that wraps around.
		private static uint Blowfish_StreamToWord(byte[] ARR_btData, ref int iCurrent)
		{
			uint uWord = 0;
			// An empty array fails on the first read. Example: bytes a, b, c from position 0 give
			// the word a b c a and leave iCurrent at 1, so the next word starts at b.
			for (int i = 0; i < 4; i++)
			{
				uWord = (uWord << 8) | ARR_btData[iCurrent];
				iCurrent = (iCurrent + 1) % ARR_btData.Length;
			}
			return uWord;
		}

		/// <summary>
		/// Each state is a fresh array of 1042 words, and its handle must be passed to
		/// CryptoBlowfish_FreeState.
		/// </summary>
		public static nint CryptoBlowfish_InitState() => AllocHandle((uint[])m_ARR_uBlowfishInitState.Value.Clone());

		// Blowfish_expandstate: the key into P, then P and the S-boxes re-made by enciphering, mixing in the data (salt).
		public static void CryptoBlowfish_ExpandState(nint pState, byte[] ARR_btData, byte[] ARR_btKey)
		{
			uint[] ARR_uState = FromHandle<uint[]>(pState);
			int iKeyPos = 0, iDataPos = 0;
			// The key is consumed cyclically: a 64-byte SHA-512 key covers the 72 bytes of P by
			// wrapping once past its start.
			for (int i = 0; i < 18; i++)
				ARR_uState[i] ^= Blowfish_StreamToWord(ARR_btKey, ref iKeyPos);
			// L and R carry over from one pair to the next, so each enciphered block depends on
			// every earlier one; the 1042 words give 521 pairs, covering P and then all the
			// S-boxes in order.
			uint L = 0, R = 0;
			for (int i = 0; i < _CONST_iBlowfishStateWords; i += 2)
			{
				// With null data the previous block is enciphered unchanged, which is the expand0
				// case; otherwise the data position keeps running across pairs.
				if (ARR_btData != null)
				{
					L ^= Blowfish_StreamToWord(ARR_btData, ref iDataPos);
					R ^= Blowfish_StreamToWord(ARR_btData, ref iDataPos);
				}
				Blowfish_Encipher(ARR_uState, ref L, ref R);
				ARR_uState[i] = L;
				ARR_uState[i + 1] = R;
			}
		}

		// Blowfish_expand0state: the same without data.
		public static void CryptoBlowfish_Expand0State(nint pState, byte[] ARR_btKey) => CryptoBlowfish_ExpandState(pState, null, ARR_btKey);

		// blf_enc: enciphers the word pairs of ARR_uData in place.
		public static void CryptoBlowfish_Encrypt(nint pState, uint[] ARR_uData)
		{
			uint[] ARR_uState = FromHandle<uint[]>(pState);
			// An odd trailing word is left as it is.
			for (int i = 0; i + 1 < ARR_uData.Length; i += 2)
				Blowfish_Encipher(ARR_uState, ref ARR_uData[i], ref ARR_uData[i + 1]);
		}

		public static void CryptoBlowfish_FreeState(nint pState) => FreeHandle(pState);

		//
		// BIG NUMBERS (unsigned, big-endian)
		//
		public static nint CryptoBigNum_bin2bn(byte[] ARR_btBigEndian) => AllocHandle(new BigInteger(ARR_btBigEndian, isUnsigned: true, isBigEndian: true));

		private static nint BigNum_FromBigInteger(BigInteger Value) => AllocHandle(Value);

		/// <summary>
		/// Returns 0 for a 0 handle, a zero value, or a handle whose target is not a BigInteger.
		/// </summary>
		public static int CryptoBigNum_num_bytes(nint pBigNum) => pBigNum == 0 ? 0 : FromHandle<object>(pBigNum) is BigInteger Value && !Value.IsZero ? Value.GetByteCount(isUnsigned: true) : 0;

		// Writes the number without leading zero bytes; returns the byte count.
		public static int CryptoBigNum_bn2bin(nint pBigNum, byte[] ARR_btDest)
		{
			int iSize = CryptoBigNum_num_bytes(pBigNum);
			// ARR_btDest must hold at least num_bytes bytes; the count that TryWriteBytes reports
			// replaces iSize.
			if (iSize > 0)
				((BigInteger)FromHandle<object>(pBigNum)).TryWriteBytes(ARR_btDest, out iSize, isUnsigned: true, isBigEndian: true);
			return iSize;
		}

		public static void CryptoBigNum_free(nint pBigNum) => FreeHandle(pBigNum);

		public static byte[] BigNumToByteArray(nint pBigNum, bool bFreeBigNum)
		{
			// A zero value gives an empty array; with bFreeBigNum set, the handle is invalid after
			// return.
			byte[] ARR_btResult = new byte[CryptoBigNum_num_bytes(pBigNum)];
			CryptoBigNum_bn2bin(pBigNum, ARR_btResult);
			if (bFreeBigNum)
				CryptoBigNum_free(pBigNum);
			return ARR_btResult;
		}

		private static BigInteger ToBigInteger(byte[] ARR_btBigEndian, int iLength) => new BigInteger(new ReadOnlySpan<byte>(ARR_btBigEndian, 0, iLength), isUnsigned: true, isBigEndian: true);

		/// <summary>
		/// Left-pads with zeros to iSize bytes, so the value 0x0102 at size 4 gives 00 00 01 02; a
		/// value longer than iSize makes the copy offset negative, and BlockCopy throws.
		/// </summary>
		private static byte[] ToFixedSize(BigInteger Value, int iSize)
		{
			byte[] ARR_btResult = new byte[iSize];
			byte[] ARR_btValue = Value.ToByteArray(isUnsigned: true, isBigEndian: true);
			Buffer.BlockCopy(ARR_btValue, 0, ARR_btResult, iSize - ARR_btValue.Length, ARR_btValue.Length);
			return ARR_btResult;
		}

		private static byte[] StripLeadingZeros(byte[] ARR_btValue)
		{
			int iZeros = 0;
			// Leaves at least one byte, so 00 00 becomes 00, and an array with no leading zero
			// comes back as the same instance.
			while (iZeros < ARR_btValue.Length - 1 && ARR_btValue[iZeros] == 0)
				iZeros++;
			return iZeros == 0 ? ARR_btValue : ARR_btValue[iZeros..];
		}

		//
		// RSA (PKCS#1 v1.5 signatures; the hash by its OpenSSL NID)
		//
		private static HashAlgorithmName HashFromNid(int iHashTypeNid) => iHashTypeNid switch
		{
			672 => HashAlgorithmName.SHA256,
			673 => HashAlgorithmName.SHA384,
			674 => HashAlgorithmName.SHA512,
			_ => HashAlgorithmName.SHA1
		};

		/// <summary>
		/// The key size is in bits, as RSA.Create takes it, and the handle must be passed to
		/// CryptoRsa_Free.
		/// </summary>
		public static nint CryptoRsa_GeneratePrivateKey(int iKeySizeInBits) => AllocHandle(RSA.Create(iKeySizeInBits));

		public static nint CryptoRsa_ImportPublicKey(byte[] ARR_btN, int iNLen, byte[] ARR_btE, int iELen)
		{
			RSA rsa = RSA.Create();
			// Only the first iNLen and iELen bytes count; a leading zero, which a positive mpint
			// carries when its top bit is set, is stripped so the modulus has the key's true
			// length.
			rsa.ImportParameters(new RSAParameters()
			{
				Modulus = StripLeadingZeros(ARR_btN[..iNLen]),
				Exponent = StripLeadingZeros(ARR_btE[..iELen])
			});
			return AllocHandle(rsa);
		}

		public static nint CryptoRsa_ImportPrivateKey(byte[] ARR_btN, int iNLen, byte[] ARR_btE, int iELen, byte[] ARR_btD, int iDLen,
			byte[] ARR_btIqmp, int iIqmpLen, byte[] ARR_btP, int iPLen, byte[] ARR_btQ, int iQLen)
		{
			BigInteger n = ToBigInteger(ARR_btN, iNLen), d = ToBigInteger(ARR_btD, iDLen);
			BigInteger p = ToBigInteger(ARR_btP, iPLen), q = ToBigInteger(ARR_btQ, iQLen);
			// .NET requires D to be as long as the modulus and P, Q, DP, DQ and InverseQ to be
			// half of it rounded up, hence the fixed sizes: a 2048-bit key gives 256 and 128
			// bytes, and a 1025-bit key gives 129 and 65.
			int iModSize = n.GetByteCount(isUnsigned: true), iHalfSize = (iModSize + 1) / 2;
			RSA rsa = RSA.Create();
			// The CRT exponents d mod (p - 1) and d mod (q - 1) are computed here instead of being
			// taken from the caller.
			rsa.ImportParameters(new RSAParameters()
			{
				Modulus = ToFixedSize(n, iModSize),
				Exponent = StripLeadingZeros(ARR_btE[..iELen]),
				D = ToFixedSize(d, iModSize),
				P = ToFixedSize(p, iHalfSize),
				Q = ToFixedSize(q, iHalfSize),
				DP = ToFixedSize(d % (p - 1), iHalfSize),
				DQ = ToFixedSize(d % (q - 1), iHalfSize),
				InverseQ = ToFixedSize(ToBigInteger(ARR_btIqmp, iIqmpLen), iHalfSize)
			});
			return AllocHandle(rsa);
		}

		public static void CryptoRsa_CalculateCrtParams(nint pD, nint pP, nint pQ, ref nint pDmp1, ref nint pDmq1)
		{
			BigInteger d = (BigInteger)FromHandle<object>(pD);
			BigInteger p = (BigInteger)FromHandle<object>(pP), q = (BigInteger)FromHandle<object>(pQ);
			// Both results are new handles the caller must free; the input handles stay owned by
			// the caller.
			pDmp1 = BigNum_FromBigInteger(d % (p - 1));
			pDmq1 = BigNum_FromBigInteger(d % (q - 1));
		}

		public static int CryptoRsa_GetBitsCount(nint pRsa) => FromHandle<RSA>(pRsa).KeySize;

		/// <summary>
		/// Rounded up, so a 2047-bit key still needs 256 bytes.
		/// </summary>
		public static int CryptoRsa_GetKeySizeInBytes(nint pRsa) => (FromHandle<RSA>(pRsa).KeySize + 7) / 8;

		public static int CryptoRsa_Sign(nint pRsa, int iHashTypeNid, byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig, int iSigBufSize)
		{
			try
			{
				// Signs with PKCS#1 v1.5 padding and the hash chosen by HashFromNid; returns the
				// signature length, or 0 when the buffer is too small or signing throws.
				return FromHandle<RSA>(pRsa).TrySignData(new ReadOnlySpan<byte>(ARR_btData, iDataOffset, iDataLen), new Span<byte>(ARR_btSig, 0, iSigBufSize),
					HashFromNid(iHashTypeNid), RSASignaturePadding.Pkcs1, out int iWritten) ? iWritten : 0;
			}
			catch (CryptographicException)
			{
				return 0;
			}
		}

		public static bool CryptoRsa_Verify(nint pRsa, int iHashTypeNid, byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig, int iSigLen)
		{
			try
			{
				return FromHandle<RSA>(pRsa).VerifyData(new ReadOnlySpan<byte>(ARR_btData, iDataOffset, iDataLen), new ReadOnlySpan<byte>(ARR_btSig, 0, iSigLen),
					HashFromNid(iHashTypeNid), RSASignaturePadding.Pkcs1);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		public static bool CryptoRsa_GetPublicKey(nint pRsa, ref nint pN, ref nint pE)
		{
			if (pRsa == 0)
				return false;
			// Public parameters only; N and E come back as new big-number handles owned by the
			// caller.
			RSAParameters Params = FromHandle<RSA>(pRsa).ExportParameters(false);
			pN = CryptoBigNum_bin2bn(Params.Modulus);
			pE = CryptoBigNum_bin2bn(Params.Exponent);
			return true;
		}

		public static bool CryptoRsa_GetPrivateKey(nint pRsa, ref nint pN, ref nint pE, ref nint pD, ref nint pP, ref nint pQ, ref nint pDmp1, ref nint pDmq1, ref nint pIqmp)
		{
			RSAParameters Params;
			try
			{
				// Throws for a key that holds only public parameters, which turns into false
				// before any handle is written.
				Params = FromHandle<RSA>(pRsa).ExportParameters(true);
			}
			catch (CryptographicException)
			{
				return false;
			}
			pN = CryptoBigNum_bin2bn(Params.Modulus);
			pE = CryptoBigNum_bin2bn(Params.Exponent);
			pD = CryptoBigNum_bin2bn(Params.D);
			pP = CryptoBigNum_bin2bn(Params.P);
			pQ = CryptoBigNum_bin2bn(Params.Q);
			pDmp1 = CryptoBigNum_bin2bn(Params.DP);
			pDmq1 = CryptoBigNum_bin2bn(Params.DQ);
			pIqmp = CryptoBigNum_bin2bn(Params.InverseQ);
			return true;
		}

		public static void CryptoRsa_Free(nint pRsa)
		{
			// The key is disposed before its handle is released, so the RSA object does not reach
			// the garbage collector undisposed.
			FromHandle<RSA>(pRsa)?.Dispose();
			FreeHandle(pRsa);
		}

		//
		// ECDSA / ECDH on the NIST curves (by OpenSSL NID); points as 0x04 || X || Y
		//
		private static ECCurve CurveFromNid(int iCurveNid) => iCurveNid switch
		{
			715 => ECCurve.NamedCurves.nistP384,
			716 => ECCurve.NamedCurves.nistP521,
			_ => ECCurve.NamedCurves.nistP256
		};

		private static HashAlgorithmName CurveHash(int iCurveNid) => iCurveNid switch
		{
			715 => HashAlgorithmName.SHA384,
			716 => HashAlgorithmName.SHA512,
			_ => HashAlgorithmName.SHA256
		};

		/// <summary>
		/// Field sizes in bytes follow CurveFromNid: 48 for 715, 66 for 716, and 32 for every other
		/// NID.
		/// </summary>
		private static int CurveFieldSize(int iCurveNid) => iCurveNid switch { 715 => 48, 716 => 66, _ => 32 };

		private static ECPoint PointFromBlob(int iCurveNid, byte[] ARR_btPoint, int iPointLen)
		{
			int iFieldSize = CurveFieldSize(iCurveNid);
			// Only the uncompressed form is accepted; for the 32-byte field the blob must be
			// exactly 65 bytes and start with 0x04.
			if (iPointLen != 1 + 2 * iFieldSize || ARR_btPoint[0] != 0x04)
				throw new CryptographicException("Invalid curve point.");
			return new ECPoint() { X = ARR_btPoint[1..(1 + iFieldSize)], Y = ARR_btPoint[(1 + iFieldSize)..iPointLen] };
		}

		public static nint CryptoEcdsa_GeneratePrivateKey(int iCurveNid) => AllocHandle(ECDsa.Create(CurveFromNid(iCurveNid)));

		public static nint CryptoEcdsa_ImportPublicKey(int iCurveNid, byte[] ARR_btPoint, int iPointLen)
		{
			try
			{
				// A malformed point or bad parameters give 0 instead of an exception.
				return AllocHandle(ECDsa.Create(new ECParameters() { Curve = CurveFromNid(iCurveNid), Q = PointFromBlob(iCurveNid, ARR_btPoint, iPointLen) }));
			}
			catch (CryptographicException)
			{
				return 0;
			}
		}

		public static nint CryptoEcdsa_ImportPrivateKey(int iCurveNid, byte[] ARR_btPrivateKey, int iPrivateKeyLen, byte[] ARR_btPoint, int iPointLen)
		{
			// There is no catch here, so a point that PointFromBlob refuses throws
			// CryptographicException to the caller; D is padded to the field size, which .NET
			// expects for the private scalar.
			return AllocHandle(ECDsa.Create(new ECParameters()
			{
				Curve = CurveFromNid(iCurveNid),
				Q = PointFromBlob(iCurveNid, ARR_btPoint, iPointLen),
				D = ToFixedSize(ToBigInteger(ARR_btPrivateKey, iPrivateKeyLen), CurveFieldSize(iCurveNid))
			}));
		}

		public static int CryptoEcdsa_GetPublicKey(nint pEcdsa, byte[] ARR_btPoint, int iPointBufSize)
		{
			ECParameters Params = FromHandle<ECDsa>(pEcdsa).ExportParameters(false);
			// The point is written as 0x04 || X || Y; 0 is returned, with nothing written, when
			// the buffer is too small, for example under 133 bytes for the 66-byte field.
			int iSize = 1 + Params.Q.X.Length + Params.Q.Y.Length;
			if (iSize > iPointBufSize)
				return 0;
			ARR_btPoint[0] = 0x04;
			Buffer.BlockCopy(Params.Q.X, 0, ARR_btPoint, 1, Params.Q.X.Length);
			Buffer.BlockCopy(Params.Q.Y, 0, ARR_btPoint, 1 + Params.Q.X.Length, Params.Q.Y.Length);
			return iSize;
		}

		public static nint CryptoEcdsa_GetPrivateKey(nint pEcdsa)
		{
			try
			{
				return CryptoBigNum_bin2bn(FromHandle<ECDsa>(pEcdsa).ExportParameters(true).D);
			}
			catch (CryptographicException)
			{
				return 0;
			}
		}

		public static bool CryptoEcdsa_Sign(nint pEcdsa, int iCurveNid, byte[] ARR_btData, int iDataOffset, int iDataLen, ref nint pSigR, ref nint pSigS)
		{
			byte[] ARR_btSig;
			try
			{
				// The fixed-field format yields r || s, each the field size long, so halving the
				// signature separates them; bin2bn then drops their leading zeros.
				ARR_btSig = FromHandle<ECDsa>(pEcdsa).SignData(ARR_btData, iDataOffset, iDataLen, CurveHash(iCurveNid), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
			catch (CryptographicException)
			{
				return false;
			}
			int iHalf = ARR_btSig.Length / 2;
			pSigR = CryptoBigNum_bin2bn(ARR_btSig[..iHalf]);
			pSigS = CryptoBigNum_bin2bn(ARR_btSig[iHalf..]);
			return true;
		}

		public static bool CryptoEcdsa_Verify(nint pEcdsa, int iCurveNid, byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSigR, int iSigRLen, byte[] ARR_btSigS, int iSigSLen)
		{
			int iFieldSize = CurveFieldSize(iCurveNid);
			BigInteger r = ToBigInteger(ARR_btSigR, iSigRLen), s = ToBigInteger(ARR_btSigS, iSigSLen);
			// An r or s longer than the field could not be padded by ToFixedSize, so such
			// signatures are refused before verifying.
			if (pEcdsa == 0 || r.GetByteCount(isUnsigned: true) > iFieldSize || s.GetByteCount(isUnsigned: true) > iFieldSize)
				return false;
			try
			{
				// Each half is re-padded to the field size and concatenated, giving 32 + 32 bytes
				// on the 32-byte field, to rebuild the fixed-field signature.
				return FromHandle<ECDsa>(pEcdsa).VerifyData(new ReadOnlySpan<byte>(ARR_btData, iDataOffset, iDataLen),
					[.. ToFixedSize(r, iFieldSize), .. ToFixedSize(s, iFieldSize)], CurveHash(iCurveNid), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		// The shared secret (the x-coordinate of the shared point) as a big number.
		public static nint CryptoECDH_CalculateSharedSecret(nint pEcdsa, byte[] ARR_btRemotePoint, int iRemotePointLen)
		{
			ECParameters Params = FromHandle<ECDsa>(pEcdsa).ExportParameters(true);
			// The curve is recovered from the length of X: 48 bytes gives 715, 66 gives 716, and
			// anything else gives 415, which CurveFieldSize treats as the 32-byte field.
			int iCurveNid = Params.Q.X.Length switch { 48 => 715, 66 => 716, _ => 415 };
			using ECDiffieHellman ecdhLocal = ECDiffieHellman.Create(Params);
			using ECDiffieHellman ecdhRemote = ECDiffieHellman.Create(new ECParameters() { Curve = Params.Curve, Q = PointFromBlob(iCurveNid, ARR_btRemotePoint, iRemotePointLen) });
			// The remote key is built on the local key's curve; both ECDiffieHellman objects are
			// disposed on return, and the secret's handle belongs to the caller.
			return CryptoBigNum_bin2bn(ecdhLocal.DeriveRawSecretAgreement(ecdhRemote.PublicKey));
		}

		public static void CryptoEcdsa_Free(nint pEcdsa)
		{
			FromHandle<ECDsa>(pEcdsa)?.Dispose();
			FreeHandle(pEcdsa);
		}

		//
		// Ed25519: the secret key is seed (32) || public key (32), as OpenSSH keeps it
		//
		private sealed class IChKeyPair25519
		{
			public byte[] Seed;
			public byte[] PublicKey;
		}

		public static nint CryptoEd25519_GeneratePrivateKey()
		{
			// The random 32-byte seed is the private key; the public key is derived from it and
			// stored alongside.
			byte[] ARR_btSeed = RandomNumberGenerator.GetBytes(Ed25519.SecretKeySize);
			byte[] ARR_btPublicKey = new byte[Ed25519.PublicKeySize];
			Ed25519.GeneratePublicKey(ARR_btSeed, 0, ARR_btPublicKey, 0);
			return AllocHandle(new IChKeyPair25519() { Seed = ARR_btSeed, PublicKey = ARR_btPublicKey });
		}

		public static nint CryptoEd25519_ImportPrivateKey(byte[] ARR_btSecretKey, int iSecretKeyLen, byte[] ARR_btPublicKey, int iPublicKeyLen)
		{
			if (iSecretKeyLen < Ed25519.SecretKeySize)
				return 0;
			// Only the first 32 bytes, the seed, are used; the public key is re-derived rather
			// than taken from the second half of the secret key.
			byte[] ARR_btSeed = ARR_btSecretKey[..Ed25519.SecretKeySize];
			byte[] ARR_btDerived = new byte[Ed25519.PublicKeySize];
			Ed25519.GeneratePublicKey(ARR_btSeed, 0, ARR_btDerived, 0);
			// When a public key is supplied, it must equal the derived one in length and content,
			// or the call returns 0; with iPublicKeyLen 0 no check is made.
			if (iPublicKeyLen > 0 && !ARR_btDerived.AsSpan().SequenceEqual(ARR_btPublicKey.AsSpan(0, iPublicKeyLen)))
				return 0;
			return AllocHandle(new IChKeyPair25519() { Seed = ARR_btSeed, PublicKey = ARR_btDerived });
		}

		/// <summary>
		/// A public-only pair has a null Seed, so signing with it returns 0 and GetPrivateKey
		/// returns false.
		/// </summary>
		public static nint CryptoEd25519_ImportPublicKey(byte[] ARR_btPublicKey, int iPublicKeyLen)
			=> iPublicKeyLen == Ed25519.PublicKeySize ? AllocHandle(new IChKeyPair25519() { PublicKey = ARR_btPublicKey[..iPublicKeyLen] }) : 0;

		public static bool CryptoEd25519_GetPublicKey(nint pEd25519, byte[] ARR_btPublicKey, int iPublicKeyBufSize)
		{
			IChKeyPair25519 Key = pEd25519 == 0 ? null : FromHandle<IChKeyPair25519>(pEd25519);
			if (Key == null || iPublicKeyBufSize < Key.PublicKey.Length)
				return false;
			Buffer.BlockCopy(Key.PublicKey, 0, ARR_btPublicKey, 0, Key.PublicKey.Length);
			return true;
		}

		public static bool CryptoEd25519_GetPrivateKey(nint pEd25519, byte[] ARR_btSecretKey, int iSecretKeyBufSize, byte[] ARR_btPublicKey, int iPublicKeyBufSize)
		{
			IChKeyPair25519 Key = pEd25519 == 0 ? null : FromHandle<IChKeyPair25519>(pEd25519);
			// Fails for a public-only key or a secret buffer under 64 bytes; the public key is
			// copied out too, and if that copy fails the whole call fails.
			if (Key?.Seed == null || iSecretKeyBufSize < 64 || !CryptoEd25519_GetPublicKey(pEd25519, ARR_btPublicKey, iPublicKeyBufSize))
				return false;
			Buffer.BlockCopy(Key.Seed, 0, ARR_btSecretKey, 0, 32);
			Buffer.BlockCopy(Key.PublicKey, 0, ARR_btSecretKey, 32, 32);
			return true;
		}

		public static int CryptoEd25519_Sign(nint pEd25519, byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig, int iSigBufSize)
		{
			IChKeyPair25519 Key = FromHandle<IChKeyPair25519>(pEd25519);
			// Returns 0 for a public-only key or a buffer under the 64-byte signature size; the
			// signature is always written from offset 0.
			if (Key.Seed == null || iSigBufSize < Ed25519.SignatureSize)
				return 0;
			Ed25519.Sign(Key.Seed, 0, ARR_btData, iDataOffset, iDataLen, ARR_btSig, 0);
			return Ed25519.SignatureSize;
		}

		public static bool CryptoEd25519_Verify(nint pEd25519, byte[] ARR_btData, int iDataOffset, int iDataLen, byte[] ARR_btSig, int iSigLen)
		{
			if (pEd25519 == 0 || iSigLen != Ed25519.SignatureSize)
				return false;
			return Ed25519.Verify(ARR_btSig, 0, FromHandle<IChKeyPair25519>(pEd25519).PublicKey, 0, ARR_btData, iDataOffset, iDataLen);
		}

		public static void CryptoEd25519_Free(nint pEd25519) => FreeHandle(pEd25519);

		//
		// Curve25519 (X25519 key agreement)
		//
		public static nint CryptoCurve25519_GeneratePrivateKey()
		{
			// The same pair type is used, with Seed holding the 32-byte X25519 scalar.
			byte[] ARR_btSecretKey = RandomNumberGenerator.GetBytes(X25519.ScalarSize);
			byte[] ARR_btPublicKey = new byte[X25519.PointSize];
			X25519.ScalarMultBase(ARR_btSecretKey, 0, ARR_btPublicKey, 0);
			return AllocHandle(new IChKeyPair25519() { Seed = ARR_btSecretKey, PublicKey = ARR_btPublicKey });
		}

		/// <summary>
		/// Shares the Ed25519 getter because both keep the public key in the same IChKeyPair25519
		/// field.
		/// </summary>
		public static bool CryptoCurve25519_GetPublicKey(nint pCurve25519, byte[] ARR_btPublicKey, int iPublicKeyBufSize)
			=> CryptoEd25519_GetPublicKey(pCurve25519, ARR_btPublicKey, iPublicKeyBufSize);

		public static bool CryptoCurve25519_GetPrivateKey(nint pCurve25519, byte[] ARR_btSecretKey, int iSecretKeyBufSize, byte[] ARR_btPublicKey, int iPublicKeyBufSize)
		{
			IChKeyPair25519 Key = pCurve25519 == 0 ? null : FromHandle<IChKeyPair25519>(pCurve25519);
			// Unlike Ed25519, only the scalar itself is written, not scalar || public key.
			if (Key?.Seed == null || iSecretKeyBufSize < Key.Seed.Length || !CryptoCurve25519_GetPublicKey(pCurve25519, ARR_btPublicKey, iPublicKeyBufSize))
				return false;
			Buffer.BlockCopy(Key.Seed, 0, ARR_btSecretKey, 0, Key.Seed.Length);
			return true;
		}

		// False when the remote key is not valid (the shared secret would be all zero).
		public static bool CryptoCurve25519_CalculateSharedSecret(nint pCurve25519, byte[] ARR_btRemotePublicKey, int iRemotePublicKeyLen, byte[] ARR_btSharedSecret, int iSharedSecretBufSize)
		{
			if (iRemotePublicKeyLen != X25519.PointSize || iSharedSecretBufSize < X25519.PointSize)
				return false;
			return X25519.CalculateAgreement(FromHandle<IChKeyPair25519>(pCurve25519).Seed, 0, ARR_btRemotePublicKey, 0, ARR_btSharedSecret, 0);
		}

		public static void CryptoCurve25519_Free(nint pCurve25519) => FreeHandle(pCurve25519);
	}
}
