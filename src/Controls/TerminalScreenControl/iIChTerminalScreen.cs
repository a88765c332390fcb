/*
 * Declares what a terminal screen control offers its callers: screen size queries, text and
 * status-line writing, colour and text-attribute state, and erase, insert, delete and scroll
 * operations on the screen buffer. It also covers grid cursor movement with tab stops and caret
 * display. For UI work it exposes a WPF Dispatcher with DispatchToUI, a message-box call and error
 * reporting. SetSendDataCallback is where a session hands in the functions used to send data and a
 * break back over the connection.
 */
using System;
using System.Windows.Media;
using System.Windows.Threading;

using static ValvoVia.Text.CharacterEncoding;
using ValvoVia.Terminal;
using ValvoVia.Terminal.Session.ConfigurationProfile;
using ValvoVia.Sockets;    // For Error Codes

namespace ValvoVia.Terminal.Controls
{
    public interface IIChTerminalScreen
    {
        #region General Methods

        IChTerminal TERM { get; }

        /// <summary>
        /// WPF dispatcher of the control's UI thread; code on other threads must queue work through
        /// it rather than touch the control directly.
        /// </summary>
        Dispatcher Dispatcher { get; }

        //-----------------------------
        // Local Echo
        bool IsLocalEchoEnabled { get; set; }

        bool IsAlternateScreenBuffer { get; }

        /// <summary>
        /// Size in character cells, as opposed to the pixel size declared just after.
        /// </summary>
        int WidthInChar { get; }
        int HeightInChar { get; }
        int WidthInPixel { get; }
        int HeightInPixel { get; }

        #endregion

        #region Methods for Visual Settings

        void ApplyConfigurationProfile(IChConfigurationProfile ConfigurationProfile);

        CodePage CodePage { get; }

        #endregion
        
        #region Methods for Character Writing

        void Write(string strText);

        /// <summary>
        /// Both the format and its arguments are optional and nullable, so a bare call with no
        /// arguments is allowed.
        /// </summary>
        void WriteStatusLine(string? strMsgFormat = null, params string?[] ARR_strArgs);

        // Write Multi Lines
        void WriteStatusMultiLines(params string?[] ARR_strLines);

        #endregion
        
        #region Configure Callbacks

        // To send back data, should be fed from IChSession object
        void SetSendDataCallback(SendDataCallback? SendDataFunc = null, Action? SendBreakFunc = null);

        #endregion

        #region GUI Control Methods

        void DispatchToUI(Action ActionToDispatch);
        /// <summary>
        /// Same parameters as the DispatchMsgBoxCallback delegate, so this method can be handed
        /// over as that callback.
        /// </summary>
        void DispatchMessageBox(string strMsg, string strTitle);

        // Error Message
        void ShowErrorMessage(EnumErrorCode enCode, string? strErrorMsg = null);

        // Buffering update
        void BeginUpdate(int iUpdateSize);

        void EndUpdate();

        #endregion

        #region Methods for Color and Text Attributes

        void SetForegroundColor(Color clNewColor, bool bSetAsDefault = false);
        void SetBackgroundColor(Color clNewColor, bool bSetAsDefault = false);

        void ResetForegroundColor();

        void ResetBackgroundColor();

        /// <summary>
        /// Initialize all attribute information
        /// </summary>
        void CurrentTextAttribute_REMOVE();
        
        /// <summary>
        /// Setting bits of Attribute Information
        /// </summary>
        /// <param name="enAttr"></param>
        void CurrentTextAttribute_SET(EnumTextAttribute enAttr);

        /// <summary>
        /// Clearing bits of Attribute Information
        /// </summary>
        /// <param name="enAttr"></param>
        void CurrentTextAttribute_CLEAR(EnumTextAttribute enAttr);

        /// <summary>
        /// The index, 256-colour and RGB setters match EnumTextAttribute's ForegroundIndex and
        /// ForegroundRGB bits, which record which kind of foreground colour is in effect.
        /// </summary>
        void CurrentTextAttribute_SetForegroundWithTerminalColorIndex(int iColorIndex, bool bHighIntensity);

        void CurrentTextAttribute_SetForegroundWithTerminalColor256(int iColorIndex);

        void CurrentTextAttribute_SetForegroundWithRGB(int iColorR, int iColorG, int iColorB);

        void CurrentTextAttribute_ResetForeground();

        void CurrentTextAttribute_SetBackgroundWithTerminalColorIndex(int iColorIndex, bool bHighIntensity);

        void CurrentTextAttribute_SetBackgroundWithTerminalColor256(int iColorIndex);

        void CurrentTextAttribute_SetBackgroundWithRGB(int iColorR, int iColorG, int iColorB);

        void CurrentTextAttribute_ResetBackground();

        EnumTextAttribute GetCurrentTextAttributes(out Color clForeground, out Color clBackground);

        /// <summary>
        /// Takes the same three values that GetCurrentTextAttributes returns, so the two calls can
        /// save and later restore the full attribute state.
        /// </summary>
        void SetCurrentTextAttributes(EnumTextAttribute enTextAttribute, Color clForeground, Color clBackground);

        #endregion

        #region Methods for buffer control

        void ClearScreen(bool bMoveCaretHome, char? chFill = null);

        /// <summary>
        /// EnumEraseMode picks the part: ToEnd, FromStart or All; EraseLine takes the same enum.
        /// </summary>
        void EraseScreen(EnumEraseMode enMode);

        void FillScreen(char chFill);

        void EraseLine(EnumEraseMode enMode);

        void DeleteLine(int iCount);

        void InsertLine(int iCount);

        void EraseChar(int iCount = 1);

        void DeleteChar(int iCount);

        void InsertChar(char chIns, int iCount);

        /// <summary>
        /// Both indices default to -1, so calling it with no arguments passes -1 for top and
        /// bottom.
        /// </summary>
        void SetScrollRange(int iTopLineIndex = -1, int iBottomLineIndex = -1);

        void ScrollUp(int iCount);

        void ScrollDown(int iCount);

        // To clear screen buffer with scrolling to cursor position
        void ClearScrollback(int iSaveScrollbackCount);    // Or, value > 0: number of lines to keep

        /// <summary>
        /// bClearAltBuffer defaults to true, so callers who omit it request clearing of the
        /// alternate buffer.
        /// </summary>
        bool SwitchScreen(bool bIsAlt, bool bClearAltBuffer = true);

        void ResetScreenSwapBuffer();

        /// <summary>
        /// The height argument defaults to -1; of the EnumFixedScreenMode values, only FixedHeight
        /// names a height.
        /// </summary>
        void SetFixedScreenMode(EnumFixedScreenMode enFixedScreenMode, int iFixedScreenHeight = -1);

        #endregion

        #region Methods for grid cursor

        // Caret (cursor) display settings
        Color CaretBoxColor { get; set; }

        // To fetch caret (Cursor) position information
        IntegerPoint GridCursor { get; }

        // To check current scroll top/bottom row index number
        IntegerPoint ScrollRange { get; }    // Y = top, X = bottom

        // Caret Moving
        void MoveCaret(int iGridX, int iGridY);

        void MoveCaretLeft(int iCount);

        void MoveCaretToLineStart();

        void MoveCaretRight(int iCount);

        void MoveCaretLineUp(int iCount, bool bScroll);

        void MoveCaretLineDown(int iCount, bool bScroll);

        void MoveCaretToNextLineStart();

        void MoveCaretHome();

        void MoveToCurrentScreen();

        void Backspace();

        // Tab Functions
        void SetTab();

        void ClearTab(bool bAll = false);

        bool JumpToPrevTab();

        bool JumpToNextTab();

        #endregion

        #region Methods for Caret (Cursor)

        //----------------------------
        // Caret Settings
        void CreateCaret();

        void ShowCaret();

        void HideCaret();

        void DestroyCaret();
        #endregion
    }
}
