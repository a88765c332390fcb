/*
 * Sends one local file to the remote peer with the XMODEM protocol. Create asks the user for a
 * file and returns null if none is picked; Init opens it for reading, chooses the starting
 * error-check mode and installs ProcessData_REPLY as the handler for incoming bytes. Start sends
 * the first block, and after that each reply byte drives SendData_PACKET, which keeps the built
 * block in m_TxPacket so a resend reuses it. At end of file the stream is closed and EOT is sent,
 * and the null stream then puts the reply handler into its EOT branch.
 */
using System.IO;
using ValvoVia.Sockets;

using Microsoft.Win32;

namespace ValvoVia.Terminal
{
    public class IChXModemUpload : IChXModemCore
    {
        public override string StatusTitle => "xmodem upload";

        public static IChXZModemBase? Create(bool bTry1KFirst = true)
        {
            var strAbsFilePath = PickLocalFile();
            if (strAbsFilePath == null) return null;

            var xmodem = new IChXModemUpload();
            xmodem.Init(strAbsFilePath, bTry1KFirst);

            return xmodem;
        }

        static private string? PickLocalFile()
        {
            return SharedUtil.PickAnySingleLocalFile("XModem Upload");
        }

        public override void Start()
        {
            base.Start();

            NotifyNewFileInfo();

            //send _BOF_ once
            SendData_PACKET(false);
        }

        void Init(string strAbsFilePath, bool bTry1KFirst = true)
        {
            // 1K blocks with CRC are tried first when asked; NAKs on the first block can later
            // step the mode down.
            ErrorCheckMode = bTry1KFirst ? EnumErrorCheckMode.CRC16_1K : EnumErrorCheckMode.CRC16;
            m_iTryModeCount = 0;

            m_lLastReadPosition = 0;

            SetFilePath(strAbsFilePath);

            m_STREAM_CoreFile = new FileStream(strAbsFilePath, FileMode.Open, FileAccess.Read);

            m_FUNC_ProcessData = ProcessData_REPLY;
        }

        /// <summary>
        /// Counts NAKs for the first block in the current mode; reset to 0 at each mode step.
        /// </summary>
        private int m_iTryModeCount;
        /// <summary>
        /// File offset of the block being sent; it stays 0 until the first block is acknowledged,
        /// which is what limits mode fallback to the first block.
        /// </summary>
        private long m_lLastReadPosition;

        /// <summary>
        /// Handles the reply byte at iOffset and returns the offset of the next byte to read.
        /// </summary>
        int ProcessData_REPLY(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // A null stream means the last block was acknowledged and EOT already sent.
            if (m_STREAM_CoreFile == null)
            {
                //resend EOT if the remote peer NAKs it
                if (ARR_btData[iOffset] == _CONST_btNAK)
                {
                    SendReply_EOT();
                    return iOffset + 1;
                }

                Done();

                //eat _ACK_ if exist
                if (ARR_btData[iOffset] == _CONST_btACK)
                    iOffset++;

                return iOffset;
            }

            // Bytes matching no case are skipped one at a time by the final return.
            switch (ARR_btData[iOffset])
            {
                case _CONST_btACK:
                    SendData_PACKET(true);
                    break;

                // The cached block is discarded so it is rebuilt in the current mode before
                // sending.
                case _CONST_btUseCRC16:
                    m_TxPacket.ResetLength();
                    SendData_PACKET(false);
                    break;

                case _CONST_btNAK:
                    // Example: starting in CRC16_1K, the third NAK switches to CRC16 and three
                    // more switch to Checksum; after that, or once past the first block, NAKs only
                    // resend.
                    if ((m_lLastReadPosition == 0) && (ErrorCheckMode != EnumErrorCheckMode.Checksum))
                    {
                        if (++m_iTryModeCount >= 3)
                        {
                            //clear buffered prematch checksum packet
                            // re-gen packet using the next fallback mode
                            m_iTryModeCount = 0;
                            m_TxPacket.ResetLength();
                            switch (ErrorCheckMode)
                            {
                                case EnumErrorCheckMode.CRC16_1K:
                                    ErrorCheckMode = EnumErrorCheckMode.CRC16;
                                    break;

                                default:
                                    ErrorCheckMode = EnumErrorCheckMode.Checksum;
                                    break;
                            }
                        }
                    }

                    SendData_PACKET(false);
                    break;

                case _CONST_btCAN:
                    // iOffset is passed by ref, so the offset returned is wherever the call leaves
                    // it rather than iOffset + 1; fewer than two CAN bytes do not abort.
                    if (CountSameBytes(ARR_btData, ref iOffset, iOffsetUpperBound, _CONST_btCAN) >= 2)
                    {
                        Abort(null);
                        return iOffset;
                    }
                    return iOffset;
            }

            return iOffset + 1;
        }

        /// <summary>
        /// True advances to the next block after an ACK; false resends the cached block, or builds
        /// it if the cache is empty.
        /// </summary>
        void SendData_PACKET(bool bNext)
        {
            var iDataSize = ErrorCheckMode == EnumErrorCheckMode.CRC16_1K ? _CONST_iDataSize_CRC16_1K : _CONST_iDataSize_CHECKSUM;

            //Sending
            if (m_STREAM_CoreFile == null)
            {
                Done();
                return;
            }

            if (bNext)
            {
                // Example with a data size of 128 and a 300-byte file: blocks at 0, 128 and 256
                // are sent; the ACK at 256 gives 384, not below 300, so EOT follows.
                if (m_lLastReadPosition + iDataSize < m_STREAM_CoreFile.Length)
                {
                    // The sequence is a byte, so it wraps from 255 to 0.
                    ++m_btPacketSeq;
                    m_lLastReadPosition += iDataSize;
                }
                else
                {
                    // Taken before closing so the size override can still read the stream length.
                    TakeStatusSnapshot_CURRENT();

                    CloseCoreFile();

                    //CloseCore because only 1 file, don't wait for NAK from remote peer
                    //if detect NAK of EOT, remote is resend CRC
                    SendReply_EOT();
                    return;
                }

                m_TxPacket.ResetLength();
            }

            // A non-empty cached block is resent unchanged, with its original mode and data.
            if (m_TxPacket.Length <= 0)
            {
                var ARR_btPacket = m_TxPacket.SetLength(3 + iDataSize);
                ARR_btPacket[0] = ErrorCheckMode == EnumErrorCheckMode.CRC16_1K ? _CONST_btSTX : _CONST_btSOH;
                ARR_btPacket[1] = m_btPacketSeq;
                // The one's complement of the sequence, e.g. sequence 1 gives 0xFE.
                ARR_btPacket[2] = (byte)(m_btPacketSeq ^ 0xFF);

                m_STREAM_CoreFile.Position = m_lLastReadPosition;
                var iRealRead = m_STREAM_CoreFile.Read(ARR_btPacket, 3, iDataSize);
                // A short final read is filled with the padding byte up to the full data size.
                if (iRealRead < iDataSize)
                {
                    ByteUtil.MemSet(ARR_btPacket, 3 + iRealRead, iDataSize - iRealRead, _CONST_btPADDING);
                }

                switch (ErrorCheckMode)
                {
                    case EnumErrorCheckMode.CRC16:
                    case EnumErrorCheckMode.CRC16_1K:
                        {
                            ushort wCal = 0;
                            for (int i = 0; i < iDataSize; i++)
                            {
                                wCal = LookupCrc16(ARR_btPacket[3 + i], wCal);
                            }
                            // Two zero bytes are fed through after the data, then the high and low
                            // bytes of the result are appended in that order.
                            wCal = LookupCrc16(0x00, wCal);
                            wCal = LookupCrc16(0x00, wCal);

                            m_TxPacket.Append((byte)(wCal >> 8));
                            m_TxPacket.Append((byte)wCal);
                        }

                        break;

                    default:
                        {
                            byte btCal = 0;
                            for (int i = 0; i < iDataSize; i++)
                            {
                                // The sum wraps in a byte, e.g. 0x80 + 0x90 leaves 0x10.
                                btCal += ARR_btPacket[3 + i];
                            }

                            m_TxPacket.Append(btCal);
                        }

                        break;
                }
            }

            //paced rd/write here
            m_TxPacket.Process(SendData);
        }

        protected override bool TakeStatusSnapshot_CURRENT(IChXZModemBase.IChTransferStatus SaveToTransferStatus)
        {
            base.TakeStatusSnapshot_CURRENT(SaveToTransferStatus);

            // Null once the stream has been closed.
            SaveToTransferStatus.CURRENT.Size = (ulong?)m_STREAM_CoreFile?.Length;

            return true;
        }
    }
}
