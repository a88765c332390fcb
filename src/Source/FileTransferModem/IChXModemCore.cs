/*
 * Holds the XModem pieces shared by the transfer classes: protocol control bytes, packet sizes for
 * the three error-check modes, one-byte replies, a double-CAN cancel and a counter for runs of a
 * repeated byte. Replies are built in m_TxPacket and passed to SendData. CountSameBytes keeps a
 * partial run in m_RxPacket so the run can span several receive calls. Assigning a new
 * ErrorCheckMode refreshes the TransferMode label and notifies file-info listeners.
 */
using System.Threading.Tasks;

using ValvoVia.Sockets;

namespace ValvoVia.Terminal
{
    public class IChXModemCore : IChXZModemBase
    {
        public const string Name = "XModem 1K/CRC/CHECKSUM";

        /// <summary>
        /// XModem receivers send 'C' in place of NAK to ask the sender for CRC-16 packets.
        /// </summary>
        protected const byte _CONST_btUseCRC16 = (byte)'C';
        protected const byte _CONST_btSOH = 1;
        protected const byte _CONST_btSTX = 2;
        protected const byte _CONST_btEOT = 4;
        protected const byte _CONST_btACK = 6;
        protected const byte _CONST_btNAK = 21;
        protected const byte _CONST_btCAN = 24;
        protected const byte _CONST_btPADDING = 26;

        protected const int _CONST_iDataSize_CHECKSUM = 128;
        /// <summary>
        /// Packet sizes count the two sequence bytes, the data and the check bytes, but not the
        /// leading SOH or STX, which header detection consumes: 2+128+1 = 131, 2+128+2 = 132 and
        /// 2+1024+2 = 1028.
        /// </summary>
        protected const int _CONST_iPacketSize_CHECKSUM = 2 + _CONST_iDataSize_CHECKSUM + 1;

        protected const int _CONST_iDataSize_CRC16 = 128;
        protected const int _CONST_iPacketSize_CRC16 = 2 + _CONST_iDataSize_CRC16 + 2;

        protected const int _CONST_iDataSize_CRC16_1K = 1024;
        protected const int _CONST_iPacketSize_CRC16_1K = 2 + _CONST_iDataSize_CRC16_1K + 2;

        protected enum EnumErrorCheckMode
        {
            Unknown,
            Checksum,
            CRC16,
            CRC16_1K
        }

        /// <summary>
        /// Null and Unknown are separate states, and both give an empty TransferMode label.
        /// </summary>
        private EnumErrorCheckMode? m_enErrorCheckMode;
        protected EnumErrorCheckMode? ErrorCheckMode
        {
            get => m_enErrorCheckMode;
            set
            {
                if (m_enErrorCheckMode != value)
                {
                    m_enErrorCheckMode = value;
                    UpdateTransferMode();
                }
            }
        }

        /// <summary>
        /// Expected sequence number of the next packet; it starts at 1 and, being a byte, wraps
        /// from 255 to 0.
        /// </summary>
        protected byte m_btPacketSeq = 1;

        protected void SendByte(byte btSend)
        {
            var ARR_btData = m_TxPacket.SetLength(1);
            ARR_btData[0] = btSend;
            m_TxPacket.Process(SendData);
        }
        protected void SendReply_ACK()
        {
            SendByte(_CONST_btACK);
        }
        protected void SendReply_NAK()
        {
            SendByte(_CONST_btNAK);
        }
        protected void SendReply_UseCRC16()
        {
            SendByte(_CONST_btUseCRC16);
        }
        protected void SendReply_EOT()
        {
            SendByte(_CONST_btEOT);
        }

        protected override Task SendCancelAsync()
        {
            byte[] ARR_btCmd = { _CONST_btCAN, _CONST_btCAN };
            SendData(ARR_btCmd, 0, ARR_btCmd.Length);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Counts a run of btLookFor that may be split across calls. Bytes already held in
        /// m_RxPacket are counted first; any different byte there clears the buffer and restarts
        /// the count at zero. Matching bytes at the front of the new data are then consumed by
        /// advancing iOffset and are kept in m_RxPacket. Example: one CAN stored from the last call
        /// plus a chunk starting with CAN gives 2.
        /// </summary>
        protected int CountSameBytes(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound, byte btLookFor)
        {
            var iCount = 0;

            for (int i = 0; i < m_RxPacket.Length; i++)
            {
                if (m_RxPacket.IsByteAt(i, btLookFor)) ++iCount;
                else
                {
                    iCount = 0;
                    m_RxPacket.ResetLength();
                    break;
                }
            }

            while (iOffset < iOffsetUpperBound && ARR_btData[iOffset] == btLookFor)
            {
                ++iCount;
                ++iOffset;
                m_RxPacket.Append(btLookFor);
            }

            return iCount;
        }

        private void UpdateTransferMode()
        {
            string strMode = string.Empty;

            switch (m_enErrorCheckMode)
            {
                case EnumErrorCheckMode.Checksum:
                    strMode = "CHECKSUM";
                    break;

                case EnumErrorCheckMode.CRC16:
                    strMode = "CRC";
                    break;

                case EnumErrorCheckMode.CRC16_1K:
                    strMode = "1K-CRC";
                    break;
            }

            TransferMode = strMode;
            NotifyNewFileInfo();
        }

        protected override bool TakeStatusSnapshot_CURRENT(IChXZModemBase.IChTransferStatus SaveToTransferStatus)
        {
            SaveToTransferStatus.CURRENT.Name = LocalFileName;
            // XModem sends no total size, so only the bytes written so far are reported, taken
            // from the file position, or 0 when there is no file stream.
            SaveToTransferStatus.CURRENT.Size = null;
            SaveToTransferStatus.CURRENT.TransferredBytes = (ulong?)m_STREAM_CoreFile?.Position ?? 0;

            return true;
        }
    }
}
