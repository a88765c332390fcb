/*
 * Writes a terminal session's output to a file, either the bytes as received (RawData) or the
 * shown text as UTF-8 (TextOnly). Each Feed method acts only in its own mode, so a caller may call
 * all of them. IChSettings keeps the folder, name, modes and auto-name format as attributes of one
 * XML node and tracks IsModified. Create opens the file; a write error closes it and raises
 * FileClosed with the error text. The lock guards the stream field, which writes, flush and close
 * share.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ValvoVia.Terminal
{
    // Captures a session's data into a file: the raw bytes as received, or the text as shown on the screen.
    public class IChSessionDataCapture : IDisposable
    {
        public enum EnumCaptureMode
        {
            [Description("None")] None,
            [Description("Raw data")] RawData,
            [Description("Text only")] TextOnly
        }

        public enum EnumFileWriteMode
        {
            Overwrite,
            Append
        }

        public class IChSettings : IChNotifyPropertyChanged
        {
            private const string _CONST_strNodeName = "SessionDataCapture";
            public const string DefaultAutoFileNameFormat = "{host}-{date}-{time}.log";

            private string m_strFolderPath = SharedUtil.GetDefaultDownloadsPath();
            private string m_strFileName = string.Empty;
            private EnumFileWriteMode m_enFileWriteMode = EnumFileWriteMode.Append;
            private EnumCaptureMode m_enCaptureMode = EnumCaptureMode.TextOnly;
            private string m_strAutoFileNameFormat = DefaultAutoFileNameFormat;
            /// <summary>
            /// When this is false, Save drops the file name and Load makes a new one from
            /// AutoFileNameFormat.
            /// </summary>
            private bool m_bRememberFileName;
            private bool m_bIsModified;

            public string FolderPath { get => m_strFolderPath; set => SetValue(ref m_strFolderPath, value); }
            public string FileName { get => m_strFileName; set => SetValue(ref m_strFileName, value); }
            public EnumFileWriteMode FileWriteMode { get => m_enFileWriteMode; set => SetValue(ref m_enFileWriteMode, value); }
            public EnumCaptureMode CaptureMode { get => m_enCaptureMode; set => SetValue(ref m_enCaptureMode, value); }
            public string AutoFileNameFormat { get => m_strAutoFileNameFormat; set => SetValue(ref m_strAutoFileNameFormat, value); }
            public bool RememberFileName { get => m_bRememberFileName; set => SetValue(ref m_bRememberFileName, value); }
            public bool IsModified { get => m_bIsModified; set => SetValue(ref m_bIsModified, value); }

            /// <summary>
            /// A change to any property except IsModified sets IsModified. The name check stops
            /// IsModified from setting itself when it is being cleared. When the base call reports
            /// no change, nothing is marked.
            /// </summary>
            protected override bool SetValue<T>(ref T TargetProperty, T NewValue, [System.Runtime.CompilerServices.CallerMemberName] string strPropertyName = null)
            {
                if (!base.SetValue(ref TargetProperty, NewValue, strPropertyName))
                    return false;

                if (strPropertyName != nameof(IsModified))
                    IsModified = true;
                return true;
            }

            // Reads the settings saved under the root node; the file name is made afresh for the host unless it is remembered.
            public void Load(string strAbsFilePath, string strHostName, string strRootNodeName)
            {
                // A missing file or any read error keeps the defaults or the values read so far.
                try
                {
                    if (File.Exists(strAbsFilePath))
                        XmlHelper.ReadXmlFromFile(strAbsFilePath, strRootNodeName, OnReadXmlElement);
                }
                catch { }

                // Setting FileName marks the settings modified, so IsModified is cleared
                // afterwards. For example, host "srv1" with the default format gives "srv1-"
                // followed by the date as yyyy-MM-dd, then "-", the time as HHmmss, and ".log".
                if (!RememberFileName || string.IsNullOrEmpty(FileName))
                    FileName = FormatFileName(AutoFileNameFormat, strHostName);
                IsModified = false;
            }

            private bool OnReadXmlElement(string strCurrentElementPath, XmlReader XmlSource, object objReadArgs)
            {
                // Elements other than the capture node are passed over. The node's attributes are
                // read all at once.
                if (strCurrentElementPath != _CONST_strNodeName)
                    return true;

                // An empty or missing FolderPath keeps the current folder. A missing FileName
                // becomes empty, and Load then replaces it with an automatic name. Unknown mode
                // names fall back to Append and TextOnly.
                FolderPath = XmlSource["FolderPath"] is string strFolderPath && strFolderPath.Length > 0 ? strFolderPath : FolderPath;
                FileName = StringUtil.NoNull(XmlSource["FileName"]);
                FileWriteMode = SharedUtil.GetEnumFromName(XmlSource["FileWriteMode"], EnumFileWriteMode.Append);
                CaptureMode = SharedUtil.GetEnumFromName(XmlSource["CaptureMode"], EnumCaptureMode.TextOnly);
                AutoFileNameFormat = XmlSource["AutoFileNameFormat"] ?? DefaultAutoFileNameFormat;
                RememberFileName = StringToValueHelper.ToBool(XmlSource["RememberFileName"], false);
                return false;
            }

            public void Save(string strAbsFilePath, string strRootNodeName)
            {
                XDocument xmlDoc = XmlHelper.LoadXmlFromFile(strAbsFilePath, true);
                XElement xmlNode = XmlHelper.GetXmlNode(xmlDoc, true, strRootNodeName, _CONST_strNodeName);
                xmlNode.SetAttributeValue("FolderPath", FolderPath);
                // XElement.SetAttributeValue with null removes the attribute, so a name that is
                // not remembered is not saved and any earlier saved name is erased.
                xmlNode.SetAttributeValue("FileName", RememberFileName ? FileName : null);
                xmlNode.SetAttributeValue("FileWriteMode", FileWriteMode.ToString());
                xmlNode.SetAttributeValue("CaptureMode", CaptureMode.ToString());
                xmlNode.SetAttributeValue("AutoFileNameFormat", AutoFileNameFormat);
                xmlNode.SetAttributeValue("RememberFileName", StringToValueHelper.ToIntString(RememberFileName));
                XmlHelper.SaveXmlToFile(xmlDoc, strAbsFilePath);
                IsModified = false;
            }
        }

        public event EventHandler<TextFeedbackEventArgs> FileClosed;

        public EnumCaptureMode CaptureMode { get; }
        public string FilePath { get; }

        private readonly object m_AccessLock = new object();
        /// <summary>
        /// This field is null once the file is closed, and every access goes through the lock. The
        /// null-conditional calls make writes and flushes after closing do nothing.
        /// </summary>
        private Stream m_STREAM_File;

        private IChSessionDataCapture(string strAbsFilePath, EnumCaptureMode enCaptureMode, EnumFileWriteMode enFileWriteMode)
        {
            FilePath = strAbsFilePath;
            CaptureMode = enCaptureMode;
            // Append adds to an existing file or creates one, while Overwrite truncates it.
            // FileShare.Read lets others read the file during capture. Open errors propagate out
            // of Create.
            m_STREAM_File = new FileStream(strAbsFilePath, enFileWriteMode == EnumFileWriteMode.Append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        public static IChSessionDataCapture Create(IChSettings Settings)
        {
            string strFileName = Settings.FileName;
            // The name is cleaned before use; an empty result throws ArgumentException for
            // FileName.
            SharedUtil.CleanupFileName(ref strFileName);
            ArgumentException.ThrowIfNullOrEmpty(strFileName, nameof(Settings.FileName));

            return new IChSessionDataCapture(Path.Combine(Settings.FolderPath, strFileName), Settings.CaptureMode, Settings.FileWriteMode);
        }

        // "{host}", "{date}" and "{time}" in the format become the host name, the date and the time.
        public static string FormatFileName(string strFormat, string strHostName)
        {
            // One DateTime value feeds both the date and the time, so they agree. The placeholders
            // match regardless of case, so "{HOST}" works too. A null or empty format uses the
            // default format.
            DateTime dtNow = DateTime.Now;
            string strFileName = (string.IsNullOrEmpty(strFormat) ? IChSettings.DefaultAutoFileNameFormat : strFormat)
                .Replace("{host}", strHostName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{date}", dtNow.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
                .Replace("{time}", dtNow.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase);
            SharedUtil.CleanupFileName(ref strFileName);
            return strFileName;
        }

        public void FeedData(byte[] ARR_btData, int iOffset, int iOffsetUpperBound)
        {
            // The upper bound is exclusive: offsets 10 and 25 write 15 bytes starting at 10. An
            // upper bound equal to or below the offset writes nothing.
            if (CaptureMode == EnumCaptureMode.RawData && iOffsetUpperBound > iOffset)
                Write(ARR_btData, iOffset, iOffsetUpperBound - iOffset);
        }

        public void FeedText(string strText)
        {
            if (CaptureMode == EnumCaptureMode.TextOnly && !string.IsNullOrEmpty(strText))
                WriteText(strText);
        }

        public void FeedNewLine()
        {
            if (CaptureMode == EnumCaptureMode.TextOnly)
                WriteText(Environment.NewLine);
        }

        public void OnSessionStarted(string strAppendText)
        {
            if (CaptureMode == EnumCaptureMode.TextOnly && !string.IsNullOrEmpty(strAppendText))
                WriteText(strAppendText + Environment.NewLine);
        }

        public void OnSessionClosed()
        {
            lock (m_AccessLock)
            {
                // The stream is only flushed here and stays open. It is closed only by Dispose or
                // a write error.
                m_STREAM_File?.Flush();
            }
        }

        private void WriteText(string strText)
        {
            byte[] ARR_btText = Encoding.UTF8.GetBytes(strText);
            Write(ARR_btText, 0, ARR_btText.Length);
        }

        /// <summary>
        /// A write exception is not rethrown: the file is closed, so capture stops at the first
        /// error and later writes do nothing.
        /// </summary>
        private void Write(byte[] ARR_btData, int iOffset, int iSize)
        {
            try
            {
                lock (m_AccessLock)
                {
                    m_STREAM_File?.Write(ARR_btData, iOffset, iSize);
                }
            }
            catch (Exception ex)
            {
                Close(Win32Helper.GetErrorMessage(ex));
            }
        }

        private void Close(string strFeedback)
        {
            // Swapping the field to null under the lock makes closing happen once. A second call
            // finds null and returns without raising FileClosed again. Dispose errors are ignored.
            Stream STREAM_File;
            lock (m_AccessLock)
            {
                STREAM_File = m_STREAM_File;
                m_STREAM_File = null;
            }

            if (STREAM_File == null)
                return;

            try { STREAM_File.Dispose(); } catch { }
            // Handlers receive the error text after a failed write, or the file path when the
            // capture is disposed.
            TextFeedbackEventArgs.SafeEventHandlerCall(FileClosed, this, strFeedback);
        }

        public void Dispose()
        {
            Close(FilePath);
        }
    }
}
