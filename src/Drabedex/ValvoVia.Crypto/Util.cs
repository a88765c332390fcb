/*
 * Shared crypto helpers: a small DER writer that builds ASN.1 objects in a memory stream, and a
 * matching header and INTEGER reader. They also cover random bytes and hashes through the Windows
 * Runtime cryptography API, and in-place Blowfish-CBC through the native library. The rest
 * converts between BigInteger and big-endian arrays, including packing an IPv4 or IPv6 address
 * text, with an optional port, into one number. Each DER header needs the full content length
 * first, so nested objects are written in a separate writer and their bytes are then wrapped as a
 * SEQUENCE or a context tag.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;

using ValvoVia.LibInterop;

using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace ValvoVia.Crypto
{
	public static class CryptoHelper
	{
		/// <summary>
		/// In a tag byte, the top two bits give the class, bit 5 marks constructed encoding and the
		/// low five bits hold the type number.
		/// </summary>
		public static class Asn1Const
		{
			public const byte UniversalClass = 0;
			public const byte ApplicationClass = 0b01000000;    // Application context
			public const byte ContextSpecificClass = 0b10000000;    // Context specific type used in CHOICE
			public const byte PrivateClass = 0b11000000;    // Private ASN.1 type
			public const byte PrimitiveEncoding = 0;
			public const byte ConstructedEncoding = 0b00100000;
			public const byte TypeTag_INTEGER = 0x02;
			public const byte TypeTag_BIT_STRING = 0x03;
			public const byte TypeTag_OCTET_STRING = 0x04;
			public const byte TypeTag_NULL = 0x05;
			public const byte TypeTag_OBJECT_IDENTIFIER = 0x06;
			public const byte TypeTag_SEQUENCE = 0x10;
		}
		/// <summary>
		/// Writes DER items one after another; nothing nests by itself, so a constructed object is
		/// made from an earlier writer's bytes or with ConvertToSequence.
		/// </summary>
		public class IChAsn1Writer : IDisposable
		{
			private MemoryStream m_STREAM_asn1 = new MemoryStream();
			private void WriteHeader(byte btTypeTag, int iLength)
			{
				m_STREAM_asn1.WriteByte(btTypeTag);
				WriteLength(iLength);
			}
			private void WriteLength(int iLength)
			{
				const int MAX_LENGTH_BYTES_SIZE = 126;
				// Short form: a single byte holds lengths from 0 to 127.
				if (iLength < 128)
				{
					m_STREAM_asn1.WriteByte((byte)iLength);
					return;
				}
				else
				{
					// Long form, e.g. 300 (0x012C): two octets are needed, so 0x82 is written,
					// then 0x01 0x2C.
					int iNumLengthOctets = 1;
					while ((iLength >> iNumLengthOctets * 8) > 0)
					{
						iNumLengthOctets++;
						if (iNumLengthOctets > MAX_LENGTH_BYTES_SIZE) // Let's avoid the buffer overflow.
						{
							iNumLengthOctets = MAX_LENGTH_BYTES_SIZE;
							break;
						}
					}
					m_STREAM_asn1.WriteByte((byte)(0x80 | (byte)iNumLengthOctets));
					while (iNumLengthOctets > 0)
					{
						// Octets are written most significant first, shifting by 8 bits less on
						// each round.
						m_STREAM_asn1.WriteByte((byte)(iLength >> (iNumLengthOctets - 1) * 8));
						iNumLengthOctets--;
					}
				}
			}
			private void WriteHeader_INTEGER(int iDataLength)
			{
				m_STREAM_asn1.WriteByte(Asn1Const.TypeTag_INTEGER);
				WriteLength(iDataLength);
			}
			private void WriteHeader_SEQUENCE(int iDataLength)
			{
				// 0x10 combined with the constructed bit gives the SEQUENCE tag 0x30.
				m_STREAM_asn1.WriteByte(Asn1Const.TypeTag_SEQUENCE | Asn1Const.ConstructedEncoding);
				WriteLength(iDataLength);
			}
			public void WriteObject_BIT_STRING(byte[] ARR_btBits, byte btUnusedLastBitsCount = 0)
			{
				// The extra content byte holds the count of unused bits in the last byte and is
				// written before the bits.
				WriteHeader(Asn1Const.TypeTag_BIT_STRING, ARR_btBits.Length + 1);
				m_STREAM_asn1.WriteByte(btUnusedLastBitsCount);
				m_STREAM_asn1.Write(ARR_btBits, 0, ARR_btBits.Length);
			}
			public void WriteObject_OCTET_STRING(byte[] ARR_btBytes)
			{
				WriteHeader(Asn1Const.TypeTag_OCTET_STRING, ARR_btBytes.Length);
				m_STREAM_asn1.Write(ARR_btBytes, 0, ARR_btBytes.Length);
			}
			public void WriteObject_INTEGER_ZERO()
			{
				WriteObject_INTEGER_BYTE(0);
			}
			public void WriteObject_INTEGER_BYTE(byte btInt)
			{
				WriteHeader_INTEGER(1);
				m_STREAM_asn1.WriteByte(btInt);
			}
			public void WriteObject_INTEGER(byte[] ARR_btInt)
			{
				int iPaddingLength;
				// Null or empty input is written as the integer zero, 02 01 00.
				if (ARR_btInt == null || ARR_btInt.Length == 0)
				{
					WriteObject_INTEGER_ZERO();
					return;
				}
				// A leading 0x00 keeps a value whose top bit is set from reading as negative, e.g.
				// {0x80} becomes 02 02 00 80.
				iPaddingLength = (ARR_btInt[0] & 0x80) != 0 ? 1 : 0;
				WriteHeader_INTEGER(ARR_btInt.Length + iPaddingLength);
				if (iPaddingLength > 0)
				{
					m_STREAM_asn1.WriteByte(0);
				}
				WriteBlob(ARR_btInt);
			}
			public void WriteObject_OBJECT_IDENTIFIER(byte[] ARR_btId)
			{
				WriteHeader(0x06, ARR_btId.Length);
				m_STREAM_asn1.Write(ARR_btId, 0, ARR_btId.Length);
			}
			public void WriteObject_SEQUENCE(byte[] ARR_btSeqData)
			{
				WriteHeader_SEQUENCE(ARR_btSeqData.Length);
				WriteBlob(ARR_btSeqData);
			}
			public void WriteObject_ConstructedForContextSpecific(byte btIndex, byte[] ARR_btBlob)
			{
				// The index keeps only its low five bits and gains the context-specific and
				// constructed bits, so index 0 gives tag 0xA0 and index 3 gives 0xA3.
				btIndex = (byte)(Asn1Const.ContextSpecificClass | Asn1Const.ConstructedEncoding | btIndex & 0b00011111);
				WriteHeader(btIndex, ARR_btBlob.Length);
				m_STREAM_asn1.Write(ARR_btBlob, 0, ARR_btBlob.Length);
			}
			public void WriteBlob(byte[] ARR_btBlob)
			{
				m_STREAM_asn1.Write(ARR_btBlob, 0, ARR_btBlob.Length);
			}
			public void Empty()
			{
				m_STREAM_asn1.Position = 0;
				m_STREAM_asn1.SetLength(0);
			}
			public void ConvertToSequence()
			{
				// Everything written so far becomes the body of one SEQUENCE, which replaces the
				// stream contents.
				byte[] ARR_btAsn1SeqData = ToArray();
				Empty();
				WriteObject_SEQUENCE(ARR_btAsn1SeqData);
			}
			public byte[] ToArray()
			{
				return m_STREAM_asn1.ToArray();
			}
			public void Dispose()
			{
				m_STREAM_asn1.Dispose();
			}
		}
		public static byte[] GetRandomBytes(int iReqSize)
		{
			return CryptographicBuffer.GenerateRandom((uint)iReqSize).ToArray();

		}
		public static UInt32 GetRandomUInt32()
		{
			return CryptographicBuffer.GenerateRandomNumber();
		}
		public static byte[] CalcHash_MD5(byte[] ARR_btSource)
		{
			return HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).HashData(ARR_btSource.AsBuffer()).ToArray();
		}
		public static byte[] CalcHash_SHA1(byte[] ARR_btSource, int iOffset, int iSize)
		{
			return HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1).HashData(ARR_btSource.AsBuffer(iOffset, iSize)).ToArray();
		}
		/// <summary>
		/// Produces one SHA-1 digest over all non-null arrays joined in order.
		/// </summary>
		public static byte[] CalcHash_SHA1(params byte[][] ARR_btSource)
		{
			CryptographicHash HashCtx = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1).CreateHash();
			for (int i = 0; i < ARR_btSource.Length; i++) if (ARR_btSource[i] != null)
					HashCtx.Append(ARR_btSource[i].AsBuffer());

			return HashCtx.GetValueAndReset().ToArray();
		}
		public static byte[] CalcHash_SHA256(byte[] ARR_btSource)
		{
			return CalcHash_SHA256(ARR_btSource, 0, ARR_btSource.Length);
		}
		public static byte[] CalcHash_SHA256(byte[] ARR_btSource, int iOffset, int iSize)
		{
			return HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(ARR_btSource.AsBuffer(iOffset, iSize)).ToArray();
		}
		public static void AlignArraySize<T>(ref T[] ARR_btSource, int iAlignSize, bool bPadRandomBytes = true)
		{
			// A null array becomes one block of iAlignSize default elements, without random
			// padding.
			if (ARR_btSource == null)
			{
				Array.Resize(ref ARR_btSource, iAlignSize);
				return;
			}
			// Example: length 10 with block size 8 leaves 2, so 6 elements are added; an array
			// that is already aligned is left unchanged.
			int iRemBytes = ARR_btSource.Length % iAlignSize;
			if (iRemBytes > 0)
			{
				iRemBytes = iAlignSize - iRemBytes;
				Array.Resize(ref ARR_btSource, ARR_btSource.Length + iRemBytes);
				if (bPadRandomBytes)
				{
					// Random filler goes only into the added tail; with bPadRandomBytes false the
					// tail keeps default values.
					Array.Copy(GetRandomBytes(iRemBytes), 0, ARR_btSource, ARR_btSource.Length - iRemBytes, iRemBytes);
				}
			}
		}
		public static bool Encrypt_Blowfish(bool bEncrypt, byte[] ARR_btKey, byte[] ARR_btInOutData, byte[] ARR_btIV = null)
		{
			nint pEvpCtx;
			int iEncOutSize = 0;
			int iFinalOutSize = 0;
			bool bResult = false;
			if (ARR_btIV == null)
			{
				// Without an IV, a new 8-byte array is used as the IV.
				ARR_btIV = new byte[8];
			}
			pEvpCtx = ValvoViaLib.CryptoCipher_CreateCtx_BLOWFISH_CBC(ARR_btKey, ARR_btIV, bEncrypt);
			// Padding is set to 0 so the output fits back into the same buffer; the input length
			// is expected to be a whole number of 8-byte Blowfish blocks.
			ValvoViaLib.CryptoCipher_SetPaddingCtx(pEvpCtx, 0);
			if (bEncrypt == true)
			{
				// Input and output are the same array, so the data changes in place; the final
				// step writes after the bytes the update produced.
				if (ValvoViaLib.CryptoCipher_EncryptUpdate(pEvpCtx, ARR_btInOutData, 0, out iEncOutSize, ARR_btInOutData, ARR_btInOutData.Length) &&
					ValvoViaLib.CryptoCipher_EncryptFinal(pEvpCtx, ARR_btInOutData, iEncOutSize, out iFinalOutSize))
					bResult = true;
			}
			else
			{
				if (ValvoViaLib.CryptoCipher_DecryptUpdate(pEvpCtx, ARR_btInOutData, 0, out iEncOutSize, ARR_btInOutData, ARR_btInOutData.Length) &&
					ValvoViaLib.CryptoCipher_DecryptFinal(pEvpCtx, ARR_btInOutData, iEncOutSize, out iFinalOutSize))
					bResult = true;
			}
			// The context is freed on both the success and the failure path.
			ValvoViaLib.CryptoCipher_FreeCtx(pEvpCtx);
			return bResult;
		}
		public static bool ASN1_ReadBlock(Stream STREAM_KeyData, out byte btBlockID_CLASS, out UInt32 uBlockID_TAG, out int iBlockSize)
		{
			byte btBlkSizeFirst;
			iBlockSize = 0;
			// The first identifier byte is split: the low five bits are the tag, and the top three
			// are the class plus the constructed bit.
			btBlockID_CLASS = (byte)STREAM_KeyData.ReadByte();
			uBlockID_TAG = (uint)btBlockID_CLASS & 0b00011111;
			btBlockID_CLASS = (byte)(btBlockID_CLASS & 0b11100000);
			// Tag 31 means the tag number follows in base-128 bytes, each with the high bit set
			// except the last.
			if (uBlockID_TAG == 31) // Long Type Tag
			{
				btBlkSizeFirst = 0;
				uBlockID_TAG = 0;
				while (STREAM_KeyData.Position < STREAM_KeyData.Length)
				{
					btBlkSizeFirst = (byte)STREAM_KeyData.ReadByte();
					if ((btBlkSizeFirst & 0b10000000) == 0)
					{
						break;
					}
					uBlockID_TAG = (uBlockID_TAG << 7) | (uint)(btBlkSizeFirst & 0b01111111);
				}
				uBlockID_TAG = (uBlockID_TAG << 7) | btBlkSizeFirst;
			}
			btBlkSizeFirst = (byte)STREAM_KeyData.ReadByte();
			// 0x80 alone would mean indefinite length, which is rejected.
			if (btBlkSizeFirst == 0b10000000) // Indefinite length not allowed
			{
				return false;
			}
			iBlockSize = btBlkSizeFirst;
			if ((btBlkSizeFirst & 0b10000000) != 0) // Definite Long
			{
				btBlkSizeFirst = (byte)(btBlkSizeFirst & 0b01111111);
				// At most four length bytes are accepted so the size fits an int, e.g. 0x82 0x01
				// 0x00 gives 256.
				if (btBlkSizeFirst > 4)
				{
					return false;
				}
				iBlockSize = 0;
				while (btBlkSizeFirst-- > 0)
				{
					iBlockSize = (iBlockSize << 8) | ((byte)STREAM_KeyData.ReadByte());
				}
			}
			// The stream is left at the block content; true means that content fits within the
			// rest of the stream.
			return (STREAM_KeyData.Position + iBlockSize) <= STREAM_KeyData.Length;
		}
		public static byte[]? ASN1_ReadBigInt(Stream STREAM_KeyData, bool bEnsurePositive = true)
		{
			byte[] ARR_btResult;
			// Only tag number 2 (INTEGER) is accepted; the class bits are not checked.
			if (ASN1_ReadBlock(STREAM_KeyData, out byte btBlockID_CLASS, out uint uBlockID_TAG, out int iBlockSize) == false || uBlockID_TAG != 2)
			{
				return null;
			}
			ARR_btResult = new byte[iBlockSize];
			STREAM_KeyData.ReadExactly(ARR_btResult, 0, iBlockSize);
			// With bEnsurePositive, a leading zero is added when the top bit is set, so the bytes
			// read as a positive number.
			if (bEnsurePositive && iBlockSize > 0 && ((ARR_btResult[0] & 0b10000000) != 0))
			{
				byte[] ARR_btTemp = new byte[ARR_btResult.Length + 1];
				Buffer.BlockCopy(ARR_btResult, 0, ARR_btTemp, 1, ARR_btResult.Length);
				return ARR_btTemp;
			}
			return ARR_btResult;
		}
		public static byte[] SystemBigInteger_ToBigEndianArray(BigInteger SourceBigInt, bool bEnsurePositive = false)
		{
			byte[] ARR_btData = SourceBigInt.ToByteArray(isUnsigned: false, isBigEndian: true);
			if (bEnsurePositive && (ARR_btData[0] & 0b10000000) != 0)
			{
				byte[] ARR_btTemp = new byte[ARR_btData.Length + 1];
				Buffer.BlockCopy(ARR_btData, 0, ARR_btTemp, 1, ARR_btData.Length);
				return ARR_btTemp;
			}
			return ARR_btData;
		}
		public static BigInteger SystemBigInteger_FromBigEndian(byte[] ARR_btSource)
		{
			// The bytes are read as signed big-endian, so a source whose first byte has its top
			// bit set gives a negative value.
			return new BigInteger(ARR_btSource, isUnsigned: false, isBigEndian: true);
		}
		public static BigInteger? SystemBigInteger_FromIp4or6(string strIp, uint uPort)
		{
			BigInteger? Result = SystemBigInteger_FromIp4or6(strIp);
			if (Result != null)
			{
				Result <<= 32;
				Result |= uPort;
			}
			return Result;
		}
		public static BigInteger? SystemBigInteger_FromIp4or6(string strIp)
		{
			String[] Splitted;
			BigInteger ip;
			UInt64 uVal;

			if (String.IsNullOrEmpty(strIp)) return null;
			ip = 0;

			// Any dot means IPv4: each part is parsed, and only its low byte is kept and shifted
			// in from the right.
			Splitted = strIp.Split('.');
			if (Splitted.Length > 1) // ipv4
			{
				for (int i = 0; i < Splitted.Length; i++)
				{
					if (UInt64.TryParse(Splitted[i], out uVal) == false)
					{
						return null;
					}
					ip <<= 8;
					ip |= (byte)uVal;
				}
				return ip;
			}
			else
			{
				Splitted = strIp.Split(':');
				if (Splitted.Length > 1 && Splitted.Length <= 8)
				{
					// IPv6 starts at 1, so after all groups are shifted in, one set bit remains
					// above the 128 address bits.
					ip = 1;

					for (int i = 0; i < Splitted.Length; i++)
					{
						var el = Splitted[i];
						if (el.Length > 4)
							return null;

						// An empty middle part marks '::' and shifts in the zero groups it stands
						// for, e.g. '1::2' has 3 parts, giving 16 × 6 = 96 zero bits.
						if (i > 0 && (i + 1) != Splitted.Length && el.Length == 0)
						{
							ip <<= 16 * (8 - Splitted.Length + 1);
						}
						else
						{
							// Each group is first shifted by the hex digits it lacks, so 'a' lands
							// as 000a; an empty first or last part adds a whole zero group.
							for (int pad = el.Length; pad < 4; pad++)
								ip <<= 4;
							for (int x = 0; x < el.Length; x++)
							{
								// A non-hex character makes the whole address invalid.
								if (ByteUtil.HexToByte(el[x], out var hexByte))
								{
									ip <<= 4;
									ip |= hexByte;
								}
								else
								{
									return null;
								}
							}
						}
					}
					return ip;
				}
			}
			return null;
		}
	}
}
