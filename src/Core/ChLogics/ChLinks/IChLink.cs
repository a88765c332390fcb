/*
 * Base class for a terminal link; subclasses override Connect, SendData, Close and the info
 * methods. The lifecycle runs in order: SetCallbackFunctions stores the callbacks and enters
 * Created. Until OnConnected, m_FUNC_ProcessData stays on a handler that ignores data. OnConnected
 * then switches it to the receive callback and enters UserInteractionReady. Close enters
 * Disconnected. Every state change and error message reaches the user through the terminal
 * screen's UI dispatch. An opt-in idle counter lets a caller detect a number of ticks without
 * activity.
 */
using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session.SessionToken;

namespace ValvoVia.Sockets
{
    public class IChLink : IDisposable
    {
        //
        // PUBLIC PROPERTIES
        //
        public virtual string ConnectionTypeIdentName => string.Empty;
        public virtual string ConnectionTypeDisplayName => string.Empty;
        /// <summary>
        /// LinkState is changed only through SetLinkState, so every change is also reported to the
        /// state callback.
        /// </summary>
        public EnumLinkState LinkState { get; private set; }
        /// <summary>
        /// The receive callback discards input until SetCallbackFunctions replaces it.
        /// </summary>
        protected ReceiveDataCallback m_CALLBACK_OnReceiveData = ProcessData_IGNORE;
        /// <summary>
        /// This handler stays on ProcessData_IGNORE until OnConnected copies the receive callback
        /// into it.
        /// </summary>
        protected ReceiveDataCallback m_FUNC_ProcessData = ProcessData_IGNORE;

        protected const string _CONST_strInfoBullet = "• ";
        protected const string _CONST_strInfoLineEnd = "\n";
        protected const string _CONST_strStatusHeader_SERVER_LOG = "[SERVER-LOG] ";
        protected const string _CONST_strStatusHeader_ERROR = "[ERROR] ";

        //
        // Members
        //
        protected IIChTerminalScreen m_TerminalScreen;
        protected LinkStateChangedCallback m_CALLBACK_LinkStateChanged;
        /// <summary>
        /// The flag starts true and is set true again by Close and by the finalizer path of
        /// CoreDispose.
        /// </summary>
        protected bool m_bIsClosed = true;
        /// <summary>
        /// This lock serialises PostErrorEvent, so concurrent error reports run their
        /// show-and-close steps one at a time.
        /// </summary>
        protected readonly Lock m_AccessLock = new();
        /// <summary>
        /// A value of -1 means the idle counter is disabled; 0 or more is the current tick count.
        /// </summary>
        private int m_iIdleCounter = -1;

        public IChLink(IIChTerminalScreen TerminalScreen)
        {
            this.m_TerminalScreen = TerminalScreen;
        }

        /// <summary>
        /// The finalizer goes through CoreDispose(false), which ends in Close and may still
        /// dispatch a Disconnected notification.
        /// </summary>
        ~IChLink()
        {
            this.CoreDispose(bDirectDispose: false);
        }
        //
        // CONNECTION INFORMATION
        //
        public virtual Task<string> GetConnectionInfoAsync() => Task.FromResult(string.Empty);
        public virtual string GetRemoteAddressCaption(bool bLongText = false) => string.Empty;

        /// <summary>
        /// ("Host", "x") gives "\n\n• Host\nx"; passing false for bStartNewLine gives "• Host\nx".
        /// </summary>
        protected string FormatAsConnectionInfoLine(string strCaption, string strInfo, bool bStartNewLine = true)
            => (bStartNewLine ? "\n\n" : string.Empty) + _CONST_strInfoBullet + strCaption + "\n" + strInfo;

        public void SetCallbackFunctions(ReceiveDataCallback OnReceiveData, LinkStateChangedCallback OnLinkStateChanged)
        {
            this.m_CALLBACK_OnReceiveData = OnReceiveData;
            this.m_CALLBACK_LinkStateChanged = OnLinkStateChanged;
            // Registering callbacks resets the state to Created, and the new state callback is
            // told of it at once.
            this.SetLinkState(EnumLinkState.Created);
        }

        protected void SetLinkState(EnumLinkState enNewState)
        {
            this.LinkState = enNewState;
            // The new state is captured in the lambda rather than read from LinkState later, so a
            // quick second change cannot alter the value reported. With no terminal screen,
            // LinkState still changes but no callback runs.
            this.DispatchToUI(() => this.m_CALLBACK_LinkStateChanged?.Invoke(this, enNewState));
        }

        protected void DispatchToUI(Action ActionToDispatch) => this.m_TerminalScreen?.DispatchToUI(ActionToDispatch);

        protected void DispatchMessageBox(string strMsg, string strTitle = null)
            => this.m_TerminalScreen?.DispatchMessageBox(strMsg, strTitle);

        protected void WriteStatusLine(string strTextFormat = null, params string[] ARR_strArgs)
        {
            this.m_TerminalScreen?.WriteStatusLine(strTextFormat, ARR_strArgs);
        }

        protected void WriteStatusMultiLines(params string[] ARR_strLines)
        {
            this.m_TerminalScreen?.WriteStatusMultiLines(ARR_strLines);
        }

        protected void WriteStatusLine(Exception exError)
        {
            // Only the innermost exception's message is shown, so wrapper exceptions add nothing
            // to the status text.
            this.WriteStatusMultiLines(exError.GetBaseException().Message);
        }

        public virtual void Connect(IChSessionToken SessionToken)
        {
            // The base class supports no connection, so every concrete link must override Connect.
            throw new NotSupportedException();
        }

        protected virtual void OnConnected()
        {
            // The receive callback is installed before the state change, so data handled after the
            // Ready notification reaches the caller's callback.
            this.m_FUNC_ProcessData = this.m_CALLBACK_OnReceiveData;
            this.SetLinkState(EnumLinkState.UserInteractionReady);
        }

        /// <summary>
        /// This handler returns iOffsetUpperBound unchanged without reading the array; for example,
        /// (data, 0, 10) returns 10.
        /// </summary>
        protected static int ProcessData_IGNORE(byte[] ARR_btData, int iOffset, int iOffsetUpperBound) => iOffsetUpperBound;

        //
        // SEND DATA
        //
        public void SendData(byte[] ARR_btSend) => this.SendData(ARR_btSend, 0, ARR_btSend.Length);
        public virtual void SendData(byte[] ARR_btSend, int iOffset, int iSize) { }

        //
        // CONTROL LINK
        //
        public virtual void SendBreak() => this.SendData(ASCII.ARRAY.CTRL_C);

        public virtual void NotifyScreenSizeChange(
            int iWidthInChar, int iHeightInChar
            , int iWidthInPixel, int iHeightInPixel)
        { }

        //
        // CLOSE LINK
        //
        public virtual void Close()
        {
            this.m_bIsClosed = true;

            // A link that never left Created closes silently. After that, each call to Close
            // reports Disconnected again.
            if (this.LinkState != EnumLinkState.Created)
                this.SetLinkState(EnumLinkState.Disconnected);
        }
        /// <summary>
        /// A null exception passes a null message rather than converting it through Win32Helper.
        /// </summary>
        protected void PostErrorEvent(EnumErrorCode enCode, Exception exError)
            => this.PostErrorEvent(enCode, exError != null ? Win32Helper.GetErrorMessage(exError) : null);

        protected void PostErrorEvent(EnumErrorCode enCode, string strErrorMsg = null)
        {
            using (this.m_AccessLock.EnterScope())
            {
                // Errors on a link still in Created are dropped, with no message and no Close.
                if (this.LinkState == EnumLinkState.Created)
                    return;

                // The screen is copied to a local so the queued lambda keeps using the same
                // reference it checked for null.
                IIChTerminalScreen term = this.m_TerminalScreen;

                if (term != null)
                    term.DispatchToUI(() => term.ShowErrorMessage(enCode, strErrorMsg));

                // Close runs while the lock is held; its state notification is only queued to the
                // UI, not run here.
                this.Close();
            }
        }

        //
        // Implements IDisposable
        //
        public void Dispose() => this.CoreDispose(bDirectDispose: true);

        protected virtual void CoreDispose(bool bDirectDispose)
        {
            // On the finalizer path the closed flag is set before Close runs.
            if (!bDirectDispose)
                this.m_bIsClosed = true;

            this.Close();
        }

        // IDLE COUNTER
        public void EnableIdleCounter(bool bEnable) => this.m_iIdleCounter = bEnable ? 0 : -1;
        public bool IsIdleCounterEnabled() => this.m_iIdleCounter >= 0;

        protected void ResetIdleCounter()
        {
            if (this.m_iIdleCounter >= 0)
                this.m_iIdleCounter = 0;
        }

        /// <summary>
        /// With the counter enabled and iMaxCount 3, successive calls return false, false, true,
        /// and the counter resets to 0 after the true. While it is disabled the &amp;&amp;
        /// short-circuits, so the counter stays -1 and the result is false.
        /// </summary>
        public bool IncrementIdleCounter(int iMaxCount)
        {
            if (this.m_iIdleCounter >= 0
                && ++this.m_iIdleCounter >= iMaxCount)
            {
                this.m_iIdleCounter = 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// InvalidUrl gives "[ ERROR ] Invalid URL."; codes with no case return an empty string
        /// without the prefix.
        /// </summary>
        public static string GetErrorText(EnumErrorCode enErrorCode)
        {
            string strErrMsg = string.Empty;
            switch (enErrorCode)
            {
                case EnumErrorCode.UnsupportedConnectionType: strErrMsg = "Unsupported connection type specified."; break;
                case EnumErrorCode.InvalidUrl: strErrMsg = "Invalid URL."; break;
                case EnumErrorCode.InvalidAddressBookPath: strErrMsg = "Invalid address book entry path."; break;
                case EnumErrorCode.InvalidServerAddress: strErrMsg = "Invalid server address."; break;
                case EnumErrorCode.InvalidPortNumber: strErrMsg = "Invalid port number."; break;
                case EnumErrorCode.InvalidPortName: strErrMsg = "Invalid port name."; break;
                case EnumErrorCode.NoUserName: strErrMsg = "No user name."; break;
                case EnumErrorCode.VersionMismatch: strErrMsg = "Protocol version mismatch."; break;

                //
                // SSH: error messages
                case EnumErrorCode.CorruptedPacket: strErrMsg = "Corrupted packet."; break;
                case EnumErrorCode.InvalidKeyEx:    strErrMsg = "Invalid key exchange state."; break;
                case EnumErrorCode.NoMatchingKeyEx: strErrMsg = "No matching key exchange method found."; break;
                case EnumErrorCode.NoMatchingHostKey: strErrMsg = "No matching host key type found."; break;
                case EnumErrorCode.NoMatchingCipher:  strErrMsg = "No matching cipher found."; break;
                case EnumErrorCode.NoMatchingMAC: strErrMsg = "No matching MAC algorithm found."; break;
                case EnumErrorCode.NoMatchingCompression: strErrMsg = "No matching compression method found."; break;
                case EnumErrorCode.NoMatchingUserAuth: strErrMsg = "No matching user authentication method found."; break;

                case EnumErrorCode.KeyExFailed: strErrMsg = "Key exchange failed."; break;
                case EnumErrorCode.HostKeyVerificationFailed: strErrMsg = "Host key verification failed."; break;
                case EnumErrorCode.UserAuthFailed: strErrMsg = "User authentication failed."; break;
                case EnumErrorCode.UnexpectedUserAuthMsg: strErrMsg = "Unexpected user authentication packet message."; break;

                case EnumErrorCode.ChannelOpenFailed: strErrMsg = "Channel open failed."; break;
                case EnumErrorCode.PTYRequestFailed: strErrMsg = "PTY request failed."; break;
                case EnumErrorCode.ShellRequestFailed: strErrMsg = "Shell request failed."; break;
                case EnumErrorCode.ExecRequestFailed: strErrMsg = "Execute command request failed."; break;

                default: return string.Empty;
            }

            return "[ ERROR ] " + strErrMsg;
        }
    }
}
