/*
 * Runs the shared machinery of an X/ZModem transfer inside a terminal session. Received bytes
 * enter through FeedData, which passes them, under m_AccessLock, to whichever m_FUNC_ProcessData
 * step a derived class has installed, until the range is used up or the transfer completes. Output
 * leaves through the callback stored by Init. A one-second timer calls OnTimeout after ten seconds
 * without data. Done and Abort both end in Complete, which saves the current file's status, stops
 * the timer, closes the file and raises Completed once. The CRC helpers build their tables once,
 * when the class is first used.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using ValvoVia.Sockets;

using static ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal
{
    // The common part of the X/ZModem transfers run inside a terminal session: the terminal feeds the received data
    // to FeedData and the transfer sends through the SendDataCallback given to Init.
    public class IChXZModemBase : IDisposable
    {
        /// <summary>
        /// A status record owned by the caller and filled by TakeStatusSnapshot: CURRENT for one
        /// file, TOTAL for the batch.
        /// </summary>
        public class IChTransferStatus
        {
            public class IChFileStatus
            {
                public string Name { get; set; } = string.Empty;
                public ulong? Size { get; set; }
                public ulong TransferredBytes { get; set; }
                public DateTimeOffset? Timestamp { get; set; }

                public void Reset()
                {
                    Name = string.Empty;
                    Size = null;
                    TransferredBytes = 0;
                    Timestamp = null;
                }

                public void CopyTo(IChFileStatus Target)
                {
                    Target.Name = Name;
                    Target.Size = Size;
                    Target.TransferredBytes = TransferredBytes;
                    Target.Timestamp = Timestamp;
                }
            }

            public class IChTotalStatus
            {
                public int? Count { get; set; }
                public int CompletedCount { get; set; }
                public ulong? Size { get; set; }
                public ulong TransferredBytes { get; set; }

                /// <summary>
                /// A null Count counts as 0 and the result never drops below 0: Count 3 with
                /// CompletedCount 5 gives 0, and Count null with CompletedCount 2 gives 0.
                /// </summary>
                public int RemainingCount => Math.Max(0, (Count ?? 0) - CompletedCount);
                /// <summary>
                /// Compares before subtracting because the unsigned difference would wrap: Size 100
                /// with 30 transferred gives 70, while Size null or 120 transferred gives 0.
                /// </summary>
                public ulong RemainingBytes => (Size ?? 0) > TransferredBytes ? (Size ?? 0) - TransferredBytes : 0;

                public void Reset()
                {
                    Count = null;
                    CompletedCount = 0;
                    Size = null;
                    TransferredBytes = 0;
                }

                public void CopyTo(IChTotalStatus Target)
                {
                    Target.Count = Count;
                    Target.CompletedCount = CompletedCount;
                    Target.Size = Size;
                    Target.TransferredBytes = TransferredBytes;
                }
            }

            /// <summary>
            /// Get-only, so a status object keeps these two instances for its whole life, and Reset
            /// and CopyTo change them in place.
            /// </summary>
            public IChFileStatus CURRENT { get; } = new();
            public IChTotalStatus TOTAL { get; } = new();

            public void Reset()
            {
                CURRENT.Reset();
                TOTAL.Reset();
            }
        }

        /// <summary>
        /// The timer checks once a second, so OnTimeout fires between 10 and about 11 seconds after
        /// the last received data.
        /// </summary>
        private const int _CONST_iTimeoutMs = 10000;
        private const int _CONST_iTimeoutCheckIntervalMs = 1000;

        private const string _CONST_strAbortedByUser = "File transfer aborted.";
        private const string _CONST_strCancelledByPeer = "File transfer cancelled by the remote peer.";

        /// <summary>
        /// Completed is raised by Complete after the lock is released, and DoDispose never raises
        /// it.
        /// </summary>
        public event EventHandler GotNewFileInfo;
        public event EventHandler Completed;

        public virtual string StatusTitle => string.Empty;
        public string TransferMode { get; protected set; } = string.Empty;

        public string LocalFilePath { get; private set; } = string.Empty;
        public string LocalFileName => SharedUtil.GetLastPathItem(LocalFilePath);
        public string LocalFolderPath { get; protected set; } = string.Empty;

        /// <summary>
        /// FeedData holds this lock while parsing, so the ProcessData steps, OnTimeout, status
        /// snapshots and completion never run at the same time.
        /// </summary>
        protected readonly object m_AccessLock = new object();

        protected IChBlob m_TxPacket = new(1100);
        protected IChBlob m_RxPacket = new(1100);

        /// <summary>
        /// The current parse step, which returns the offset it consumed up to. Abort and Complete
        /// reset it to ProcessData_IGNORE, so data arriving afterwards is swallowed.
        /// </summary>
        protected ReceiveDataCallback m_FUNC_ProcessData;
        protected FileStream? m_STREAM_CoreFile;
        protected CodePage m_enCharCodePage = CodePage.utf8;

        protected volatile bool m_bIsCompleted;

        private SendDataCallback m_FUNC_SendData;
        /// <summary>
        /// Holds the id of the thread inside FeedData, or 0 at other times; Abort uses it to tell a
        /// cancel raised while handling received data from a user abort.
        /// </summary>
        private int m_iFeedingThreadId;
        /// <summary>
        /// Keeps Abort to a single run per transfer; Start clears it.
        /// </summary>
        private bool m_bIsAborting;
        private string m_strLastMsg = string.Empty;

        // The current file as it was last seen, kept for the status once the file is closed.
        private readonly IChTransferStatus m_LastStatus = new();

        private Timer m_TIMER_TimeoutChecker;
        /// <summary>
        /// A 64-bit tick count written and read with Interlocked, because the timer thread reads it
        /// without taking the lock.
        /// </summary>
        private long m_lLastReceivedTicks;

        public IChXZModemBase()
        {
            // Until a derived class installs its own step, every byte fed in is reported as taken
            // and then dropped.
            m_FUNC_ProcessData = ProcessData_IGNORE;
        }

        public void Init(SendDataCallback SendDataFunc, CodePage enCharCodePage)
        {
            m_FUNC_SendData = SendDataFunc;
            m_enCharCodePage = enCharCodePage;
        }

        /// <summary>
        /// Resets the end state so the instance can be run again; it does not start the timer or
        /// change m_FUNC_ProcessData.
        /// </summary>
        public virtual void Start()
        {
            m_bIsCompleted = false;
            m_bIsAborting = false;
            m_strLastMsg = string.Empty;
            Interlocked.Exchange(ref m_lLastReceivedTicks, Environment.TickCount64);
        }

        // Takes the data from iOffset on and returns the offset up to which it was taken: all of it while the transfer
        // runs, what follows its end once it is over (that goes to the screen again).
        public int FeedData(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            lock (m_AccessLock)
            {
                Interlocked.Exchange(ref m_lLastReceivedTicks, Environment.TickCount64);

                m_iFeedingThreadId = Environment.CurrentManagedThreadId;
                try
                {
                    // Each step has to advance the offset or complete the transfer; otherwise this
                    // loop never ends. Example: bytes 0 to 99 are fed and the transfer ends after
                    // byte 39, so 40 is returned and the caller puts bytes 40 to 99 on the screen.
                    while (iOffset < iOffsetUpperBound && !m_bIsCompleted)
                    {
                        iOffset = m_FUNC_ProcessData(ARR_btData, iOffset, iOffsetUpperBound);
                    }
                }
                catch (Exception ex)
                {
                    // Abort re-enters the lock this thread already holds. The whole range is
                    // reported as taken, so the bytes left in it are not shown.
                    Abort(Win32Helper.GetErrorMessage(ex));
                    iOffset = iOffsetUpperBound;
                }
                finally
                {
                    m_iFeedingThreadId = 0;
                }
            }

            return iOffset;
        }

        protected int ProcessData_IGNORE(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            return iOffsetUpperBound;
        }

        protected void SendData(byte[] ARR_btData, int iOffset, int iSize)
        {
            m_FUNC_SendData?.Invoke(ARR_btData, iOffset, iSize);
        }

        // Tells the remote peer that the transfer ends.
        protected virtual Task SendCancelAsync()
        {
            return Task.CompletedTask;
        }

        #region Timeout

        // Called when nothing was received for a while.
        protected virtual void OnTimeout()
        {
        }

        /// <summary>
        /// Restarts the count from now and creates the timer only when none exists, so calling this
        /// again only resets the count.
        /// </summary>
        protected void TimeoutChecker_START()
        {
            Interlocked.Exchange(ref m_lLastReceivedTicks, Environment.TickCount64);
            m_TIMER_TimeoutChecker ??= new Timer(TimeoutChecker_OnTimer, null, _CONST_iTimeoutCheckIntervalMs, _CONST_iTimeoutCheckIntervalMs);
        }

        private void TimeoutChecker_STOP()
        {
            // Swapping in null makes concurrent stops dispose the timer only once. A callback that
            // is already running can still go on, which is why OnTimer checks m_bIsCompleted again
            // under the lock.
            Interlocked.Exchange(ref m_TIMER_TimeoutChecker, null)?.Dispose();
        }

        private void TimeoutChecker_OnTimer(object objState)
        {
            // A cheap check without the lock, so the usual tick does not wait for a FeedData call
            // in progress.
            if (Environment.TickCount64 - Interlocked.Read(ref m_lLastReceivedTicks) < _CONST_iTimeoutMs)
                return;

            lock (m_AccessLock)
            {
                if (m_bIsCompleted) return;

                // Resetting the time before OnTimeout means the next call comes after another ten
                // seconds, not on every tick.
                Interlocked.Exchange(ref m_lLastReceivedTicks, Environment.TickCount64);
                try { OnTimeout(); }
                catch (Exception ex) { Abort(Win32Helper.GetErrorMessage(ex)); }
            }
        }

        #endregion

        #region Local file

        // The folder follows the file unless it is given.
        protected void SetFilePath(string strAbsFilePath, string? strAbsFolderPath = null)
        {
            // A null path becomes empty. If both paths are null or empty, LocalFolderPath keeps
            // its earlier value.
            LocalFilePath = strAbsFilePath ?? string.Empty;

            if (strAbsFolderPath != null)
                LocalFolderPath = strAbsFolderPath;
            else if (!string.IsNullOrEmpty(LocalFilePath))
                LocalFolderPath = SharedUtil.RemoveLastPathItem(LocalFilePath);
        }

        protected void CloseCoreFile()
        {
            // The field is cleared before Dispose, so it is null even when Dispose throws. A close
            // error is kept only when no message is set yet, so the first message wins.
            var STREAM_CoreFile = m_STREAM_CoreFile;
            m_STREAM_CoreFile = null;

            try { STREAM_CoreFile?.Dispose(); }
            catch (Exception ex) { if (string.IsNullOrEmpty(m_strLastMsg)) m_strLastMsg = Win32Helper.GetErrorMessage(ex); }
        }

        #endregion

        #region Status

        protected void NotifyNewFileInfo()
        {
            GotNewFileInfo?.Invoke(this, EventArgs.Empty);
        }

        // Keeps the current file's status for when its file is closed.
        protected void TakeStatusSnapshot_CURRENT()
        {
            lock (m_AccessLock)
            {
                // When the derived class reports nothing, the saved CURRENT is cleared so it does
                // not show an earlier file.
                if (!TakeStatusSnapshot_CURRENT(m_LastStatus))
                    m_LastStatus.CURRENT.Reset();
            }
        }

        /// <summary>
        /// An override fills SaveToTransferStatus.CURRENT and returns true; this base version
        /// reports nothing.
        /// </summary>
        protected virtual bool TakeStatusSnapshot_CURRENT(IChTransferStatus SaveToTransferStatus)
        {
            return false;
        }

        public virtual void TakeStatusSnapshot(IChTransferStatus TransferStatus)
        {
            lock (m_AccessLock)
            {
                // With a file open, the derived class fills CURRENT; otherwise, or when it reports
                // nothing, the saved copy is used. TOTAL is left as it is.
                if (m_STREAM_CoreFile == null || !TakeStatusSnapshot_CURRENT(TransferStatus))
                    m_LastStatus.CURRENT.CopyTo(TransferStatus.CURRENT);
            }
        }

        // The message of how the transfer ended: empty when it went well.
        public string GetLastMsg(out string strTitle)
        {
            strTitle = StatusTitle;
            return m_strLastMsg;
        }

        #endregion

        #region End

        protected void Done()
        {
            // A null message keeps m_strLastMsg, which stays empty unless closing the file failed.
            Complete(null);
        }

        // Ends the transfer with an error, telling the remote peer; without a message it is the user's abort, or the
        // peer's cancel when it comes from the received data.
        public void Abort(string? strErrorMsg = null)
        {
            lock (m_AccessLock)
            {
                if (m_bIsCompleted || m_bIsAborting) return;
                m_bIsAborting = true;

                if (string.IsNullOrEmpty(strErrorMsg))
                    strErrorMsg = m_iFeedingThreadId == Environment.CurrentManagedThreadId ? _CONST_strCancelledByPeer : _CONST_strAbortedByUser;

                // Swapped inside the lock, so data that arrives while the cancel is being sent is
                // dropped.
                m_FUNC_ProcessData = ProcessData_IGNORE;
                TimeoutChecker_STOP();
            }

            // Sending the cancel and completing happen on a pool thread outside the lock, so Abort
            // returns at once. A failed cancel is ignored so that Complete still runs; until it
            // does, m_bIsCompleted stays false but data is ignored.
            Task.Run(async () =>
            {
                try { await SendCancelAsync(); }
                catch { }

                Complete(strErrorMsg);
            });
        }

        private void Complete(string? strErrorMsg)
        {
            lock (m_AccessLock)
            {
                if (m_bIsCompleted) return;

                // Taken before CloseCoreFile, because the derived snapshot needs the open file,
                // and later snapshots fall back to this saved copy.
                if (m_STREAM_CoreFile != null) TakeStatusSnapshot_CURRENT();

                m_bIsCompleted = true;
                m_strLastMsg = strErrorMsg ?? m_strLastMsg;
                m_FUNC_ProcessData = ProcessData_IGNORE;

                TimeoutChecker_STOP();
                CloseCoreFile();
            }

            // Raised outside the lock, so handlers can call back into the instance.
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public virtual void DoDispose()
        {
            lock (m_AccessLock)
            {
                // Ends the transfer without a status snapshot and without raising Completed.
                m_bIsCompleted = true;
                TimeoutChecker_STOP();
                CloseCoreFile();
            }
        }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region CRC

        private static readonly ushort[] ARR_wCrc16Table = CreateCrc16Table();
        private static readonly uint[] ARR_uCrc32Table = CreateCrc32Table();

        private static ushort[] CreateCrc16Table()
        {
            var ARR_wTable = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                int iCrc = i << 8;
                for (int j = 0; j < 8; j++)
                    iCrc = (iCrc & 0x8000) != 0 ? (iCrc << 1) ^ 0x1021 : iCrc << 1;
                // The cast drops the bits above 16 that the left shifts pile up in the int.
                ARR_wTable[i] = (ushort)iCrc;
            }
            return ARR_wTable;
        }

        private static uint[] CreateCrc32Table()
        {
            var ARR_uTable = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint uCrc = i;
                for (int j = 0; j < 8; j++)
                    uCrc = (uCrc & 1) != 0 ? (uCrc >> 1) ^ 0xEDB88320 : uCrc >> 1;
                ARR_uTable[i] = uCrc;
            }
            return ARR_uTable;
        }

        // CRC-16/XMODEM, augmented form: the byte is shifted in, so the CRC is complete after two more zero bytes.
        protected static ushort LookupCrc16(byte btData, ushort wCrc)
        {
            // The CRC's top byte picks the table entry, the low byte moves up, and the data byte
            // enters at the bottom.
            return (ushort)(ARR_wCrc16Table[wCrc >> 8] ^ (wCrc << 8) ^ btData);
        }

        protected static ushort CalcCrc16(byte[] ARR_btData, int iOffset, int iSize)
        {
            ushort wCrc = 0;
            for (int i = 0; i < iSize; i++)
                wCrc = LookupCrc16(ARR_btData[iOffset + i], wCrc);
            // Two zero bytes push the last real byte through the register; an empty input gives 0.
            wCrc = LookupCrc16(0, wCrc);
            return LookupCrc16(0, wCrc);
        }

        // CRC-32 of ZModem (IEEE 802.3), starting from uint.MaxValue; the result is complemented.
        protected static uint LookupCrc32(byte btData, uint uCrc)
        {
            return ARR_uCrc32Table[(uCrc ^ btData) & 0xFF] ^ (uCrc >> 8);
        }

        protected static uint CalcCrc32(byte[] ARR_btData, int iOffset, int iSize)
        {
            uint uCrc = uint.MaxValue;
            for (int i = 0; i < iSize; i++)
                uCrc = LookupCrc32(ARR_btData[iOffset + i], uCrc);
            return ~uCrc;
        }

        #endregion
    }
}
