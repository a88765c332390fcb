using System;
using System.IO;
using System.Threading.Tasks;
using ValvoVia.Sockets;

namespace ValvoVia.Terminal
{
    public class IChZModemCore : IChXZModemBase
    {
        public const string Name = "ZModem";

        protected const byte ZPAD = 42;	// Padding character begins frames		'*'
        protected const byte ZDLE = 24;	// CAN -- Zmodem escape - quote		ctrl-X
        protected const byte ZDLEE = (byte)(ZDLE ^ 64);	// Escaped ZDLE
        protected const byte ZBIN = 65;	// Binary frame indicator (CRC-16)	'A'
        protected const byte ZHEX = 66;	// HEX frame indicator				'B'
        protected const byte ZBIN32 = 67;	// Binary frame indicator (CRC-32)	'C'

        protected const int ZMAXHLEN = 16;	// Max header information length	NOT USED
        protected const int ZMAXSPLEN = 1024;// Max subpacket length			NOT USED
        protected const int ZKBYTE = 1024;	// Max subpacket length			NOT USED

        // "HEX" Header Types (Binary or non-Binary)
        protected const byte ZRQINIT = 0;	// Request receiver's capabilities				(Binary or non-Binary)
        protected const byte ZRINIT = 1;	// Receiver capabilities and packet size		(Binary or non-Binary)
        protected const byte ZSINIT = 2;	// Sender's capabilities and attention string	(Binary)
        protected const byte ZACK = 3;	// ACK to above									(Binary or non-Binary)
        protected const byte ZFILE = 4;	// File name from sender						(Binary)
        protected const byte ZSKIP = 5;	// To sender: skip this file					(Binary)
        protected const byte ZNAK = 6;	// Last packet was garbled						(Binary or non-Binary)
        protected const byte ZABORT = 7;	// Abort batch transfers						(Binary or non-Binary)
        protected const byte ZFIN = 8;	// Finish session								(Binary or non-Binary)
        protected const byte ZRPOS = 9;	// Resume transmission at this position			(Binary)
        protected const byte ZDATA = 10;	// Data packet(s) follow						(Binary)
        protected const byte ZEOF = 11;	// End of file									(Binary)
        protected const byte ZFERR = 12;	// Error in opening file						(Binary or non-Binary)
        protected const byte ZCRC = 13;	// Request for file CRC and response			(Binary)
        protected const byte ZCHALLENGE = 14;	// Response to receiver's challenge			(Binary)
        protected const byte ZCOMPL = 15;	// Request is complete							(Binary or non-Binary)
        protected const byte ZCAN = 16;	// Other end canned session with CAN*5			(Binary)
        protected const byte ZFREECNT = 17;	// Request for free bytes on filesystem			(Binary)
        protected const byte ZCOMMAND = 18;	// Command from sending program					(Binary)
        protected const byte ZSTDERR = 19;	// Output to standard error, data follows		(Binary)

        protected const byte ZCRCE = 104;  // CRC next, frame ends, header packet follows
        protected const byte ZCRCG = 105;  // CRC next, frame continues nonstop
        protected const byte ZCRCQ = 106;  // CRC next, frame continues, ZACK expected
        protected const byte ZCRCW = 107;  // CRC next, ZACK expected, end of frame

        // Deprecated
        protected const byte ZRUB0 = 108; // Translate to 0x7F
        protected const byte ZRUB1 = 109; // Translate to 0xFF

        // ZRINIT or ZSINIT ZF0 byte using bitmask
        protected const byte ZF0 = 3;
        protected const byte ZF1 = 2;
        protected const byte ZF2 = 1;
        protected const byte ZF3 = 0;

        protected const byte ZP0 = 0;
        protected const byte ZP1 = 1;
        protected const byte ZP2 = 2;
        protected const byte ZP3 = 3;

        protected const byte CANFDX = 0x01;	// 01 Rx can send and receive true FDX
        protected const byte CANOVIO = 0x02;	// 02 Rx can receive data during disk I/O
        protected const byte CANBRK = 0x04;	// 04 Rx can send a break signal
        protected const byte CANRLE = 0x08;	// 08 Receiver can decode RLE
        protected const byte CANLZW = 0x10;	// 10 Receiver can uncompress
        protected const byte CANFC32 = 0x20;	// 20 Receiver can use 32 bit Frame Check
        protected const byte ESCCTL = 0x40;	// 40 Transmitter expects ctl chars to be escaped
        protected const byte ESC8 = 0x80;	// 80 Transmitter expects 8th bit to be escaped

        protected const byte ZCBIN = 1;	// Binary transfer - inhibit conversion
        protected const byte ZCNL = 2;	// Convert NL to local end of line convention
        protected const byte ZCRESUM = 3;	// Resume interrupted file transfer

        protected byte? m_btRxFrameType;
        protected byte? m_btActiveHeader;

        protected bool m_bIsCrc32;
        protected bool m_bGotZDLE;
        private int m_iCountCAN;

        protected IChTransferStatus m_TransferStatus = new();
        protected byte[] m_ARR_btRxHeader = new byte[5];

        private IChBlob m_RxCrcPacket = new(256);

        private byte[] m_ARR_btHexDigits;

        protected bool m_bResumeFile = true;

        protected void ResetFileInfo()
        {
            TakeStatusSnapshot_CURRENT();

            m_TransferStatus.CURRENT.Reset();
            CloseCoreFile();
        }

        protected bool GetFilePosition(out uint uFilePos)
        {
            if (m_STREAM_CoreFile == null)
            {
                uFilePos = 0;
                return false;
            }
            else
            {
                uFilePos = uint.MaxValue;   // Not present ( > 4Gb)
                if (m_STREAM_CoreFile.Position <= uint.MaxValue) uFilePos = (uint)m_STREAM_CoreFile.Position;
                return true;
            }
        }

        protected bool CheckCrc16(ushort wCalcCrc, byte[] ARR_btCrcRcvd, int iCrcRcvdOffset)
            => (byte)(wCalcCrc >> 8) == ARR_btCrcRcvd[iCrcRcvdOffset] && (byte)wCalcCrc == ARR_btCrcRcvd[iCrcRcvdOffset + 1];

        protected bool CheckCrc32(uint uCalcCrc, byte[] ARR_btCrcRcvd, int iCrcRcvdOffset)
            => (byte)uCalcCrc == ARR_btCrcRcvd[iCrcRcvdOffset]
            && (byte)(uCalcCrc >> 8) == ARR_btCrcRcvd[iCrcRcvdOffset + 1]
            && (byte)(uCalcCrc >> 16) == ARR_btCrcRcvd[iCrcRcvdOffset + 2]
            && (byte)(uCalcCrc >> 24) == ARR_btCrcRcvd[iCrcRcvdOffset + 3];

        private bool CheckCrc(byte[] ARR_btSrc, int iSrcOffset, int iSrcLen, byte[] ARR_btCrc, int iCrcOffset, bool bIsCrc32)
        {
            if (ARR_btSrc != null && ARR_btCrc != null)
            {
                if (bIsCrc32)
                {
                    if (CheckCrc32(CalcCrc32(ARR_btSrc, iSrcOffset, iSrcLen), ARR_btCrc, iCrcOffset))
                        return true;
                }
                else
                {
                    if (CheckCrc16(CalcCrc16(ARR_btSrc, iSrcOffset, iSrcLen), ARR_btCrc, iCrcOffset))
                        return true;
                }
            }

            HandleCrcError();
            return false;
        }

        private bool CheckCrc_HEADER(IChBlob HeaderBlob, bool bIsCrc32)
        {
            var ARR_btHdr = HeaderBlob.GetBytes(out int iHdrLen);
            if (iHdrLen < (5 + (bIsCrc32 ? 4 : 2))) ARR_btHdr = null;
            return CheckCrc(ARR_btHdr, 0, 5, ARR_btHdr, 5, bIsCrc32);
        }

        private bool CheckCrc_DATA(IChBlob DataBlob, IChBlob CrcBlob)
        {
            var ARR_btData = DataBlob.GetBytes(out int iDataLen);
            if (CrcBlob.Length != 4 && CrcBlob.Length != 2) ARR_btData = null;
            return CheckCrc(ARR_btData, 0, iDataLen, CrcBlob.GetBytes(out int iCrcOffset), 0, CrcBlob.Length == 4);
        }

        protected void ProcessData_RESET()
        {
            RxPacket_RESET();
            m_btRxFrameType = null;
            m_FUNC_ProcessData = ProcessData_DetectHeader;
        }
        protected void RxPacket_RESET()
        {
            m_bGotZDLE = false;
            m_RxPacket.ResetLength();
            m_RxCrcPacket.ResetLength();
        }

        private int ProcessData_DetectHeader(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            byte btData;
            while (iOffset < iOffsetUpperBound)
            {
                btData = ARR_btData[iOffset++];

                if (m_bGotZDLE)
                {
                    switch (btData)
                    {
                        case ZDLE:  // CAN for receiving 
                            m_iCountCAN++;
                            if (m_iCountCAN >= 5)
                            {
                                Abort();
                                return iOffsetUpperBound;
                            }
                            continue;
                        case ZBIN:  // ZBIN Sub-Packet = Binary with header CRC-16
                        case ZBIN32:   // ZBIN32 Sub-Packet = Binary with header CRC-32
                            m_btRxFrameType = btData;
                            m_FUNC_ProcessData = ProcessData_GetHeader_BIN;
                            break;
                        case ZHEX:    // ZHEX Sub-Packet = Hexadecimal
                            m_btRxFrameType = btData;
                            m_FUNC_ProcessData = ProcessData_GetHeader_HEX;
                            break;
                        case ZCRCE:    // ZCRCE End of frame - Sub-packet contains CRC; header packet follows
                        case ZCRCG:    // ZCRCG Frame continues nonstop - NOT USED
                        case ZCRCQ:    // ZCRCQ Frame continues, ZACK expected - NOT USED
                        case ZCRCW:    // ZCRCW End of frame, ZACK expected - NOT USED
                        default:
                            break;
                    }

                    m_bGotZDLE = false;
                    if (m_btRxFrameType != null)
                        return m_FUNC_ProcessData(ARR_btData, iOffset, iOffsetUpperBound);
                    continue;
                }

                if (btData == ZDLE)
                {
                    m_bGotZDLE = true;
                    m_iCountCAN = 1;
                    continue;
                }
            }

            return iOffsetUpperBound;
        }

        private int ProcessData_GetHeader_HEX(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset >= iOffsetUpperBound)
                return iOffsetUpperBound;

            const int iReqUnescapedBytesForCrcHeader = 7 << 1;   // 7(CrcBytesIncl)*byte per hex char = 5Hdr+2Crc*byte per hex char
            if (!UnescapeZDLE(m_RxPacket, ARR_btData, ref iOffset, iOffsetUpperBound, iReqUnescapedBytesForCrcHeader, null))
                return iOffsetUpperBound;

            var ARR_btHdr = m_RxPacket.GetBytes(out _);
            int i = 0;
            for (int j = 0; j < iReqUnescapedBytesForCrcHeader; j += 2)
                ARR_btHdr[i++] = ByteUtil.HexToByte(ARR_btHdr[j], ARR_btHdr[j + 1]);
            m_RxPacket.SetLength(i);

            if (CheckCrc16(CalcCrc16(ARR_btHdr, 0, 5), ARR_btHdr, 5))
            {
                ProcessHeader();
                return iOffset;
            }

            HandleCrcError();
            return iOffsetUpperBound;
        }

        private int ProcessData_GetHeader_BIN(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset >= iOffsetUpperBound)
                return iOffsetUpperBound;

            const int iCrcBytesIncl = 2;
            const int iCrc32BytesIncl = 4;
            var iReqUnescapedBytesForCrcHeader = 5 + (m_btRxFrameType == ZBIN32 ? iCrc32BytesIncl : iCrcBytesIncl);
            if (UnescapeZDLE(m_RxPacket, ARR_btData, ref iOffset, iOffsetUpperBound, iReqUnescapedBytesForCrcHeader, null)
                && CheckCrc_HEADER(m_RxPacket, m_btRxFrameType == ZBIN32)
                && ProcessHeader())
            {
                RxPacket_RESET();
                m_FUNC_ProcessData = ProcessData_GetBinSubPacket_DATA;
                return m_FUNC_ProcessData(ARR_btData, iOffset, iOffsetUpperBound);
            }

            return iOffset;
        }

        private int ProcessData_GetBinSubPacket_DATA(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset < iOffsetUpperBound)
            {
                if (UnescapeZDLE(m_RxPacket, ARR_btData, ref iOffset, iOffsetUpperBound, -1, ProcessData_GetBinSubPacket_OnFrameEnd))
                    return m_FUNC_ProcessData(ARR_btData, iOffset, iOffsetUpperBound);
            }
            return iOffsetUpperBound;
        }

        private void ProcessData_GetBinSubPacket_OnFrameEnd(byte btFrameEnd)
        {
            m_RxPacket.Append(btFrameEnd);
            m_RxCrcPacket.ResetLength();

            m_FUNC_ProcessData = ProcessData_GetBinSubPacket_CRC;
        }

        private int ProcessData_GetBinSubPacket_CRC(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset >= iOffsetUpperBound || !UnescapeZDLE(m_RxCrcPacket, ARR_btData, ref iOffset, iOffsetUpperBound, m_btRxFrameType == ZBIN32 ? 4 : 2, null))
                return iOffsetUpperBound;

            if (!CheckCrc_DATA(m_RxPacket, m_RxCrcPacket))
                return iOffsetUpperBound;

            byte btFrameEnd = m_RxPacket.GetByteAt(m_RxPacket.Length - 1);
            m_RxPacket.SetLength(m_RxPacket.Length - 1);

            ProcessSubDataPacket(m_ARR_btRxHeader[0], m_RxPacket, btFrameEnd);

            return iOffset;
        }

        protected virtual bool ProcessHeader()
        {
            m_RxPacket.Process(ProcessHeader_SaveBytes);
            ProcessData_RESET();
            return false;
        }

        protected void ProcessHeader_SaveBytes(byte[] ARR_btHeader, int iOffset, int iSize)
        {
            Array.Copy(ARR_btHeader, 0, m_ARR_btRxHeader, 0, 5);
        }

        protected virtual void ProcessSubDataPacket(byte? btHeader, IChBlob SubBlob, byte btFrameEnd)
        {
            ProcessFrameEnd(btFrameEnd, false);
        }

        protected void ProcessFrameEnd(byte btFrameEnd, bool bIgnoreZACK)
        {
            switch (btFrameEnd)
            {
                case ZCRCG: // Frame may continue nonstop, Check CRC after each Data Frame
                    RxPacket_RESET();
                    m_FUNC_ProcessData = ProcessData_GetBinSubPacket_DATA;
                    break;
                case ZCRCQ: // ZCRCQ CRC next, frame continues, ZACK expected	- NOT USED
                    RxPacket_RESET();
                    m_FUNC_ProcessData = ProcessData_GetBinSubPacket_DATA;
                    if (!bIgnoreZACK)
                        SendHeader_ZACK();
                    break;
                case ZCRCW: // ZCRCW Reset and zack on the last Data Frame and do not Check CRC for subsequent Data Frames
                    ProcessData_RESET();
                    if (!bIgnoreZACK)
                        SendHeader_ZACK();
                    break;
                case ZCRCE: // Reset and not zack on the last Data Frame and do not Check CRC for subsequent Data Frames
                default:
                    ProcessData_RESET();
                    break;
            }
        }

        protected virtual void HandleCrcError()
        {
            SendHeader_ZNAK();
            ProcessData_RESET();
        }

        protected void EscapeZDLE(IChBlob SaveToBlob, byte btAdd)
        {
            switch (btAdd)
            {
                case 127:
                    {
                        SaveToBlob.Append(ZDLE);
                        btAdd = ZRUB0;
                        break;
                    }
                case 255:
                    {
                        SaveToBlob.Append(ZDLE);
                        btAdd = ZRUB1;
                        break;
                    }
                case 13:
                case 0x10:
                case 0x11:
                case 0x13:
                case ZDLE:
                case 0x8D:
                case 144:
                case 145:
                case 147:
                    {
                        SaveToBlob.Append(ZDLE);
                        btAdd ^= 0x40;
                        break;
                    }
                default:
                    {
                        if ((btAdd & 0x60) == 0)
                        {
                            SaveToBlob.Append(ZDLE);
                            btAdd ^= 0x40;
                        }
                        break;
                    }
            }
            SaveToBlob.Append(btAdd);
        }

        protected bool UnescapeZDLE(IChBlob SaveToBlob, byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound, int iReqBytes = -1, Action<byte> OnFrameEndFoundFunc = null)
        {
            while (iOffset < iOffsetUpperBound)
            {
                var btData = ARR_btData[iOffset++];

                if (m_bGotZDLE)
                {
                    byte? btToAppend = null;
                    switch (btData)
                    {
                        case ZDLE:  // CAN for receiving 
                            m_iCountCAN++;
                            if (m_iCountCAN >= 5)
                            {
                                Abort();
                                return false;
                            }
                            continue;
                        case ZRUB0:
                            btToAppend = 127;
                            break;
                        case ZRUB1:
                            btToAppend = 255;
                            break;
                        case ZDLEE:
                            btToAppend = ZDLE;
                            break;
                        case ZCRCE: // ZCRCE Return, Frame ends: CRC next, Header follows
                        case ZCRCG: // ZCRCG Return, Frame continues: CRC next, Data frames follow
                        case ZCRCQ: // ZCRCQ Return, Frame continues: CRC next, ZACK expected
                        case ZCRCW: // ZCRCW Return, Line clear: CRC next, ZACK expected
                            {
                                if (OnFrameEndFoundFunc != null)
                                {
                                    m_bGotZDLE = false;
                                    OnFrameEndFoundFunc(btData);
                                    return true;
                                }
                                break;
                            }
                        case 0x11:
                        case 0x13:
                        case 145:
                        case 147:
                            break;
                        default:
                            {
                                if ((btData & 0x60) == 0x40)
                                    btToAppend = (byte)(btData ^ 0x40);
                                break;
                            }
                    }

                    m_bGotZDLE = false;
                    if (btToAppend != null && SaveToBlob.Append(btToAppend.Value) == iReqBytes)
                        return true;
                    continue;
                }

                switch (btData)
                {
                    case 0x11:
                    case 0x13:
                    case 145:
                    case 147:   // Ignore XON/XOF
                        break;
                    case ZDLE:     // Wait for next byte
                        {
                            m_bGotZDLE = true;
                            m_iCountCAN = 1;
                            break;
                        }
                    default:
                        {
                            if ((btData & 0x60) != 0 && SaveToBlob.Append(btData) == iReqBytes)
                                return true;
                            break;
                        }
                }
            }

            return false;
        }

        protected void SendHeader_HEX(byte btType, uint uHdrData = 0)
        {
            lock (m_TxPacket)   // SendHeader_HEX() is always started from a milestone event - use non timeout locking
            {
                m_TxPacket.ResetLength();   // Frees last buffer if too large
                m_TxPacket.Append(ZPAD);
                m_TxPacket.Append(ZPAD);
                m_TxPacket.Append(ZDLE);
                m_TxPacket.Append(ZHEX);    // send ZHEX (ZBIN32_HEX)

                ushort wCrc = 0;
                wCrc = LookupCrc16(btType, wCrc);
                SendHeader_AppendByteAsHexChar(btType);

                for (int i = 0, iAddBits = 0; i < 4; i++, iAddBits += 8)
                {
                    byte btSend = (byte)(uHdrData >> iAddBits);
                    wCrc = LookupCrc16(btSend, wCrc);
                    SendHeader_AppendByteAsHexChar(btSend);
                }
                wCrc = LookupCrc16(0, wCrc);
                wCrc = LookupCrc16(0, wCrc);
                SendHeader_AppendByteAsHexChar((byte)(wCrc >> 8));
                SendHeader_AppendByteAsHexChar((byte)wCrc);

                m_TxPacket.Append(0x0D);    // Always send <0x0D><0x0A>
                m_TxPacket.Append(0x0A);
                if (btType != ZFIN && btType != ZACK)
                    m_TxPacket.Append(0x11); // Send <0x11> if other side needs flow control

                m_TxPacket.Process(SendData);
            }
        }

        protected uint GetAsHeaderData_ZF(byte btZF0 = 0, byte btZF1 = 0, byte btZF2 = 0, byte btZF3 = 0)
            => (uint)(btZF0 << 24 | btZF1 << 16 | btZF2 << 8 | btZF3);
        protected bool IsHeaderFlagSet(int iZFIdx, byte btFlag) => (m_ARR_btRxHeader[iZFIdx + 1] & btFlag) == btFlag;
        protected uint ReadHeaderData_ZP() => (uint)(m_ARR_btRxHeader[4] << 24 | m_ARR_btRxHeader[3] << 16 | m_ARR_btRxHeader[2] << 8 | m_ARR_btRxHeader[1]);

        private void SendHeader_AppendByteAsHexChar(byte btAppend)
        {
            // Two-digit Hex Byte data
            if (m_ARR_btHexDigits == null)
                m_ARR_btHexDigits = System.Text.Encoding.UTF8.GetBytes("0123456789abcdef");

            m_TxPacket.Append(m_ARR_btHexDigits[(btAppend >> 4) & 0x0F]);
            m_TxPacket.Append(m_ARR_btHexDigits[btAppend & 0x0F]);
        }

        protected void SendHeader_BIN32(byte btType, uint uHdrData = 0)
        {
            lock (m_TxPacket)   // SendHeader_BIN32() is always started from a milestone event - use non timeout locking
            {
                m_TxPacket.ResetLength();   // Frees last buffer if too large
                m_TxPacket.Append(ZPAD);
                m_TxPacket.Append(ZDLE);
                m_TxPacket.Append(ZBIN32);    // send ZBIN32 32BIT_BIN

                uint wCrc = uint.MaxValue;
                wCrc = LookupCrc32(btType, wCrc);
                EscapeZDLE(m_TxPacket, btType);

                for (int i = 0, iAddBits = 0; i < 4; i++, iAddBits += 8)
                {
                    byte btSend = (byte)(uHdrData >> iAddBits);
                    wCrc = LookupCrc32(btSend, wCrc);
                    EscapeZDLE(m_TxPacket, btSend);
                }

                AppendCrc32(m_TxPacket, wCrc);

                m_TxPacket.Process(SendData);
            }
        }
        private void AppendCrc32(IChBlob SaveToBlob, uint uCrc32)
        {
            uCrc32 = ~uCrc32;
            EscapeZDLE(SaveToBlob, (byte)uCrc32);
            EscapeZDLE(SaveToBlob, (byte)(uCrc32 >> 8));
            EscapeZDLE(SaveToBlob, (byte)(uCrc32 >> 16));
            EscapeZDLE(SaveToBlob, (byte)(uCrc32 >> 24));
        }

        protected void SendSubPacket_BIN32(byte[] ARR_btSend, int iOffset, int iSize, byte btFrameEnd)
        {
            lock (m_TxPacket)   // SendSubData_BIN32() is always started from a milestone event - use non timeout locking
            {
                SendSubPacket_BIN32(m_TxPacket, ARR_btSend, iOffset, iSize, btFrameEnd);
            }
        }

        protected void SendSubPacket_BIN32(IChBlob SaveToBlob, byte[] ARR_btSend, int iOffset, int iSize, byte btFrameEnd)
        {
            SaveToBlob.ResetLength();   // Frees last buffer if too large

            byte btSend;
            uint wCrc = uint.MaxValue;
            iSize += iOffset;
            while (iOffset < iSize)
            {
                btSend = ARR_btSend[iOffset++];
                wCrc = LookupCrc32(btSend, wCrc);
                EscapeZDLE(SaveToBlob, btSend);
            }

            wCrc = LookupCrc32(btFrameEnd, wCrc);
            SaveToBlob.Append(ZDLE);    // Send ZDLE and the frame end after each Data packet
            SaveToBlob.Append(btFrameEnd);
            AppendCrc32(SaveToBlob, wCrc);

            SaveToBlob.Process(SendData);
        }

        protected void SendHeader_ZACK()
        {
            if (GetFilePosition(out uint uFilePos)) SendHeader_HEX(ZACK, uFilePos);
        }
        protected void SendHeader_ZNAK()
        {
            SendHeader_HEX(ZNAK);
        }

        protected override async Task SendCancelAsync()
        {
            // Cancel Session
            byte[] ARR_btSend = [ZDLE, ZDLE, ZDLE, ZDLE, ZDLE, ZDLE, ZDLE, ZDLE, ZDLE, ZDLE,
                                 0x08, 0x08, 0x08, 0x08, 0x08, 0x08, 0x08, 0x08, 0x08, 0x08];
            m_FUNC_ProcessData = ProcessData_IGNORE;
            SendData(ARR_btSend, 0, ARR_btSend.Length);

            await Task.Delay(300);

            ARR_btSend[0] = 0x03;
            ARR_btSend[1] = 0x0d;
            SendData(ARR_btSend, 0, 2);
        }

        protected override bool TakeStatusSnapshot_CURRENT(IChTransferStatus SaveToTransferStatus)
        {
            SaveToTransferStatus.CURRENT.Name = m_TransferStatus.CURRENT.Name;
            SaveToTransferStatus.CURRENT.Size = m_TransferStatus.CURRENT.Size;
            SaveToTransferStatus.CURRENT.TransferredBytes = (ulong)(m_STREAM_CoreFile?.Position ?? 0);
            return true;
        }

        public override void TakeStatusSnapshot(IChXZModemBase.IChTransferStatus TransferStatus)
        {
            lock (m_AccessLock)
            {
                base.TakeStatusSnapshot(TransferStatus);
                m_TransferStatus.TOTAL.CopyTo(TransferStatus.TOTAL);
            }
        }
    }
}
