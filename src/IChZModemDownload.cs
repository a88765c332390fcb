/*
 * Receives files over ZMODEM into a folder the user picks and writes each one to disk. Create
 * opens a folder dialog and Init fills the session state; Start must then be called, and it sends
 * ZRINIT and starts the timeout checker. ProcessHeader reacts to each incoming header and, for
 * ZFILE and ZDATA, lets the following subpacket reach ProcessSubDataPacket, which reads file
 * details or appends bytes to the open stream. m_btActiveHeader records the last header sent, so
 * timeouts, ZNAK and CRC errors can resend it. After ZFIN, data handling switches to waiting for
 * the sender's "OO".
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ValvoVia.Terminal
{
    public class IChZModemDownload : IChZModemCore
    {
        private string m_StrSaveToFolderPath = string.Empty;


        /// <inheritdoc/>
        public override string StatusTitle => "zmodem download";


        /// <summary>
        /// Returns null when the dialog is cancelled, so callers must check before calling Start.
        /// With bResumeFile true, an existing file of the same name is kept and written from its
        /// end.
        /// </summary>
        public static IChXZModemBase Create(bool bResumeFile = true)
        {
            string? downloadTo = PickFolderPath();
            if (downloadTo == null) return null;

            IChZModemDownload R = new();
            R.Init(downloadTo, bResumeFile);
            return R;
        }


        private static string? PickFolderPath()
        {
            OpenFolderDialog oFolderDialog = new()
            {
                Title = "ZModem Download",
                Multiselect = false,
                DefaultDirectory = SharedUtil.GetDefaultDownloadsPath(),
            };

            // ShowDialog returns a nullable bool, so both cancel and null give no folder.
            if (oFolderDialog.ShowDialog() != true) return null;

            return oFolderDialog.FolderName;
        }


        /// <inheritdoc/>
        public override void Start()
        {
            base.Start();

            SendHeader_ZRINIT();
            TimeoutChecker_START();
        }


        /// <summary>
        /// Must run before Start; clearing m_btActiveHeader makes the first timeout choose ZRINIT
        /// without sending anything.
        /// </summary>
        private void Init(string strAbsSaveToFolderPath, bool bResumeFile)
        {
            m_StrSaveToFolderPath = strAbsSaveToFolderPath;
            m_bResumeFile = bResumeFile;
            m_btActiveHeader = null;

            SetFilePath(string.Empty, strAbsSaveToFolderPath);

            m_TransferStatus.Reset();

            ProcessData_RESET();
        }


        #region Data Receiving Logic

        protected override bool ProcessHeader()
        {
            m_RxPacket.Process(ProcessHeader_SaveBytes);

            // Returning true keeps the data subpacket that follows ZSINIT, ZFILE or ZDATA; every
            // other case resets parsing and returns false.
            switch (m_ARR_btRxHeader[0])
            {
            case ZRQINIT:
                SendHeader_ZRINIT();
                break;
            case ZSINIT:
            case ZFILE:
                return true;
            case ZDATA:
                // The ZDATA header carries the file offset, so data the sender resends after a
                // ZRPOS is written over the right place.
                if (m_STREAM_CoreFile != null)
                    m_STREAM_CoreFile.Position = ReadHeaderData_ZP();
                return true;
            case ZEOF:
                // ZEOF ends one file; answering ZRINIT invites the next ZFILE or ZFIN.
                NotifyNewFileInfo();
                SendHeader_ZRINIT();
                break;
            case ZFIN:
                m_btActiveHeader = ZFIN;
                SendHeader_HEX(ZFIN, 0);
                RxPacket_RESET();

                // Set DoneOO
                m_FUNC_ProcessData = ProcessData_ZFIN_OO;
                // Returns before ProcessData_RESET so the "OO" handler set above is not disturbed.
                return false;
            case ZNAK:
                // A ZNAK from the sender is handled like a timeout, which resends the active
                // header.
                OnTimeout();
                break;
            }

            ProcessData_RESET();
            return false;
        }


        // Session is done. Sender may respond with "OO".
        private int ProcessData_ZFIN_OO(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // Returns the offset of the first byte not consumed. A printable byte other than 'O'
            // ends the session without being consumed; for example, "Ox" finishes at 'x', while
            // "OO" finishes just past the second 'O'.
            for (; iOffset < iOffsetUpperBound; ++iOffset)
            {
                byte btByte = ARR_btData[iOffset];

                if (btByte < 27 || btByte > 127)
                {   // Not part of "OO"; discard any partial match.
                    m_RxPacket.ResetLength();
                    continue;
                }

                if (btByte == 0x4F)
                {
                    int iLength = m_RxPacket.Append(btByte);
                    if (iLength < 2)
                        continue;  // Continue to confirm next byte since this byte might be the first byte of "OO".

                    // Confirmed the second byte of "OO".
                    ++iOffset;
                }

                Done();
                break;
            }

            return iOffset;
        }


        protected override void ProcessSubDataPacket(byte? btHeader, IChBlob SubDataBlob, byte btFrameEnd)
        {
            m_RxPacket.GetBytes(out int iHeaderDataLength);

            // Only ZFILE sets this, so ProcessFrameEnd is told whether the subpacket carried file
            // details.
            bool bDidProcess = false;

            if (btHeader != null)
            switch (btHeader.Value)
            {
            case ZFILE:
                SubDataBlob.Process(ProcessSubDataPacket_ZFILE);
                bDidProcess = true;
                break;
            case ZDATA:
                SubDataBlob.Process(ProcessSubDataPacket_ZDATA);
                break;
            }

            ProcessFrameEnd(btFrameEnd, bDidProcess);
        }


        private void ProcessSubDataPacket_ZFILE(byte[] ARR_btData, int iOffset, int iSize)
        {
            // Only the first ZFILE subpacket of a file is used; while CURRENT.Name is set, repeats
            // are ignored.
            if (string.IsNullOrEmpty(m_TransferStatus.CURRENT.Name))
                InitFileInfoFromZFILE(ARR_btData, iOffset, iSize);
            else
                return;

            if (string.IsNullOrEmpty(m_TransferStatus.CURRENT.Name))
                m_TransferStatus.CURRENT.Name = GetNewFileName(m_StrSaveToFolderPath);

            SetFilePath(Path.Combine(m_StrSaveToFolderPath, m_TransferStatus.CURRENT.Name), null);

            // OpenOrCreate keeps existing bytes; when resuming, the stream sits at the file's end,
            // otherwise it is truncated and starts at zero before ZRPOS is sent.
            m_STREAM_CoreFile = new(LocalFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            m_STREAM_CoreFile.Position = m_bResumeFile ? m_STREAM_CoreFile.Length : 0;

            if (!m_bResumeFile) SharedUtil.Truncate(m_STREAM_CoreFile);

            SendHeader_ZRPOS();

            NotifyNewFileInfo();
        }


        private static string GetNewFileName(string strAbsFilePath)
        {
            string strNewFileName = "New";
            int iNumber = 1;

            // Picks the first free name: if "New" and "New (1)" exist, the loop tries "New (1)",
            // then returns "New (2)".
            while (File.Exists(Path.Combine(strAbsFilePath, strNewFileName)))
                strNewFileName = $"New ({iNumber++})";

            return strNewFileName;
        }


        private void InitFileInfoFromZFILE(byte[] ARR_btData, int iOffset, int iSize)
        {
            ResetFileInfo();

            if (iSize <= 0) return;

            // IndexOf gives -1 when there is no NUL, which makes iLength negative and skips the
            // name. For example, offset 10 with NUL at 14 gives a four-byte name, and five bytes
            // including the NUL are then skipped.
            int iLength = Array.IndexOf(ARR_btData, (byte)0, iOffset, iSize) - iOffset;
            if (iLength > 0)
            {
                const string ILLEGAL_NAME_CHARS = "＼／：★？＂＜＞｜";
                m_TransferStatus.CURRENT.Name = SharedUtil.ToLocalFileSystemName(
                    UnicodeHelper.MultiByteArrayToString((uint)m_enCharCodePage, ARR_btData, iOffset, iLength),
                    ILLEGAL_NAME_CHARS);
                ++iLength;
                iOffset += iLength;
                iSize -= iLength;
            }

            // Trim space and other non-printable data from both sides.
            while (iSize > 0 && ARR_btData[iOffset] < 32) { ++iOffset; --iSize; }
            while (iSize > 0 && ARR_btData[iOffset + iSize - 1] < 32) --iSize;

            if (iSize <= 0) return;

            // What follows the name is space-separated fields: size, octal modification time,
            // mode, serial number, files remaining and bytes remaining.
            string[]? ARR_strPartialInfos = UnicodeHelper.MultiByteArrayToString((uint)m_enCharCodePage, ARR_btData, iOffset, iSize)?.Split(' ');
            if (ARR_strPartialInfos == null || ARR_strPartialInfos.Length == 0) return;

            iLength = 0;
            for (int i = 0; i < ARR_strPartialInfos.Length; ++i)
            {
                if (string.IsNullOrWhiteSpace(ARR_strPartialInfos[i])) continue;
                // iLength now counts non-blank fields, so repeated spaces do not shift field
                // positions.
                switch (iLength++)
                {
                case 0: // Byte Size
                    m_TransferStatus.CURRENT.Size = (ulong)StringToValueHelper.ToInt64(ARR_strPartialInfos[i], 0);
                    break;
                case 1: // Unixtime
                    try
                    {
                        // The time is octal, so "17" means 15 seconds; bad digits throw and are
                        // ignored, and zero or less is not stored.
                        long lTimestamp = Convert.ToInt64(ARR_strPartialInfos[i], 8);
                        if (lTimestamp > 0) m_TransferStatus.CURRENT.Timestamp = DateTimeOffset.FromUnixTimeSeconds(lTimestamp);
                    }
                    catch { }
                    break;
                // 2 - File Mode in octal digits        [Not support yet]
                // 3 - Serial Number Of Transmission    [Not support yet]
                case 4: // Total Number Of Files Remaining
                    // The first remaining-count seen becomes the total; if the first ZFILE reports
                    // 3 and a later one reports 2, CompletedCount becomes 1.
                    if (m_TransferStatus.TOTAL.Count == null)
                        m_TransferStatus.TOTAL.Count = StringToValueHelper.ToInt(ARR_strPartialInfos[i], 0);
                    m_TransferStatus.TOTAL.CompletedCount = m_TransferStatus.TOTAL.Count.Value - StringToValueHelper.ToInt(ARR_strPartialInfos[i], 0);
                    break;
                case 5: // Total Number Of Bytes Remaining
                    // Bytes work the same way: the first remaining value is the total, and each
                    // later one gives transferred bytes as total minus remaining.
                    if (m_TransferStatus.TOTAL.Size == null)
                        m_TransferStatus.TOTAL.Size = (ulong)StringToValueHelper.ToInt64(ARR_strPartialInfos[i], 0);
                    m_TransferStatus.TOTAL.TransferredBytes = m_TransferStatus.TOTAL.Size.Value - (ulong)StringToValueHelper.ToInt64(ARR_strPartialInfos[i], 0);
                    break;
                }
            }
        }


        private void ProcessSubDataPacket_ZDATA(byte[] ARR_btData, int iOffset, int iSize)
        {
            // Writes at the position the ZDATA header set; with no open stream, the data is
            // dropped.
            m_STREAM_CoreFile?.Write(ARR_btData, iOffset, iSize);
        }

        #endregion


        #region SendHeader_*

        protected override void HandleCrcError()
        {
            // While waiting on ZRPOS, a CRC error asks again from the current file position; if no
            // position is available, the base handling runs.
            if (m_btActiveHeader == ZRPOS && SendHeader_ZRPOS())
                ProcessData_RESET();
            else
                base.HandleCrcError();
        }


        private void SendHeader_ZRINIT()
        {
            m_btActiveHeader = ZRINIT;
            ResetFileInfo();
            SendHeader_HEX(ZRINIT, GetAsHeaderData_ZF(0x67, 0, 0, 0));
        }


        private bool SendHeader_ZRPOS()
        {
            m_btActiveHeader = ZRPOS;
            // Returns false when no file position is available, but ZRPOS stays the active header.
            if (GetFilePosition(out uint ulPosition))
            {
                SendHeader_HEX(ZRPOS, ulPosition);
                return true;
            }
            else
                return false;
        }


        protected override void OnTimeout()
        {
            // While waiting for "OO", a timeout simply ends the session.
            if (m_FUNC_ProcessData == ProcessData_ZFIN_OO)
            {
                Done();
            }
            else
            {
                switch (m_btActiveHeader)
                {
                case ZRINIT:
                    SendHeader_ZRINIT();
                    break;
                case ZRPOS:
                    // ZRPOS is resent only once a frame type has been received and a position
                    // exists; otherwise ZNAK is sent and parsing resets.
                    if (m_btRxFrameType != null && SendHeader_ZRPOS()) break;
                    SendHeader_ZNAK();
                    ProcessData_RESET();
                    break;
                case null:
                    // Only marks ZRINIT as active; it is sent on the next timeout.
                    m_btActiveHeader = ZRINIT;
                    break;
                }
            }
        }

        #endregion
    }
}
