/*
 * Describes one local file to be printed: its absolute path, its MIME content type, the font and
 * code page used to render text, and whether the file is deleted afterward. GetFileContentType
 * fills in a missing content type on demand, first from MimeTypeHelper and then by checking the
 * leading bytes for plain text. The same call settles an unknown CharCodePage: it looks for UTF-16
 * in text files and falls back to UTF-8. Both results are cached in fields, so CharCodePage
 * reflects detection only after GetFileContentType has run. GetFileInfoText and SaveAs reuse the
 * same path and cached type.
 */
using System.IO;
using System.Windows;

using static ValvoVia.Text.CharacterEncoding;

using Microsoft.Win32;

namespace ValvoVia.Terminal
{
    public class IChLocalPrintFileSource
    {
        public const string ContentType_TXT_PLAIN = "text/plain";
        public const string ContentType_TXT_HTML = "text/html";
        public const string ContentType_APP_PDF = "application/pdf";

        private const string _CONST_strContentType_TXT_ANY = "text/";
        private const string _CONST_strContentType_IMG_ANY = "image/";

        /// <summary>
        /// Empty means not yet known; GetFileContentType fills it on demand and keeps the result,
        /// so a type passed to the constructor is never detected again.
        /// </summary>
        private string m_strFileContentType = string.Empty;

        private string m_strAbsFilePath;
        public string AbsFilePath { get { return m_strAbsFilePath; } }
        /// <summary>
        /// Checked against the file system on every read, so it turns false once the file is gone,
        /// for example after Cleanup removed it.
        /// </summary>
        public bool HasValidFile { get { return !string.IsNullOrEmpty(m_strAbsFilePath) && File.Exists(m_strAbsFilePath); } }

        private bool m_bRemoveOnCleanup;

        public required bool IsDirectFilePrinting { get; init; }

        public required string FontName { get; init; }
        public required double FontSize { get; init; }
        private CodePage m_enCharCodePage;
        /// <summary>
        /// Backed by a field rather than an auto-property so that GetFileContentType can replace
        /// CodePage.unknown with a detected value after initialization.
        /// </summary>
        public required CodePage CharCodePage { get { return m_enCharCodePage; } init { m_enCharCodePage = value; } }

        public Thickness PageMarginInMillimeters { get; set; }

        /// <summary>Constructor.
        /// </summary>
        /// <param name="strAbsFilePath">*Absolute* file path to be printed from.</param>
        /// <param name="strContentType">Content type of file.</param>
        /// <param name="bRemoveOnCleanup">Specifies whether the file should be removed on Cleanup.</param>
        public IChLocalPrintFileSource(string strAbsFilePath, string strContentType, bool bRemoveOnCleanup)
        {
            m_strAbsFilePath = strAbsFilePath;
            // A null type is stored as empty, which makes GetFileContentType detect it from the
            // file.
            m_strFileContentType = strContentType ?? string.Empty;
            m_bRemoveOnCleanup = bRemoveOnCleanup;
        }

        /// <summary>File remove job if needed.
        /// </summary>
        public void Cleanup()
        {
            if (m_bRemoveOnCleanup)
            {
                SharedUtil.DeleteFile(m_strAbsFilePath, true);
            }
        }

        /// <summary>
        /// Any "text/" type matches here, so an HTML type also passes this check.
        /// </summary>
        public static bool IsContentType_TEXT(string strContentType) { return strContentType.StartsWith(_CONST_strContentType_TXT_ANY); }
        public static bool IsContentType_HTML(string strContentType) { return strContentType == ContentType_TXT_HTML; }
        public static bool IsContentType_IMAGE(string strContentType) { return strContentType.StartsWith(_CONST_strContentType_IMG_ANY); }
        public static bool IsContentType_PDF(string strContentType) { return strContentType == ContentType_APP_PDF; }

        /// <summary>To content type of file.
        /// </summary>
        /// <returns>File MIME type.</returns>
        public string GetFileContentType()
        {
            if (string.IsNullOrEmpty(m_strFileContentType))
            {
                try
                {
                    m_strFileContentType = MimeTypeHelper.GetContentType(m_strAbsFilePath, "application/octet-stream");
                    // An empty answer or the "application/octet-stream" fallback means the helper
                    // recognised nothing, so the leading bytes decide; an extensionless file of
                    // ASCII lines, for example, becomes text/plain. An exception keeps whatever
                    // was assigned before it.
                    if ((string.IsNullOrEmpty(m_strFileContentType) || m_strFileContentType == "application/octet-stream") && IsPlainTextFile(m_strAbsFilePath)) { m_strFileContentType = ContentType_TXT_PLAIN; }
                }
                catch { }
            }

            // Runs even when the content type was given, so an unknown code page is resolved on
            // the first call; a code page set at initialization is kept.
            if (m_enCharCodePage == CodePage.unknown)
            {
                if (IsContentType_TEXT(m_strFileContentType))
                {
                    m_enCharCodePage = DetectCharCodePage(m_strAbsFilePath);
                }
                else
                {
                    m_enCharCodePage = CodePage.utf8;
                }
            }

            return m_strFileContentType;
        }

        private static CodePage DetectCharCodePage(string strAbsFilePath)
        {
            try
            {
                using (Stream fs = File.OpenRead(strAbsFilePath))
                {
                    bool? bIsBigEndian;
                    SharedUtil.DetectUnicode16(fs, out bIsBigEndian);
                    if (bIsBigEndian is not null)
                    {
                        // Casts the .NET code page number to CodePage: 1201 for big-endian UTF-16,
                        // 1200 for little-endian.
                        return (CodePage)(bIsBigEndian == true ? System.Text.Encoding.BigEndianUnicode.CodePage : System.Text.Encoding.Unicode.CodePage);
                    }
                }
            }
            catch { }

            return CodePage.utf8; // default
        }

        private static bool IsPlainTextFile(string strAbsFilePath)
        {
            try
            {
                using (var fs = File.OpenRead(strAbsFilePath))
                {
                    int iChecklen;
                    byte[] ARR_bBuffer = new byte[256];

                    // Only the first 256 bytes are examined; an empty or unreadable file yields
                    // false.
                    if ((iChecklen = fs.Read(ARR_bBuffer, 0, ARR_bBuffer.Length)) > 0)
                    {
                        while (--iChecklen >= 0)
                        {
                            // Scans backward and rejects any control byte below 0x20 other than
                            // CR, LF, form feed and tab. Bytes 0x80 and above pass, so UTF-8
                            // multi-byte text is accepted, while a single 0x00 byte fails it.
                            if (ARR_bBuffer[iChecklen] < 0x20 && ARR_bBuffer[iChecklen] != 0x0d && ARR_bBuffer[iChecklen] != 0x0a && ARR_bBuffer[iChecklen] != 0x0c && ARR_bBuffer[iChecklen] != 0x09)
                                return false;
                        }

                        return true; // maybe...
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>Obtains readable file info by generating info text.
        /// </summary>
        /// <param name="ARR_strAppendLines">String* to attach.</param>
        /// <returns>String contains generated text or EMPTY.</returns>
        public string GetFileInfoText(params string[] ARR_strAppendLines)
        {
            string strText = string.Empty;

            // File details are produced only for direct file printing; otherwise the result holds
            // just the appended lines.
            if (IsDirectFilePrinting)
            {
                if (!string.IsNullOrEmpty(m_strAbsFilePath))
                {
                    strText = SharedUtil.GetLastPathItem(m_strAbsFilePath);

                    try
                    {
                        FileInfo info = new FileInfo(m_strAbsFilePath);
                        strText += " (" + SharedUtil.GetFileSizeAsString((ulong)info.Length) + ")";
                        strText += "\r\n";
                        // Uses the cached type as it stands, so it appears only if it was passed
                        // in or GetFileContentType has already run.
                        if (!string.IsNullOrEmpty(m_strFileContentType)) strText += m_strFileContentType + "\r\n";
                        strText += "\r\n";
                    }
                    catch
                    {
                        // Any failure reading the file info drops the whole header, name included,
                        // rather than showing part of it.
                        strText = string.Empty;
                    }
                }
            }

            if (ARR_strAppendLines.Length > 0)
            {
                // For one appended line "Copies: 1", the result is the name with its size in
                // parentheses, the type line, a blank line, then "Copies: 1", with no CR LF after
                // the last appended line.
                strText += string.Join("\r\n", ARR_strAppendLines);
            }

            return strText;
        }

        /// <summary>Promps Save As File Dialog and calls System.IO.File.Copy function to save underlying file somewhere else.
        /// </summary>
        public void SaveAs()
        {
            string strSuggestedFileNameExt = SharedUtil.GetFileNameExt(m_strAbsFilePath);
            // When the path has no extension, one is derived from the content type, falling back
            // to ".raw".
            if (string.IsNullOrEmpty(strSuggestedFileNameExt)) { strSuggestedFileNameExt = MimeTypeHelper.GetDefaultFileNameExt(m_strFileContentType, ".raw"); }

            // Builds a two-entry filter from the extension, so ".pdf" gives "PDF|*.pdf|All types
            // (*.*)|*.*", and opens in the user's Documents folder.
            SaveFileDialog dlg = new SaveFileDialog()
            {
                FileName = SharedUtil.ChangeDotFileName(SharedUtil.GetLastPathItem(m_strAbsFilePath), "#"),
                DefaultExt = strSuggestedFileNameExt,
                Filter = strSuggestedFileNameExt.TrimStart('.').ToUpperInvariant() + "|*" + strSuggestedFileNameExt + "|All types (*.*)|*.*",
                DefaultDirectory = global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.MyDocuments),
                OverwritePrompt = true
            };

            // The copy overwrites the target because the dialog has already asked the user to
            // confirm replacing it; cancelling copies nothing.
            if (dlg.ShowDialog() == true) { File.Copy(m_strAbsFilePath, dlg.FileName, true); }
        }
    }
}
