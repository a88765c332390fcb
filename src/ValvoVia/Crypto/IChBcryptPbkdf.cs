/*
 * DeriveKey makes one pass per output block. It appends a big-endian block counter to the salt,
 * hashes that with SHA-512, and hands it to BcryptHash along with the SHA-512 of the passphrase.
 * Each later round rehashes the previous round's output and XORs the result into the block. The
 * finished block is then scattered into the key. BcryptHash drives a Blowfish state kept behind a
 * ValvoViaLib handle and frees it even when a step throws.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

using ValvoVia.LibInterop;

namespace ValvoVia.Crypto
{
	// OpenBSD's bcrypt_pbkdf, the key derivation of OpenSSH's encrypted private keys ("bcrypt" KDF): PBKDF2-like rounds
	// of a bcrypt hash (eksblowfish with SHA-512 of passphrase and salt), the output bytes spread across the rounds' blocks.
	public static class IChBcryptPbkdf
	{
		private const int _CONST_iHashSize = 32;

		/// <summary>
		/// The 32 ASCII bytes become eight big-endian words, which BcryptHash enciphers as four
		/// pairs to fill exactly _CONST_iHashSize bytes.
		/// </summary>
		private static readonly uint[] m_ARR_uMagicWords = ToWords("OxychromaticBlowfishSwatDynamite"u8.ToArray());

		private static uint[] ToWords(byte[] ARR_btSource)
		{
			uint[] ARR_uWords = new uint[ARR_btSource.Length / 4];
			for (int i = 0; i < ARR_uWords.Length; i++)
				ARR_uWords[i] = (uint)((ARR_btSource[4 * i] << 24) | (ARR_btSource[4 * i + 1] << 16) | (ARR_btSource[4 * i + 2] << 8) | ARR_btSource[4 * i + 3]);
			return ARR_uWords;
		}

		// bcrypt_hash: 64 rounds of the expensive key schedule, then the magic text enciphered 64 times, little-endian out.
		private static byte[] BcryptHash(byte[] ARR_btSha2Pass, byte[] ARR_btSha2Salt)
		{
			nint pState = ValvoViaLib.CryptoBlowfish_InitState();
			// Cloned because CryptoBlowfish_Encrypt works in place and would otherwise alter the
			// shared magic words for every later call.
			uint[] ARR_uData = (uint[])m_ARR_uMagicWords.Clone();
			try
			{
				ValvoViaLib.CryptoBlowfish_ExpandState(pState, ARR_btSha2Salt, ARR_btSha2Pass);
				for (int i = 0; i < 64; i++)
				{
					ValvoViaLib.CryptoBlowfish_Expand0State(pState, ARR_btSha2Salt);
					ValvoViaLib.CryptoBlowfish_Expand0State(pState, ARR_btSha2Pass);
				}
				for (int i = 0; i < 64; i++)
					ValvoViaLib.CryptoBlowfish_Encrypt(pState, ARR_uData);
			}
			finally
			{
				ValvoViaLib.CryptoBlowfish_FreeState(pState);
			}

			byte[] ARR_btHash = new byte[_CONST_iHashSize];
			for (int i = 0; i < ARR_uData.Length; i++)
				BinaryPrimitives.WriteUInt32LittleEndian(new Span<byte>(ARR_btHash, 4 * i, 4), ARR_uData[i]);
			return ARR_btHash;
		}

		public static byte[] DeriveKey(byte[] ARR_btPassphrase, byte[] ARR_btSalt, int iRounds, int iKeySize)
		{
			// The key may be at most 32 * 32 = 1024 bytes, so the stride never exceeds the 32
			// bytes of one block; an empty salt is refused.
			if (iRounds < 1 || iKeySize < 1 || iKeySize > _CONST_iHashSize * _CONST_iHashSize || ARR_btSalt.Length == 0)
				throw new ArgumentException("Invalid bcrypt-pbkdf parameters.");

			// Example: iKeySize 48 gives stride (48 + 31) / 32 = 2 and amount (48 + 1) / 2 = 24,
			// so block 1 fills bytes 0, 2, ..., 46 and block 2 fills bytes 1, 3, ..., 47.
			int iStride = (iKeySize + _CONST_iHashSize - 1) / _CONST_iHashSize;
			int iAmount = (iKeySize + iStride - 1) / iStride;
			byte[] ARR_btKey = new byte[iKeySize];
			byte[] ARR_btSha2Pass = SHA512.HashData(ARR_btPassphrase);
			byte[] ARR_btCountSalt = new byte[ARR_btSalt.Length + 4];
			Buffer.BlockCopy(ARR_btSalt, 0, ARR_btCountSalt, 0, ARR_btSalt.Length);

			for (int iCount = 1, iRemaining = iKeySize; iRemaining > 0; iCount++)
			{
				BinaryPrimitives.WriteUInt32BigEndian(new Span<byte>(ARR_btCountSalt, ARR_btSalt.Length, 4), (uint)iCount);

				byte[] ARR_btTemp = BcryptHash(ARR_btSha2Pass, SHA512.HashData(ARR_btCountSalt));
				byte[] ARR_btOut = (byte[])ARR_btTemp.Clone();
				for (int iRound = 1; iRound < iRounds; iRound++)
				{
					ARR_btTemp = BcryptHash(ARR_btSha2Pass, SHA512.HashData(ARR_btTemp));
					for (int i = 0; i < ARR_btOut.Length; i++)
						ARR_btOut[i] ^= ARR_btTemp[i];
				}

				// The output is spread: byte i of this block goes to i * stride + (count - 1).
				int iTaken = 0;
				for (; iTaken < Math.Min(iAmount, iRemaining); iTaken++)
				{
					int iDest = iTaken * iStride + (iCount - 1);
					// Keeps a spread index inside the key; iRemaining then drops only by the bytes
					// actually placed.
					if (iDest >= iKeySize)
						break;
					ARR_btKey[iDest] = ARR_btOut[iTaken];
				}
				iRemaining -= iTaken;
			}
			return ARR_btKey;
		}
	}
}
