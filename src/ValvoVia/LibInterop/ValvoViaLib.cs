using System;
using System.Runtime.InteropServices;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace ValvoVia.LibInterop
{
	// The project's crypto interop, as managed code: contexts are handed out as handles.
	public static class ValvoViaLib
	{
		private sealed class IChCipherCtx
		{
			public IBlockCipher BlockCipher;
			public ICipherParameters Parameters;
			public bool Encrypt;
			public bool Padding = true;
			public BufferedBlockCipher Cipher;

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

		private static nint AllocHandle(object Target) => GCHandle.ToIntPtr(GCHandle.Alloc(Target));

		private static T FromHandle<T>(nint pHandle) where T : class => (T)GCHandle.FromIntPtr(pHandle).Target;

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
			return AllocHandle(new IChCipherCtx()
			{
				BlockCipher = new CbcBlockCipher(new BlowfishEngine()),
				Parameters = new ParametersWithIV(new KeyParameter(ARR_btKey), ARR_btIV),
				Encrypt = bEncrypt
			});
		}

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
	}
}
