/*
 * Receives a file over XModem and writes it to a path the user picks. Create shows a save dialog,
 * and Init truncates the file and points the m_FUNC_ProcessData delegate at header detection.
 * Start asks for CRC mode with 'C' and starts the timeout checker. Each start byte switches the
 * delegate to a collector that gathers one packet in m_RxPacket, checks its sequence and its
 * checksum or CRC, writes the data, ACKs and switches back to header detection.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Win32;

using ValvoVia.Sockets;

namespace ValvoVia.Terminal
{
    public class IChXModemDownload : IChXModemCore
    {
        public override string StatusTitle => "xmodem download";

        public static IChXZModemBase? Create()
        {
            var strAbsSaveToFilePath = CreateSaveToFile();
            if (strAbsSaveToFilePath == null) return null;

            var xmodem = new IChXModemDownload();
            xmodem.Init(strAbsSaveToFilePath);

            return xmodem;
        }

        static private string? CreateSaveToFile()
        {
            var d = new SaveFileDialog()
            {
                Title = "XModem Download",
                Filter = "All types (*.*)|*.*",
                OverwritePrompt = true,
                DefaultDirectory = SharedUtil.GetDefaultDownloadsPath(),
                FileName = $"New-{DateTime.Now.ToString(@"yyyyMMdd-HHmmss")}{@".bin"}"
            };

            var ret = d.ShowDialog();
            if (ret.GetValueOrDefault() && d.FileNames.Length != 0)
            {
                return d.FileName;
            }

            return null;
        }

        public override void Start()
        {
            base.Start();

            NotifyNewFileInfo();

            SendReply_UseCRC16();
            TimeoutChecker_START();
        }

        void Init(string strAbsSaveToFilePath)
        {
            // Null means neither a header nor a timeout has happened yet, and OnTimeout relies on
            // this to choose between repeating 'C' and falling back to checksum.
            ErrorCheckMode = null;

            SetFilePath(strAbsSaveToFilePath);

            //Create file for overwriting
            m_STREAM_CoreFile = new FileStream(strAbsSaveToFilePath, FileMode.Create, FileAccess.Write);

            m_FUNC_ProcessData = ProcessData_DetectHeader;
        }

        /// <summary>
        /// Either hands off to a packet collector or handles EOT and CAN. The return value is the
        /// offset up to which the chunk counts as consumed, so an unrecognized first byte drops the
        /// rest of the chunk.
        /// </summary>
        int ProcessData_DetectHeader(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            //At least 1 byte, but buff full mean not enough to recognize protocol type
            //So need to check for next data to complete header

            switch (ARR_btData[iOffset])
            {
                case _CONST_btSOH:
                    {
                        if (ErrorCheckMode == EnumErrorCheckMode.Checksum)
                        {
                            m_FUNC_ProcessData = ProcessData_CHECKSUM;
                        }
                        else if (ErrorCheckMode == null || (ErrorCheckMode == EnumErrorCheckMode.Unknown))
                        {
                            // SOH before any mode is set means the sender answered the 'C', so
                            // 128-byte CRC-16 packets are assumed.
                            ErrorCheckMode = EnumErrorCheckMode.CRC16;
                            m_FUNC_ProcessData = ProcessData_CRC16;
                        }
                        else
                        {
                            m_FUNC_ProcessData = ProcessData_CRC16;
                        }
                    }
                    break;

                case _CONST_btSTX:
                    ErrorCheckMode = EnumErrorCheckMode.CRC16_1K;

                    m_FUNC_ProcessData = ProcessData_CRC16_1K;
                    break;

                case _CONST_btEOT:
                    iOffset++;

                    // EOT is accepted only when it comes twice. The first EOT, as the last byte of
                    // a chunk, is stored and NAKed. The repeated EOT then finds it in m_RxPacket,
                    // is ACKed and ends the transfer.
                    if (m_RxPacket.Length > 0)
                    {
                        if (m_RxPacket.IsByteAt(0, _CONST_btEOT))
                        {
                            TakeStatusSnapshot_CURRENT();
                            SendReply_ACK();
                            Done();
                            return iOffset;
                        }
                        else
                        {
                            m_RxPacket.ResetLength();
                        }
                    }
                    else if (iOffset == iOffsetUpperBound)
                    {
                        //Detect EOT without organizer, save
                        m_RxPacket.Append(_CONST_btEOT);
                        SendReply_NAK();            //retry
                    }

                    return iOffsetUpperBound;

                case _CONST_btCAN:
                    // Two or more CANs in a row, counted across chunks, abort the transfer. A
                    // single CAN stays in m_RxPacket until the next chunk arrives.
                    if (CountSameBytes(ARR_btData, ref iOffset, iOffsetUpperBound, _CONST_btCAN) >= 2)
                    {
                        Abort(null);
                        return iOffset;
                    }

                    return iOffsetUpperBound;

                default:
                    return iOffsetUpperBound;
            }

            // Clearing the buffer drops any stored EOT or CAN. The start byte is then skipped, and
            // the rest of the chunk goes to the chosen collector in the same call.
            m_RxPacket.ResetLength();
            return m_FUNC_ProcessData(ARR_btData, ++iOffset, iOffsetUpperBound);
        }

        protected override void OnTimeout()
        {
            // Timeouts step through the modes. Null becomes Unknown and 'C' is sent again. Unknown
            // becomes Checksum and a NAK is sent, which asks the sender for checksum packets.
            // Later timeouts NAK to request a resend.
            if (ErrorCheckMode == null)
            {
                ErrorCheckMode = EnumErrorCheckMode.Unknown;
                SendReply_UseCRC16();
            }
            else if (ErrorCheckMode == EnumErrorCheckMode.Unknown)
            {
                ErrorCheckMode = EnumErrorCheckMode.Checksum;
                SendReply_NAK();
            }
            else
            {
                SendReply_NAK();
            }
        }

        /// <summary>
        /// Gathers iPacketSize bytes across chunks. Too few bytes are just appended. Otherwise a
        /// buffered packet is topped up with only the missing bytes and checked from the buffer, or
        /// a packet that arrived whole is checked in place. Example: in checksum mode, with 100
        /// bytes buffered and 50 arriving, 31 are appended to reach 131.
        /// </summary>
        void DoProcessData(byte[] ARR_btData, int iOffset, int iSize, int iPacketSize, Action<byte[], int, int> SaveDataFunc)
        {
            if (m_RxPacket.Length + iSize < iPacketSize)
            {
                m_RxPacket.Append(ARR_btData, iOffset, iSize);
                return;
            }

            if (m_RxPacket.Length > 0)
            {
                iSize = Math.Min(iSize, iPacketSize - m_RxPacket.Length);
                m_RxPacket.Append(ARR_btData, iOffset, iSize);

                ARR_btData = m_RxPacket.GetBytes(out iSize)!;
                iOffset = 0;
            }
            else
            {
                iSize = iPacketSize;
            }

            // The reset happens before saving, so the next chunk starts at header detection even
            // when the check fails and only a NAK is sent.
            m_RxPacket.ResetLength();
            m_FUNC_ProcessData = ProcessData_DetectHeader;
            SaveDataFunc(ARR_btData, iOffset, iSize);
        }

        bool CheckPacketSeq(byte[] ARR_btData, int iOffset)
        {
            // The second byte must be the bitwise complement of the sequence number, for example 3
            // and 0xFC, or the packet is NAKed.
            if (ARR_btData[iOffset + 1] != (byte)(ARR_btData[iOffset] ^ 0xFF))
            {
                SendReply_NAK();
                return false;
            }

            if (ARR_btData[iOffset] != m_btPacketSeq)
            {
                // A repeat of the previous packet, as when the sender missed an ACK, is ACKed
                // again without being written. The byte cast keeps this check working after the
                // expected number wraps to 0, since 0 minus 1 becomes 255.
                if (ARR_btData[iOffset] == (byte)(m_btPacketSeq - 1)) SendReply_ACK();
                else Abort(@"Out of order packet sequence.");
                return false;
            }

            return true;
        }

        void WriteToFile(byte[] ARR_btData, int iOffset, int iSize)
        {
            // Without an open stream, the packet is neither written nor ACKed.
            if (m_STREAM_CoreFile == null) return;

            m_STREAM_CoreFile.Write(ARR_btData, iOffset, iSize);

            ++m_btPacketSeq;
            m_FUNC_ProcessData = ProcessData_DetectHeader;
            SendReply_ACK();
        }

        int ProcessData_CHECKSUM(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            DoProcessData(ARR_btData, iOffset, iOffsetUpperBound - iOffset, _CONST_iPacketSize_CHECKSUM, SaveData_CHECKSUM);
            return iOffsetUpperBound;
        }

        void SaveData_CHECKSUM(byte[] ARR_btData, int iOffset, int iSize)
        {
            //XModem Data Packet: SOH + (2 Octets(Sequence # & 255 - Sequence #)) + 128 DataBytes + CHECKSUM
            //XModem-1K Data Packet: STX + (2 Octets(Sequence # & 255 - Sequence #)) + 1024 DataBytes + CHECKSUM/CRC16

            if (!CheckPacketSeq(ARR_btData, iOffset)) return;

            byte btChecksum = 0;
            // Skipping the two sequence bytes, and removing them and the trailing checksum from
            // iSize, leaves 131 - 3 = 128 data bytes.
            iOffset += 2;
            iSize -= 3;

            for (int i = 0; i < iSize; i++)
            {
                // Byte addition wraps, so the checksum is the sum of the data modulo 256.
                btChecksum += ARR_btData[iOffset + i];
            }

            if (ARR_btData[iOffset + iSize] != btChecksum)
            {
                SendReply_NAK();
                return;
            }

            // Data is written as received, including any padding the sender put in the last
            // packet.
            WriteToFile(ARR_btData, iOffset, iSize);
        }

        int ProcessData_CRC16(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            DoProcessData(ARR_btData, iOffset, iOffsetUpperBound - iOffset, _CONST_iPacketSize_CRC16, SaveData_CRC16);
            return iOffsetUpperBound;
        }

        int ProcessData_CRC16_1K(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            DoProcessData(ARR_btData, iOffset, iOffsetUpperBound - iOffset, _CONST_iPacketSize_CRC16_1K, SaveData_CRC16);
            return iOffsetUpperBound;
        }

        void SaveData_CRC16(byte[] ARR_btData, int iOffset, int iSize)
        {
            if (!CheckPacketSeq(ARR_btData, iOffset)) return;

            //XModem Data Packet: SOH + (2 Octets(Sequence # & 255 - Sequence #)) + 128 DataBytes + CHECKSUM
            //XModem-1K Data Packet: STX + (2 Octets(Sequence # & 255 - Sequence #)) + 1024 DataBytes + CHECKSUM/CRC16

            iOffset += 2;
            // Removing the sequence pair and the two CRC bytes leaves 128 or 1024 data bytes,
            // depending on which collector called.
            iSize -= 4;

            var wCalcCRC = CalcCrc16(ARR_btData, iOffset, iSize);

            // The received CRC is compared high byte first, then low byte.
            if (ARR_btData[iOffset + iSize] != (byte)(wCalcCRC >> 8) || ARR_btData[iOffset + iSize + 1] != (byte)wCalcCRC)
            {
                SendReply_NAK();
                return;
            }

            WriteToFile(ARR_btData, iOffset, iSize);
        }

        protected override async Task SendCancelAsync()
        {
            await base.SendCancelAsync();

            //Hercules doesn't support CAN CAN very well
            //  sometimes response NAK after 2nd CAN 
            //  and disconnect if send EOT
            //  so delay and then close
            await Task.Delay(300);
        }
    }
}
