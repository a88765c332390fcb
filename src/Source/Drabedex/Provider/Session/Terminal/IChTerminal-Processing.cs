/*
 * Implements the terminal's reactions to parsed input. The escape dispatchers call these handlers
 * to move the caret, erase regions, set text attributes, modes and character sets, and send
 * replies to the host through SendData. Decoded text goes through WriteToScreen, which passes each
 * string to the session capture, the screen, the running macro and the output-line callback, in
 * that order. Other features share the same stream: local print temporarily replaces the byte
 * handler, OSC commands update the window title, colors and remote folder path, mouse events are
 * encoded for the host, and an active transfer sees input before the screen does.
 */
using ValvoVia.Sockets;
using ValvoVia.Terminal.Controls;
using ValvoVia.Terminal.Session;
using ValvoVia.Text;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace ValvoVia.Terminal
{
    public partial class IChTerminal
    {
        /// <summary>
        /// Returns the emulator to its initial state. Both charset slots and the active set go back
        /// to SystemDefault, and feature flags revert to the initial set, notifying listeners with
        /// All. Attributes and tab stops are removed, and SetScrollRange(-1, -1) drops the margins
        /// and homes the caret. Features are reset before the scroll range, so the homing move sees
        /// the initial origin-mode flag. The screen erase and scrollback clear are skipped when
        /// their arguments are false, as with Reset(false, false).
        /// </summary>
        protected void ResetToInitState(bool bClearScreen = true, bool bClearLineBuffer = true)
        {
            m_enCharSet_AVAIL[0] = m_enCharSet_AVAIL[1] = m_enCharSet_SELECTED = EnumCharSet.SystemDefault;
            TerminalFeatures_INIT();
            m_SCREEN.CurrentTextAttribute_REMOVE();
            m_SCREEN.ClearTab(true);
            SetScrollRange(-1, -1);

            if (bClearScreen)
                m_SCREEN.EraseScreen(EnumEraseMode.All);

            if (bClearLineBuffer)
                m_SCREEN.ClearScrollback(0);
        }

        protected void AltKeypadMode_Enter()
        {
            TerminalFeatures_SET(EnumTerminalFeature.AppKeypad);
        }

        protected void AltKeypadMode_Exit()
        {
            TerminalFeatures_CLEAR(EnumTerminalFeature.AppKeypad);
        }

        /// <summary>
        /// This only clears VT52Compat. Entering VT52 mode happens through private mode ?2 reset in
        /// SetPrivateMode.
        /// </summary>
        protected void ANSIMode_Enter()
        {
            TerminalFeatures_CLEAR(EnumTerminalFeature.VT52Compat);
        }

        /// <summary>
        /// Saving covers more than the caret: TerminalState_SAVE also records attributes, colors,
        /// character sets and feature flags, in a slot for the current screen buffer.
        /// </summary>
        protected void SaveCursor()
        {
            TerminalState_SAVE();
        }

        protected void RestoreCursor()
        {
            TerminalState_RESTORE();
        }

        protected void MoveCursor(int iNewPosX, int iNewPosY, bool bCheckRelCaretOriginState = true)
        {
            if (bCheckRelCaretOriginState && TerminalFeatures_ISSET(EnumTerminalFeature.RelCaretOrigin))
            {
                if (m_SCREEN.ScrollRange.X > 0) iNewPosY += m_SCREEN.ScrollRange.X;
            }

            m_SCREEN.MoveCaret(iNewPosX, iNewPosY);
        }

        /// <summary>
        /// Inverse of MoveCursor: in origin mode the returned row is relative to the scroll region
        /// top. If the caret sits above the region (row 2 with top 5 gives -3), the caret itself is
        /// moved onto the top line and row 0 is reported, so this read can change screen state.
        /// </summary>
        protected IntegerPoint GetCursorPosition(bool bCheckRelCaretOriginState = true)
        {
            IntegerPoint CurCursor = m_SCREEN.GridCursor;

            if (bCheckRelCaretOriginState && TerminalFeatures_ISSET(EnumTerminalFeature.RelCaretOrigin))
            {
                if (m_SCREEN.ScrollRange.X > 0)
                {
                    if ((CurCursor.Y -= m_SCREEN.ScrollRange.X) < 0)
                    {
                        m_SCREEN.MoveCaret(CurCursor.X, m_SCREEN.ScrollRange.X);
                        CurCursor.Y = 0;
                    }
                }
            }

            return CurCursor;
        }

        /// <summary>
        /// Handles ESC # followed by one byte. Only '8' (0x38) acts; any other byte after '#' is
        /// consumed and ignored.
        /// </summary>
        protected void OnEscCtrlSeqCommand_SHARP(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            if (iParamLength == 1 && ParamBlob[0] == 0x38)
            {
                // Reset the terminal to the initial state
                ResetToInitState();
                m_SCREEN.FillScreen('E'); // Fill the screen with "E"
            }
        }

        #region Write Methods

        /// <summary>
        /// Writes a run of printable bytes. When VT100_SpecialGraphicChar is selected, bytes 0x60
        /// to 0x7F are mapped through ARR_chSpecial by subtracting 0x5F: 0x6A gives index 11, '┘',
        /// and 0x71 gives 18, '─'. Every other byte is cast to char unchanged, bypassing
        /// m_TextBuffer's decoding. In every other character set the bytes are decoded by
        /// m_TextBuffer with its code page.
        /// </summary>
        protected void WriteToScreen(byte[] ARR_btText, int iOffset, int iSize)
        {
            if (m_enCharSet_SELECTED == EnumCharSet.VT100_SpecialGraphicChar)
            {
                char[] ARR_chSpecial = { ' ', '♦', '▒', '␉', '␌', '␍', '␊', '°', '±', '␤', '␋', '┘', '┐', '┌', '└', '┼', '─', '─', '─', '─', '─', '├', '┤', '┴', '┬', '│', '≤', '≥', 'π', '≠', '£', '•', ' ' };
                string strTranslated = string.Empty;

                iSize += iOffset;
                while (iOffset < iSize)
                {
                    if (ARR_btText[iOffset] > 0x5F && ARR_btText[iOffset] - 0x5F < ARR_chSpecial.Length)
                        strTranslated += ARR_chSpecial[ARR_btText[iOffset] - 0x5F];
                    else
                        strTranslated += (char)ARR_btText[iOffset];

                    iOffset++;
                }

                // Text m_TextBuffer still holds from earlier runs is written before the translated
                // string, so output keeps its byte order.
                FlushTextBuffer();
                WriteToScreen(strTranslated);
            }
            else
            {
                WriteToScreen(m_TextBuffer.Convert(ARR_btText, iOffset, iSize));
            }
        }

        /// <summary>
        /// Writes out whatever m_TextBuffer has accumulated. ProcessData_NORMAL calls this before
        /// handling each control byte, so pending text lands before the caret moves.
        /// </summary>
        protected void FlushTextBuffer()
        {
            if (!m_TextBuffer.IsEmpty())
                WriteToScreen(m_TextBuffer.Flush());
        }

        /// <summary>
        /// Single exit point for decoded text. The same string goes, in this order, to the capture,
        /// the screen, the running macro and the output-line callback, where false marks it as text
        /// rather than a line break.
        /// </summary>
        protected void WriteToScreen(string strText)
        {
            m_SessionDataCapture?.FeedText(strText);
            m_SCREEN.Write(strText);
            m_MACRO?.Feed(strText);
            m_FUNC_FeedOutputLine?.Invoke(strText, false);
        }

        /// <summary>
        /// Puts strLine on its own line: a break is emitted first if the caret is mid-line, and one
        /// always follows, so consecutive calls never share a line.
        /// </summary>
        protected void WriteToScreen_SingleLine(string strLine)
        {
            if (m_SCREEN.GridCursor.X > 0) WriteToScreen_NewLine();
            WriteToScreen(strLine);
            WriteToScreen_NewLine();
        }

        /// <summary>
        /// Performs a carriage return and line feed on the screen. It reports the break to the
        /// capture and to the output-line callback (with true), keeping them in step with the text
        /// sent by WriteToScreen.
        /// </summary>
        protected void WriteToScreen_NewLine()
        {
            m_SCREEN.MoveCaretToLineStart();
            m_SCREEN.MoveCaretLineDown(1, true);
            m_SessionDataCapture?.FeedNewLine();
            m_FUNC_FeedOutputLine?.Invoke(string.Empty, true);
        }
        #endregion

        #region Session Data Capture Methods

        /// <summary>
        /// Current capture target, or null when capturing is off. It is cleared by
        /// SessionDataCapture_STOP or when the capture raises FileClosed.
        /// </summary>
        private IChSessionDataCapture m_SessionDataCapture;

        public bool SessionDataCapture_IsEnabled()
        {
            return m_SessionDataCapture != null;
        }

        /// <summary>
        /// Stops and disposes any earlier capture before attaching the new one, so only one capture
        /// is held at a time. The argument must not be null, because its FileClosed event is
        /// subscribed immediately.
        /// </summary>
        public void SessionDataCapture_START(IChSessionDataCapture SessionDataCapture)
        {
            SessionDataCapture_STOP();
            m_SessionDataCapture = SessionDataCapture;
            m_SessionDataCapture.FileClosed += SessionDataCapture_FileClosed;
        }

        private void SessionDataCapture_FileClosed(object sender, TextFeedbackEventArgs e)
        {
            m_SessionDataCapture = null;
        }

        /// <summary>
        /// Detaches the capture under a lock on m_SCREEN, then disposes it. The field is cleared
        /// before Dispose runs, so code reading the field afterwards sees null rather than the
        /// disposed object.
        /// </summary>
        public void SessionDataCapture_STOP()
        {
            lock (m_SCREEN)
            {
                IChSessionDataCapture CapturedData = m_SessionDataCapture;
                m_SessionDataCapture = null;
                CapturedData?.Dispose();
            }
        }

        public void SessionDataCapture_OnSessionStarted(string strAppendText)
        {
            m_SessionDataCapture?.OnSessionStarted(strAppendText);
        }

        public void SessionDataCapture_OnSessionClosed()
        {
            m_SessionDataCapture?.OnSessionClosed();
        }

        /// <summary>
        /// Writes status lines to the capture only, not to the screen. A break is inserted first
        /// when the screen caret is mid-line, and each entry ends with a break. Null or empty
        /// entries produce just the break, so {"a", "", "b"} gives three lines with an empty middle
        /// one.
        /// </summary>
        public void SessionDataCapture_WriteStatusLines(string[] ARR_strLines)
        {
            IChSessionDataCapture CapturedData = m_SessionDataCapture;
            if (CapturedData == null) return;
            if (m_SCREEN.GridCursor.X > 0) CapturedData.FeedNewLine();

            foreach(string strLine in ARR_strLines)
            {
                if (!string.IsNullOrEmpty(strLine)) CapturedData.FeedText(strLine);
                CapturedData.FeedNewLine();
            }
        }
        #endregion

        #region Control Sequence Processing Methods

        /// <summary>
        /// Handles CSI J. With no parameter it erases from the caret to the end. A single byte '0'
        /// to '3' picks the mode, and longer parameter text such as "10" or "?2" is ignored. '3'
        /// calls only ClearScrollback(0) and no EraseScreen.
        /// </summary>
        protected void EraseScreen(byte[] ParamBlob, int iParamLength)
        {
            if (iParamLength <= 0)
            {
                m_SCREEN.EraseScreen(EnumEraseMode.ToEnd);
                return;
            }
            
            if (iParamLength != 1) return;

            switch (ParamBlob[0])
            {
                case 0x30: // '0'              Erase the screen from cursor position to end
                    m_SCREEN.EraseScreen(EnumEraseMode.ToEnd);
                    break;

                case 0x31: // '1'              Erase the screen from beginning to cursor position
                    m_SCREEN.EraseScreen(EnumEraseMode.FromStart);
                    break;

                case 0x32: // '2'              Erase the entire screen
                    m_SCREEN.EraseScreen(EnumEraseMode.All);
                    break;

                case 0x33: // '3'              Reset the screen along with scrollback
                    m_SCREEN.ClearScrollback(0);
                    break;
            }
        }

        /// <summary>
        /// Handles CSI K the same way: no parameter means to the end of the line, a single '0' to
        /// '2' selects the range, and other parameter text is ignored.
        /// </summary>
        protected void EraseLine(byte[] ParamBlob, int iParamLength)
        {
            if (iParamLength <= 0)
            {
                m_SCREEN.EraseLine(EnumEraseMode.ToEnd);
                return;
            }

            if (iParamLength != 1) return;

            switch (ParamBlob[0])
            {
                case 0x30: // '0'              Erase the line from cursor position to end
                    m_SCREEN.EraseLine(EnumEraseMode.ToEnd);
                    break;

                case 0x31: // '1'              Erase the line from beginning to cursor position
                    m_SCREEN.EraseLine(EnumEraseMode.FromStart);
                    break;

                case 0x32: // '2'              Erase the entire line
                    m_SCREEN.EraseLine(EnumEraseMode.All);
                    break;
            }
        }

        protected void CursorMove(byte[] ParamBlob, int iParamLength)
        {
            int iColumn = 0, iLine = 0;
            IList<int> ParamsArr;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) >= 1)
            {
                iLine = ParamsArr[0] - 1;
                if (ParamsArr.Count >= 2) iColumn = ParamsArr[1] - 1;
            }

            MoveCursor(iColumn, iLine);
        }

        /// <summary>
        /// Handles CSI A by moving up by the first parameter. A missing or zero count becomes 1, so
        /// ESC[A and ESC[0A both move one line. The other count-based handlers below use the same
        /// rule.
        /// </summary>
        protected void CursorUp(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];
            m_SCREEN.MoveCaretLineUp(iCount, false);
        }

        protected void CursorDown(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];
            m_SCREEN.MoveCaretLineDown(iCount, false);
        }

        protected void CursorRight(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];
            m_SCREEN.MoveCaretRight(iCount);
        }

        protected void CursorLeft(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];
            m_SCREEN.MoveCaretLeft(iCount);
        }

        protected void SetTab()
        {
            m_SCREEN.SetTab();
        }

        /// <summary>
        /// Handles CSI g. No parameter or '0' clears the stop at the caret, '3' clears all stops,
        /// and any other value, including multi-byte text, does nothing.
        /// </summary>
        protected void ClearTab(byte[] ParamBlob, int iParamLength)
        {
            if (ParamBlob == null || iParamLength <= 0)
            {
                m_SCREEN.ClearTab(false);
                return;
            }

            if (iParamLength == 1)
            {
                switch (ParamBlob[0])
                {
                    case 0x30: // '0'              Clear tab at current cursor position
                        m_SCREEN.ClearTab(false);
                        break;

                    case 0x33: // '3'              Clear all tabs
                        m_SCREEN.ClearTab(true);
                        break;
                }
            }
        }

        /// <summary>
        /// Inserts iCount blank characters at the caret through InsertChar, so ESC[4@ inserts four
        /// spaces.
        /// </summary>
        protected void InsertSpaceChar(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.InsertChar(' ', iCount);
        }

        protected void InsertLine(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.InsertLine(iCount);
        }

        protected void DeleteChar(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.DeleteChar(iCount);
        }

        protected void DeleteLine(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.DeleteLine(iCount);
        }

        protected void LineFeed()
        {
            m_SCREEN.MoveCaretLineDown(1, true);
        }

        /// <summary>
        /// Moves down one line and then to column 0. ESC D outside VT52 mode reaches the line-only
        /// LineFeed instead.
        /// </summary>
        protected void NextLine()
        {
            m_SCREEN.MoveCaretLineDown(1, true);
            m_SCREEN.MoveCaretToLineStart();
        }

        protected void ReverseLineFeed()
        {
            m_SCREEN.MoveCaretLineUp(1, true);
        }

        protected void SetTopBottomMargins(byte[] ParamBlob, int iParamLength)
        {
            int iStartLine = -1, iEndLine = -1;
            IList<int> ParamsArr;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) >= 2)
            {
                iStartLine = ParamsArr[0] - 1;
                iEndLine = ParamsArr[1] - 1;
            }

            SetScrollRange(iStartLine, iEndLine);
        }

        /// <summary>
        /// Applies the range on the screen, then homes the caret through MoveCursor. With origin
        /// mode set, the caret lands on the new top line rather than grid row 0.
        /// </summary>
        protected void SetScrollRange(int iTopLineIndex = -1, int iBottomLineIndex = -1)
        {
            m_SCREEN.SetScrollRange(iTopLineIndex, iBottomLineIndex);
            MoveCursor(0, 0);
        }

        /// <summary>
        /// Handles CSI m by walking the parsed list left to right, so later codes override earlier
        /// ones: ESC[1;31m sets bold and palette foreground 1, and ESC[0;4m resets, then
        /// underlines. An empty list resets all attributes, and code 26 and unknown codes are
        /// skipped. Codes 30-37 and 40-47 map to palette indices 0-7; 90-97 and 100-107 map to the
        /// same indices with the bright flag.
        /// </summary>
        protected void SetCharATTR(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) <= 0)
            {
                m_SCREEN.CurrentTextAttribute_REMOVE();
                return;
            }

            for (int i = 0; i < ParamsArr.Count; i++)
            {
                switch (ParamsArr[i])
                {
                    case 26: break;
                    case 0: m_SCREEN.CurrentTextAttribute_REMOVE(); break;      // Reset All
                    case 1: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Bold); break;
                    case 2: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Dim); break;
                    case 3: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Italic); break;
                    case 4: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Underline); break;
                    case 5: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Blink); break;
                    case 7: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Reverse); break;
                    case 8: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Hidden); break;
                    case 9: m_SCREEN.CurrentTextAttribute_SET(EnumTextAttribute.Strikethrough); break;
                    case 22: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Bold | EnumTextAttribute.Dim); break;
                    case 23: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Italic); break;
                    case 24: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Underline); break;
                    case 25: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Blink); break;
                    case 27: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Reverse); break;
                    case 28: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Hidden); break;
                    case 29: m_SCREEN.CurrentTextAttribute_CLEAR(EnumTextAttribute.Strikethrough); break;
                    case 30:
                    case 31:
                    case 32:
                    case 33:
                    case 34:
                    case 35:
                    case 36:
                    case 37:
                        m_SCREEN.CurrentTextAttribute_SetForegroundWithTerminalColorIndex(ParamsArr[i] - 30, false);
                        break;

                    // Extended foreground. For 38;2;255;128;0 the index moves past 38 and the mode
                    // value, so i points at 255 and the RGB call reads three values; i += 2 then
                    // leaves i on the blue value for the loop's own increment. A truncated 38 or
                    // 38;2;r;g changes no color. An unknown mode after 38 is skipped along with
                    // it. With 38;5;n, the loop's increment steps past n.
                    case 38:
                        if (++i >= ParamsArr.Count) break;

                        switch (ParamsArr[i++])
                        {
                            case 2: // 38;2;<r>;<g>;<b>
                                if (i + 2 < ParamsArr.Count)
                                    m_SCREEN.CurrentTextAttribute_SetForegroundWithRGB(ParamsArr[i], ParamsArr[i + 1], ParamsArr[i + 2]);
                                i += 2;
                                break;

                            case 5: // 38;5;<n>
                                if (i >= ParamsArr.Count) break;
                                m_SCREEN.CurrentTextAttribute_SetForegroundWithTerminalColor256(ParamsArr[i]);
                                break;
                        }
                        break;

                    case 39: m_SCREEN.CurrentTextAttribute_ResetForeground(); break;

                    case 40:
                    case 41:
                    case 42:
                    case 43:
                    case 44:
                    case 45:
                    case 46:
                    case 47:
                        m_SCREEN.CurrentTextAttribute_SetBackgroundWithTerminalColorIndex(ParamsArr[i] - 40, false);
                        break;

                    // Background counterpart of case 38, with the same index stepping: 48;5;n
                    // selects from the 256-color table, and 48;2;r;g;b sets RGB.
                    case 48:
                        if (++i >= ParamsArr.Count) break;

                        switch (ParamsArr[i++])
                        {
                            case 2: // 48;2;<r>;<g>;<b>
                                if (i + 2 < ParamsArr.Count)
                                    m_SCREEN.CurrentTextAttribute_SetBackgroundWithRGB(ParamsArr[i], ParamsArr[i + 1], ParamsArr[i + 2]);
                                i += 2;
                                break;

                            case 5: // 48;5;<n>
                                if (i >= ParamsArr.Count) break;
                                m_SCREEN.CurrentTextAttribute_SetBackgroundWithTerminalColor256(ParamsArr[i]);
                                break;
                        }
                        break;

                    case 49: m_SCREEN.CurrentTextAttribute_ResetBackground(); break;

                    case 90:
                    case 91:
                    case 92:
                    case 93:
                    case 94:
                    case 95:
                    case 96:
                    case 97:
                        m_SCREEN.CurrentTextAttribute_SetForegroundWithTerminalColorIndex(ParamsArr[i] - 90, true);
                        break;

                    case 100:
                    case 101:
                    case 102:
                    case 103:
                    case 104:
                    case 105:
                    case 106:
                    case 107:
                        m_SCREEN.CurrentTextAttribute_SetBackgroundWithTerminalColorIndex(ParamsArr[i] - 100, true);
                        break;
                }
            }
        }

        /// <summary>
        /// Handles CSI h (bSet true) and CSI l; ESC[h with no parameters is ignored. A leading '?'
        /// sends the remaining bytes to SetPrivateMode. Otherwise only modes 4 and 20 are acted on.
        /// Mode 20 also changes how received LF, VT and FF behave in ProcessData_NORMAL, and it
        /// clears the cached newline because GetNewLineToSend's default depends on AutoLineFeed.
        /// </summary>
        protected void SetMode(byte[] ParamBlob, int iParamLength, bool bSet)
        {
            if (iParamLength <= 0) return;
            if (ParamBlob[0] == 0x3F) // '?'
            {
                if (ParseAsNumberList(out IList<int> ParamsArr, ParamBlob, 1, iParamLength - 1) > 0)
                    SetPrivateMode(ParamsArr, bSet);
            }
            else if (ParseAsNumberList(out IList<int> ParamsArr, ParamBlob, 0, iParamLength) > 0)
            {
                for (int i = 0; i < ParamsArr.Count; i++)
                {
                    switch (ParamsArr[i])
                    {
                        case 4: // IRM
                            TerminalFeatures_UPDATE(EnumTerminalFeature.InsertCharMode, bSet);
                            break;

                        case 20: // LNM
                            TerminalFeatures_UPDATE(EnumTerminalFeature.AutoLineFeed, bSet);
                            m_ARR_btNewLine = null;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Applies each private mode in the list in order and skips unknown numbers. For example,
        /// ESC[?1;7h turns on AppCursor and LineWrap in one call.
        /// </summary>
        protected void SetPrivateMode(IList<int> ParamsList, bool bSet)
        {
            if (ParamsList == null) return;

            for (int i = 0; i < ParamsList.Count; i++)
            {
                switch (ParamsList[i])
                {
                    case 38: // Tektronics mode, we don't support, ignore it!
                        break;

                    case 1: // ?1 DEC Set/Reset Cursor Key to Application/Cursor
                        TerminalFeatures_UPDATE(EnumTerminalFeature.AppCursor, bSet);
                        break;

                    case 2: // ?2 DEC Enter/Exit VT52 Compatible Mode
                        // Only the reset form, ESC[?2l, changes anything: it turns VT52Compat on.
                        // ESC[?2h is a no-op, and leaving VT52 mode goes through ESC < in
                        // ANSIMode_Enter.
                        if (!bSet) TerminalFeatures_UPDATE(EnumTerminalFeature.VT52Compat, true); // Do not reset this bit in setter call
                        break;

                    case 3: // ?3 DEC Set/Reset 80/132 Column Mode
                        // After the column switch the screen is erased and the caret homed, with
                        // the origin adjustment applied.
                        m_SCREEN.SetFixedScreenMode(bSet ? EnumFixedScreenMode.Col132 : EnumFixedScreenMode.Col80);
                        m_SCREEN.EraseScreen(EnumEraseMode.All);
                        MoveCursor(0, 0);
                        break;

                    case 6: // ?6 DEC Set/Reset Relative Caret Origin
                        TerminalFeatures_UPDATE(EnumTerminalFeature.RelCaretOrigin, bSet);
                        break;

                    case 7: // ?7 DEC Set/Reset Line Wrap
                        TerminalFeatures_UPDATE(EnumTerminalFeature.LineWrap, bSet);
                        break;

                    case 25: // ?25 DEC Set/Reset Hide Cursor
                        // The flag stores the inverse: the set form clears HideCursor, and the
                        // reset form sets it and hides the caret at once. Nothing here shows the
                        // caret; ShowCaret checks the flag instead.
                        TerminalFeatures_UPDATE(EnumTerminalFeature.HideCursor, !bSet);
                        if (!bSet) HideCaret();
                        break;

                    case 47: // ?47 Enter/Exit Alt Screen
                        m_SCREEN.SwitchScreen(bSet);
                        break;

                    case 1000:  // Turn terminal mouse tracking on/off
                    case 1002:  // Turn terminal mouse tracking with drag on/off
                        TerminalFeatures_UPDATE(EnumTerminalFeature.XTermMouse, bSet);
                        break;

                    // The UTF-8 and SGR encodings exclude each other: enabling one clears the
                    // other, while disabling one leaves the other as it was.
                    // GetXTermMouseTrackingBlob checks SGR before UTF-8.
                    case 1005:  // Turn UTF-8 XTerm mouse tracking on/off
                        TerminalFeatures_UPDATE(EnumTerminalFeature.XTermMouseUTF8, bSet);
                        if (bSet) TerminalFeatures_UPDATE(EnumTerminalFeature.XTermMouseSGR, false);
                        break;

                    case 1006:  // Turn SGR XTerm mouse tracking on/off
                        TerminalFeatures_UPDATE(EnumTerminalFeature.XTermMouseSGR, bSet);
                        if (bSet) TerminalFeatures_UPDATE(EnumTerminalFeature.XTermMouseUTF8, false);
                        break;

                    case 1047: // ?1047 Enter/Exit Alt Screen (SAVE/RESTORE CARET & SCREEN-SIZE)
                        m_SCREEN.SwitchScreen(bSet, true);
                        break;

                    case 1048: // ?1048 SAVE/RESTORE CARET
                        if (bSet) SaveCursor(); else RestoreCursor();
                        break;

                    // Order matters because saved states are kept per screen buffer, and
                    // TerminalState_ENSURE picks the slot from IsAlternateScreenBuffer. Saving
                    // before the switch and restoring after switching back both use the main
                    // buffer's slot. ?1048 uses whichever buffer is current.
                    case 1049: // ?1049 Enter/Exit Alt Screen and Restore/Save Cursor
                        if (bSet)
                        {
                            SaveCursor();
                            m_SCREEN.SwitchScreen(bSet, true);
                        }
                        else
                        {
                            m_SCREEN.SwitchScreen(bSet, true);
                            RestoreCursor();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Handles CSI c. No parameter or a leading '0' sends the primary reply, '&gt;' sends the
        /// secondary reply, and '?' or any other leading byte sends nothing. Only the first
        /// parameter byte is checked, so ESC[0;1c is answered like ESC[0c and ESC[5c gets no reply.
        /// </summary>
        protected void VT100_ReportDeviceAttributes(byte[] ParamBlob, int iParamLength)
        {
            byte[] ARR_btResp;
            if (iParamLength > 0)
            {
                if (ParamBlob[0] == 0x3E) // '>'
                {
                    ARR_btResp = new byte[] { 0x1B, 0x5B, 0x3E, 0x30, 0x3B, 0x39, 0x35, 0x3B, 0x30, 0x63 };
                    SendData(ARR_btResp, 0, ARR_btResp.Length);
                    return;
                }
                else if (ParamBlob[0] == 0x3F) // '?'
                {
                    return;
                }
                else if (ParamBlob[0] != 0x30) // '0'
                {
                    return;
                }
            }

            ARR_btResp = new byte[] { 0x1B, 0x5B, 0x3F, 0x31, 0x3B, 0x32, 0x63 };
            SendData(ARR_btResp, 0, ARR_btResp.Length);
        }

        /// <summary>
        /// Handles CSI n with exactly one parameter byte. '5' sends a fixed status reply. '6'
        /// reports the caret as 1-based line;column, so a 0-based (9, 4) becomes ESC[5;10R. The
        /// position comes from GetCursorPosition, so in origin mode it is relative to the scroll
        /// top and may move the caret into the region.
        /// </summary>
        protected void VT100_ReportDeviceStatus(byte[] ParamBlob, int iParamLength)
        {
            if (iParamLength != 1) return;

            byte[] ARR_btResp;
            switch (ParamBlob[0])
            {
                case 0x35: // '5'      Report Device OK Status
                    ARR_btResp = new byte[] { 0x1B, 0x5B, 0x30, 0x6E };
                    SendData(ARR_btResp, 0, ARR_btResp.Length);
                    break;

                case 0x36: // '6'      Report Cursor Position Status
                    IntegerPoint Cursor = GetCursorPosition();
                    ARR_btResp = ByteUtil.StringToAsciiByteArray(string.Format("\x1B[{0};{1}R", Cursor.Y + 1, Cursor.X + 1));
                    if (ARR_btResp != null) SendData(ARR_btResp, 0, ARR_btResp.Length);
                    break;
            }
        }

        /// <summary>
        /// Stores a designated set in slot 0 (G0) or 1 (G1). Identifiers other than 'A', 'B', '0',
        /// '1' and '2' store SystemDefault, and out-of-range slot indices are ignored. Designating
        /// does not activate a set: SI and SO in ProcessData_NORMAL copy a slot into
        /// m_enCharSet_SELECTED, and WriteToScreen translates only for VT100_SpecialGraphicChar.
        /// </summary>
        protected void SelectCharSet(int iCharSetGroupIndex, byte btCharSetIdent)
        {
            EnumCharSet enCharSet = EnumCharSet.SystemDefault;

            switch (btCharSetIdent)
            {
                case 0x41: enCharSet = EnumCharSet.VT100_UK; break;                                     // 'A'
                case 0x42: enCharSet = EnumCharSet.ASCII; break;                                        // 'B'
                case 0x30: enCharSet = EnumCharSet.VT100_SpecialGraphicChar; break;                     // '0'
                case 0x31: enCharSet = EnumCharSet.VT100_AltROM_Standard; break;                        // '1'
                case 0x32: enCharSet = EnumCharSet.VT100_AltROM_SpecialGraphicChar; break;              // '2'
            }

            if (iCharSetGroupIndex >= 0 && iCharSetGroupIndex < m_enCharSet_AVAIL.Length)
                m_enCharSet_AVAIL[iCharSetGroupIndex] = enCharSet;
        }

        /// <summary>
        /// ESC ( x designates G0 and, unlike G1, activates it at once, so ESC ( 0 switches to the
        /// graphics mapping without an SI.
        /// </summary>
        protected void OnEscCtrlSeqCommand_SelectCharSet_G0(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            if (iParamLength == 1)
            {
                SelectCharSet(0, ParamBlob[0]);
                m_enCharSet_SELECTED = m_enCharSet_AVAIL[0];
            }
        }

        /// <summary>
        /// ESC ) x only designates G1; it becomes active when SO (0x0E) arrives.
        /// </summary>
        protected void OnEscCtrlSeqCommand_SelectCharSet_G1(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            if (iParamLength == 1)
                SelectCharSet(1, ParamBlob[0]);
        }

        /// <summary>
        /// Handles CSI i and does nothing unless a state-change callback is registered. Parameter 5
        /// starts printing and 2016 starts direct file printing; other values are ignored. The
        /// callback is asked for the print object with state Init. If it returns one, the byte
        /// handler switches so the following input goes to DataInputHandler_LocalPrint, and
        /// ProcessData_WaitForParams_PRE, seeing the changed handler, leaves it in place.
        /// </summary>
        protected void LocalPrint_START(byte[] ParamBlob, int iParamLength)
        {
            if (m_FUNC_OnLocalPrintStateChanged == null) return;
            int iParam = 0;
            
            if (ParseAsNumberList(out IList<int> ParamsList, ParamBlob, 0, iParamLength) > 0)
                iParam = ParamsList[0];

            if (iParam == 5 || iParam == 2016)
            {
                m_LocalPrint = LocalPrint_NotifyStateChange<IChLocalPrint>(IChLocalPrint.EnumState.Init);
                if (m_LocalPrint != null)
                {
                    m_LocalPrint.SetDirectFilePrinting(iParam == 2016);
                    m_FUNC_ProcessData = DataInputHandler_LocalPrint;
                }
            }
        }
        #endregion

        #region Local Print Methods

        /// <summary>
        /// Active print job, or null. LocalPrint_START sets it and LocalPrint_OnEnd clears it.
        /// </summary>
        private IChLocalPrint m_LocalPrint;
        /// <summary>
        /// Host callback that receives print state changes and, for Init, returns the print object.
        /// </summary>
        private IChLocalPrint.LocalPrintStateChangedCallback m_FUNC_OnLocalPrintStateChanged;

        public void SetLocalPrintStateChangedCallback(IChLocalPrint.LocalPrintStateChangedCallback OnLocalPrintStateChanged)
        {
            m_FUNC_OnLocalPrintStateChanged = OnLocalPrintStateChanged;
        }

        /// <summary>
        /// Invokes the callback with the new state and the current print object and casts the
        /// result to T. A null result, or no callback, yields default(T); a non-null result of
        /// another type makes the cast throw.
        /// </summary>
        protected T LocalPrint_NotifyStateChange<T>(IChLocalPrint.EnumState enNewState)
        {
            object objResult = m_FUNC_OnLocalPrintStateChanged?.Invoke(enNewState, m_LocalPrint);
            return objResult == null ? default(T) : (T)objResult;
        }
        #endregion

        #region Screen Drawing ESC Control Sequense Methods

        /// <summary>
        /// Byte handler installed while printing. The print object consumes bytes and advances
        /// iOffset. When it returns false, or no job exists, the normal handler is restored, and
        /// DoProcess's loop decodes the rest of the chunk as usual.
        /// </summary>
        protected int DataInputHandler_LocalPrint(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            if (m_LocalPrint == null)
            {
                ResetProcessDataFunction();
                return iOffset;
            }

            if (!m_LocalPrint.Consume(ARR_btData, ref iOffset, iOffsetUpperBound))
                ResetProcessDataFunction();

            return iOffset;
        }

        /// <summary>
        /// Called from Reset. If a job is active, it aborts the job and sends one fixed byte to the
        /// host.
        /// </summary>
        private void LocalPrint_ABORT()
        {
            if (m_LocalPrint != null)
            {
                m_LocalPrint.Abort();
                SendData(new byte[] { 0x03 }, 0, 1);
            }
        }

        /// <summary>
        /// End-of-job callback passed to ProcessStateChange after each processed chunk. It reports
        /// the final state, drops the print object and returns input to the normal handler; the
        /// callback's return value is not used.
        /// </summary>
        private void LocalPrint_OnEnd(IChLocalPrint.EnumState enLastState)
        {
            LocalPrint_NotifyStateChange<bool>(enLastState);
            m_LocalPrint = null;
            ResetProcessDataFunction();
        }

        /// <summary>
        /// Handles CSI G, ` and d. It sets one axis from a 1-based parameter, with a missing value
        /// giving 0, and keeps the other axis, so ESC[12G moves to column 11 on the current line.
        /// MoveCaret is called directly, so origin mode is not applied.
        /// </summary>
        protected void ANSI_CursorSetPos(bool bSetColumn, byte[] ParamBlob, int iParamLength)
        {
            int iPos = 0;
            IList<int> ParamsArr;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0)
                iPos = ParamsArr[0] - 1;

            if (bSetColumn)
                m_SCREEN.MoveCaret(iPos, m_SCREEN.GridCursor.Y);
            else
                m_SCREEN.MoveCaret(m_SCREEN.GridCursor.X, iPos);
        }

        /// <summary>
        /// Handles CSI E and F: it goes to column 0 first, then moves by the count of lines, where
        /// a missing or zero count means 1.
        /// </summary>
        protected void ANSI_CursorUpDownCR(bool bMoveDown, byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.MoveCaret(0, m_SCREEN.GridCursor.Y);
            if (bMoveDown)
                m_SCREEN.MoveCaretLineDown(iCount, false);
            else
                m_SCREEN.MoveCaretLineUp(iCount, false);
        }

        /// <summary>
        /// Handles CSI S (scroll up) and CSI T (scroll down) by the count.
        /// </summary>
        protected void ANSI_ScrollScreen(bool bScrollDown, byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            if (bScrollDown) m_SCREEN.ScrollDown(iCount);
            else m_SCREEN.ScrollUp(iCount);
        }

        protected void ANSI_RepeatTab(bool bLeft, byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            if (bLeft)
            {
                while (iCount-- > 0)
                {
                    if (!m_SCREEN.JumpToPrevTab()) break;
                }
            }
            else
            {
                while (iCount-- > 0)
                {
                    if (!m_SCREEN.JumpToNextTab()) break;
                }
            }
        }

        /// <summary>
        /// Handles CSI X by erasing the count of characters from the caret through EraseChar.
        /// </summary>
        protected void VT220_EraseChar(byte[] ParamBlob, int iParamLength)
        {
            IList<int> ParamsArr;
            int iCount = 1;

            if (ParseAsNumberList(out ParamsArr, ParamBlob, 0, iParamLength) > 0 && ParamsArr[0] > 0) iCount = ParamsArr[0];

            m_SCREEN.EraseChar(iCount);
        }

        protected void VT52_EraseScreen()
        {
            m_SCREEN.EraseScreen(EnumEraseMode.ToEnd);
        }

        protected void VT52_EraseLine()
        {
            m_SCREEN.EraseLine(EnumEraseMode.ToEnd);
        }

        protected void VT52_CursorUp()
        {
            m_SCREEN.MoveCaretLineUp(1, false);
        }

        protected void VT52_CursorDown()
        {
            m_SCREEN.MoveCaretLineDown(1, false);
        }

        protected void VT52_CursorRight()
        {
            m_SCREEN.MoveCaretRight(1);
        }

        protected void VT52_CursorLeft()
        {
            m_SCREEN.MoveCaretLeft(1);
        }

        protected void VT52_CursorHome()
        {
            m_SCREEN.MoveCaretHome();
        }

        protected void VT52_ReverseLineFeed()
        {
            ReverseLineFeed();
        }

        /// <summary>
        /// ESC F and ESC G set the active set directly without touching the G0/G1 slots.
        /// WriteToScreen sends VT52_SpecialGraphicChar text through m_TextBuffer like any other
        /// non-VT100-graphics set.
        /// </summary>
        protected void VT52_GraphicMode_Enter()
        {
            m_enCharSet_SELECTED = EnumCharSet.VT52_SpecialGraphicChar;
        }

        protected void VT52_GraphicMode_Exit()
        {
            m_enCharSet_SELECTED = EnumCharSet.SystemDefault;
        }

        protected void VT52_Identify()
        {
            byte[] ARR_btResp = new byte[] { 0x1B, 0x2F, 0x5A }; // Esc + '/' + 'Z'
            SendData(ARR_btResp, 0, ARR_btResp.Length);
        }

        protected void OnEscCtrlSeqCommand_VT52_DirectCursorMove(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            // 0x20 + Line, 0x20 + Column
            if (iParamLength == 2 && ParamBlob[0] >= 0x20 && ParamBlob[1] >= 0x20)
                MoveCursor(ParamBlob[1] - 32, ParamBlob[0] - 32, true);
        }

        /// <summary>
        /// Raised through DispatchToUI with the text of OSC 0 or 2.
        /// </summary>
        public event EventHandler<WindowTitleEventArgs> GotNewWindowTitle;

        /// <summary>
        /// First stage of ESC ]. It receives the digits collected before the first non-digit, and
        /// that non-digit arrives as btParamDelimiter. Unless the number is 72 or the delimiter is
        /// a control byte, the text up to the next control byte is collected: for ESC ]0;title BEL,
        /// "title" goes to OnEscCtrlSeqCommand_ProcessXTermExt with 0 in SavedParams. Re-arming
        /// here makes InvokeCommand return false, which keeps ProcessData_WaitForParams_POST
        /// installed. A missing number ends the sequence at the delimiter.
        /// </summary>
        protected void OnEscCtrlSeqCommand_XTermExt(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            if (iParamLength > 0 && int.TryParse(ByteUtil.ByteArrayToAsciiString(ParamBlob, 0, iParamLength), out int iParam))
            {
                // ESC]Ps;Pt + Exit
                if (iParam != 72 && btParamDelimiter >= 32)
                    WaitForParams_POST_StopAtNonPrinting(btCommand, OnEscCtrlSeqCommand_ProcessXTermExt, iParam);
            }
        }

        /// <summary>
        /// Second stage of ESC ]. Any text m_TextBuffer still held is flushed and discarded, then
        /// the parameter bytes are decoded on their own. 0 and 2 update the title-derived folder
        /// path and raise GotNewWindowTitle. 10 and 11 set the default text and background colors
        /// from "#RRGGBB", 110 and 111 reset them, and 5001 sets the folder path directly. A
        /// missing SavedParams gives -1, which matches no case.
        /// </summary>
        protected void OnEscCtrlSeqCommand_ProcessXTermExt(byte btCommand, byte[] ParamBlob, int iParamLength, byte btParamDelimiter)
        {
            int iCmdIndex = (m_EscCtrlSeqParams.SavedParams as int?) ?? -1;
            string strParam = string.Empty;

            if (!m_TextBuffer.IsEmpty())
                m_TextBuffer.Flush();

            if (iParamLength > 0)
            {
                strParam = (m_TextBuffer.Convert(ParamBlob, 0, iParamLength) ?? string.Empty);
                strParam += (m_TextBuffer.Flush() ?? string.Empty);
            }

            switch (iCmdIndex)
            {
                case 0:
                case 2:
                    // Title text also feeds the folder path, unless an OSC 5001 path has already
                    // been received.
                    SetRemoteFolderPath(strParam, false);
                    if (GotNewWindowTitle != null)
                    {
                        DispatchToUI(() => GotNewWindowTitle?.Invoke(this, new WindowTitleEventArgs(strParam)));
                    }
                    break;

                case 10:
                case 11:
                    // 10 sets the text color and 11 the background. An empty parameter fails
                    // SetTerminalColor's format check and changes nothing.
                    SetTerminalColor(iCmdIndex == 10, strParam ?? string.Empty);
                    break;

                case 110:
                case 111:
                    // Null makes SetTerminalColor reset instead: 110 resets the text color and 111
                    // the background.
                    SetTerminalColor(iCmdIndex == 110, null);
                    break;

                case 5001:
                    SetRemoteFolderPath(strParam, true);
                    break;
            }
        }

        /// <summary>
        /// Accepts only the exact form "#RRGGBB", so "#FF8000" becomes RGB (255, 128, 0). Other
        /// lengths or prefixes are ignored, and a hex decoding failure is swallowed by the empty
        /// catch. A null string resets the color instead. Both changes run through DispatchToUI.
        /// </summary>
        private void SetTerminalColor(bool bIsTextColor, string strRGB)
        {
            if (strRGB != null)
            {
                if (strRGB.Length == 7 && strRGB[0] == '#')
                {
                    try
                    {
                        byte[] ARR_btRGB = ByteUtil.DecodeFromHexString(strRGB.Substring(1, 6));
                        Color clNewColor = Color.FromRgb(ARR_btRGB[0], ARR_btRGB[1], ARR_btRGB[2]);

                        Action<Color, bool> FUNC_SetColor = bIsTextColor ? m_SCREEN.SetForegroundColor : m_SCREEN.SetBackgroundColor;
                        DispatchToUI(() => FUNC_SetColor(clNewColor, false));
                    }
                    catch { }
                }
            }
            else
            {
                DispatchToUI(bIsTextColor ? m_SCREEN.ResetForegroundColor : m_SCREEN.ResetBackgroundColor);
            }
        }
        #endregion

        #region XTerm Mouse Tracking Methods
        /// <summary>
        /// Released (128) is tested as a bit by the encoders below, so it can be combined with a
        /// button value.
        /// </summary>
        public enum EnumXTermMouseButton : byte
        {
            Left = 0,
            Middle = 1,
            Right = 2,
            WheelUp = 64,
            WheelDown = 65,
            Released = 128,
        }

        public bool IsXTermMouseTrackingEnabled
        {
            get { return TerminalFeatures_ISSET(EnumTerminalFeature.XTermMouse); }
        }

        /// <summary>
        /// Returns the bytes to send for a mouse event, or null when tracking is off. SGR is
        /// checked first, then UTF-8, then the default encoding. Coordinates are 0-based character
        /// cells.
        /// </summary>
        public byte[] GetXTermMouseTrackingBlob(EnumXTermMouseButton enButton, ModifierKeys enModKeys, int iCharPosX, int iCharPosY)
        {
            if (TerminalFeatures_ISSET(EnumTerminalFeature.XTermMouse))
            {
                if (TerminalFeatures_ISSET(EnumTerminalFeature.XTermMouseSGR))
                    return XTermMouseTrackingBlob_SGR(enButton, enModKeys, iCharPosX, iCharPosY);

                if (TerminalFeatures_ISSET(EnumTerminalFeature.XTermMouseUTF8))
                    return XTermMouseTrackingBlob_UTF8(enButton, enModKeys, iCharPosX, iCharPosY);

                return XTermMouseTrackingBlob_DEFAULT(enButton, enModKeys, iCharPosX, iCharPosY);
            }

            return null;
        }

        /// <summary>
        /// Default encoding: ESC [ M followed by three bytes. Each is the value plus 32, using
        /// 1-based coordinates and capped at 255. Column 9 gives 32 + 10 = 42, and any column from
        /// 222 up is sent as 255.
        /// </summary>
        private byte[] XTermMouseTrackingBlob_DEFAULT(EnumXTermMouseButton enButton, ModifierKeys enModKeys, int iCharPosX, int iCharPosY)
        {
            return new byte[] { 0x1B, 0x5B, 0x4D,
                (byte)(0x20 + XTermMouseTrackingBlob_EncodeButton(enButton, enModKeys)),
                (byte)Math.Min(0x20 + (iCharPosX + 1), 255),
                (byte)Math.Min(0x20 + (iCharPosY + 1), 255)
            };
        }

        /// <summary>
        /// Builds the button code. Any event with the Released bit becomes 3; Left, Middle, Right
        /// and the two wheel values keep their number; anything else becomes 0. Shift, Alt and
        /// Control then add 4, 8 and 16, so Right with Control gives 2 | 16 = 18.
        /// </summary>
        private byte XTermMouseTrackingBlob_EncodeButton(EnumXTermMouseButton enButton, ModifierKeys enModKeys)
        {
            byte btCode = 0;

            if ((enButton & EnumXTermMouseButton.Released) != 0)
            {
                btCode = 3;
            }
            else if (enButton <= EnumXTermMouseButton.Right || (enButton >= EnumXTermMouseButton.WheelUp && enButton <= EnumXTermMouseButton.WheelDown))
            {
                btCode = (byte)enButton;
            }

            if ((enModKeys & ModifierKeys.Shift) != 0) btCode |= 0x04;
            if ((enModKeys & ModifierKeys.Alt) != 0) btCode |= 0x08;
            if ((enModKeys & ModifierKeys.Control) != 0) btCode |= 0x10;

            return btCode;
        }

        /// <summary>
        /// SGR sends decimal fields and keeps the real button on release: the Released bit is
        /// removed before encoding, and the final letter becomes 'm' instead of 'M'. A left release
        /// at cell (4, 2) gives ESC[&lt;0;5;3m.
        /// </summary>
        private byte[] XTermMouseTrackingBlob_SGR(EnumXTermMouseButton enButton, ModifierKeys enModKeys, int iCharPosX, int iCharPosY)
        {
            bool bRel = false;
            if ((enButton & EnumXTermMouseButton.Released) != 0)
            {
                bRel = true;
                enButton &= ~EnumXTermMouseButton.Released;
            }

            return ByteUtil.StringToAsciiByteArray(string.Format("{0}{1}{2}{3};{4};{5}{6}",
                (char)0x1B, '[', '<', XTermMouseTrackingBlob_EncodeButton(enButton, enModKeys), iCharPosX + 1, iCharPosY + 1, bRel ? 'm' : 'M'));
        }

        /// <summary>
        /// Same fields as the default encoding, but each value is a char encoded as UTF-8. Values
        /// above 127 therefore become multi-byte sequences instead of being capped.
        /// </summary>
        private byte[] XTermMouseTrackingBlob_UTF8(EnumXTermMouseButton enButton, ModifierKeys enModKeys, int iCharPosX, int iCharPosY)
        {
            return StringUtil.GetAsUtf8Bytes(string.Format("{0}{1}{2}{3}{4}{5}",
                (char)0x1B, '[', 'M', (char)(32 + XTermMouseTrackingBlob_EncodeButton(enButton, enModKeys)), (char)(32 + (iCharPosX + 1)), (char)(32 + (iCharPosY + 1))));
        }
        #endregion

        #region Remote Host Functionalities

        /// <summary>
        /// Folder path reported by the host. Once a direct OSC 5001 path arrives,
        /// m_bRemoteFolderPath_IsDirectRequest blocks title-derived updates until Reset clears it.
        /// </summary>
        private string m_strRemoteFolderPath = string.Empty;
        private bool m_bRemoteFolderPath_IsDirectRequest;

        /// <summary>
        /// A direct request stores the text as given and blocks later title updates. Title text is
        /// cut to the part from its first '/', with "~/" turned into "./": "me@box: ~/src" gives
        /// "./src", "me@box:/var/log" gives "/var/log", and a title without '/' clears the path.
        /// </summary>
        private void SetRemoteFolderPath(string strRemoteFolderPath, bool bDirectRequest)
        {
            if (bDirectRequest)
            {
                m_bRemoteFolderPath_IsDirectRequest = true;
                m_strRemoteFolderPath = strRemoteFolderPath;
            }
            else if (!m_bRemoteFolderPath_IsDirectRequest)
            {
                int iCharPos;
                m_strRemoteFolderPath = string.Empty;

                if (!string.IsNullOrEmpty(strRemoteFolderPath))
                {
                    if ((iCharPos = strRemoteFolderPath.IndexOf('/')) >= 0)
                    {
                        if (iCharPos > 0 && strRemoteFolderPath[iCharPos - 1] == '~') m_strRemoteFolderPath = ".";
                        m_strRemoteFolderPath += strRemoteFolderPath.Substring(iCharPos);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the path without changing the direct-request flag.
        /// </summary>
        public void UpdateRemoteFolderPath(string strRemoteFolderPath)
        {
            m_strRemoteFolderPath = strRemoteFolderPath;
        }

        public string GetRemoteFolderPath()
        {
            return m_strRemoteFolderPath;
        }
        #endregion

        #region XZModem Methods

        /// <summary>
        /// Active transfer object, or null. While it is set, DoProcess hands each chunk to it
        /// before the screen sees the data.
        /// </summary>
        private IChXZModemBase m_XZModem;

        public bool IsXZModemActive()
        {
            return m_XZModem != null;
        }

        /// <summary>
        /// Disposes any running transfer, wires the new one to SendData and the screen's code page,
        /// subscribes to Completed, and stores it before calling Start.
        /// </summary>
        public void XZModem_START(IChXZModemBase XZModem)
        {
            m_XZModem?.Dispose();
            XZModem.Init(SendData, m_SCREEN.CodePage);
            XZModem.Completed += XZModem_Completed;
            m_XZModem = XZModem;
            m_XZModem.Start();
        }

        /// <summary>
        /// Clears the transfer so input reaches the screen again, and moves output to a fresh line
        /// if the caret is mid-line.
        /// </summary>
        private void XZModem_Completed(object sender, EventArgs e)
        {
            m_XZModem = null;
            if (m_SCREEN.GridCursor.X > 0)
                WriteToScreen_NewLine();
        }

        public void XZModem_OnSessionClosed()
        {
            m_XZModem?.Abort();
        }
        #endregion
    }
}
