/*
 * Decodes the host byte stream into screen operations with a small state machine.
 * m_FUNC_ProcessData holds the current handler, DoProcess keeps calling it until the chunk is used
 * up, and handlers swap it to move between plain text, escape dispatch, parameter collection and
 * local print. IChEscCtrlSeqParams collects parameter bytes across chunk boundaries and calls a
 * command handler once its end rule is met. Process blocks while updates are paused, then runs
 * DoProcess synchronously on the screen's dispatcher. Feature flags, new-line modes and options
 * live here too, and the flag setters raise TerminalFeatureChanged when bits change.
 */
using ValvoVia.Sockets;
using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session;
using ValvoVia.Text;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;


namespace ValvoVia.Terminal
{
    public partial class IChTerminal
    {
        /// <summary>
        /// Four boolean options whose setters go through the base class's SetValue. Reset restores
        /// the field defaults, where only TrimClipboardPaste starts true.
        /// </summary>
        public class IChOptions : IChNotifyPropertyChanged
        {
            private bool m_bUseLeftAltAsUnixMeta;
            private bool m_bAutoCopyToClipboard;
            private bool m_bTrimClipboardPaste = true;
            private bool m_bEnableRightClickPaste;

            public bool UseLeftAltAsUnixMeta
            {
                get { return m_bUseLeftAltAsUnixMeta; }
                set { SetValue(ref m_bUseLeftAltAsUnixMeta, value); }
            }

            public bool AutoCopyToClipboard
            {
                get { return m_bAutoCopyToClipboard; }
                set { SetValue(ref m_bAutoCopyToClipboard, value); }
            }

            public bool TrimClipboardPaste
            {
                get { return m_bTrimClipboardPaste; }
                set { SetValue(ref m_bTrimClipboardPaste, value); }
            }

            public bool EnableRightClickPaste
            {
                get { return m_bEnableRightClickPaste; }
                set { SetValue(ref m_bEnableRightClickPaste, value); }
            }

            public virtual void Reset()
            {
                UseLeftAltAsUnixMeta = false;
                AutoCopyToClipboard = false;
                TrimClipboardPaste = true;
                EnableRightClickPaste = false;
            }
        }

        public class WindowTitleEventArgs : EventArgs
        {
            public string WindowTitle { get; private set; }

            public WindowTitleEventArgs(string strWindowTitle)
            {
                WindowTitle = strWindowTitle;
            }
        }
    }

    public partial class IChTerminal
    {
        /// <summary>
        /// Handler signature: the command byte, the shared parameter buffer, the count of valid
        /// bytes in it, and the byte that ended the parameters, which is 0 when none was recorded.
        /// </summary>
        protected delegate void EscCtrlSeqCommandHandler(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter);

        /// <summary>
        /// Collects parameter bytes for one escape sequence and calls its handler when the sequence
        /// is complete. Its state survives between Process calls, so a sequence split across chunks
        /// continues where it stopped. The Init_ variants choose the end rule: the caller appends
        /// bytes itself, a fixed count of bytes is read, or collection stops at the first non-digit
        /// or control byte, which is recorded in LastParamDelimiter rather than stored.
        /// </summary>
        protected class IChEscCtrlSeqParams
        {
            /// <summary>
            /// Feeds stream bytes in and advances iOffset past the bytes used. It returns true once
            /// the command has run and was not re-armed.
            /// </summary>
            public delegate bool DataStreamHandler(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound);

            /// <summary>
            /// Buffer handed directly to handlers. It is usually longer than the data, so handlers
            /// must read only the given length, and the next sequence reuses it.
            /// </summary>
            private byte[] m_ARR_btParams;
            private int m_iWritePos;
            /// <summary>
            /// Bytes still expected in count mode, decremented after each append.
            /// </summary>
            private int m_iWaitCount;
            /// <summary>
            /// Set true just before the handler runs. Any Init during the handler sets it false
            /// again, which tells the caller that a follow-up wait has begun.
            /// </summary>
            private bool m_bIsCompleted;

            private EscCtrlSeqCommandHandler m_FUNC_OnCommandParamsReady;
            private Func<byte, bool> m_FUNC_CheckParamsEnd;

            private const int _CONST_BufIncSize = 16;

            public byte Command { get; private set; }
            public byte LastParamDelimiter { get; private set; }

            /// <summary>
            /// Count of collected bytes. ProcessData_WaitForParams_PRE uses it to accept '&gt;' or
            /// '?' only as the first byte.
            /// </summary>
            public int Length
            {
                get { return m_iWritePos; }
            }

            /// <summary>
            /// Value carried from one stage to the next, such as the OSC number stored by
            /// OnEscCtrlSeqCommand_XTermExt.
            /// </summary>
            public object SavedParams { get; set; }

            public DataStreamHandler OnData { get; private set; }

            public IChEscCtrlSeqParams()
            {
                m_ARR_btParams = new byte[_CONST_BufIncSize];
                // Until an Init_ call, OnData reports completion without consuming any byte.
                OnData = OnData_IGNORE;
            }

            private static bool OnData_IGNORE(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound)
            {
                return true;
            }

            /// <summary>
            /// Used by WaitForParams_PRE, whose handler appends bytes and calls InvokeCommand
            /// itself, so OnData stays a no-op.
            /// </summary>
            public void Init_CustomSeq(byte btCommand, EscCtrlSeqCommandHandler OnCommandParamsReady, bool bRetainPrevParams)
            {
                Init(btCommand, OnCommandParamsReady, -1, bRetainPrevParams, null);

                OnData = OnData_IGNORE;
                m_FUNC_CheckParamsEnd = null;
            }

            public void Init_CountChar(byte btCommand, int iWaitCount, EscCtrlSeqCommandHandler OnCommandParamsReady, bool bRetainPrevParams)
            {
                Init(btCommand, OnCommandParamsReady, iWaitCount, bRetainPrevParams, null);

                OnData = OnData_CountChar;
                m_FUNC_CheckParamsEnd = null;
            }

            public void Init_StopAtNonDigit(byte btCommand, EscCtrlSeqCommandHandler OnCommandParamsReady, object ObjSavedParams = null)
            {
                Init(btCommand, OnCommandParamsReady, -1, false, ObjSavedParams);

                OnData = OnData_CheckParamsEnd;
                m_FUNC_CheckParamsEnd = WaitForParams_StopAtNonDigit;
            }

            public void Init_StopAtNonPrinting(byte btCommand, EscCtrlSeqCommandHandler OnCommandParamsReady, object ObjSavedParams = null)
            {
                Init(btCommand, OnCommandParamsReady, -1, false, ObjSavedParams);

                OnData = OnData_CheckParamsEnd;
                m_FUNC_CheckParamsEnd = WaitForParams_StopAtNonPrinting;
            }

            /// <summary>
            /// Shared setup. With bRetainPrevParams, the write position is kept so new bytes follow
            /// the previous sequence's parameters, as the CSI " and CSI space handlers request.
            /// </summary>
            private void Init(byte btCommand, EscCtrlSeqCommandHandler OnCommandParamsReady, int iWaitCount, bool bRetainPrevParams, object ObjSavedParams)
            {
                Command = btCommand;
                LastParamDelimiter = 0;
                SavedParams = ObjSavedParams;

                if (!bRetainPrevParams) m_iWritePos = 0;
                m_iWaitCount = iWaitCount;

                m_FUNC_OnCommandParamsReady = OnCommandParamsReady;
                m_bIsCompleted = false;
            }

            /// <summary>
            /// Grows the buffer by 16 bytes when full, so the 17th byte of a sequence resizes it
            /// from 16 to 32.
            /// </summary>
            public void Append(byte btAppend)
            {
                if (m_ARR_btParams == null || m_iWritePos >= m_ARR_btParams.Length) Array.Resize(ref m_ARR_btParams, m_iWritePos + _CONST_BufIncSize);
                m_ARR_btParams[m_iWritePos++] = btAppend;
            }

            /// <summary>
            /// Appends bytes until the end test matches; the matching byte is consumed and saved as
            /// LastParamDelimiter, not appended. It returns false if the chunk runs out first,
            /// keeping the collected bytes for the next call.
            /// </summary>
            private bool OnData_CheckParamsEnd(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound)
            {
                while (iOffset < iOffsetUpperBound)
                {
                    if (m_FUNC_CheckParamsEnd(ARR_btData[iOffset]))
                    {
                        LastParamDelimiter = ARR_btData[iOffset++];
                        return InvokeCommand();
                    }

                    Append(ARR_btData[iOffset++]);
                }

                return false;
            }

            /// <summary>
            /// Appends exactly the requested number of bytes, then invokes. For ESC ( 0 the count
            /// is 1, and '0' becomes the single parameter byte.
            /// </summary>
            private bool OnData_CountChar(byte[] ARR_btData, ref int iOffset, int iOffsetUpperBound)
            {
                while (iOffset < iOffsetUpperBound)
                {
                    Append(ARR_btData[iOffset++]);
                    if (--m_iWaitCount == 0) return InvokeCommand();
                }

                return false;
            }

            /// <summary>
            /// Any byte below 32, such as BEL or ESC, ends the text and is consumed as the
            /// delimiter.
            /// </summary>
            private bool WaitForParams_StopAtNonPrinting(byte btCheck)
            {
                return btCheck < 32;
            }

            /// <summary>
            /// Ends at anything outside '0' to '9' (48 to 57).
            /// </summary>
            private bool WaitForParams_StopAtNonDigit(byte btCheck)
            {
                return btCheck < 48 || btCheck > 57;
            }

            private bool InvokeCommand()
            {
                return InvokeCommand(Command, LastParamDelimiter);
            }

            /// <summary>
            /// Also called directly by ProcessData_WaitForParams_PRE with the final byte as the
            /// command and 0 as the delimiter.
            /// </summary>
            public bool InvokeCommand(byte btCommand, byte btParamDelimiter)
            {
                m_bIsCompleted = true;
                m_FUNC_OnCommandParamsReady?.Invoke(btCommand, m_ARR_btParams, m_iWritePos, btParamDelimiter);

                return m_bIsCompleted;
            }
        }
    }

    public partial class IChTerminal
    {
        /// <summary>
        /// Screen model that all drawing and caret calls go through. It also supplies the
        /// dispatcher that Process and the feature notifications run on.
        /// </summary>
        protected ValvoVia.Terminal.Controls.IIChTerminalScreen m_SCREEN;

        protected IChOptions m_OPT;

        /// <summary>
        /// Current byte handler of the input state machine. Handlers reassign it to change how the
        /// next bytes are read, and ResetProcessDataFunction restores ProcessData_NORMAL.
        /// </summary>
        protected ReceiveDataCallback m_FUNC_ProcessData;
        protected SendDataCallback m_FUNC_SendData;
        protected FeedOutputLineCallback m_FUNC_FeedOutputLine;

        private const string _CONST_strDefTerminalAnswerback = "vt100";

        protected IChTerminal.IChEscCtrlSeqParams m_EscCtrlSeqParams = new IChTerminal.IChEscCtrlSeqParams();

        /// <summary>
        /// Created on the first pause. While it is unsignaled, Process blocks its calling thread
        /// before touching the screen.
        /// </summary>
        private ManualResetEvent m_EVENT_PauseProcessingData;

        /// <summary>
        /// Decodes text bytes with the selected code page; OSC text is decoded with it too.
        /// </summary>
        private IChWideTextBuffer m_TextBuffer = new IChWideTextBuffer();

        #region Terminal Operating Parameters

        private string m_strTerminalAnswerback = _CONST_strDefTerminalAnswerback;

        private EnumCharSet m_enCharSet_SELECTED;
        /// <summary>
        /// Designated sets for G0 (index 0) and G1 (index 1). SI and SO copy one of them into
        /// m_enCharSet_SELECTED.
        /// </summary>
        private EnumCharSet[] m_enCharSet_AVAIL = new EnumCharSet[2];

        /// <summary>
        /// RECV governs how received CR and LF move the caret; SEND selects the bytes
        /// GetNewLineToSend produces.
        /// </summary>
        private EnumNewLineMode m_enNewLineMode_RECV;
        private EnumNewLineMode m_enNewLineMode_SEND;

        /// <summary>
        /// Flags restored by TerminalFeatures_INIT. The constructor sets both fields to LineWrap
        /// alone.
        /// </summary>
        private EnumTerminalFeature m_enInitialTerminalFeatureFlags;
        private EnumTerminalFeature m_enTerminalFeatureFlags;

        private string m_strBeepSoundFileName = null;
        private int m_iBeepSoundVolume = 50;

        /// <summary>
        /// Cached result of GetNewLineToSend. SetNewLineMode, mode 20 and Reset set it to null so
        /// the next call rebuilds it.
        /// </summary>
        private byte[] m_ARR_btNewLine;
        #endregion

        #region Protected Attributes

        /// <summary>
        /// One saved cursor state per screen buffer; see TerminalState_ENSURE.
        /// </summary>
        private IChTerminalState m_TerminalState_MAIN;
        private IChTerminalState m_TerminalState_ALT;
        #endregion

        #region Event Handling Functions

        /// <summary>
        /// Raised from ProcessData_NORMAL for each BEL byte. Processing runs inside
        /// Dispatcher.Invoke, so this happens on the screen's dispatcher thread.
        /// </summary>
        public event EventHandler GotBellSoundChar;
        /// <summary>
        /// Raised synchronously on the screen dispatcher by NotifyTerminalFeatureChanged.
        /// </summary>
        public event EventHandler<TerminalFeatureEventArgs> TerminalFeatureChanged;

        #endregion

        #region Public Interfaces

        /// <summary>
        /// Starts in plain-text mode, with LineWrap as both the current and the initial feature
        /// set.
        /// </summary>
        public IChTerminal(IIChTerminalScreen TerminalScreen, SendDataCallback SendDataFunc)
        {
            m_SCREEN = TerminalScreen;
            m_FUNC_SendData = SendDataFunc;
            m_FUNC_ProcessData = ProcessData_NORMAL;
            m_enInitialTerminalFeatureFlags = m_enTerminalFeatureFlags = EnumTerminalFeature.LineWrap;
        }

        public void SetOptions(IChOptions Options)
        {
            m_OPT = Options;
        }

        public IChOptions OPT
        {
            get { return m_OPT; }
        }

        public string TerminalAnswerback
        {
            get { return m_strTerminalAnswerback; }
            set { m_strTerminalAnswerback = value; }
        }

        /// <summary>
        /// The setter passes !value as TerminalFeatures_SET's bClear argument, so assigning false
        /// clears the flag.
        /// </summary>
        public bool IsLineAutoWrapEnabled
        {
            get { return TerminalFeatures_ISSET(EnumTerminalFeature.LineWrap); }
            set { TerminalFeatures_SET(EnumTerminalFeature.LineWrap, !value); }
        }

        /// <summary>
        /// Same pattern as IsLineAutoWrapEnabled. SendNewLine runs its bytes through Process when
        /// this flag is set.
        /// </summary>
        public bool IsLocalEchoEnabled
        {
            get { return TerminalFeatures_ISSET(EnumTerminalFeature.LocalEcho); }
            set { TerminalFeatures_SET(EnumTerminalFeature.LocalEcho, !value); }
        }

        /// <summary>
        /// When true, DoProcess shows received chunks as hex dumps instead of interpreting them.
        /// </summary>
        public bool IsHexModeEnabled
        {
            get;
            set;
        }

        public void SetBeepSound(string strSoundFileName, int iVolume)
        {
            m_strBeepSoundFileName = strSoundFileName;
            m_iBeepSoundVolume = iVolume;
        }

        public string BeepSoundFileName
        {
            get { return m_strBeepSoundFileName; }
        }

        public int BeepSoundVolume
        {
            get { return m_iBeepSoundVolume; }
        }

        public void SetFeedOutputLineCallback(FeedOutputLineCallback FeedOutputLineFunc)
        {
            m_FUNC_FeedOutputLine = FeedOutputLineFunc;
        }

        /// <summary>
        /// Full reset: it stops the macro and any print job, restores the initial emulator state,
        /// and forgets the saved cursors and the alternate-screen swap buffer. It also clears the
        /// remote folder path along with its direct-request block, releases a paused Process call
        /// and drops the cached newline bytes.
        /// </summary>
        public void Reset(bool bClearScreen, bool bClearLineBuffer)
        {
            EndMacro();
            LocalPrint_ABORT();

            ResetToInitState(bClearScreen, bClearLineBuffer);
            ResetSavedTerminalStates();
            m_SCREEN.ResetScreenSwapBuffer();
            m_strRemoteFolderPath = string.Empty;
            m_bRemoteFolderPath_IsDirectRequest = false;

            // Signals the pause event so a thread blocked in Process can continue, which also ends
            // the pause.
            m_EVENT_PauseProcessingData?.Set();
            m_ARR_btNewLine = null;
        }

        public void DispatchToUI(Action DoThis)
        {
            m_SCREEN.DispatchToUI(DoThis);
        }

        public CharacterEncoding.CodePage CharacterCodePage
        {
            get { return m_TextBuffer.CodePage; }
        }

        public void SetCharacterEncoding(CharacterEncoding.CodePage enCodePage)
        {
            m_TextBuffer.SetCharacterEncoding(enCodePage);
        }

        /// <summary>
        /// Shows the caret only when HideCursor is off, so after ESC[?25l the caret stays hidden.
        /// </summary>
        protected void ShowCaret()
        {
            if (TerminalFeatures_ISSET(EnumTerminalFeature.HideCursor))
                return;
            m_SCREEN.ShowCaret();
        }

        protected void HideCaret()
        {
            m_SCREEN.HideCaret();
        }

        /// <summary>
        /// Any mode change discards the cached newline bytes.
        /// </summary>
        public void SetNewLineMode(EnumNewLineMode enMode, bool bSend)
        {
            m_ARR_btNewLine = null;
            if (bSend)
                m_enNewLineMode_SEND = enMode;
            else
                m_enNewLineMode_RECV = enMode;
        }

        public EnumNewLineMode GetNewLineMode(bool bSend)
        {
            return bSend ? m_enNewLineMode_SEND : m_enNewLineMode_RECV;
        }

        /// <summary>
        /// Applies the new flags at once, replacing the current ones and notifying listeners with
        /// All.
        /// </summary>
        public void SetInitialTerminalFeatures(EnumTerminalFeature enFeatureFlags)
        {
            m_enInitialTerminalFeatureFlags = enFeatureFlags;
            TerminalFeatures_INIT();
        }

        public void TerminalFeatures_INIT()
        {
            m_enTerminalFeatureFlags = m_enInitialTerminalFeatureFlags;
            NotifyTerminalFeatureChanged(EnumTerminalFeature.All);
        }

        public void TerminalFeatures_UPDATE(EnumTerminalFeature enFlag, bool bSet)
        {
            if (bSet)
                TerminalFeatures_SET(enFlag);
            else
                TerminalFeatures_CLEAR(enFlag);
        }

        /// <summary>
        /// With bClear true this behaves as TerminalFeatures_CLEAR. Otherwise it returns early when
        /// every bit of enFlag is already set, so listeners hear only of actual changes.
        /// </summary>
        public void TerminalFeatures_SET(EnumTerminalFeature enFlag, bool bClear = false)
        {
            if (bClear)
            {
                TerminalFeatures_CLEAR(enFlag);
                return;
            }

            if ((m_enTerminalFeatureFlags & enFlag) == enFlag) return;

            m_enTerminalFeatureFlags |= enFlag;
            NotifyTerminalFeatureChanged(enFlag);
        }

        /// <summary>
        /// Returns early only when none of the bits are set; for a multi-bit mask, it clears all of
        /// them if any one is set.
        /// </summary>
        public void TerminalFeatures_CLEAR(EnumTerminalFeature enFlag)
        {
            if ((m_enTerminalFeatureFlags & enFlag) == 0) return;
            m_enTerminalFeatureFlags &= ~enFlag;
            NotifyTerminalFeatureChanged(enFlag);
        }

        /// <summary>
        /// Raises the event synchronously on the screen dispatcher. It passes both the changed mask
        /// and the full flag set, so handlers see the state after the change.
        /// </summary>
        private void NotifyTerminalFeatureChanged(EnumTerminalFeature enChangedFeatures)
        {
            TerminalFeatureEventArgs Args = new TerminalFeatureEventArgs(enChangedFeatures, m_enTerminalFeatureFlags);
            m_SCREEN.Dispatcher.Invoke(() => UIHelper.SafeEventHandlerCall(TerminalFeatureChanged, this, Args));
        }

        /// <summary>
        /// True if any bit of enFlag is set; with a multi-bit mask this is not an all-bits test.
        /// </summary>
        public bool TerminalFeatures_ISSET(EnumTerminalFeature enFlag)
        {
            return ((m_enTerminalFeatureFlags & enFlag) != 0);
        }

        protected void SendData(byte[] ARR_btSend, int iOffset, int iSize)
        {
            m_FUNC_SendData(ARR_btSend, iOffset, iSize);
        }

        /// <summary>
        /// Builds the newline bytes on first use. With local echo on and not suppressed, the bytes
        /// first go through Process as if received, which waits while paused and runs on the
        /// dispatcher; then they are sent.
        /// </summary>
        public void SendNewLine(bool bSupressLocalEcho = false)
        {
            if (m_ARR_btNewLine == null)
                GetNewLineToSend();

            if (!bSupressLocalEcho && TerminalFeatures_ISSET(EnumTerminalFeature.LocalEcho))
                ProcessLocalEcho(m_ARR_btNewLine);

            SendData(m_ARR_btNewLine, 0, m_ARR_btNewLine.Length);
        }

        /// <summary>
        /// Explicit CR, LF or CRLF modes give those bytes. Any other mode depends on AutoLineFeed:
        /// set gives 0x0D 0x0A, and clear gives 0x0D alone. The array stays cached until
        /// m_ARR_btNewLine is cleared.
        /// </summary>
        public byte[] GetNewLineToSend()
        {
            if (m_ARR_btNewLine == null)
            {
                switch (m_enNewLineMode_SEND)
                {
                    case EnumNewLineMode.CR: m_ARR_btNewLine = new byte[] { 0x0D }; break;
                    case EnumNewLineMode.LF: m_ARR_btNewLine = new byte[] { 0x0A }; break;
                    case EnumNewLineMode.CRLF: m_ARR_btNewLine = new byte[] { 0x0D, 0x0A }; break;
                    default: m_ARR_btNewLine = TerminalFeatures_ISSET(EnumTerminalFeature.AutoLineFeed) ? new byte[] { 0x0D, 0x0A } : new byte[] { 0x0D }; break;
                }
            }

            return m_ARR_btNewLine;
        }

        public void ProcessLocalEcho(byte[] ARR_btEcho)
        {
            Process(ARR_btEcho, 0, ARR_btEcho.Length);
        }

        public void ProcessLocalEcho(byte[] ARR_btEcho, int iOffset, int iSize)
        {
            Process(ARR_btEcho, iOffset, iSize);
        }

        /// <summary>
        /// Pausing creates or resets the event so the next Process call blocks, and resuming sets
        /// it. A call already inside DoProcess is not interrupted.
        /// </summary>
        public void PauseScreenUpdate(bool bPause)
        {
            if (bPause)
            {
                if (m_EVENT_PauseProcessingData == null)
                    m_EVENT_PauseProcessingData = new ManualResetEvent(false);
                else m_EVENT_PauseProcessingData.Reset();
            }
            else
                m_EVENT_PauseProcessingData?.Set();
        }

        /// <summary>
        /// Handles one chunk between BeginUpdate and EndUpdate. An active transfer takes input
        /// first and returns the offset where screen processing resumes, and the capture then gets
        /// the raw bytes from that offset. In hex mode the whole rest is dumped. Otherwise the
        /// current handler is called repeatedly; because handlers replace m_FUNC_ProcessData, one
        /// chunk can pass through several of them. A handler that stays installed must advance
        /// iOffset, or this loop would not end.
        /// </summary>
        private int DoProcess(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            m_SCREEN.BeginUpdate(iOffsetUpperBound - iOffset);
            if (m_XZModem != null) iOffset = m_XZModem.FeedData(ARR_btData, iOffset, iOffsetUpperBound);
            m_SessionDataCapture?.FeedData(ARR_btData, iOffset, iOffsetUpperBound);

            if (IsHexModeEnabled)
            {
                ProcessData_HEX(ARR_btData, iOffset, iOffsetUpperBound);
                iOffset = iOffsetUpperBound;
            }
            else while (iOffset < iOffsetUpperBound)
            {
                iOffset = m_FUNC_ProcessData(ARR_btData, iOffset, iOffsetUpperBound);
            }

            m_SCREEN.EndUpdate();

            return iOffset;
        }

        /// <summary>
        /// Entry point for received bytes; the third argument is an exclusive upper bound, not a
        /// length. It blocks while paused, processes synchronously on the dispatcher, and then lets
        /// an active print job report a state change through LocalPrint_OnEnd. It always returns
        /// iOffsetUpperBound rather than the offset DoProcess returns.
        /// </summary>
        public int Process(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            m_EVENT_PauseProcessingData?.WaitOne();

            m_SCREEN.Dispatcher.Invoke(() => { return DoProcess(ARR_btData, iOffset, iOffsetUpperBound); });
            m_LocalPrint?.ProcessStateChange(LocalPrint_OnEnd);
            return iOffsetUpperBound;
        }

        #endregion

        #region Data Processing Methods

        protected void ResetProcessDataFunction()
        {
            m_FUNC_ProcessData = ProcessData_NORMAL;
        }

        /// <summary>
        /// Plain-text handler. Bytes of 32 and above, including those above 127, are gathered into
        /// a run. A control byte first writes that run and flushes the text buffer, then acts;
        /// control bytes without a case, such as 0x00, are dropped. ESC switches to ProcessData_ESC
        /// and returns at once, so DoProcess continues with the next byte under the new handler. A
        /// run that reaches the chunk end is written without flushing the text buffer.
        /// </summary>
        protected int ProcessData_NORMAL(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            int iTextStart = iOffset;
            int iTextEnd = iTextStart;

            while (iOffset < iOffsetUpperBound)
            {
                if (ARR_btData[iOffset] >= 32)
                {
                    iOffset++;
                    iTextEnd++;
                    continue;
                }

                if (iTextStart < iTextEnd) WriteToScreen(ARR_btData, iTextStart, iTextEnd - iTextStart);
                FlushTextBuffer();

                switch (ARR_btData[iOffset++])
                {
                    case 0x0E:                      // SO (Shift Out)
                        m_enCharSet_SELECTED = m_enCharSet_AVAIL[1];
                        break;

                    case 0x0F:                      // SI (Shift In)
                        m_enCharSet_SELECTED = m_enCharSet_AVAIL[0];
                        break;

                    case 0x07:                      // BEL (Bell)
                        UIHelper.SafeEventHandlerCall(GotBellSoundChar, this);
                        break;

                    case 0x08:                      // BS (Backspace)
                        m_SCREEN.MoveCaretLeft(1);
                        break;

                    case 0x09:                      // Horizontal Tab
                        m_SCREEN.JumpToNextTab();
                        break;

                    case 0x0D:                      // CR (Carriage Return)
                        m_SCREEN.MoveCaretToLineStart();
                        // In CR receive mode, a lone CR also starts a new line and reports it to
                        // the capture and the output-line callback.
                        if (m_enNewLineMode_RECV == EnumNewLineMode.CR)
                        {
                            m_SCREEN.MoveCaretLineDown(1, true);
                            m_SessionDataCapture?.FeedNewLine();
                            m_FUNC_FeedOutputLine?.Invoke(string.Empty, true);
                        }
                        break;

                    case 0x0A:                      // LF (Line Feed)
                        m_SCREEN.MoveCaretLineDown(1, true);
                        m_SessionDataCapture?.FeedNewLine();
                        m_FUNC_FeedOutputLine?.Invoke(string.Empty, true);
                        // LF always moves down and is reported as a line break. It returns to
                        // column 0 only in LF receive mode, or in SysDef mode with AutoLineFeed
                        // set. So in SysDef mode without AutoLineFeed, CR LF ends at column 0 only
                        // because of the CR.
                        if (m_enNewLineMode_RECV == EnumNewLineMode.LF || (m_enNewLineMode_RECV == EnumNewLineMode.SysDef && TerminalFeatures_ISSET(EnumTerminalFeature.AutoLineFeed)))
                        {
                            m_SCREEN.MoveCaretToLineStart();
                        }
                        break;

                    case 0x0B:                      // Vertical Tab
                    case 0x0C:                      // FF (Form Feed)
                        m_SCREEN.MoveCaretLineDown(1, true);
                        // VT and FF act as a line feed but are not reported to the capture or the
                        // output-line callback.
                        if (TerminalFeatures_ISSET(EnumTerminalFeature.AutoLineFeed)) m_SCREEN.MoveCaretToLineStart();
                        break;

                    case 0x1B:                      // Escape Sequence Start
                        m_FUNC_ProcessData = ProcessData_ESC;
                        return iOffset;
                }

                iTextStart = iTextEnd = iOffset;
            }

            if (iTextStart < iTextEnd) WriteToScreen(ARR_btData, iTextStart, iTextEnd - iTextStart);

            return iOffset;
        }

        /// <summary>
        /// Starts CSI parameter collection. ProcessData_WaitForParams_PRE appends the bytes itself
        /// rather than through the collector's OnData.
        /// </summary>
        protected void WaitForParams_PRE(EscCtrlSeqCommandHandler OnCommandReady, bool bRetainPrevParams = false)
        {
            m_EscCtrlSeqParams.Init_CustomSeq(0, OnCommandReady, bRetainPrevParams);
            m_FUNC_ProcessData = ProcessData_WaitForParams_PRE;
        }

        /// <summary>
        /// Collects CSI parameters: digits and ';', plus '&gt;' or '?' only as the first byte. A
        /// control byte inside the sequence is executed at once through ProcessData_NORMAL, and
        /// collection continues. Any other byte of 32 or more is the final command: for ESC[2J, '2'
        /// is collected and 'J' calls OnEscCtrlSeqCommand_LSBK. The normal handler is restored only
        /// if the command finished and did not install another handler itself, as CSI i and CSI "
        /// do.
        /// </summary>
        protected int ProcessData_WaitForParams_PRE(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            ReceiveDataCallback ProcessDataFunc = m_FUNC_ProcessData;
            while (iOffset < iOffsetUpperBound)
            {
                byte btChar = ARR_btData[iOffset++];
                bool bIsParam;

                switch (btChar)
                {
                    case 0x3B: // ';' ESC Command parameter delimiter
                        bIsParam = true;
                        break;

                    case 0x3E: // '>' DEC's VT* ESC command modifier
                    case 0x3F: // '?' DEC's VT* ESC command modifier
                        bIsParam = m_EscCtrlSeqParams.Length == 0;
                        break;

                    default:
                        bIsParam = btChar >= 0x30 && btChar <= 0x39; // '0' through '9'
                        break;
                }

                if (bIsParam)
                {
                    m_EscCtrlSeqParams.Append(btChar);
                }
                else if (btChar < 32)
                {
                    ProcessData_NORMAL(ARR_btData, iOffset - 1, iOffset);
                }
                else
                {
                    if (m_EscCtrlSeqParams.InvokeCommand(btChar, 0) && ProcessDataFunc == m_FUNC_ProcessData) ResetProcessDataFunction();
                    break;
                }
            }

            return iOffset;
        }

        /// <summary>
        /// Waits for a fixed number of bytes after the command byte; the two variants below wait
        /// for a terminator instead. All three install ProcessData_WaitForParams_POST.
        /// </summary>
        protected void WaitForParams_POST_CountChar(byte btCommand, int iWaitCount, EscCtrlSeqCommandHandler OnCommandReady, bool bRetainPrevParams = false)
        {
            m_EscCtrlSeqParams.Init_CountChar(btCommand, iWaitCount, OnCommandReady, bRetainPrevParams);
            m_FUNC_ProcessData = ProcessData_WaitForParams_POST;
        }

        protected void WaitForParams_POST_StopAtNonDigit(byte btCommand, EscCtrlSeqCommandHandler OnCommandReady, object ObjSavedParam = null)
        {
            m_EscCtrlSeqParams.Init_StopAtNonDigit(btCommand, OnCommandReady, ObjSavedParam);
            m_FUNC_ProcessData = ProcessData_WaitForParams_POST;
        }

        protected void WaitForParams_POST_StopAtNonPrinting(byte btCommand, EscCtrlSeqCommandHandler OnCommandReady, object ObjSavedParam = null)
        {
            m_EscCtrlSeqParams.Init_StopAtNonPrinting(btCommand, OnCommandReady, ObjSavedParam);
            m_FUNC_ProcessData = ProcessData_WaitForParams_POST;
        }

        /// <summary>
        /// Feeds the chunk to the collector's current OnData mode. It restores the normal handler
        /// only when the command finished without re-arming and did not replace this handler.
        /// </summary>
        protected int ProcessData_WaitForParams_POST(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            ReceiveDataCallback ProcessDataFunc = m_FUNC_ProcessData;
            if (m_EscCtrlSeqParams.OnData(ARR_btData, ref iOffset, iOffsetUpperBound) && ProcessDataFunc == m_FUNC_ProcessData)
                ResetProcessDataFunction();
            return iOffset;
        }

        /// <summary>
        /// Dispatches the byte after ESC. Multi-byte sequences install a parameter wait and return,
        /// leaving that handler in place. Single-byte commands run and fall through to restore
        /// ProcessData_NORMAL, as do unknown bytes, which are dropped. 'D' and 'H' depend on
        /// VT52Compat: in VT52 mode they move left and go home, and otherwise they are line feed
        /// and set tab. 'A', 'B', 'C', 'J' and 'K' always act as VT52 commands.
        /// </summary>
        protected int ProcessData_ESC(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            switch (ARR_btData[iOffset++])
            {
                case 0x5B: // '['
                    WaitForParams_PRE(OnEscCtrlSeqCommand_LSBK);
                    return iOffset;

                case 0x23: // '#'
                    WaitForParams_POST_CountChar(0x23, 1, OnEscCtrlSeqCommand_SHARP);
                    return iOffset;

                case 0x28: // '('
                    WaitForParams_POST_CountChar(0x28, 1, OnEscCtrlSeqCommand_SelectCharSet_G0);
                    return iOffset;

                case 0x29: // ')'
                    WaitForParams_POST_CountChar(0x29, 1, OnEscCtrlSeqCommand_SelectCharSet_G1);
                    return iOffset;

                case 0x59: // 'Y'                  // Ylne + ' '(0x20) + Column + ' '(0x20)
                    WaitForParams_POST_CountChar(0x59, 2, OnEscCtrlSeqCommand_VT52_DirectCursorMove);
                    return iOffset;

                case 0x5D: // ']'                  // Esc + ]Ps;Pt + Exit char
                    WaitForParams_POST_StopAtNonDigit(0x5D, OnEscCtrlSeqCommand_XTermExt);
                    return iOffset;

                case 0x63: // 'c'
                    // ESC c uses ResetToInitState's default arguments, so the screen and
                    // scrollback are cleared as well.
                    ResetToInitState();
                    break;

                case 0x4A: // 'J'
                    VT52_EraseScreen(); break;

                case 0x4B: // 'K'
                    VT52_EraseLine(); break;

                case 0x41: // 'A'                  // CUU (Cursor Up)
                    VT52_CursorUp(); break;

                case 0x42: // 'B'      VT52 only   // CUD (Cursor Down)
                    VT52_CursorDown(); break;

                case 0x43: // 'C'      VT52 only   // CUF (Cursor Forward)
                    VT52_CursorRight(); break;

                case 0x44: // 'D'      VT52 only   // CUB (Cursor Backward)
                    if (TerminalFeatures_ISSET(EnumTerminalFeature.VT52Compat)) VT52_CursorLeft(); else LineFeed();
                    break;

                case 0x48: // 'H'      VT52 only   // CUP (Cursor Home) and
                    if (TerminalFeatures_ISSET(EnumTerminalFeature.VT52Compat)) VT52_CursorHome(); else m_SCREEN.SetTab();
                    break;

                case 0x45: // 'E'                  // NEL (Next Line)
                    NextLine(); break;

                case 0x49: // 'I'      VT52 only
                    VT52_ReverseLineFeed(); break;

                case 0x4D: // 'M'                  // RI (Reverse LineFeed)
                    ReverseLineFeed(); break;

                case 0x3D: // '='                  // Numeric Keypad Mode
                    AltKeypadMode_Enter(); break;

                case 0x3E: // '>'                  // Normal Keypad Mode
                    AltKeypadMode_Exit(); break;

                case 0x3C: // '<'                  // ANSI/VT52 Mode
                    ANSIMode_Enter(); break;

                case 0x37: // '7'                  // Save Cursor & Attrib
                    SaveCursor(); break;

                case 0x38: // '8'                  // Restore Cursor & Attrib
                    RestoreCursor(); break;

                case 0x46: // 'F'                  // Special Graphics Character
                    VT52_GraphicMode_Enter(); break;

                case 0x47: // 'G'                  // Exit Graphics Mode
                    VT52_GraphicMode_Exit(); break;

                case 0x5A: // 'Z'                  // Identify terminal
                    VT52_Identify(); break;

                case 0x2A: // '*'                  // Deisgnate 96 Char Sec G2
                    // Designations for G2 and G3 consume their set byte and are ignored.
                    WaitForParams_POST_CountChar(0x2A, 1, OnEscCtrlSeqCommand_IGNORE);
                    return iOffset;

                case 0x2B: // '+'                  // Deisgnate 96 Char Sec G3
                    WaitForParams_POST_CountChar(0x2B, 1, OnEscCtrlSeqCommand_IGNORE);
                    return iOffset;
            }

            ResetProcessDataFunction();
            return iOffset;
        }

        /// <summary>
        /// CSI final-byte dispatcher, called by ProcessData_WaitForParams_PRE with the collected
        /// parameters; final bytes without a case are ignored.
        /// </summary>
        protected void OnEscCtrlSeqCommand_LSBK(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            switch (btCommand)
            {
                // Erase Display in Display
                case 0x4A: // 'J'
                    EraseScreen(ParamBlob, iParamLength); break;

                // Erase Line in Display
                case 0x4B: // 'K'
                    EraseLine(ParamBlob, iParamLength); break;

                //
                // Begin Cursor Control
                // 

                // Moves cursor to home position (0, 0)
                case 0x48: // 'H'
                case 0x66: // 'f'
                    CursorMove(ParamBlob, iParamLength); break;

                // Moves cursor to specified tab stop or resets all tab stops
                case 0x67: // 'g'
                    ClearTab(ParamBlob, iParamLength); break;

                // Moves cursor up by specified amount
                case 0x41: // 'A'
                    CursorUp(ParamBlob, iParamLength); break;

                // Moves cursor down by specified amount
                case 0x42: // 'B'
                case 0x65: // 'e'
                    CursorDown(ParamBlob, iParamLength); break;

                // Moves cursor right by digit amount
                case 0x43: // 'C'
                case 0x61: // 'a'
                    CursorRight(ParamBlob, iParamLength); break;

                // Moves cursor left by digit amount
                case 0x44: // 'D'
                    CursorLeft(ParamBlob, iParamLength); break;
                //
                // End Cursor Control
                //

                // Set Top & Bottom Margins and Move Cursor to Home
                case 0x72: // 'r'
                    SetTopBottomMargins(ParamBlob, iParamLength); break;

                // Set character attribute
                case 0x6D: // 'm'
                    SetCharATTR(ParamBlob, iParamLength); break;

                // Set mode
                case 0x68: // 'h'
                    SetMode(ParamBlob, iParamLength, true); break;

                // Rest mode
                case 0x6C: // 'l'
                    SetMode(ParamBlob, iParamLength, false); break;

                // Response to Terminal: Identify Terminal
                case 0x63: // 'c'
                    VT100_ReportDeviceAttributes(ParamBlob, iParamLength); break;

                // Response to Terminal
                case 0x6E: // 'n'
                    VT100_ReportDeviceStatus(ParamBlob, iParamLength); break;

                // Insert specified number of spaces at cursor position
                case 0x40: // '@'
                    InsertSpaceChar(ParamBlob, iParamLength); break;

                // Insert specified number of lines at cursor position
                case 0x4C: // 'L'
                    InsertLine(ParamBlob, iParamLength); break;

                // Delete specified number of chars at cursor position
                case 0x50: // 'P'
                    DeleteChar(ParamBlob, iParamLength); break;

                // Delete specified number of lines at cursor position
                case 0x4D: // 'M'
                    DeleteLine(ParamBlob, iParamLength); break;

                // Process Printing
                case 0x69: // 'i'
                    LocalPrint_START(ParamBlob, iParamLength); break;

                // VT220 Erase Char
                case 0x58: // 'X'
                    VT220_EraseChar(ParamBlob, iParamLength); break;

                // Set ANSI conformance level (VT220)
                // Now we will do nothing but wait for one more param char
                case 0x22: // '"'
                    // With bRetainPrevParams true, the byte after '"' is appended to the
                    // parameters already collected before the ignoring handler runs.
                    WaitForParams_POST_CountChar(0x22, 1, OnEscCtrlSeqCommand_IGNORE, true); break;

                // Set number of bits for ANSI conformance (VT220)
                // Now we will do nothing but wait for one more param char
                case 0x20: // ' '
                    WaitForParams_POST_CountChar(0x20, 1, OnEscCtrlSeqCommand_IGNORE, true); break;

                // Cursor Absolute Column Position
                case 0x47: // 'G'
                case 0x60: // '`'
                    ANSI_CursorSetPos(true, ParamBlob, iParamLength); break;
                // Cursor Absolute Line Position
                case 0x64: // 'd'
                    ANSI_CursorSetPos(false, ParamBlob, iParamLength); break;
                // Cursor Next Line
                case 0x45: // 'E'
                    ANSI_CursorUpDownCR(true, ParamBlob, iParamLength); break;
                // Cursor Previous Line
                case 0x46: // 'F'
                    ANSI_CursorUpDownCR(false, ParamBlob, iParamLength); break;

                // Scroll up & down
                case 0x53: // 'S'
                    ANSI_ScrollScreen(false, ParamBlob, iParamLength); break;
                case 0x54: // 'T'
                    ANSI_ScrollScreen(true, ParamBlob, iParamLength); break;

                // Forward Tabulation
                case 0x49: // 'I'
                    ANSI_RepeatTab(false, ParamBlob, iParamLength); break;
                // Backward Tabulation
                case 0x5A: // 'Z'
                    ANSI_RepeatTab(true, ParamBlob, iParamLength); break;

                default: break;
            }
        }

        protected static void OnEscCtrlSeqCommand_IGNORE(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            // Do nothing if the ESC contorl sequence contains a command we don't support
        }

        /// <summary>
        /// Hex mode output: a header line with the local time and byte count, a blank line, the hex
        /// lines from ByteUtil, and another blank line. Nothing is written for an empty range.
        /// </summary>
        private void ProcessData_HEX(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (iOffset < iOffsetUpperBound)
            {
                WriteToScreen_SingleLine(string.Format("<RCVD> {0} ({1} bytes)", DateTimeOffset.Now.ToString("G"), iOffsetUpperBound - iOffset));
                WriteToScreen_NewLine();
                ByteUtil.PrintAsHexDisplayLines(ARR_btData, iOffset, iOffsetUpperBound, WriteToScreen_SingleLine);
                WriteToScreen_NewLine();
            }
        }

        /// <summary>
        /// Parses ASCII parameters into the shared m_LIST_iCmdParams, which is cleared on entry and
        /// also returned through ParamsList. Fields split at ';', an empty field counts as 0, and
        /// leading bytes of 32 or less are skipped: "1;;5" gives [1, 0, 5] and "1;" gives [1]. A
        /// non-numeric field stops parsing when a ';' follows it and is dropped at the end, so
        /// "1;x;3" gives [1]. Returns the count of parsed values.
        /// </summary>
        protected int ParseAsNumberList(out IList<int> ParamsList, byte[] ARR_btData, int iOffset, int iSize)
        {
            int iNumber;
            byte btChar;
            string strTempChars = string.Empty;

            m_LIST_iCmdParams.Clear();
            ParamsList = m_LIST_iCmdParams;
            if (iSize <= 0) return 0;

            iSize += iOffset;
            while (iOffset < iSize)
            {
                btChar = ARR_btData[iOffset++];

                if (btChar == 0x3B) // ';'
                {
                    iNumber = 0;
                    if (strTempChars.Length > 0 && !int.TryParse(strTempChars, out iNumber))
                        return m_LIST_iCmdParams.Count;

                    m_LIST_iCmdParams.Add(iNumber);
                    strTempChars = string.Empty;
                }
                else if (strTempChars.Length > 0 || btChar > 32)
                {
                    strTempChars += (char)btChar;
                }
            }

            if (strTempChars.Length > 0 && int.TryParse(strTempChars, out iNumber))
                m_LIST_iCmdParams.Add(iNumber);

            return m_LIST_iCmdParams.Count;
        }
        #endregion

        #region Utility Methods

        /// <summary>
        /// Integer codes for the new-line modes: CR 1, CRLF 2, LF 3, anything else 0.
        /// IntToEnumNewLineMode maps them back and sends unknown numbers to SysDef, so the values
        /// round-trip.
        /// </summary>
        public static int EnumNewLineModeToInt(EnumNewLineMode enNewLineMode)
        {
            switch (enNewLineMode)
            {
                case EnumNewLineMode.CR: return 1;
                case EnumNewLineMode.CRLF: return 2;
                case EnumNewLineMode.LF: return 3;
                default: return 0;
            }
        }

        public static EnumNewLineMode IntToEnumNewLineMode(int iNewLineMode)
        {
            switch (iNewLineMode)
            {
                case 1: return EnumNewLineMode.CR;
                case 2: return EnumNewLineMode.CRLF;
                case 3: return EnumNewLineMode.LF;
                default: return EnumNewLineMode.SysDef;
            }
        }

        public static string EnumNewLineModeToDisplayText(EnumNewLineMode enNewLineMode, bool bForLocal)
        {
            switch (enNewLineMode)
            {
                case EnumNewLineMode.CR: return "CR";
                case EnumNewLineMode.CRLF: return "CR+LF";
                case EnumNewLineMode.LF: return "LF";

                default:
                    return bForLocal ? "Auto (CR)" : "Auto (CR+LF)";
            }
        }
        #endregion
    }
}
