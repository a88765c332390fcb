using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoVia.Terminal
{
    public class IChZModemUpload : IChZModemCore
    {
        private readonly List<string> m_LIST_UploadFiles = [];
        private IChBlob m_TxZDATA = new(256);
        private byte[] m_btTxZDATA = new byte[ZMAXSPLEN];  // ZMODEM spec. max block length is 1024.
        private bool m_bCANFDX = true;

        private bool m_bZDATA_ContinueSubPacketsLoop = true;
        /// <summary>
        /// Set means no send loop is running; the initial true state reflects that. Null after
        /// DoDispose.
        /// </summary>
        private ManualResetEventSlim? m_EVENT_ZDATA_SubPacketsLoopDone = new(initialState: true);

        /// <summary>
        /// Used to abort when a ZRPOS keeps asking for the same offset.
        /// </summary>
        private ulong m_ulZRPOS_LastOffset;
        private int m_iZRPOS_RepeatCount;
        private byte m_btZDATA_LastFrameEnd;


        public override string StatusTitle => "zmodem upload";

        public static IChXZModemBase Create(bool bResumeFile = true, string[]? ARR_strUploadItemPaths = null)
        {
            if (ARR_strUploadItemPaths == null || ARR_strUploadItemPaths.Length == 0)
            {
                ARR_strUploadItemPaths = PickLocalFiles();
                if (ARR_strUploadItemPaths == null || ARR_strUploadItemPaths.Length == 0)
                    return null;
            }

            IChZModemUpload R = new()
            {
                LocalFolderPath = SharedUtil.RemoveLastPathItem(ARR_strUploadItemPaths[0])
            };
            R.Init(ARR_strUploadItemPaths, bResumeFile);
            return R;
        }


        private static string[]? PickLocalFiles()
        {
            return SharedUtil.PickAnyLocalFiles("ZModem Upload", true);
        }


        private void Init(string[] ARR_strAbsFilePaths, bool bResumeFile)
        {
            m_bResumeFile = bResumeFile;
            m_btActiveHeader = null;

            m_LIST_UploadFiles.Clear();
            m_LIST_UploadFiles.AddRange(ARR_strAbsFilePaths);

            m_TransferStatus.Reset();
            m_TransferStatus.TOTAL.Count = m_LIST_UploadFiles.Count;
            // Stays 0 if any file cannot be measured, since the catch below skips the sum.
            m_TransferStatus.TOTAL.Size = 0;

            try
            {
                FileInfo oFileInfo;
                ulong ulTotalBytes = 0;
                foreach (string strAbsFilePath in m_LIST_UploadFiles)
                {
                    oFileInfo = new(strAbsFilePath);
                    ulTotalBytes += (ulong)oFileInfo.Length;
                }
                m_TransferStatus.TOTAL.Size = ulTotalBytes;
            }
            catch { }

            ProcessData_RESET();
        }


        /// <inheritdoc/>
        public override void Start()
        {
            base.Start();

            SendHeader_ZRQINIT();
            TimeoutChecker_START();
        }


        #region Data Receiving and Sending Logic

        protected override bool ProcessHeader()
        {
            // Stops and waits for the sub-packet loop before a reply is handled, so the loop is
            // not sending while a new header goes out. This blocks until the loop signals.
            ZDATA_EndSendDataLoop();
            m_RxPacket.Process(ProcessHeader_SaveBytes);

            switch (m_ARR_btRxHeader[0])
            {
            case ZRINIT:
                m_bCANFDX = IsHeaderFlagSet(ZF0, CANFDX);  // Set CANFDX flag.
                // A ZRINIT after our ZEOF means the current file is done, so it is dropped and the
                // next one is offered. Otherwise the same first file is offered again.
                SendHeader_ZFILE(m_btActiveHeader == ZEOF);
                break;
            case ZACK:
                if (m_btActiveHeader == ZDATA)
                    SendHeader_ZDATA(ReadHeaderData_ZP(), (m_btZDATA_LastFrameEnd == ZCRCW));
                break;
            case ZRPOS:
                SendHeader_ZDATA(ReadHeaderData_ZP());
                break;
            case ZNAK:
                OnTimeout();
                break;
            case ZFIN:
                lock (m_TxPacket)
                {
                    m_TxPacket.ResetLength();
                    m_TxPacket.Append((byte)0x4F);    // "O"
                    m_TxPacket.Append((byte)0x4F);    // "O"
                    m_TxPacket.Process(SendData);
                }

                Done();
                return false;
            }

            ProcessData_RESET();
            return false;
        }


        protected override void OnTimeout()
        {
            // While the loop is sending, a timeout causes no retry.
            if (ZDATA_IsSendDataLoopRunning())
                return;

            switch (m_btActiveHeader)
            {
            case null:
                SendHeader_ZRQINIT();
                break;
            case ZFILE:
                SendHeader_ZFILE();
                break;
            case ZEOF:
                SendHeader_ZEOF();
                break;
            default:
                SendHeader_ZNAK();
                break;
            }
        }

        #endregion


        #region SendHeader_*

        private void SendHeader_ZRQINIT()
        {
            SendHeader_HEX(ZRQINIT, 0);
        }


        private void SendHeader_ZFILE(bool bRemoveFirst = false)
        {
            if (bRemoveFirst && m_LIST_UploadFiles.Count > 0)
            {
                // Counts the finished file before removing it; with an empty list nothing is
                // counted.
                m_TransferStatus.TOTAL.TransferredBytes += m_TransferStatus.CURRENT.Size ?? 0;
                ++m_TransferStatus.TOTAL.CompletedCount;
                m_LIST_UploadFiles.RemoveAt(0);
            }

            if (m_LIST_UploadFiles.Count <= 0)
            {
                ResetFileInfo();
                NotifyNewFileInfo();
                SendHeader_ZFIN();
                return;
            }

            // Update the first file only. The sub-method gets called repeatedly for next send.
            m_btActiveHeader = ZFILE;
            UpdateFileInfo(m_LIST_UploadFiles[0]);

            NotifyNewFileInfo();


            // Build ZFILE sub-packet data
            IChBlob oZFileData = new(256);
            oZFileData.Append(UnicodeHelper.StringToMultiByteArray((uint)m_enCharCodePage, m_TransferStatus.CURRENT.Name));
            oZFileData.Append((byte)0); // null byte to terminate file name due to originally designed for DOS 8.3

            // Mode and serial are sent as 0. A 1000-byte file with 2 files and 3000 bytes left
            // gives "1000 <octal mtime> 0 0 2 3000".
            string strZFileInfo = string.Format(
                "{0} {1} 0 0 {2} {3}",
                m_TransferStatus.CURRENT.Size != null ? (long)m_TransferStatus.CURRENT.Size.Value : 0,  // File Size in Bytes
                Convert.ToString(SharedUtil.ToUnixPosixTime(m_TransferStatus.CURRENT.Timestamp), 8/*Octal Numbers*/),// File Timestamp in seconds since 00:00:00 GMT, Jan. 1, 1970
                m_TransferStatus.TOTAL.RemainingCount,    // Total Files Remaining
                m_TransferStatus.TOTAL.RemainingBytes // Total Bytes Remaining
                );

            oZFileData.Append(UnicodeHelper.StringToMultiByteArray((uint)m_enCharCodePage, strZFileInfo));
            oZFileData.Append((byte)0); // null byte to terminate file info text

            // Header & Sub-packet data
            SendHeader_BIN32(ZFILE, GetAsHeaderData_ZF(0x03, 0, 0, 0));
            SendSubPacket_BIN32(oZFileData.GetBytes(out int iActualOutputLength), 0, iActualOutputLength, ZCRCW);
        }


        private void UpdateFileInfo(string strAbsFilePath)
        {
            // Update and initialize file path to control FileStreams.
            SetFilePath(strAbsFilePath, null);

            // Update file status
            ResetFileInfo();

            m_TransferStatus.CURRENT.Name = LocalFileName;

            FileInfo oFileInfo = new(strAbsFilePath);
            m_TransferStatus.CURRENT.Size = (ulong)oFileInfo.Length;
            m_TransferStatus.CURRENT.Timestamp = oFileInfo.LastWriteTime;

            // Open a new file stream.
            m_STREAM_CoreFile = new(strAbsFilePath, FileMode.Open, FileAccess.Read);
        }


        private void SendHeader_ZDATA(ulong ulFilePosition, bool bSendHeader = true)
        {
            // With no file or a disposed event, ZEOF is sent instead of data.
            if (m_STREAM_CoreFile == null || m_EVENT_ZDATA_SubPacketsLoopDone == null)
            {
                SendHeader_ZEOF();
                return;
            }

            if (ulFilePosition == m_ulZRPOS_LastOffset && m_ARR_btRxHeader[0] == ZRPOS)
            {
                // Only repeats coming from a ZRPOS header count; a ZACK or a new offset resets the
                // count. The 11th repeat aborts.
                if (++m_iZRPOS_RepeatCount > 10)
                {
                    Abort("Too many repeated ZRPOS requestes.");
                    return;
                }
            }
            else
            {
                m_ulZRPOS_LastOffset = ulFilePosition;
                m_iZRPOS_RepeatCount = 0;
            }

            // Clamped to the file length, so a ZRPOS of 800 on a 500-byte file leads straight to
            // ZEOF.
            long lPosition = (long)Math.Min(long.MaxValue, ulFilePosition);

            if (lPosition > m_STREAM_CoreFile.Length)
                lPosition = m_STREAM_CoreFile.Length;

            m_STREAM_CoreFile.Position = lPosition;

            if (m_STREAM_CoreFile.Position >= m_STREAM_CoreFile.Length)
            {
                SendHeader_ZEOF();
                return;
            }

            #region FileStream-sending loop task
            // Send a ZDATA header and read file data to asynchronously and sequentially serialize sub-data packets.
            m_btActiveHeader = ZDATA;
            // Cleared so an end type from an earlier run cannot decide whether a ZACK resends the
            // header.
            m_btZDATA_LastFrameEnd = 0;

            // The header offset is 32-bit, so larger positions are capped at uint.MaxValue.
            if (bSendHeader) SendHeader_BIN32(ZDATA, (uint)Math.Min(lPosition, uint.MaxValue));

            m_bZDATA_ContinueSubPacketsLoop = true;
            // Reset before the task starts, so IsSendDataLoopRunning and EndSendDataLoop see the
            // loop as running at once.
            m_EVENT_ZDATA_SubPacketsLoopDone.Reset();

            // Start loop task to send file data.
            Task.Run(ZDATA_SendDataSubPacketsLoop);
            #endregion
        }


        private void ZDATA_EndSendDataLoop()
        {
            m_bZDATA_ContinueSubPacketsLoop = false;
            m_EVENT_ZDATA_SubPacketsLoopDone?.Wait();  // Wait until the loop task actually completes.
        }


        private bool ZDATA_IsSendDataLoopRunning()
        {
            return m_EVENT_ZDATA_SubPacketsLoopDone?.IsSet == false;
        }


        private void ZDATA_SendDataSubPacketsLoop()
        {
            try
            {
                int iActualDataLength;

                // At the start of a file, ask for an acknowledgement after the first sub-packet.
                int iBytesLeftToTriggerProgressUpdate = 0;

                if (m_STREAM_CoreFile != null && m_STREAM_CoreFile.Position > 0)
                    iBytesLeftToTriggerProgressUpdate = 1048576;  // 1048576 = 1MiB


                // Keep reading file data and serializing sub-data packets until
                // the end of the file stream and the end of the data transfer session.
                while (m_bZDATA_ContinueSubPacketsLoop && m_STREAM_CoreFile != null && !m_bIsCompleted)
                {
                    iActualDataLength = m_STREAM_CoreFile.Read(m_btTxZDATA, 0, m_btTxZDATA.Length);

                    iBytesLeftToTriggerProgressUpdate -= iActualDataLength;
                    bool bReachedEOF = (m_STREAM_CoreFile.Position >= m_STREAM_CoreFile.Length);

                    m_btZDATA_LastFrameEnd = ZCRCG;
                    if (bReachedEOF)
                    {
                        m_btZDATA_LastFrameEnd = ZCRCE;
                    }
                    else if (iBytesLeftToTriggerProgressUpdate <= 0)
                    {
                        // With full duplex, ZCRCQ asks for an ack but keeps the frame open.
                        // Otherwise ZCRCW closes the frame.
                        m_btZDATA_LastFrameEnd = (m_bCANFDX) ? ZCRCQ : ZCRCW;
                    }

                    // Append a sub-data-packet to send buffer.
                    SendSubPacket_BIN32(
                        m_TxZDATA,
                        m_btTxZDATA,
                        0,
                        iActualDataLength,
                        m_btZDATA_LastFrameEnd
                        );

                    if (bReachedEOF)
                    {
                        SendHeader_ZEOF();
                        break;
                    }

                    // The loop stops to wait for the ZACK, which starts it again from the acked
                    // offset.
                    if (m_btZDATA_LastFrameEnd == ZCRCQ || m_btZDATA_LastFrameEnd == ZCRCW)
                        break;
                }
            }
            catch { }  // Ignore interruption due to an unexpected exception or network termination.

            // Send a signal for new tasks or wrap up tasks.
            m_EVENT_ZDATA_SubPacketsLoopDone?.Set();
        }


        protected override async Task SendCancelAsync()
        {
            // The file is closed before the delay and the base cancel.
            CloseCoreFile();
            await Task.Delay(300);
            await base.SendCancelAsync();
        }


        private void SendHeader_ZEOF()
        {
            m_btActiveHeader = ZEOF;
            // ZEOF carries the file size, capped at 32 bits.
            SendHeader_BIN32(ZEOF, (uint)Math.Min(uint.MaxValue, m_TransferStatus.CURRENT.Size ?? 0));
        }


        private void SendHeader_ZFIN()
        {
            m_btActiveHeader = ZFIN;
            SendHeader_HEX(ZFIN, 0);
        }


        public override void DoDispose()
        {
            var oZDATA_SubPacketsLoopDone = m_EVENT_ZDATA_SubPacketsLoopDone;
            // Cleared first so later calls see null instead of a disposed event. Set comes before
            // Dispose so any waiter is released.
            m_EVENT_ZDATA_SubPacketsLoopDone = null;

            if (oZDATA_SubPacketsLoopDone != null)
            {
                try
                {
                    oZDATA_SubPacketsLoopDone.Set();  // Let ZDATA task wrap up if pending.
                    oZDATA_SubPacketsLoopDone.Dispose();
                }
                catch { }
            }

            base.DoDispose();
        }

        #endregion
    }
}
