using ValvoVia.Sockets;
using System.ComponentModel;
using System.IO;

namespace ValvoVia.Terminal.Session
{
    /// <summary>
    /// Converts text to be sent line by line into macro commands.
    /// </summary>
    public class IChSlowPaste
    {
        /// <summary>
        /// Settings for sending data incrementally.
        /// </summary>
        public enum EnumNextLineTriggerType
        {
            /// <summary>Trigger send timing for next line with a specified wait time.</summary>
            [Description("Wait for Preset Time")]
            Time = 0,
            /// <summary>Trigger send timing for next line when specified text is received.</summary>
            [Description("Wait for Text")]
            Text = 1
        }

        /// <summary>
        /// Holds settings for sending data incrementally.
        /// </summary>
        public class IChSettings : IChNotifyPropertyChanged
        {
            private int    m_iWaitTime = 1000;
            private string m_StrWaitText = string.Empty;
            private string m_StrSourceFileName = string.Empty;

            private EnumNextLineTriggerType m_enNextLineTriggerType;
            private bool                    m_bWaitTimeForNoIncomingData = true;
            private bool                    m_bTrimSpaces;
            private bool                    m_bUnescapeBackslash;

            /// <summary>
            /// When sending multiple lines of data at once, sets the timing for the next line after sending the end-of-line character.
            /// </summary>
            public EnumNextLineTriggerType NextLineTriggerType
            {
                get { return m_enNextLineTriggerType; }
                set { SetValue(ref m_enNextLineTriggerType, value); }
            }

            /// <summary>
            /// Wait time in ms until the next command is processed when incremental transmission is enabled.
            /// </summary>
            public int WaitTime
            {
                get { return m_iWaitTime; }
                set { SetValue(ref m_iWaitTime, value); }
            }

            /// <summary>
            /// String to check when incremental transmission is enabled.
            /// Wait until this string is received before executing the next command.
            /// </summary>
            public string WaitText
            {
                get { return m_StrWaitText; }
                set { SetValue(ref m_StrWaitText, value); }
            }

            /// <summary>
            /// File path for incremental transmission.
            /// This information is temporarily stored to initialize the file dialog when reopened.
            /// </summary>
            public string SourceFileName
            {
                get { return m_StrSourceFileName; }
                set { SetValue(ref m_StrSourceFileName, value); }
            }

            /// <summary>
            /// True to wait until no data is received for the wait time before sending the next line;
            /// false to ignore incoming data and always wait the set time.
            /// </summary>
            public bool WaitTimeForNoIncomingData
            {
                get { return m_bWaitTimeForNoIncomingData; }
                set { SetValue(ref m_bWaitTimeForNoIncomingData, value); }
            }

            /// <summary>
            /// When enabled, trims leading and trailing spaces from each line of send text.
            /// </summary>
            public bool TrimSpaces
            {
                get { return m_bTrimSpaces; }
                set { SetValue(ref m_bTrimSpaces, value); }
            }

            /// <summary>
            /// When enabled, interprets backslash-encoded control characters in send text.
            /// </summary>
            public bool UnescapeBackslash
            {
                get { return m_bUnescapeBackslash; }
                set { SetValue(ref m_bUnescapeBackslash, value); }
            }
        }

        /// <summary>
        /// Holds parameters used when adding macro commands.
        /// </summary>
        private class IChAddMacroParam
        {
            /// <summary>The added macro information</summary>
            public IChMacro TargetMacro { get; private set; }

            /// <summary>Command to automatically append each time a macro command is added</summary>
            public IChMacro.IChCommand AutoAppendCommand { get; set; }

            public IChAddMacroParam(IChMacro TargetMacro)
            {
                this.TargetMacro = TargetMacro;
                this.AutoAppendCommand = null;
            }
        }

        /// <summary>Holds settings for sending data incrementally</summary>
        private IChSettings m_SETTINGS;

        /// <summary>Settings for sending data incrementally.</summary>
        public IChSettings SETTINGS { get { return m_SETTINGS; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IChSlowPaste() : this(new IChSettings())
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settings">Settings for sending data incrementally.</param>
        public IChSlowPaste(IChSettings settings)
        {
            m_SETTINGS = settings;
        }

        /// <summary>
        /// Adds macro commands for sending data incrementally to the given IChMacro object.
        /// </summary>
        /// <param name="TargetMacro">Macro to add to.</param>
        /// <param name="AddCommandsFunc">
        /// Process called after the send wait settings are prepared.
        /// Add transmission data text here.
        /// </param>
        /// <returns>True if the macro holds any commands.</returns>
        private bool AddMacroCommand(IChMacro TargetMacro, System.Action<IChAddMacroParam> AddCommandsFunc)
        {
            IChAddMacroParam PARAM_AddMacro = new IChAddMacroParam(TargetMacro);

            if (m_SETTINGS.NextLineTriggerType == EnumNextLineTriggerType.Text)
            {
                // Add text wait command
                if (!string.IsNullOrEmpty(m_SETTINGS.WaitText))
                {
                    PARAM_AddMacro.AutoAppendCommand = new IChMacro.IChCommand(
                        IChMacro.EnumCommand.WaitForText,
                        m_SETTINGS.WaitText,
                        false,
                        true);
                }
            }
            else
            {
                // Add send wait time command
                int iWaitTime = m_SETTINGS.WaitTime;
                if (m_SETTINGS.WaitTimeForNoIncomingData && iWaitTime > 0)
                {
                    iWaitTime *= -1;
                }

                TargetMacro.Add(new IChMacro.IChCommand(IChMacro.EnumCommand.SetSendWaitTime, iWaitTime));
            }

            AddCommandsFunc(PARAM_AddMacro);

            return !TargetMacro.IsEmpty();
        }

        /// <summary>
        /// Adds macro commands using the send text.
        /// If append commands already exist, new commands are added after them.
        /// </summary>
        /// <param name="TargetMacro">Macro to add to.</param>
        /// <param name="strText">Text to send.</param>
        /// <returns>True if a macro could be added.</returns>
        public bool AddMacroCommandFromText(IChMacro TargetMacro, string strText)
        {
            return AddMacroCommand(TargetMacro, (PARAM_AddMacro) =>
            {
                StringUtil.GetTextLines(strText, AddMacroCommand_OnLineFound, PARAM_AddMacro);
            });
        }

        /// <summary>
        /// Adds a send command for one line of text.
        /// </summary>
        /// <param name="StrLine">One line of text</param>
        /// <param name="bHasLineEnd">Whether this is a complete line</param>
        /// <param name="ObjParam">Macro information to which commands are added</param>
        /// <returns>True to continue</returns>
        private bool AddMacroCommand_OnLineFound(string StrLine, bool bHasLineEnd, object ObjParam)
        {
            if (ObjParam is IChAddMacroParam PARAM_AddMacro)
            {
                if (m_SETTINGS.TrimSpaces)
                {
                    StrLine = StrLine.Trim();
                }
                PARAM_AddMacro.TargetMacro.Add(new IChMacro.IChCommand(IChMacro.EnumCommand.SendText, StrLine, true, m_SETTINGS.UnescapeBackslash));

                if (PARAM_AddMacro.AutoAppendCommand != null)
                {
                    PARAM_AddMacro.TargetMacro.Add(PARAM_AddMacro.AutoAppendCommand);
                }
            }

            return true;
        }

        /// <summary>
        /// Adds macro commands from the given text file.
        /// If append commands already exist, new commands are added after them.
        /// </summary>
        /// <param name="TargetMacro">Macro to add to.</param>
        /// <param name="strAbsPasteFilePath">Absolute path to the file to import.</param>
        /// <returns>True if a macro could be added.</returns>
        public bool AddMacroCommandFromFile(IChMacro TargetMacro, string strAbsPasteFilePath)
        {
            return AddMacroCommand(TargetMacro, (PARAM_AddMacro) =>
            {
                DoAddMacroCommandFromFile(strAbsPasteFilePath, PARAM_AddMacro);
            });
        }

        /// <summary>
        /// Reads the text file line by line and adds a send command for each line.
        /// </summary>
        /// <param name="strAbsPasteFilePath">Source file path.</param>
        /// <param name="AddMacroParam">Macro information to which commands are added.</param>
        private void DoAddMacroCommandFromFile(string strAbsPasteFilePath, IChAddMacroParam AddMacroParam)
        {
            using (Stream FILE_STREAM = File.OpenRead(strAbsPasteFilePath))
            {
                using (StreamReader FILE_READER = new StreamReader(FILE_STREAM))
                {
                    string StrLine;
                    while ((StrLine = FILE_READER.ReadLine()) != null)
                    {
                        AddMacroCommand_OnLineFound(StrLine, true, AddMacroParam);
                    }
                }
            }
        }
    }
}
