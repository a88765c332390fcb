/*
 * Runs a terminal macro: a queue of commands that send text and wait either for a time or for
 * expected incoming text. Load and Parse turn script lines such as "#waitfor Login:", "#send",
 * "#wait 1000" and "#sendwait -300" into IChCommand items, and any other line is sent as text plus
 * a new line. Run starts DoRunMacro on a thread-pool task, which takes commands off the front,
 * sends them through the SendTextCallback and blocks on an IChWaitFor event. Incoming text must be
 * passed to Feed, which matches it case-insensitively, even across chunks, and signals that event;
 * Abort signals it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValvoVia.Terminal.Session
{
    /// <summary>
    /// Commands are removed as they run, so after a run the queue is empty and must be loaded again
    /// before the next Run.
    /// </summary>
    public class IChMacro
    {
        #region Definitions
        public enum EnumState
        {
            None,
            Started,
            Completed
        }

        /// <summary>
        /// Invoked on the macro's background task, not on the thread that called Run.
        /// </summary>
        public delegate void SendTextCallback(string StrText, bool bAppendNewLine);
        /// <summary>
        /// Invoked from the background task with Started and Completed, never twice in a row with
        /// the same state.
        /// </summary>
        public delegate void StateChangedCallback(EnumState enState);

        public enum EnumCommand
        {
            WaitForText,
            WaitForTime,
            SendText,
            SetSendWaitTime,
            Comment,
            None
        }

        public class IChCommand
        {
            public EnumCommand Command { get; private set; }
            public string SendOrWaitText { get; private set; }
            public int WaitTime { get; private set; }
            public bool AppendNewLine { get; private set; }

            /// <summary>
            /// When bDecodeBackslashEscaped is set, the text is passed through
            /// StringUtil.DecodeBackslashEscapedString before it is stored; Parse always asks for
            /// this.
            /// </summary>
            public IChCommand(EnumCommand enCommand, string StrSendOrWaitText, bool bAppendNewLine = false, bool bDecodeBackslashEscaped = true)
            {
                Command = enCommand;
                SendOrWaitText = bDecodeBackslashEscaped ? StringUtil.DecodeBackslashEscapedString(StrSendOrWaitText) : StrSendOrWaitText;
                AppendNewLine = bAppendNewLine;
                WaitTime = 0;
            }

            /// <summary>
            /// Used for wait and sendwait, whose values are in milliseconds.
            /// </summary>
            public IChCommand(EnumCommand enCommand, int iWaitTime)
            {
                Command = enCommand;
                SendOrWaitText = string.Empty;
                AppendNewLine = false;
                WaitTime = iWaitTime;
            }
        }
        #endregion

        #region Constants
        public const char CommandStarterMarkChar = '#';
        public const string CommandWord_WaitForText = "waitfor"; // 'waitfor Username:' or 'waitfor "Type Password:"' // text waits // "waitfor " later after SetSendWaitTime('sendwait') is default
        public const string CommandWord_WaitForTime = "wait"; // 'wait 1000' // waitfor 1 sec
        public const string CommandWord_SendText = "send"; // 'send Insert your username' or 'send "Type your password!"' // send actual text to connection
        public const string CommandWord_SetSendWaitTime = "sendwait"; // 'sendwait 100' // set line delimiter sending wait time
        public const string CommandWord_Comment = "//";

        /// <summary>
        /// A negative interval means that after a send the macro keeps waiting until this many
        /// milliseconds pass with no incoming text, 300 ms of silence by default; a positive value
        /// waits a fixed time instead.
        /// </summary>
        private const int _CONST_iDefaultLineSendInterval = -300;
        #endregion

        /// <summary>
        /// Commands in execution order; DoRunMacro removes each one from the front as it runs it.
        /// </summary>
        private LinkedList<IChCommand> m_LIST_items = new LinkedList<IChCommand>();
        /// <summary>
        /// Current sendwait value, copied into the waiter's timeout before every command; it keeps
        /// its value across commands and across runs.
        /// </summary>
        private int m_iLineSendInterval = _CONST_iDefaultLineSendInterval;
        private IChWaitFor m_WAITFOR = new IChWaitFor();

        private bool m_bAbort;
        /// <summary>
        /// Gates Feed: incoming text is matched only while a command is being monitored, so text
        /// arriving between commands is ignored.
        /// </summary>
        private bool m_bMonitorFeed;

        private SendTextCallback m_FUNC_SendText;
        private StateChangedCallback m_FUNC_StateChanged;
        private EnumState m_enState;

        public IChMacro(SendTextCallback SendTextFunc, StateChangedCallback StateChangedFunc = null)
        {
            m_FUNC_SendText = SendTextFunc;
            m_FUNC_StateChanged = StateChangedFunc;
        }

        private void NotifyStateChange(EnumState enNewState)
        {
            // Skips duplicate notifications, so the callback sees each state only once per
            // transition.
            if (m_enState == enNewState) return; // no change

            m_enState = enNewState;
            m_FUNC_StateChanged?.Invoke(enNewState);
        }

        public bool IsEmpty() { return m_LIST_items.Count <= 0; }

        public void Clear() { m_LIST_items.Clear(); }

        public void Add(IChCommand cmd) { m_LIST_items.AddLast(cmd); }

        public void Add(EnumCommand enCommand, int iWaitTime) { Add(new IChCommand(enCommand, iWaitTime)); }

        public void Add(EnumCommand enCommand, string StrSendOrWaitText, bool bAppendNewLine = false, bool bDecodeBackslashEscaped = true)
        {
            Add(new IChCommand(enCommand, StrSendOrWaitText, bAppendNewLine, bDecodeBackslashEscaped));
        }

        /// <summary>Load macro from stream.
        /// </summary>
        /// <param name="SrcStream"></param>
        /// <param name="bAppend">Specifies whether macro will be loaded at the end or completely replaced.</param>
        public void Load(Stream SrcStream, bool bAppend = false)
        {
            if (!bAppend) Clear();

            string StrLine;
            string StrComment; // unused (comment will be parsed into command instance)
            IChCommand cmd;
            using (StreamReader reader = new StreamReader(SrcStream))
            {
                // Lines that Parse rejects, such as comments, a wait with no value or an empty
                // send, are dropped. Disposing the reader also closes SrcStream.
                while ((StrLine = reader.ReadLine()) is not null)
                {
                    cmd = Parse(StrLine, out StrComment);
                    if (cmd != null) Add(cmd);
                }
            }
        }

        /// <summary>Terminate currently running macro.
        /// </summary>
        public void Abort()
        {
            m_bAbort = true;
            m_bMonitorFeed = false;

            // Releases a Wait() that would otherwise block forever on a waitfor whose text never
            // arrives; the loop then sees m_bAbort and stops.
            m_WAITFOR.SetWaitEvent(); // set signal immediately
        }

        /// <summary>Run macro execution in background thread.
        /// </summary>
        /// <returns></returns>
        public bool Run()
        {
            m_bAbort = false;
            m_bMonitorFeed = false;

            if (m_LIST_items.Count > 0)
            {
                try
                {
                    // True only means the task was queued, and progress is reported through the
                    // state callback; an empty queue returns false without starting anything.
                    Task.Run(DoRunMacro);
                    return true; // execution session started
                }
                catch { }
            }

            return false;
        }

        private void DoRunMacro()
        {
            // send feedback
            NotifyStateChange(EnumState.Started);

            IChCommand CMD_peek, CMD_current;
            // The following command is peeked rather than taken, because a send followed by a
            // waitfor is handled as one step.
            while (!m_bAbort && m_LIST_items.First != null)
            {
                CMD_peek = null;

                // peek next command
                if (m_LIST_items.First.Next != null) CMD_peek = m_LIST_items.First.Next.Value;

                // take current command & remove from queue
                CMD_current = m_LIST_items.First.Value;
                m_LIST_items.RemoveFirst();

                // Resets the waiter for every command: no wait text, timeout equal to the current
                // sendwait interval, and the event unsignalled.
                m_WAITFOR.Init(m_iLineSendInterval);
                switch (CMD_current.Command)
                {
                    case EnumCommand.WaitForTime: // wait: command's number unit is ms
                        m_WAITFOR.Timeout = CMD_current.WaitTime;
                        // Parse never creates a zero wait, so this guards commands added directly
                        // through Add.
                        if (m_WAITFOR.Timeout == 0) continue; // 0 timeout means skip
                        break;

                    case EnumCommand.SetSendWaitTime: // sendwait: command's number unit is ms
                        m_iLineSendInterval = CMD_current.WaitTime; // no monitoring required
                        continue;

                    case EnumCommand.WaitForText: // waitfor: wait for text to come in
                        // SetWaitText also sets the timeout to 0, which the monitoring step treats
                        // as waiting with no time limit.
                        m_WAITFOR.SetWaitText(CMD_current.SendOrWaitText);
                        break;

                    case EnumCommand.SendText: // send: send text and wait till sendwait's time has elapsed or next 'waitfor'
                        /*  set wait text if next is 'waitfor'  */
                        if (CMD_peek != null && CMD_peek.Command == EnumCommand.WaitForText)
                        {
                            m_WAITFOR.SetWaitText(CMD_peek.SendOrWaitText);
                            // The peeked waitfor is armed before sending and monitoring, so a
                            // reply that answers the send immediately is matched rather than
                            // missed.
                            m_LIST_items.RemoveFirst(); // remove 'waitfor'; it has done
                        }

                        /*  do send text    */
                        m_bMonitorFeed = true;
                        Send(CMD_current);
                        break;

                    default:
                        continue;
                }

                /*  START MONITORING    */
                m_bMonitorFeed = true;
                // A timeout of 0 means text is awaited, so Wait() blocks until Feed matches or
                // Abort. A negative interval before a waitfor waits only for the first incoming
                // text. Otherwise a delay applies only if another command follows, so after the
                // last command the loop ends at once.
                if (m_WAITFOR.Timeout == 0 || (CMD_peek != null && CMD_peek.Command == EnumCommand.WaitForText && m_WAITFOR.Timeout < 0))
                {
                    m_WAITFOR.Wait();
                }
                else if (CMD_peek != null)
                {
                    if (m_WAITFOR.Timeout > 0)
                    {
                        if (m_WAITFOR.Timeout > 1)
                        {
                            // Waits the full time unless Abort signals, because Feed does not set
                            // the event under a positive timeout when no text is armed; a value of
                            // 1 skips the wait.
                            m_WAITFOR.Wait(m_WAITFOR.Timeout);
                        }
                    }
                    else
                    {
                        // Waits for a quiet period, and each Feed restarts the window. With -300,
                        // text arriving at 100 ms and 350 ms after the send ends the wait at 650
                        // ms, the first 300 ms without output.
                        while (m_WAITFOR.Wait(-1 * m_WAITFOR.Timeout))
                        {
                            if (m_bAbort) break;
                            m_WAITFOR.ResetWaitEvent(); // otherwise Wait() returns immediately
                        }
                    }
                }

                m_bMonitorFeed = false;
            }

            // Clears whatever remains after an abort, so a later Run never resumes midway.
            m_LIST_items.Clear();

            // send feedback
            NotifyStateChange(EnumState.Completed);
        }

        /// <summary>
        /// Turns false as soon as Abort is called, even before the background loop has stopped.
        /// </summary>
        public bool IsRunning() { return !m_bAbort && m_enState == EnumState.Started; }

        private void Send(IChCommand ITEM_send) { m_FUNC_SendText.Invoke(ITEM_send.SendOrWaitText, ITEM_send.AppendNewLine); }

        protected class IChWaitFor
        {
            public int Timeout { get; set; }
            /// <summary>
            /// Number of wait-text characters already matched; it is kept between Feed calls so
            /// that a match can span several chunks.
            /// </summary>
            private int m_iCompareOffset;

            public void Init(int iTimeout)
            {
                m_StrWaitText = string.Empty;
                m_iCompareOffset = 0;
                Timeout = iTimeout;
                m_WaitEvent.Reset();
            }

            public void SetWaitText(string StrWaitText)
            {
                m_StrWaitText = StrWaitText;
                m_iCompareOffset = 0;
                Timeout = 0;
            }

            public bool Wait(int iTimeoutInMs = -1)
            {
                return m_WaitEvent.WaitOne(iTimeoutInMs);
            }

            public void ResetWaitEvent()
            {
                m_WaitEvent.Reset();
            }

            public void SetWaitEvent()
            {
                m_WaitEvent.Set();
            }

            private string m_StrWaitText = string.Empty;
            private ManualResetEvent m_WaitEvent = new ManualResetEvent(false);

            public void Feed(string StrText)
            {
                // With nothing to match, whether no text is awaited or it has already been
                // matched, any feed signals the event unless a positive timeout is running; this
                // is what ends the quiet-period waits.
                if (string.IsNullOrEmpty(StrText) || string.IsNullOrEmpty(m_StrWaitText) || m_iCompareOffset >= m_StrWaitText.Length)
                {
                    if (Timeout <= 0) m_WaitEvent.Set(); // not in timeout mode: finish immediately
                    return;
                }

                bool bFound;
                int iOffsetCompare = 0, iOffsetUpperBoundCompare = StrText.Length;
                while (iOffsetCompare < iOffsetUpperBoundCompare)
                {
                    // A partial match from the previous chunk is continued first. When waiting for
                    // "login:", the chunk "…log" leaves 3 characters matched, and the next chunk
                    // "in: " completes the match and signals.
                    if (m_iCompareOffset > 0 && IsTriggerString(StrText, ref iOffsetCompare, iOffsetUpperBoundCompare, out bFound))
                    {
                        if (bFound) m_WaitEvent.Set();
                        return;
                    }
                    else if (IsSameChar(m_StrWaitText[0], StrText[iOffsetCompare]))
                    {
                        // A one-character wait text is complete at its first match.
                        if (m_StrWaitText.Length == 1)
                        {
                            // that was the last char to compare
                            m_WaitEvent.Set();
                            return;
                        }
                        else
                        {
                            // check whether trigger text is found
                            iOffsetCompare++;
                            m_iCompareOffset = 1;
                            if (IsTriggerString(StrText, ref iOffsetCompare, iOffsetUpperBoundCompare, out bFound))
                            {
                                if (bFound) m_WaitEvent.Set();
                                return;

                            } // if (CheckTriggerString...
                        }// if (m_StrWaitText.Length...
                    }
                    else
                    {
                        // next offset
                        iOffsetCompare++;
                    }

                    // continue to seek that trigger char
                } // while (iOffsetCompare < iOffsetUpperBoundCompare)
            }

            /// <summary>
            /// Advances both offsets while the characters agree. Returns true with bFound set on a
            /// full match, which also clears the wait text; true without bFound when the chunk ends
            /// mid-match; and false on a mismatch, which resets the match count and leaves iOffset
            /// on the differing character so the caller tests it as a new start.
            /// </summary>
            private bool IsTriggerString(string StrFeed, ref int iOffset, int iOffsetUpperBound, out bool bFound)
            {
                bFound = false;

                while (m_iCompareOffset < m_StrWaitText.Length)
                {
                    if (iOffset < iOffsetUpperBound)
                    {
                        if (IsSameChar(m_StrWaitText[m_iCompareOffset], StrFeed[iOffset]))
                        {
                            // matau
                            m_iCompareOffset++; iOffset++;
                        }
                        else
                        {
                            // awau!
                            m_iCompareOffset = 0;
                            return false;
                        }
                    }
                    else
                    {
                        // out of range and no failed, need something to commpare next time
                        return true;
                    }
                }

                // found, we don't need to do compare next time
                m_StrWaitText = string.Empty;
                m_iCompareOffset = 0;

                // successful
                bFound = true;
                return true;
            }

            private bool IsSameChar(char chCheck_1, char chCheck_2)
            {
                // Case-insensitive through char.ToLower under the current culture, so "LOGIN:"
                // satisfies "login:".
                return chCheck_1 == chCheck_2 || char.ToLower(chCheck_1) == char.ToLower(chCheck_2);
            } // private bool CheckSameChar(char chCheck_1, char chCheck_2)
        }

        public void Feed(string StrText)
        {
            // Text is discarded unless a command is being monitored, so output between commands or
            // after Abort never signals.
            if (!m_bMonitorFeed || m_bAbort) return;

            m_WAITFOR.Feed(StrText);
        }

        public static IChCommand Parse(string StrLine, out string StrComment)
        {
            StrComment = string.Empty;

            if (!string.IsNullOrEmpty(StrLine))
            {
                /*  trim whitespace */
                StrLine = StrLine.Trim();
                // A line of just "#", or one not starting with '#', is handled as plain text.
                if (StrLine.Length >= 2 && StrLine[0] == '#')
                {
                    /*  check the first 2 chars: additional 1 for escapin char sequence "##" */
                    if (StrLine[1] == '#')
                    {
                        // '##' escapes the mark: one '#' is dropped and the rest is sent as plain
                        // text, so "##1" sends "#1".
                        StrLine = StrLine.Substring(1);
                    }
                    else
                    {
                        for (int i = 1; i < StrLine.Length; i++)
                        {
                            // The command word ends at the first whitespace or control character;
                            // a bare word such as "#wait" finds none and the line is sent as text.
                            if (StrLine[i] <= ' ')
                            {
                                /*  found whitespace: check starter mark        */
                                string StrCmd = StrLine.Substring(1, i - 1).ToLower();
                                switch (StrCmd)
                                {
                                    case CommandWord_WaitForText:
                                        StrLine = ExtractValueString(StrLine.Substring(i + 1), out StrComment);
                                        return new IChCommand(EnumCommand.WaitForText, StrLine, false, true);

                                    case CommandWord_WaitForTime:
                                        StrLine = RemoveComment(StrLine.Substring(i + 1).Trim(), out StrComment);
                                        int iWaitTime;
                                        // A zero or non-numeric wait yields no command.
                                        if (int.TryParse(StrLine, out iWaitTime) && iWaitTime != 0)
                                            return new IChCommand(EnumCommand.WaitForTime, iWaitTime);
                                        else return null; // ignore this line since there is no value

                                    case CommandWord_SendText:
                                        StrLine = ExtractValueString(StrLine.Substring(i + 1), out StrComment);
                                        if (!string.IsNullOrEmpty(StrLine)) return new IChCommand(EnumCommand.SendText, StrLine, false, true);
                                        else return null /* ignore: line must be provided after send command */;

                                    case CommandWord_SetSendWaitTime:
                                        StrLine = RemoveComment(StrLine.Substring(i + 1).Trim(), out StrComment);
                                        int iSendWaitTime;
                                        /* int.TryParse handles negative value with prefixing '-' as well */
                                        if (int.TryParse(StrLine, out iSendWaitTime)) return new IChCommand(EnumCommand.SetSendWaitTime, iSendWaitTime);
                                        else return null; // ignore this line since there is no value to set

                                    default:
                                        break;
                                }

                                // unknown command word: handle as normal line
                                break;
                            }
                        } // for (int i = 1; i < StrLine.Length; i++)
                    } // if (StrLine[1] == '#')
                } // if (StrLine[0] == '#')

                /*  normal line: send text & ignore comment lines starting with '//', '#' or empty line  */
                StrLine = RemoveComment(StrLine, out StrComment);
                // A line is dropped only when its comment text is non-empty and nothing remains
                // before it; an empty or whitespace-only line reaches the end and sends a bare new
                // line.
                if (!string.IsNullOrEmpty(StrComment) && string.IsNullOrEmpty(StrLine))
                {
                    // comments or empty line, ignore
                    return null;
                }

            } // if (!string.IsNullOrEmpty(StrLine))

            // Plain lines are sent with a new line appended, unlike #send, which sends its text
            // without one.
            return new IChCommand(EnumCommand.SendText, StrLine, true, true);
        }

        private static string ExtractValueString(string StrSrc, out string StrComment)
        {
            StrComment = string.Empty;

            if (!string.IsNullOrEmpty(StrSrc))
            {
                StrSrc = StrSrc.Trim();

                if (!string.IsNullOrEmpty(StrSrc))
                {
                    // A leading quote keeps spaces and '//' inside the value, which ends at the
                    // last quote or runs to the end if there is none. The line '"Type Password:"
                    // // prompt' gives the value Type Password: and the comment prompt.
                    if (StrSrc[0] == '"')
                    {
                        int iLength, iOffset = 1;

                        iLength = StrSrc.Length;
                        if (iLength > 1)
                        {
                            iLength = StrSrc.LastIndexOf('"');
                            if (iLength < 1) iLength = StrSrc.Length; // not found
                        }

                        if (iLength + 1 < StrSrc.Length)
                        {
                            StrComment = StrSrc.Substring(iLength + 1).Trim();
                            // Text after the closing quote counts as a comment only if it starts
                            // with '//'; anything else there is discarded.
                            if (!string.IsNullOrEmpty(StrComment) && StrComment.StartsWith(CommandWord_Comment))
                            {
                                StrComment = StrComment.Substring(CommandWord_Comment.Length).TrimStart();
                            }
                            else
                            {
                                StrComment = string.Empty; // probably EMPTY
                            }
                        }

                        // text value in quotes
                        return StrSrc.Substring(iOffset, iLength - iOffset);
                    } // if (chCode == '"')
                    else
                    {
                        // plain text
                        return RemoveComment(StrSrc, out StrComment);
                    }
                } // if (!string.IsNullOrEmpty(StrSrc.Trim()))
            } // if (!string.IsNullOrEmpty(StrSrc))

            return StrSrc;
        } // private static string ExtractValueString(string StrSrc, out string StrComment)

        private static string RemoveComment(string StrSrc, out string StrComment)
        {
            StrComment = string.Empty;

            if (!string.IsNullOrEmpty(StrSrc))
            {
                int iFoundOffset;
                // The search restarts two characters further on each pass until a qualifying '//'
                // is found or the string ends.
                for (int i = 0; i < StrSrc.Length; i += IChMacro.CommandWord_Comment.Length)
                {
                    if ((iFoundOffset = StrSrc.IndexOf(CommandWord_Comment, i)) >= 0)
                    {
                        if (iFoundOffset == 0 || (iFoundOffset > 0 && StrSrc[iFoundOffset - 1] <= ' '))
                        {
                            /*  found token  */
                            StrComment = StrSrc.Substring(iFoundOffset + CommandWord_Comment.Length).TrimStart();
                            return StrSrc.Substring(0, iFoundOffset).TrimEnd();
                        }
                    }
                }
            }

            return StrSrc;
        } // private static string RemoveComment(string StrSrc, out string StrComment)
    } // public class IChMacro
}
