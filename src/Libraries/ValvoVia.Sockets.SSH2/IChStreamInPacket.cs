/*
 * Assembles one incoming SSH packet from received byte chunks of any size, decrypting and
 * verifying it with the REMOTE settings. StreamIn forwards each chunk to the handler chosen by
 * RefreshDataHandlers: plain, cipher with a separate MAC, or cipher with its own tag. The handler
 * buffers enough bytes to learn the packet length, then exactly the rest plus any MAC, and reports
 * through iUsedSize how much of the chunk it took. On completion StreamIn bumps the remote
 * sequence number, calls ReadStart and optionally decompresses the payload in place. Handlers read
 * a new header only while m_iSize is negative, so Empty must run before the next packet is fed.
 */
using System;
using System.Net.Sockets;

namespace ValvoVia.Sockets.SSH2
{
    public class IChStreamInPacket : IChPacket
    {
        /// <summary>
        /// iUsedSize counts the bytes taken from the chunk; -1 marks an impossible length or a
        /// failed MAC.
        /// </summary>
        private delegate bool StreamInFunc(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, out int iUsedSize);
        private StreamInFunc? m_StreamInFunc;

        /// <summary>
        /// Scratch copy of the first 4 received bytes, allocated on first use and reused, so the
        /// length can be decrypted without changing the buffered packet.
        /// </summary>
        private byte[] m_ARR_btCryptHeader;
        #region Constructors
        /// <summary>
        /// Starts with the plain handler and switches at once if REMOTE already has a cipher.
        /// </summary>
        public IChStreamInPacket(IChProtocolSettings ProtocolSettings) : base(ProtocolSettings)
        {
            m_StreamInFunc = StreamIn_PLAIN;
            RefreshDataHandlers();
        }
        #endregion
        /// <summary>
        /// Must be called again whenever the REMOTE cipher changes, because StreamIn keeps using
        /// the handler chosen earlier. A CanVerify cipher uses its own tag; any other cipher goes
        /// to the handler that relies on REMOTE.MAC.
        /// </summary>
        public void RefreshDataHandlers()
        {
            if (m_ProtocolSettings.REMOTE.Cipher != null)
            {
                if (m_ProtocolSettings.REMOTE.Cipher.CanVerify)
                {
                    m_StreamInFunc = StreamIn_DECRYPT_CipherMac;
                }
                else
                {
                    m_StreamInFunc = StreamIn_DECRYPT_KexMac;
                }
            }
            else
            {
                m_StreamInFunc = StreamIn_PLAIN;
            }
        }

        /// <summary>
        /// Returns true only for a complete, verified packet. Chunk bytes beyond iUsedSize belong
        /// to the next packet and must be fed again after Empty. The sequence number advances only
        /// after the handler has used it for decryption and the MAC check.
        /// </summary>
        public bool StreamIn(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, out int iUsedSize)
        {
            if (m_StreamInFunc!.Invoke(ARR_btBlob, iBlobOffset, iBlobSize, out iUsedSize))
            {
                m_ProtocolSettings.REMOTE.PacketSeqNum++;
                ReadStart();
                if (m_ProtocolSettings.REMOTE.Compression != null)
                {
                    int iDecompSize;
                    // pad length
                    int iPaddingSize = m_ARR_btData[sizeof(int)];
                    byte[]? arrDecomp = m_ProtocolSettings.REMOTE.Compression.Process(
                        m_ARR_btData, m_iReadOffset, m_iSize - (m_iReadOffset + iPaddingSize), out iDecompSize
                    );
                    if (arrDecomp != null)
                    {
                        // The decompressed bytes overwrite the data from offset 5, and the read
                        // bound ends right after them.
                        m_iWriteOffset = m_iReadOffset;
                        append_BLOB(arrDecomp, 0, iDecompSize);
                        // update total packet size (header + decomp + padding + mac)
                        m_iSize = m_iWriteOffset + iPaddingSize;
                    }
                }
                return true;
            }
            return false;
        }

        // The packet's size from its length field; a length past int's range marks the stream corrupted.
        private bool ReadPacketSize(byte[] ARR_btHeader, ref int iUsedSize)
        {
            var uPacketLength = read_UINT32(ARR_btHeader, 0);
            // Rejecting lengths above int.MaxValue - 4 keeps 4 + length from overflowing; for
            // example, FF FF FF FF is refused.
            if (uPacketLength > int.MaxValue - sizeof(int))
            {
                iUsedSize = -1;
                return false;
            }
            m_iSize = sizeof(int) + (int)uPacketLength;
            return true;
        }

        /// <summary>
        /// Nothing is encrypted, so only the 4-byte length is needed before the rest. After that it
        /// takes just the bytes up to m_iSize. Example: with m_iSize 32, 4 bytes buffered and a
        /// 40-byte chunk, it takes 28 and leaves 12 for the caller.
        /// </summary>
        private bool StreamIn_PLAIN(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, out int iUsedSize)
        {
            iUsedSize = 0;
            if (m_iSize < 0)
            {
                if (!WaitForFirstBlock(sizeof(int), ARR_btBlob, ref iBlobOffset, ref iBlobSize, ref iUsedSize))
                {
                    return false;
                }
                if (!ReadPacketSize(m_ARR_btData, ref iUsedSize))
                {
                    return false;
                }
            }
            // Simplified: all in one allocation, just check if has full packet, else keep buffering.
            if (m_iWriteOffset + iBlobSize < m_iSize)
            {
                append_BLOB(ARR_btBlob, iBlobOffset, iBlobSize);
                iUsedSize += iBlobSize;
                return false;
            }
            iBlobSize = (m_iSize - m_iWriteOffset);
            iUsedSize += iBlobSize;
            append_BLOB(ARR_btBlob, iBlobOffset, iBlobSize);
            return true;
        }

        /// <summary>
        /// Handles a cipher with a separate MAC. Without encrypt-then-MAC, the first block is
        /// decrypted in place to read the length, and the rest is decrypted once the packet and MAC
        /// are complete, then the plaintext is verified. With encrypt-then-MAC, the length is read
        /// in clear and the ciphertext is verified before bytes from offset 4 are decrypted.
        /// </summary>
        private bool StreamIn_DECRYPT_KexMac(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, out int iUsedSize)
        {
            iUsedSize = 0;
            if (m_iSize < 0)
            {
                if (!WaitForFirstBlock(m_ProtocolSettings.REMOTE.Cipher!.BlockSize, ARR_btBlob, ref iBlobOffset, ref iBlobSize, ref iUsedSize))
                {
                    return false;
                }
                if (!m_ProtocolSettings.REMOTE.MAC!.IsETM)
                {
                    // blocksize or init padding
                    m_ProtocolSettings.REMOTE.Cipher.Crypt(m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, 0, m_ProtocolSettings.REMOTE.Cipher.BlockSize);
                }
                if (!ReadPacketSize(m_ARR_btData, ref iUsedSize))
                {
                    return false;
                }
            }
            if (!WaitForMac(ARR_btBlob, iBlobOffset, iBlobSize, m_ProtocolSettings.REMOTE.MAC!.HashSize, ref iUsedSize))
            {
                return false;
            }
            if (m_ProtocolSettings.REMOTE.MAC.IsETM)
            {
                if (!m_ProtocolSettings.REMOTE.MAC.Verify(m_ARR_btData, m_iSize, m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, 0, m_iSize))
                {
                    iUsedSize = -1;
                    // mac failed, drain
                    return false;
                }
                m_ProtocolSettings.REMOTE.Cipher!.Crypt(m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, sizeof(int), m_iSize - sizeof(int));
            }
            else
            {
                // Skipped when the whole packet fits in the first block, which has already been
                // decrypted.
                if (m_iSize > m_ProtocolSettings.REMOTE.Cipher!.BlockSize)
                {
                    // first block decrypted already
                    m_ProtocolSettings.REMOTE.Cipher.Crypt(m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, m_ProtocolSettings.REMOTE.Cipher.BlockSize, m_iSize - m_ProtocolSettings.REMOTE.Cipher.BlockSize);
                }
                if (!m_ProtocolSettings.REMOTE.MAC.Verify(m_ARR_btData, m_iSize, m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, 0, m_iSize))
                {
                    iUsedSize = -1;
                    // mac failed, drain
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Buffers up to iWaitBlockSize bytes in total and moves iBlobOffset and iBlobSize past
        /// what it took. A chunk that exactly completes the block is buffered but still returns
        /// false, and the next call then returns true at once. Example: block 16, 10 bytes buffered
        /// and a 20-byte chunk means it takes 6 and leaves 14.
        /// </summary>
        private bool WaitForFirstBlock(int iWaitBlockSize, byte[] ARR_btBlob, ref int iBlobOffset, ref int iBlobSize, ref int iUsedSize)
        {
            iWaitBlockSize -= m_iWriteOffset;
            if (iWaitBlockSize <= 0)
            {
                return true;
            }
            if (iWaitBlockSize >= iBlobSize)
            {
                iUsedSize += iBlobSize;
                append_BLOB(ARR_btBlob, iBlobOffset, iBlobSize);
                return false;
            }
            iUsedSize += iWaitBlockSize;
            append_BLOB(ARR_btBlob, iBlobOffset, iWaitBlockSize);
            iBlobOffset += iWaitBlockSize;
            iBlobSize -= iWaitBlockSize;
            return true;
        }

        /// <summary>
        /// Needs m_iSize plus iMacSize bytes in total. Example: m_iSize 32, a 32-byte MAC and 16
        /// bytes buffered mean 48 more are needed. It never takes more than that, so the bytes that
        /// follow stay with the caller.
        /// </summary>
        private bool WaitForMac(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, int iMacSize, ref int iUsedSize)
        {
            int iExpectedSize = m_iSize + iMacSize - m_iWriteOffset;
            if (iExpectedSize > iBlobSize)
            {
                // Wait for more encrypted padded data or MAC
                append_BLOB(ARR_btBlob, iBlobOffset, iBlobSize);
                iUsedSize = iUsedSize + iBlobSize;
                return false;
            }
            append_BLOB(ARR_btBlob, iBlobOffset, iExpectedSize);
            iUsedSize = iUsedSize + iExpectedSize;

            return true;
        }

        /// <summary>
        /// Handles a cipher that authenticates with its own tag. CryptHeader decrypts the length in
        /// m_ARR_btCryptHeader, which leaves the buffered bytes unchanged for CryptWithMacTag; that
        /// call then processes the whole packet, with the tag placed after m_iSize.
        /// </summary>
        private bool StreamIn_DECRYPT_CipherMac(byte[] ARR_btBlob, int iBlobOffset, int iBlobSize, out int iUsedSize)
        {
            iUsedSize = 0;
            if (m_iSize < 0)
            {
                if (!WaitForFirstBlock(m_ProtocolSettings.REMOTE.Cipher!.BlockSize, ARR_btBlob, ref iBlobOffset, ref iBlobSize, ref iUsedSize))
                {
                    return false;
                }
                if (m_ARR_btCryptHeader == null)
                {
                    m_ARR_btCryptHeader = new byte[sizeof(int)];
                }
                Buffer.BlockCopy(m_ARR_btData, 0, m_ARR_btCryptHeader, 0, sizeof(int));
                // encryped length
                m_ProtocolSettings.REMOTE.Cipher.CryptHeader(m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btCryptHeader!, 0, sizeof(int));
                if (!ReadPacketSize(m_ARR_btCryptHeader!, ref iUsedSize))
                {
                    return false;
                }
            }

            if (!WaitForMac(ARR_btBlob, iBlobOffset, iBlobSize, m_ProtocolSettings.REMOTE.Cipher!.MacTagSize, ref iUsedSize))
            {
                return false;
            }
            m_ProtocolSettings.REMOTE.Cipher.CryptWithMacTag(m_ProtocolSettings.REMOTE.PacketSeqNum, m_ARR_btData, 0, sizeof(int), m_iSize);
            return true;
        }
    }
}
