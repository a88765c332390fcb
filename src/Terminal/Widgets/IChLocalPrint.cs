/*
 * Pulls a print job out of a terminal byte stream and sends it to a file, a temp file for later
 * printing, or a raw TCP printer. Consume scans incoming bytes for an ESC [ 4 i sequence that ends
 * the job and hands every other byte to the swappable sink m_FUNC_DoConsume. The sink buffers,
 * discards, writes to a stream, or parses a data URI, depending on mode and state.
 * ProcessStateChange drives the Init, Receive, DecodeDataURI, then Print or Abort, then AllDone
 * sequence and switches the sink as outputs open. Expected order: Init, then Consume and
 * ProcessStateChange repeatedly, then UnloadSourceFile and Cleanup. Status text always reaches the
 * UI through the dispatcher.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

using ValvoVia.Controls;
using ValvoVia.Text;
using CharacterEncoding = ValvoVia.Text.CharacterEncoding;

namespace ValvoVia.Terminal
{
    /// <summary>
    /// One instance holds the state of one print job at a time; Init resets it, so an instance can
    /// be reused for the next job.
    /// </summary>
    public class IChLocalPrint
    {
        public const string DefaultFontName = "Consolas";
        public const double DefaultFontSize = 12d;
        public const double DefaultPaperMargin = 10d;
        /// <summary>
        /// Used when the settings give a port of zero or less, or when there are no settings at
        /// all.
        /// </summary>
        public const int DefaultRawNetworkPrinterPort = 9100;

        public enum EnumMode
        {
            [Description("None")] None,
            [Description("Apply font and margins")] ApplyFont,
            [Description("Save to file")] SaveToFile,
            [Description("Direct raw network printing")] DirectRawNetworkPrinting
        }

        /// <summary>
        /// Every setter goes through the base class SetValue, so Reset below also passes each
        /// default through SetValue.
        /// </summary>
        public class IChSettings : IChNotifyPropertyChanged
        {
            public EnumMode Mode { get { return m_enMode; } set { SetValue(ref m_enMode, value); } }

            public string FontName { get { return m_strFontName; } set { SetValue(ref m_strFontName, value); } }
            public double FontSize { get { return m_dFontSize; } set { SetValue(ref m_dFontSize, value); } }

            /// <summary>
            /// Builds a new Thickness from the four margin fields on each read and has no setter.
            /// UnloadSourceFile passes it on as PageMarginInMillimeters.
            /// </summary>
            public Thickness PaperMargin
            {
                get { return new Thickness(m_dPaperMarginLeft, m_dPaperMarginTop, m_dPaperMarginRight, m_dPaperMarginBottom); }
            }
            public double PaperMarginLeft { get { return m_dPaperMarginLeft; } set { SetValue(ref m_dPaperMarginLeft, value); } }
            public double PaperMarginTop { get { return m_dPaperMarginTop; } set { SetValue(ref m_dPaperMarginTop, value); } }
            public double PaperMarginRight { get { return m_dPaperMarginRight; } set { SetValue(ref m_dPaperMarginRight, value); } }
            public double PaperMarginBottom { get { return m_dPaperMarginBottom; } set { SetValue(ref m_dPaperMarginBottom, value); } }

            public string PrinterAddress { get { return m_strPrinterAddress; } set { SetValue(ref m_strPrinterAddress, value); } }
            public int PrinterPort { get { return m_iPrinterPort; } set { SetValue(ref m_iPrinterPort, value); } }

            private EnumMode m_enMode = EnumMode.None;
            private string m_strFontName = IChLocalPrint.DefaultFontName;
            private double m_dFontSize = IChLocalPrint.DefaultFontSize;
            private double m_dPaperMarginLeft = IChLocalPrint.DefaultPaperMargin;
            private double m_dPaperMarginTop = IChLocalPrint.DefaultPaperMargin;
            private double m_dPaperMarginRight = IChLocalPrint.DefaultPaperMargin;
            private double m_dPaperMarginBottom = IChLocalPrint.DefaultPaperMargin;
            private string m_strPrinterAddress = string.Empty;
            private int m_iPrinterPort = DefaultRawNetworkPrinterPort;

            public void Reset()
            {
                Mode = EnumMode.None;
                FontName = DefaultFontName;
                FontSize = DefaultFontSize;
                PaperMarginLeft = PaperMarginTop = PaperMarginRight = PaperMarginBottom = DefaultPaperMargin;
                PrinterAddress = string.Empty;
                PrinterPort = DefaultRawNetworkPrinterPort;
            }
        }

        /// <summary>
        /// Read from the settings on every call, so it returns None until Init has stored settings.
        /// </summary>
        public EnumMode Mode { get { return m_Settings?.Mode ?? EnumMode.None; } }
        /// <summary>
        /// Set only by SetDirectFilePrinting and left unchanged by Init; when true, the job body is
        /// parsed as a data URI.
        /// </summary>
        public bool IsDirectFilePrinting { get { return m_bIsDirectFilePrinting; } }
        public string SourceFilePath { get { return m_strAbsSaveToFilePath; } }
        public bool IsSaveOnly { get; private set; }
        /// <summary>
        /// Stays true until the user confirms a save dialog; Cleanup deletes the file only while
        /// this is true.
        /// </summary>
        public bool IsTempFile { get; private set; }

        public ChTimedTextBlock StatusTextBlock { get { return m_CTRL_StatusTextBlock; } }

        /// <summary>
        /// Passed to the save dialog as its ClientGuid, so the dialog keeps its remembered state
        /// under this identity.
        /// </summary>
        private readonly static Guid _CONST_guidFilePickerIdent = new Guid("919db302-760a-4deb-8c57-95da8131fe62");

        /// <summary>
        /// Init and DecodeDataURI are one-step states, Receive waits for more data, Print and Abort
        /// finish the job, and AllDone is final.
        /// </summary>
        public enum EnumState
        {
            Init,
            Receive,
            DecodeDataURI,
            Print,
            Abort,
            AllDone
        }

        public delegate object LocalPrintStateChangedCallback(EnumState enNewState, IChLocalPrint Source);

        private EnumState m_enState;
        private CharacterEncoding.CodePage m_enCharCodePage = CharacterEncoding.CodePage.utf8;
        private IChLocalPrint.IChSettings m_Settings;
        private System.Windows.Threading.Dispatcher m_UIDispatcher;
        private Func<string, bool, ChTimedTextBlock> m_FUNC_ShowStatusText;
        private ChTimedTextBlock m_CTRL_StatusTextBlock;
        /// <summary>
        /// Holds the escape sequence currently being matched, starting with ESC. While its length
        /// is nonzero, those bytes are withheld from the sink.
        /// </summary>
        private IChBlob m_BLOB_EscCtrlSeq = new IChBlob(16);
        private bool m_bGotAllPrintData;
        private bool m_bIsDirectFilePrinting;
        private bool m_bAbortByUser;
        private Stream m_STREAM_MemBuffer;
        private Stream m_STREAM_WriteTo;
        /// <summary>
        /// The current data sink. This initializer is overwritten by the constructor, and later by
        /// Init, ProcessStateChange, Close and Abort.
        /// </summary>
        private Action<byte[], int, int> m_FUNC_DoConsume = DoConsume_IGNORE;
        /// <summary>
        /// Path of the output file. It is kept after Close so UnloadSourceFile can still hand the
        /// file over.
        /// </summary>
        private string m_strAbsSaveToFilePath;
        private string m_strFileContentType;
        private ulong m_ulReceivedBytes;
        private DateTimeOffset m_DT_LastStatusMsg = DateTimeOffset.MinValue;
        private IChDataURI m_DataURI;
        protected Socket m_SOCKET_NetPrinter;
        /// <summary>
        /// Starts with the discard sink, so bytes consumed before Init are only counted for status.
        /// </summary>
        public IChLocalPrint(System.Windows.Threading.Dispatcher UIDispatcher)
        {
            m_UIDispatcher = UIDispatcher;
            m_FUNC_DoConsume = DoConsume_DISCARD;
            m_enState = EnumState.Init;
            IsSaveOnly = false;
            IsTempFile = true;
        }

        /// <summary>
        /// Settings must not be null because it is dereferenced here. The buffer sink collects
        /// bytes until the Init step of ProcessStateChange opens the real output and copies the
        /// buffered data into it.
        /// </summary>
        public void Init(IChLocalPrint.IChSettings Settings, CharacterEncoding.CodePage enCharCodePage)
        {
            m_Settings = Settings;
            m_enCharCodePage = enCharCodePage;
            m_FUNC_DoConsume = DoConsume_BUFFER;
            if (m_Settings.Mode == EnumMode.None)
            {
                m_FUNC_DoConsume = DoConsume_DISCARD;
            }
            m_enState = EnumState.Init;
            m_bGotAllPrintData = false;
            IsSaveOnly = false;
            IsTempFile = true;
            ResetUpdateStatus();
        }
        /// <summary>
        /// The next ProcessStateChange call then ends the job with Abort. Meanwhile any further
        /// bytes are only counted, and a printer connection is closed at once.
        /// </summary>
        public void Abort()
        {
            m_enState = EnumState.Abort;
            m_FUNC_DoConsume = DoConsume_DISCARD;
            DirectRawNetwork_SocketClose();
        }

        public void SetShowMsgCallback(Func<string, bool, ChTimedTextBlock> ShowStatusTextFunc)
        {
            m_FUNC_ShowStatusText = ShowStatusTextFunc;
        }
        public void SetDirectFilePrinting(bool bEnable)
        {
            m_bIsDirectFilePrinting = bEnable;
        }

        /// <summary>
        /// Bytes outside an escape sequence are passed to the sink in contiguous runs starting at
        /// iOffset. ESC [ starts a held sequence that may continue with digits. Exactly ESC [ 4 i
        /// ends the job: the method returns false and leaves iOffset just past the i, so the caller
        /// keeps the remaining bytes. Any other sequence goes to the sink unchanged. A sequence cut
        /// off at the end of a chunk stays held for the next call. Otherwise the method returns
        /// true with iOffset at the upper bound.
        /// </summary>
        public bool Consume(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound)
        {
            for (int iIndex = iOffset; iIndex < iOffsetUpperBound; iIndex++)
            {
                byte btData = ARR_btData[iIndex];
                if (m_BLOB_EscCtrlSeq.Length > 0)
                {
                    m_BLOB_EscCtrlSeq.Append(btData);
                    // This is the byte right after a held ESC. That happens only when ESC ended
                    // the previous chunk, because ESC [ inside one chunk is appended as a pair.
                    if (m_BLOB_EscCtrlSeq.Length == 2)
                    {
                        // ESC followed by anything but [ is plain data, so both bytes go to the
                        // sink and the next run starts after them.
                        if (btData != '[')
                        {
                            EscCtrlSeq_FLUSH();
                            iOffset = iIndex + 1;
                        }
                    }
                    else
                    {
                        // Digits extend the parameter part and keep the sequence held.
                        if (btData >= '0' && btData <= '9')
                        {
                        }
                        else
                        {
                            // For ESC [ 4 i the held bytes are 27, '[', '4', 'i': the length is 4
                            // and index 2 holds '4'. ESC [ 1 4 i reaches length 5 and is passed on
                            // as data instead.
                            if (btData == 'i' && m_BLOB_EscCtrlSeq.Length == 4 && m_BLOB_EscCtrlSeq.IsByteAt(2, (byte)'4'))
                            {
                                iOffset = iIndex + 1;
                                m_BLOB_EscCtrlSeq.ResetLength();
                                m_bGotAllPrintData = true;
                                return false; // STOP - NOTE: document is considered completely received!!!
                            }
                            // Any other final byte, as in ESC [ 5 i or ESC [ 0 m, ends the
                            // sequence, and the whole sequence is passed on as data.
                            EscCtrlSeq_FLUSH();
                            iOffset = iIndex + 1;
                        }
                    }
                }
                else
                {
                    if (btData == 27)
                    {
                        if (iIndex + 1 < iOffsetUpperBound)
                        {
                            // ESC followed in the same chunk by something other than [ is left
                            // inside the current plain run.
                            if (ARR_btData[iIndex + 1] == (byte)'[')
                            {
                                // reset/discard prior captured data
                                m_FUNC_DoConsume(ARR_btData, iOffset, iIndex);
                                // Skips the [ because it has just been stored in the held
                                // sequence.
                                iIndex++;

                                m_BLOB_EscCtrlSeq.Append(btData);
                                m_BLOB_EscCtrlSeq.Append((byte)'[');
                            }
                        }
                        else
                        {
                            // ESC is the last byte of the chunk, so the following byte is not
                            // known yet. It is held, and the length-2 branch decides on the next
                            // call.
                            m_FUNC_DoConsume(ARR_btData, iOffset, iIndex);
                            m_BLOB_EscCtrlSeq.Append(btData);
                        }
                    }
                }
            }
            // When the chunk ends inside a held sequence, its bytes are already accounted for, so
            // nothing more is emitted. Example: chunk "AB" ESC [ 4 emits AB and holds three bytes;
            // the next chunk "i" completes the terminator.
            if (m_BLOB_EscCtrlSeq.Length <= 0)
            {
                m_FUNC_DoConsume(ARR_btData, iOffset, iOffsetUpperBound);
            }
            iOffset = iOffsetUpperBound;
            return true; // CONTINUE
        }
        /// <summary>
        /// Passes the held sequence to the sink as ordinary data and clears it for the next match.
        /// </summary>
        private void EscCtrlSeq_FLUSH()
        {
            byte[] ARR_btData = m_BLOB_EscCtrlSeq.GetBytes(out int iLength);
            m_FUNC_DoConsume(ARR_btData, 0, iLength);
            m_BLOB_EscCtrlSeq.ResetLength();
        }
        /// <summary>
        /// Lets a pending data URI decoder finish, then forces a final status message by calling
        /// UpdateStatus with no count.
        /// </summary>
        private void Consume_FLUSH()
        {
            DirectFilePrinting_FLUSH();
            UpdateStatus();
        }

        /// <summary>
        /// Static, so it cannot touch instance state; it serves only as the field initializer.
        /// </summary>
        private static void DoConsume_IGNORE(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // NOTE: DO NOT USE m_Settings!!!
        }
        /// <summary>
        /// Used for Mode None and after Close or Abort; only counts the bytes for the status line.
        /// </summary>
        private void DoConsume_DISCARD(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // NOTE: DO NOT USE m_Settings!!!
            UpdateStatus(iOffsetUpperBound - iOffset);
        }
        /// <summary>
        /// Turns the upper bound into a length; for example, offset 10 and bound 25 store 15 bytes.
        /// The buffer is created on first use.
        /// </summary>
        private void DoConsume_BUFFER(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            iOffsetUpperBound -= iOffset;
            if (iOffsetUpperBound > 0)
            {
                if (m_STREAM_MemBuffer == null)
                {
                    m_STREAM_MemBuffer = new MemoryStream();
                }
                m_STREAM_MemBuffer.Write(ARR_btData, iOffset, iOffsetUpperBound);
                UpdateStatus(iOffsetUpperBound);
            }
        }
        private void DoConsume_WriteToStream(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            iOffsetUpperBound -= iOffset;
            if (iOffsetUpperBound > 0)
            {
                m_STREAM_WriteTo.Write(ARR_btData, iOffset, iOffsetUpperBound);
                // A network stream is flushed after each write so the printer gets data promptly;
                // file streams stay buffered until disposed.
                if (Mode == IChLocalPrint.EnumMode.DirectRawNetworkPrinting)
                {
                    m_STREAM_WriteTo.Flush();
                }
                UpdateStatus(iOffsetUpperBound);
            }
        }

        /// <summary>
        /// Init and DecodeDataURI set Receive before running their step, so the step can switch the
        /// state again and the loop continues with it. In any other state, the job is finished only
        /// once Consume has seen the terminator or an abort happened. It then flushes, closes,
        /// reports Print or Abort to OnEndCallback and moves to AllDone. Otherwise it returns in
        /// Receive and must be called again after more data arrives.
        /// </summary>
        public void ProcessStateChange(Action<EnumState> OnEndCallback)
        {
            while (true)
            {
                switch (m_enState)
                {
                    case EnumState.AllDone: // SHOULD NOT HAPPEN!
                        return;

                    case EnumState.Init:
                        m_enState = EnumState.Receive;
                        ProcessStateChange_INIT();
                        continue;

                    case EnumState.DecodeDataURI:
                        m_enState = EnumState.Receive;
                        ProcessStateChange_DecodeDataURI();
                        continue;

                    default:
                        if (m_bGotAllPrintData && m_enState != EnumState.Abort)
                        {
                            m_enState = EnumState.Print;
                            // Direct file printing that never produced a parsed data URI header is
                            // closed with a format error. The state stays Print, so the callback
                            // still runs below.
                            if (m_bIsDirectFilePrinting && m_DataURI == null)
                            {
                                DirectFilePrinting_ABORT(true);
                            }
                        }
                        if (m_enState == EnumState.Print || (m_enState == EnumState.Abort))
                        {
                            Consume_FLUSH();
                            Close();
                            OnEndCallback(m_enState);
                            m_enState = EnumState.AllDone;
                        }
                        break;
                }
                // With no settings the job is aborted; Init sets settings, so this applies to
                // calls made before Init.
                if (m_Settings == null) // ABORT
                {
                    Abort();
                }
                break;
            }
        }

        /// <summary>
        /// Opens the output for the chosen mode, and any bytes buffered since Init go into it
        /// first. In direct file mode, the sink becomes the header parser instead and buffered
        /// bytes are replayed through it. That replay can set DecodeDataURI, which the caller's
        /// loop handles immediately. On an exception the outputs are closed, the sink discards, and
        /// the error is shown.
        /// </summary>
        private void ProcessStateChange_INIT()
        {
            try
            {
                UpdateStatusText("Local printing started.");

                byte[] ARR_btData;

                if (m_bIsDirectFilePrinting)
                {
                    m_FUNC_DoConsume = DoConsume_DataURI_WaitForHeader;
                    if (m_STREAM_MemBuffer != null && m_STREAM_MemBuffer.Length > 0)
                    {
                        // Empties the buffer but keeps the stream, which the header parser then
                        // reuses.
                        ARR_btData = FlushMemBuffer(); // disable capturing...
                        if (ARR_btData != null)
                        {
                            DoConsume_DataURI_WaitForHeader(ARR_btData, 0);
                        }
                    }
                    return;
                }
                switch (m_Settings?.Mode)
                {
                    case EnumMode.SaveToFile:
                        // If the user cancels, DoPickSaveToFile closes everything, so the rest of
                        // the job is discarded.
                        DoPickSaveToFile();
                        break;

                    case EnumMode.ApplyFont:
                        m_strAbsSaveToFilePath = SharedUtil.CreateTempFile(GetDefaultFileName());
                        m_strFileContentType = "text/plain";
                        IsTempFile = true;
                        IsSaveOnly = false;
                        // OpenStreamForWrite first copies the bytes buffered since Init into the
                        // new temp file.
                        m_STREAM_WriteTo = OpenStreamForWrite(m_strAbsSaveToFilePath);
                        m_FUNC_DoConsume = DoConsume_WriteToStream;
                        break;

                    case EnumMode.DirectRawNetworkPrinting:
                        if (DirectRawNetwork_INIT())
                        {
                            // After a successful connect, the buffered bytes are sent to the
                            // printer and the buffer is released.
                            DisposeMemBuffer(m_STREAM_WriteTo);
                        }
                        break;

                    default:
                        m_FUNC_DoConsume = DoConsume_DISCARD;
                        break;
                }
            }
            catch (Exception ex)
            {
                Close();
                UpdateStatusText(ex);
            }
        }

        /// <summary>
        /// Rewinds first because writes leave Position at the end; without it, CopyTo would copy
        /// nothing.
        /// </summary>
        private void DisposeMemBuffer(Stream CopyDataToStream)
        {
            if (m_STREAM_MemBuffer != null)
            {
                if (CopyDataToStream != null && m_STREAM_MemBuffer.Length > 0)
                {
                    m_STREAM_MemBuffer.Position = 0;
                    m_STREAM_MemBuffer.CopyTo(CopyDataToStream);
                }
                DisposeStream(ref m_STREAM_MemBuffer);
            }
        }
        /// <summary>
        /// Returns the buffered bytes and empties the buffer. It returns null when there is no
        /// buffer or the buffer is empty.
        /// </summary>
        private byte[] FlushMemBuffer(bool bDisposeMemBuffer = false)
        {
            if (m_STREAM_MemBuffer != null)
            {
                byte[] ARR_btData = ReadMemBuffer(0, m_STREAM_MemBuffer.Length);
                m_STREAM_MemBuffer.SetLength(0);
                if (bDisposeMemBuffer)
                {
                    DisposeStream(ref m_STREAM_MemBuffer);
                }
                return ARR_btData;
            }
            return null;
        }
        /// <summary>
        /// Clamps the length to what remains after the start; for example, a 100-byte buffer, start
        /// 40 and length 100 give 60 bytes. A non-positive result returns null.
        /// </summary>
        private byte[] ReadMemBuffer(long lStartOffset, long lLength)
        {
            if (lLength > m_STREAM_MemBuffer.Length - lStartOffset)
            {
                lLength = m_STREAM_MemBuffer.Length - lStartOffset;
            }
            if (lLength <= 0)
            {
                return null;
            }
            byte[] ARR_btData = new byte[lLength];
            m_STREAM_MemBuffer.Position = lStartOffset;
            lLength = m_STREAM_MemBuffer.Read(ARR_btData, 0, ARR_btData.Length);
            return ARR_btData;
        }

        private T TaskWait<T>(Task<T> TaskFunc)
        {
            TaskFunc.Wait();
            return TaskFunc.Result;
        }

        /// <summary>
        /// File.OpenWrite does not truncate an existing file, so SetLength(0) removes old content
        /// when the user overwrites a file.
        /// </summary>
        private Stream OpenStreamForWrite(string strAbsFilePath, bool bFlushMemBuffer = true)
        {
            Stream STREAM = File.OpenWrite(strAbsFilePath);
            STREAM.SetLength(0);
            if (bFlushMemBuffer)
            {
                DisposeMemBuffer(STREAM);
            }
            return STREAM;
        }

        /// <summary>
        /// Leaves m_strAbsSaveToFilePath set so the finished file can still be handed over or
        /// deleted.
        /// </summary>
        public void Close()
        {
            //NOTE: MUST STOP USING object m_Settings!!!
            m_FUNC_DoConsume = DoConsume_DISCARD;
            DisposeStream(ref m_STREAM_WriteTo);
            DisposeStream(ref m_STREAM_MemBuffer);
            DirectRawNetwork_SocketClose();
        }

        /// <summary>
        /// Falls back to the class defaults when no settings are stored.
        /// </summary>
        private void GetSettings_ApplyFont(out string strFontName, out double dFontSize, out Thickness PaperMargin)
        {
            if (m_Settings == null)
            {
                strFontName = DefaultFontName;
                dFontSize = DefaultFontSize;
                PaperMargin = new Thickness(DefaultPaperMargin);
            }
            else
            {
                strFontName = m_Settings.FontName;
                dFontSize = m_Settings.FontSize;
                PaperMargin = m_Settings.PaperMargin;
            }
        }
        /// <summary>
        /// Clears the field so the path is handed over only once and a later Cleanup no longer
        /// refers to it.
        /// </summary>
        private string UnloadSourceFile()
        {
            string strAbsSaveToFilePath = m_strAbsSaveToFilePath;
            m_strAbsSaveToFilePath = null;
            return strAbsSaveToFilePath;
        }
        /// <summary>
        /// Returns null when no file was produced, as with network printing or a cancelled dialog.
        /// The terminal code page is passed only when the file holds raw terminal text, not data
        /// URI output.
        /// </summary>
        public IChLocalPrintFileSource UnloadSourceFile(System.Windows.Threading.Dispatcher UIDispatcher)
        {
            string strAbsSaveToFilePath = UnloadSourceFile();
            if (!string.IsNullOrEmpty(strAbsSaveToFilePath))
            {
                string strFontName;
                double dFontSize;
                Thickness PaperMargin;
                GetSettings_ApplyFont(out strFontName, out dFontSize, out PaperMargin);
                return new IChLocalPrintFileSource(strAbsSaveToFilePath, m_strFileContentType, IsTempFile)
                {
                    IsDirectFilePrinting = IsDirectFilePrinting,
                    PageMarginInMillimeters = PaperMargin,
                    // only set correct code page for ApplyFont mode...
                    CharCodePage = IsDirectFilePrinting ? CharacterEncoding.CodePage.none : m_enCharCodePage,
                    FontName = strFontName,
                    FontSize = dFontSize
                };
            }
            return null;
        }

        /// <summary>
        /// Deletes the output only while it is still a temp file held by this instance. Dropping
        /// the callback stops any later status text from being shown.
        /// </summary>
        public void Cleanup()
        {
            Close();
            if (IsTempFile)
            {
                SharedUtil.DeleteFile(m_strAbsSaveToFilePath, true);
            }
            m_FUNC_ShowStatusText = null;
        }

        /// <summary>
        /// Takes the field by ref so it is nulled after disposal, which makes a second call
        /// harmless.
        /// </summary>
        private void DisposeStream(ref Stream TargetStream)
        {
            if (TargetStream != null)
            {
                TargetStream.Dispose();
                TargetStream = null;
            }
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once, so status updates never wait on the
        /// UI thread.
        /// </summary>
        private void DispatchToUI(Action DoFunc)
        {
            m_UIDispatcher.BeginInvoke(DoFunc);
        }
        private void ResetUpdateStatus()
        {
            m_ulReceivedBytes = 0;
            m_DT_LastStatusMsg = DateTimeOffset.MinValue;
        }
        /// <summary>
        /// A negative count shows a message at once. A positive count is added to the total, and
        /// the message is throttled to at most one per second. For example, three chunks within
        /// half a second show one message, and the total keeps counting. Delegate equality compares
        /// target and method, so a new DoConsume_DISCARD delegate equals the stored one.
        /// </summary>
        private void UpdateStatus(int iReceivedBytes = -1)
        {
            string strMsg;

            if (m_FUNC_DoConsume != new Action<byte[], int, int>(DoConsume_DISCARD))
            {
                strMsg = "{0} • Local printing in progress (click here to abort) ...";
            }
            else
            {
                strMsg = "{0} • Discarding local print data...";
            }

            if (iReceivedBytes > 0)
            {
                m_ulReceivedBytes += (ulong)iReceivedBytes;
            }
            if ((iReceivedBytes < 0) || ((DateTimeOffset.Now - m_DT_LastStatusMsg).TotalSeconds >= 1))
            {
                UpdateStatusText(string.Format(strMsg, SharedUtil.GetFileSizeAsString(m_ulReceivedBytes)));
                m_DT_LastStatusMsg = DateTimeOffset.Now;
            }
        }
        /// <summary>
        /// A header, when given, is placed above the error text with a blank line between them.
        /// </summary>
        private void UpdateStatusText(Exception ex, string strHeader = null)
        {
            string strText = Win32Helper.GetErrorMessage(ex);
            if (!string.IsNullOrEmpty(strHeader))
            {
                strText = strHeader + "\n\n" + strText;
            }
            UpdateStatusText(strText, true);
        }
        /// <summary>
        /// Each error message is passed to the callback separately. Progress text creates one
        /// status block on its first call and afterwards only replaces that block's Text.
        /// </summary>
        private void UpdateStatusText(string strText, bool bIsError = false)
        {
            if (bIsError)
            {
                //*** local print fatal errors are critical, cannot have temporary error messages...
                DispatchToUI(() =>
                {
                    m_FUNC_ShowStatusText?.Invoke(strText, bIsError);
                });
            }
            else
            {
                DispatchToUI(() =>
                {
                    if (m_CTRL_StatusTextBlock == null)
                    {
                        m_CTRL_StatusTextBlock = m_FUNC_ShowStatusText?.Invoke(strText, bIsError);
                        if (m_CTRL_StatusTextBlock != null)
                        {
                            // Unsubscribing first keeps the handler from being attached twice.
                            m_CTRL_StatusTextBlock.RemovedFromParent -= StatusTextBlock_RemovedFromParent;
                            m_CTRL_StatusTextBlock.RemovedFromParent += StatusTextBlock_RemovedFromParent;
                        }
                    }
                    else
                    {
                        m_CTRL_StatusTextBlock.Text = strText;
                    }
                });
            }
        }
        /// <summary>
        /// Removing the status block aborts an unfinished job. The flag also suppresses the
        /// connection error message in DirectRawNetwork_INIT.
        /// </summary>
        private void StatusTextBlock_RemovedFromParent(object sender, EventArgs e)
        {
            if (m_enState != EnumState.AllDone)
            {
                m_bAbortByUser = true;
                Abort();
            }
        }
        private string GetDefaultFileName()
        {
            // Builds local-print- followed by the local time as yyyy-MM-dd-HHmmss, then .txt.
            return string.Format("local-print-{0}", DateTime.Now.ToString("yyyy-MM-dd-HHmmss")) + ".txt";
        }
        /// <summary>
        /// When no file is chosen, it closes and returns false, so later bytes are discarded.
        /// Callers pass bFlushMemBuffer false when the buffer holds encoded data URI payload, which
        /// must not be copied into the file raw.
        /// </summary>
        private bool DoPickSaveToFile(string strSuggestedFileName = null, bool bFlushMemBuffer = true)
        {
            m_strAbsSaveToFilePath = PickSaveToFile(strSuggestedFileName);
            if (string.IsNullOrEmpty(m_strAbsSaveToFilePath))
            {
                Close();
                return false;
            }
            else
            {
                m_STREAM_WriteTo = OpenStreamForWrite(m_strAbsSaveToFilePath, bFlushMemBuffer);
                m_FUNC_DoConsume = DoConsume_WriteToStream;
                return true;
            }
        }
        private string PickSaveToFile(string strSuggestedFileName = null)
        {
            Microsoft.Win32.SaveFileDialog SaveFileDlg =
                new Microsoft.Win32.SaveFileDialog()
                {
                    DefaultDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    ClientGuid = _CONST_guidFilePickerIdent,
                    OverwritePrompt = true
                };

            if (string.IsNullOrEmpty(strSuggestedFileName))
            {
                SaveFileDlg.Filter = "Plain text file|*.txt";
                SaveFileDlg.DefaultExt = ".txt";
                SaveFileDlg.FileName = GetDefaultFileName();
            }
            else
            {
                // The label comes from the suggested extension; for example, report.PDF gives .pdf
                // and the label PDF file. A missing extension falls back to .txt.
                string strExt = SharedUtil.GetFileNameExt(strSuggestedFileName).ToLowerInvariant();
                if (string.IsNullOrEmpty(strExt))
                {
                    strExt = ".txt";
                }
                string strFiles = strExt.TrimStart('.').ToUpperInvariant();
                if (string.IsNullOrEmpty(strFiles))
                {
                    strFiles = "File";
                }
                else
                {
                    strFiles += " file";
                }
                SaveFileDlg.Filter = strFiles + "|" + strExt;
                SaveFileDlg.DefaultExt = strExt;
                SaveFileDlg.FileName = strSuggestedFileName;
            }

            // ShowDialog returns a nullable bool, so a null result counts as cancelled. Only a
            // confirmed choice marks the file as kept rather than temporary.
            if (SaveFileDlg.ShowDialog() ?? false)
            {
                IsSaveOnly = true;
                IsTempFile = false;
                return SaveFileDlg.FileName;
            }
            return null;
        }
        /// <summary>
        /// Header bytes may be split across chunks. If earlier header bytes are buffered, the bytes
        /// up to the comma are appended and the whole buffer is converted; otherwise only the given
        /// slice is converted. The buffer is emptied afterwards, ready to receive payload.
        /// </summary>
        private bool CreateDataURI(byte[] ARR_btNewData, int iOffset, int iLength)
        {
            string strDataURI;
            IChWideTextBuffer ChWideTextBuffer = new IChWideTextBuffer(m_enCharCodePage);

            if (m_STREAM_MemBuffer != null && m_STREAM_MemBuffer.Position > 0)
            {
                m_STREAM_MemBuffer.Write(ARR_btNewData, iOffset, iLength);
                strDataURI = ChWideTextBuffer.Convert(((MemoryStream)m_STREAM_MemBuffer).GetBuffer(), 0, (int)m_STREAM_MemBuffer.Length);
                m_STREAM_MemBuffer.SetLength(0);
            }
            else
            {
                strDataURI = ChWideTextBuffer.Convert(ARR_btNewData, iOffset, iLength);
            }

            m_DataURI = IChDataURI.ParseHeader(strDataURI, m_enCharCodePage);
            return m_DataURI != null;
        }
        /// <summary>
        /// Looks for the first comma. The bytes before it, together with earlier buffered bytes,
        /// form the header; the bytes after it are buffered as the start of the payload. For
        /// example, data:text/plain;base64,SGVs parses the header and buffers 4 payload bytes. A
        /// failed parse skips the rest of the chunk. Without a comma, bytes are buffered, and at
        /// 4096 buffered bytes it stops waiting. DecodeDataURI then reports a format error.
        /// </summary>
        private void DoConsume_DataURI_WaitForHeader(byte[] ARR_btData, int iOffset = 0, int iOffsetUpperBound = -1)
        {
            if (iOffsetUpperBound < 0)
            {
                iOffsetUpperBound = ARR_btData.Length;
            }
            if (iOffset >= iOffsetUpperBound)
            {
                return;
            }

            if (m_STREAM_MemBuffer == null)
            {
                m_STREAM_MemBuffer = new MemoryStream();
            }

            for (int iIndex = iOffset; iIndex < iOffsetUpperBound; iIndex++)
            {
                if (ARR_btData[iIndex] == (byte)',')
                {
                    if (CreateDataURI(ARR_btData, iOffset, iIndex - iOffset))
                    {
                        iOffset = iIndex + 1; // skip comma
                    }
                    else
                    {
                        iOffset = iOffsetUpperBound;
                    }
                    // Switches to DecodeDataURI whether or not the parse succeeded;
                    // ProcessStateChange_DecodeDataURI checks m_DataURI for null.
                    m_enState = EnumState.DecodeDataURI;
                    break;
                }
            }
            iOffsetUpperBound -= iOffset;
            if (iOffsetUpperBound > 0)
            {
                m_STREAM_MemBuffer.Write(ARR_btData, iOffset, iOffsetUpperBound);
                if (m_STREAM_MemBuffer.Length >= 4096)
                {
                    m_enState = EnumState.DecodeDataURI;
                }
                UpdateStatus(iOffsetUpperBound);
            }
        }
        /// <summary>
        /// Decodes the payload bytes buffered after the comma into the output, releases the buffer,
        /// and from then on decodes new bytes directly.
        /// </summary>
        private void DoConsume_DataURI_InitWriteToStream()
        {
            byte[] ARR_btData = FlushMemBuffer(bDisposeMemBuffer: true);
            if (ARR_btData != null)
            {
                m_DataURI.Consume(m_STREAM_WriteTo, ARR_btData, 0, ARR_btData.Length);
                UpdateStatus(ARR_btData.Length);
            }
            m_FUNC_DoConsume = DoConsume_DataURI_WriteToStream;
        }
        private void DoConsume_DataURI_WriteToStream(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset >= iOffsetUpperBound)
            {
                return;
            }
            m_DataURI.Consume(m_STREAM_WriteTo, ARR_btData, iOffset, iOffsetUpperBound);
            if (Mode == IChLocalPrint.EnumMode.DirectRawNetworkPrinting)
            {
                m_STREAM_WriteTo.Flush();
            }
            UpdateStatus(iOffsetUpperBound - iOffset);
        }

        /// <summary>
        /// Lets the decoder write whatever it still holds and counts those bytes. This is skipped
        /// on abort, and the decoder is dropped either way.
        /// </summary>
        private void DirectFilePrinting_FLUSH()
        {
            if (m_DataURI != null && m_STREAM_WriteTo != null && m_enState != EnumState.Abort)
            {
                UpdateStatus(m_DataURI.Flush(m_STREAM_WriteTo));
            }
            m_DataURI = null;
        }
        /// <summary>
        /// Closing switches the sink to discard, so the rest of the job is ignored. The message
        /// shows the expected data URI layout.
        /// </summary>
        private void DirectFilePrinting_ABORT(bool bInvalidFormatError = false)
        {
            Close();
            if (bInvalidFormatError)
            {
                UpdateStatusText("Invalid direct file printing data format.\n"
                    + "data:[<mediatype>][;filename=<filename>][;base64],<data>", true);
            }
        }
        /// <summary>
        /// A null header means parsing failed or the 4096-byte limit was reached. In SaveToFile
        /// mode, the dialog suggests the file name from the URI. Any other mode, None included,
        /// writes a temp file whose content type comes from the URI.
        /// </summary>
        private void ProcessStateChange_DecodeDataURI()
        {
            if (m_DataURI == null)
            {
                DirectFilePrinting_ABORT(bInvalidFormatError: true);
                return;
            }

            switch (Mode)
            {
                case EnumMode.SaveToFile:
                    if (DoPickSaveToFile(m_DataURI.GetFileName(), false))
                    {
                        DoConsume_DataURI_InitWriteToStream();
                    }
                    break;

                case EnumMode.DirectRawNetworkPrinting:
                    if (DirectRawNetwork_INIT())
                    {
                        DoConsume_DataURI_InitWriteToStream();
                    }
                    break;

                default:
                    m_strAbsSaveToFilePath = SharedUtil.CreateTempFile(
                        SharedUtil.ChangeDotFileName(m_DataURI.GetFileName(), "#"));
                    m_strFileContentType = m_DataURI.ContentType;
                    IsTempFile = true;
                    IsSaveOnly = false;
                    m_STREAM_WriteTo = OpenStreamForWrite(m_strAbsSaveToFilePath, bFlushMemBuffer: false);
                    DoConsume_DataURI_InitWriteToStream();
                    break;
            }
        }

        /// <summary>
        /// Trims the configured address. Without settings, the address is null, which
        /// DirectRawNetwork_INIT rejects.
        /// </summary>
        private void GetSettings_DirectRawNetwork(out string strPrinterAddress, out int iPrinterPort)
        {
            if (m_Settings == null)
            {
                strPrinterAddress = null;
                iPrinterPort = IChLocalPrint.DefaultRawNetworkPrinterPort;
            }
            else
            {
                strPrinterAddress = m_Settings.PrinterAddress.Trim();
                iPrinterPort = m_Settings.PrinterPort;
            }
        }
        /// <summary>
        /// Connect blocks until it succeeds or throws. The abort check after it closes the new
        /// connection if Abort or Close has switched the state or sink in the meantime. The
        /// NetworkStream does not own the socket, so DirectRawNetwork_SocketClose releases the
        /// socket separately. Failures show the address and port unless the user aborted, and
        /// always end in Close.
        /// </summary>
        private bool DirectRawNetwork_INIT()
        {
            string strPrinterAddress;
            int iPrinterPort;
            GetSettings_DirectRawNetwork(out strPrinterAddress, out iPrinterPort);
            if (iPrinterPort <= 0)
            {
                iPrinterPort = IChLocalPrint.DefaultRawNetworkPrinterPort;
            }
            try
            {
                DirectRawNetwork_SocketClose();
                if (string.IsNullOrEmpty(strPrinterAddress))
                {
                    throw new Exception("Invalid network printer address.");
                }

                UpdateStatusText(string.Format("Connecting to {0}:{1} for local printing...", strPrinterAddress, iPrinterPort));

                m_SOCKET_NetPrinter = new Socket(SocketType.Stream, ProtocolType.Tcp);
                m_SOCKET_NetPrinter.Connect(strPrinterAddress, iPrinterPort); // fails on non-existing
                m_STREAM_WriteTo = new NetworkStream(m_SOCKET_NetPrinter, false);

                if (m_enState == EnumState.Abort || m_FUNC_DoConsume == new Action<byte[], int, int>(DoConsume_DISCARD))
                {
                    Close();
                    return false;
                }
                m_FUNC_DoConsume = DoConsume_WriteToStream;
                return true;
            }
            catch (Exception ex)
            {
                if (!m_bAbortByUser)
                {
                    UpdateStatusText(ex, String.Format("Network printer address:\n{0}:{1}", strPrinterAddress, iPrinterPort));
                }
            }
            Close();
            return false;
        }
        /// <summary>
        /// The field is cleared before shutdown, so other code sees no socket from that point.
        /// Shutdown throws on a socket that never connected, which is why its exception is ignored.
        /// </summary>
        private void DirectRawNetwork_SocketClose()
        {
            Socket SOCKET_NetPrinter = m_SOCKET_NetPrinter;
            m_SOCKET_NetPrinter = null; // kills any read initiated outside...

            if (SOCKET_NetPrinter != null)
            {
                try
                {
                    SOCKET_NetPrinter.Shutdown(SocketShutdown.Both);
                }
                catch { }
                try
                {
                    SOCKET_NetPrinter.Close();
                    SOCKET_NetPrinter.Dispose();
                }
                catch { }
            }
        }
    }
}
