using System;
using System.Buffers.Binary;

using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace ValvoVia.Crypto
{
	// OpenSSH's chacha20-poly1305@openssh.com: the 64-byte key is the main key followed by the header key;
	// the nonce is the packet sequence number; the Poly1305 key is block 0 of the main key stream.
	public class IChChaCha20Poly1305
	{
		private const int _CONST_KeySize = 32;
		private const int _CONST_BlockSize = 64;

		private readonly byte[] m_ARR_btMainKey;
		private readonly byte[] m_ARR_btHeaderKey;

		private IChChaCha20Poly1305(byte[] ARR_btKey)
		{
			m_ARR_btMainKey = ARR_btKey[.._CONST_KeySize];
			m_ARR_btHeaderKey = ARR_btKey[_CONST_KeySize..(2 * _CONST_KeySize)];
		}

		public static IChChaCha20Poly1305 Create(byte[] ARR_btKey)
		{
			ArgumentNullException.ThrowIfNull(ARR_btKey);
			if (ARR_btKey.Length < 2 * _CONST_KeySize)
				throw new ArgumentException("chacha20-poly1305 needs a 64-byte key.", nameof(ARR_btKey));

			return new IChChaCha20Poly1305(ARR_btKey);
		}

		private static ChaChaEngine CreateEngine(byte[] ARR_btKey, uint uPacketSeqNum)
		{
			byte[] ARR_btNonce = new byte[8];
			BinaryPrimitives.WriteUInt64BigEndian(ARR_btNonce, uPacketSeqNum);
			ChaChaEngine engine = new ChaChaEngine(20);
			engine.Init(true, new ParametersWithIV(new KeyParameter(ARR_btKey), ARR_btNonce));
			return engine;
		}

		// En/decrypts the packet length with the header key stream.
		public void CryptHeader(uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize)
		{
			CreateEngine(m_ARR_btHeaderKey, uPacketSeqNum).ProcessBytes(ARR_btInOut, iOffset, iSize, ARR_btInOut, iOffset);
		}

		// En/decrypts the rest of the packet with the main key stream from block 1.
		public void CryptMain(uint uPacketSeqNum, byte[] ARR_btInOut, int iOffset, int iSize)
		{
			ChaChaEngine engine = CreateEngine(m_ARR_btMainKey, uPacketSeqNum);
			byte[] ARR_btBlock0 = new byte[_CONST_BlockSize];
			engine.ProcessBytes(ARR_btBlock0, 0, _CONST_BlockSize, ARR_btBlock0, 0);
			engine.ProcessBytes(ARR_btInOut, iOffset, iSize, ARR_btInOut, iOffset);
		}

		// Poly1305 tag of the encrypted packet (length and payload).
		public bool ComputeMacTag(byte[] ARR_btTag, int iTagOffset, uint uPacketSeqNum, byte[] ARR_btData, int iOffset, int iSize)
		{
			byte[] ARR_btPolyKey = new byte[_CONST_BlockSize];
			CreateEngine(m_ARR_btMainKey, uPacketSeqNum).ProcessBytes(ARR_btPolyKey, 0, _CONST_BlockSize, ARR_btPolyKey, 0);

			Poly1305 poly1305 = new Poly1305();
			poly1305.Init(new KeyParameter(ARR_btPolyKey, 0, _CONST_KeySize));
			poly1305.BlockUpdate(ARR_btData, iOffset, iSize);
			poly1305.DoFinal(ARR_btTag, iTagOffset);
			return true;
		}
	}
}
