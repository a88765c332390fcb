/*
 * Collects stateless helpers for a WPF desktop app: enum and number parsing from strings,
 * clipboard text and PNG images, control screenshots, path and file-name manipulation, small file
 * I/O, file pickers and opening Explorer on a file. Most members are standalone and are called
 * directly or as extension methods, but several feed one another: the path splitters back the
 * Explorer helper, file-name cleanup backs EnsureFileName, and the string-to-number converters
 * back the enum and Thickness parsers. The only shared state is the temp-subfolder name, which
 * SetTempFolderName must store before GetTempFolderPath and CreateTempFile can use it. SortHelper
 * adds binary search, an insertion sort built on it, a partial shuffle and lazy tree flattening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.Storage;

namespace ValvoVia
{
    /// <summary>
    /// Static extension-method host, so every member is shared process-wide and the single mutable
    /// field at the bottom is global to the app.
    /// </summary>
    public static class SharedUtil
    {
        /// <summary>
        /// Binary multiples (1024-based), typed as double so that size divisions in
        /// GetFileSizeAsString produce fractional results instead of truncated integers.
        /// </summary>
        public const double SizeOfKB = 1024.0;
        public const double SizeOfMB = SizeOfKB * 1024.0;
        public const double SizeOfGB = SizeOfMB * 1024.0;

        /// <summary>
        /// Opens an Explorer window on the folder given as an item ID list and selects the cidl
        /// child items from apidl; both lists come from SHParseDisplayName below.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, uint dwFlags);

        /// <summary>
        /// Converts a display path into a shell item ID list allocated with the COM task allocator,
        /// so the caller must free it with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr bindingContext, [Out] out IntPtr pidl, uint sfgaoIn, [Out] out uint psfgaoOut);

        public static TEnum GetEnumFromName<TEnum>(this string strEnumName, TEnum enDef = default(TEnum), bool bIgnoreCase = false)
        {
            // Null or empty input skips parsing and yields the default; otherwise Enum.TryParse
            // accepts a member name, and bIgnoreCase controls matching, e.g. "red" matches Red
            // only when it is true.
            return (!string.IsNullOrEmpty(strEnumName) && Enum.TryParse(typeof(TEnum), strEnumName, bIgnoreCase, out object objEnumVal))
                ? ((TEnum?)objEnumVal ?? enDef)
                : enDef;
        }

        public static TEnum GetEnumFromValue<TEnum>(this string strEnumValue, TEnum enDef)
        {
            // The pattern check ensures TEnum is actually an enum before the unboxing casts below.
            if (enDef is Enum)
            {
                // The numeric text is parsed via ToInt, with the default's integer value as
                // fallback, so "2.7" becomes 2 and unparsable text falls back to the default
                // itself.
                object objEnumVal = StringToValueHelper.ToInt(strEnumValue, (int)(object)enDef);
                // Rejects numbers that no member declares, e.g. "99" for a three-member enum
                // returns enDef instead of an undefined enum value.
                if (Enum.IsDefined(typeof(TEnum), objEnumVal))
                {
                    return (TEnum)objEnumVal;
                }
            }

            return enDef;
        }

        public static string GetEnumDescription(this Enum enSource)
        {
            if (enSource != null)
            {
                // Looks up the public static field that backs this enum value and reads its
                // DescriptionAttribute; combined flag values have no such field, so they fall
                // through to ToString.
                if (enSource.GetType().GetField(enSource.ToString()) is FieldInfo fiEnField
                    && fiEnField.GetCustomAttribute<DescriptionAttribute>()?.Description is string strDescr
                    )
                {
                    return strDescr;
                }

                return enSource.ToString();
            }

            return string.Empty;
        }

        public static string GetTextFromClipboard()
        {
            // Clipboard access can throw while another process holds the clipboard open, so
            // failures and non-text content both collapse to an empty string.
            try
            {
                return Clipboard.GetDataObject()?.GetData(DataFormats.UnicodeText) as string ?? string.Empty;
            }
            catch { }

            return string.Empty;
        }

        public static void CopyTextToClipboard(string strText)
        {
            DataObject dtTextWrap = new DataObject();
            dtTextWrap.SetText(strText, TextDataFormat.UnicodeText);
            // Passing true keeps the text available on the clipboard after this application exits.
            Clipboard.SetDataObject(dtTextWrap, true);
        }

        // ctrlTarget is the target control, e.g. a graph panel.
        // BackgroundBrush, when specified, covers the target control. It can be transparent as well.
        public static BitmapSource TakeScreenshot(FrameworkElement ctrlTarget, Brush BackgroundBrush = null)
        {
            // Forces a layout pass so RenderSize reflects the current size even if the control
            // changed since the last layout.
            ctrlTarget.UpdateLayout();
            Rect renderRect = new Rect(ctrlTarget.RenderSize);
            PresentationSource psSource = PresentationSource.FromVisual(ctrlTarget);
            if (psSource != null)
            {
                // Converts device-independent units to physical pixels using the monitor's DPI
                // scale, e.g. a 200x100 control at 150% scaling becomes 300x150 pixels.
                renderRect.Width *= psSource.CompositionTarget.TransformToDevice.M11;
                renderRect.Height *= psSource.CompositionTarget.TransformToDevice.M22;
            }

            var drawVis = new DrawingVisual();
            using (DrawingContext dc = drawVis.RenderOpen())
            {
                if (BackgroundBrush != null)
                {
                    dc.DrawRectangle(BackgroundBrush, null, renderRect);
                }

                // Painting the control through a VisualBrush anchored top-left lets it be drawn
                // into the already scaled rectangle, so its content stretches to fill the
                // pixel-sized area.
                var vb = new VisualBrush(ctrlTarget)
                {
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top,
                    Stretch = Stretch.UniformToFill,
                    TileMode = TileMode.None,
                };
                dc.DrawRectangle(vb, null, renderRect);
            }

            // The bitmap is sized in physical pixels but rendered at 96 DPI, so one DIP in the
            // drawing maps to one pixel and the DPI scaling above is preserved in the output.
            var rtbRender = new RenderTargetBitmap(
                (int)renderRect.Width, (int)renderRect.Height,
                96.0, 96.0, // default or system DPI
                PixelFormats.Pbgra32);
            rtbRender.Render(drawVis);

            return rtbRender;
        }

        // Each call to the above method can only capture at the DPI. To have a fixed image size in
        // pixels, we may need to have an additional scaling.
        public static BitmapSource TakeScreenshot(FrameworkElement ctrlTarget, int iMaxPixelSize)
        {
            BitmapSource bmpOut = TakeScreenshot(ctrlTarget);

            // Zero or a negative limit means no size cap.
            if (iMaxPixelSize > 0)
            {
                if (bmpOut.PixelWidth > iMaxPixelSize || bmpOut.PixelHeight > iMaxPixelSize)
                {
                    // The smaller of the two ratios keeps the aspect ratio, e.g. 3000x1500 with a
                    // 1000 limit gives min(0.333, 0.667) = 0.333 and a 1000x500 result.
                    double dFactor = Math.Min((double)iMaxPixelSize / bmpOut.PixelWidth, (double)iMaxPixelSize / bmpOut.PixelHeight);
                    return new TransformedBitmap(
                        bmpOut,
                        new ScaleTransform { ScaleX = dFactor, ScaleY = dFactor });
                }
            }

            return bmpOut;
        }

        public static void CopyToClipboardAsPng(BitmapSource bmpSource)
        {
            // Encodes the bitmap as a single-frame PNG in memory and places the stream on the
            // clipboard under the custom "PNG" format name.
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmpSource));

            using (var stm = new MemoryStream())
            {
                png.Save(stm);
                Clipboard.SetData("PNG", stm);
            }
        }

        public static void CopyScreenshotToClipboardAsPng(FrameworkElement ctrlScreenshot, Brush BackgroundBrush = null)
        {
            CopyToClipboardAsPng(TakeScreenshot(ctrlScreenshot, BackgroundBrush));
        }

        public static bool IsLocalNamedPipeExist(string strPipeName)
        {
            // Named pipes are exposed under the \\.\pipe\ namespace, so an existence check on that
            // path tells whether a local pipe with this name is currently listening.
            return File.Exists(@"\\.\pipe\" + strPipeName);
        }

        // Temp subfolder
        public static void SetTempFolderName(string strName)
        {
            // Only stores the name; the folder is created lazily by GetTempFolderPath.
            m_strTempFolderName = strName;
        }

        public static string GetTempFolderPath()
        {
            // An empty subfolder name means files go straight into the system temp folder.
            if (!string.IsNullOrEmpty(m_strTempFolderName))
            {
                try
                {
                    // The returned path always ends in a separator so callers can append a file
                    // name by plain concatenation.
                    string strTempFolderPath = Path.Combine(Path.GetTempPath(), m_strTempFolderName).EnsureLastPathSeparatorChar();
                    if (!Directory.Exists(strTempFolderPath))
                    {
                        Directory.CreateDirectory(strTempFolderPath);
                    }

                    return strTempFolderPath;
                }
                catch { }
            }

            return Path.GetTempPath();
        }

        public static string CombinePath(string strBase, string strAppend)
        {
            // Path.Combine would reject null, so empty or null parts are handled here, e.g. ("",
            // "a.txt") returns "a.txt".
            if (string.IsNullOrEmpty(strBase))
            {
                return strAppend;
            }

            if (string.IsNullOrEmpty(strAppend))
            {
                return strBase;
            }

            return Path.Combine(strBase, strAppend);
        }

        public static string EnsureLastPathSeparatorChar(this string strPath)
        {
            return strPath.EnsureLastPathSeparatorChar(Path.DirectorySeparatorChar);
        }

        public static string EnsureLastPathSeparatorChar(this string strPath, char chPathSep)
        {
            // Null and empty strings are returned unchanged rather than becoming a lone separator.
            if (!string.IsNullOrEmpty(strPath) && strPath[strPath.Length - 1] != chPathSep)
            {
                return strPath + chPathSep;
            }

            return strPath;
        }

        public static string GetLastPathItem(this string strPath)
        {
            return GetLastPathItem(strPath, Path.DirectorySeparatorChar);
        }

        public static string GetLastPathItem(string strPath, char chPathSep)
        {
            // Returns the text after the last separator: "C:\A\B" gives "B", "C:\A\" gives an
            // empty string, and a path with no separator is returned whole.
            if (!string.IsNullOrEmpty(strPath) && strPath.LastIndexOf(chPathSep) is int iLastSepIndex && iLastSepIndex >= 0)
            {
                return strPath.Substring(iLastSepIndex + 1);
            }

            return strPath;
        }

        public static string RemoveLastPathItem(this string strPath)
        {
            return RemoveLastPathItem(strPath, Path.DirectorySeparatorChar);
        }

        public static string RemoveLastPathItem(string strPath, char chPathSep)
        {
            // Requires the separator past index 0, so "C:\A\B" gives "C:\A", but "\A" and "A" both
            // give an empty string rather than a root.
            if (!string.IsNullOrEmpty(strPath) && strPath.LastIndexOf(chPathSep) is int iLastSepIndex && iLastSepIndex > 0)
            {
                return strPath.Substring(0, iLastSepIndex);
            }

            return string.Empty;
        }

        public static void SplitLastPathItem(string strSourcePath, out string strParentPath, out string strLastPathItem)
        {
            SplitLastPathItem(strSourcePath, out strParentPath, out strLastPathItem, Path.DirectorySeparatorChar);
        }

        // Example: @"C:\A\B\C.txt" => @"C:\A\B" and "C.txt"
        public static void SplitLastPathItem(string strSourcePath, out string strParentPath, out string strLastPathItem, char chPathSep)
        {
            // The source path must not be null; unlike the helpers above, there is no empty check,
            // since LastIndexOf on an empty string returns -1 and falls to the else branch.
            int iLastSepIndex = strSourcePath.LastIndexOf(chPathSep);
            if (iLastSepIndex >= 0)
            {
                strParentPath = strSourcePath.Substring(0, iLastSepIndex);
                strLastPathItem = strSourcePath.Substring(iLastSepIndex + 1);
            }
            else
            {
                strParentPath = string.Empty;
                strLastPathItem = strSourcePath;
            }
        }

        public static string AlterFileNameExt(string strFileNameOrPath, string strNewFileNameExt = null)
        {
            // The extension is only replaced when the last dot comes after the last separator with
            // at least one character between, so "C:\A.b\c" is unchanged while "C:\A\c.txt" with
            // ".png" gives "C:\A\c.png".
            if (strFileNameOrPath.LastIndexOf('.') is int iLastDotIndex && iLastDotIndex >= 0)
            {
                if (strFileNameOrPath.LastIndexOf(Path.DirectorySeparatorChar) is int iLastSepIndex
                        && (iLastSepIndex < 0 || iLastSepIndex + 1 < iLastDotIndex)
                    )
                {
                    // strNewFileNameExt is appended verbatim and must include its own dot; null
                    // simply strips the extension.
                    return strFileNameOrPath.Substring(0, iLastDotIndex) + (strNewFileNameExt ?? string.Empty);
                }
            }

            return strFileNameOrPath;
        }

        public static string GetFileNameExt(this string strFileName)
        {
            // Returns the extension including its dot, e.g. "a.tar.gz" gives ".gz"; this variant
            // checks against the backslash only, so a dot inside a folder name such as "C:\a.b\c"
            // yields an empty string.
            if (strFileName.LastIndexOf('.') is int iLastDotIndex && iLastDotIndex >= 0)
            {
                if (strFileName.LastIndexOf('\\') is int iLastSepIndex
                        && (iLastSepIndex < 0 || iLastDotIndex >= iLastSepIndex)
                    )
                {
                    return strFileName.Substring(iLastDotIndex);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the extension and outputs the rest as strName, e.g. "a.txt" gives ".txt" and
        /// "a", or "txt" when bTrimExtSeparator is true; it searches only for the last dot, so pass
        /// a bare file name.
        /// </summary>
        public static string SplitFileName(string strFileName, out string strName, bool bTrimExtSeparator = false)
        {
            if (strFileName != null)
            {
                if (strFileName.LastIndexOf('.') is int iLastDotIndex && iLastDotIndex >= 0)
                {
                    string strExt = strFileName.Substring(iLastDotIndex + (bTrimExtSeparator ? 1 : 0));
                    strName = strFileName.Substring(0, iLastDotIndex);

                    return strExt;
                }

                strName = strFileName;
            }
            else
            {
                strName = string.Empty;
            }

            return string.Empty;
        }

        public static string ChangeDotFileName(string strCheck, string strInsName = "#")
        {
            // Prefixes names that start with a dot, e.g. ".env" becomes "#.env"; a null insertion
            // leaves the name as it was.
            return strCheck.StartsWith('.') ? (strInsName ?? string.Empty) + strCheck : strCheck;
        }

        public static void CleanupFileName(ref string strFileName)
        {
            const string SER_strIdealIllegalFileNameChars = "\\/:*?\"<>|";

            char[] ARR_chCharList = SER_strIdealIllegalFileNameChars.ToCharArray();
            char[] ARR_chChecks;
            bool bHasReplacement = false;

            // Null becomes an empty string, so callers can rely on a non-null result.
            strFileName = (strFileName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(strFileName))
            {
                return;
            }

            ARR_chChecks = strFileName.ToCharArray();
            for (int iCheckIndex = 0; iCheckIndex < ARR_chChecks.Length; iCheckIndex++)
            {
                // Control characters below 32 and the nine reserved characters are each replaced
                // with an underscore, e.g. "a:b?.txt" becomes "a_b_.txt".
                if (ARR_chChecks[iCheckIndex] < 32
                        || Array.IndexOf(ARR_chCharList, ARR_chChecks[iCheckIndex]) >= 0
                    )
                {
                    ARR_chChecks[iCheckIndex] = '_';

                    bHasReplacement = true;
                }
            }

            // A new string is built only when something was replaced, so clean names keep their
            // original instance.
            if (bHasReplacement)
            {
                strFileName = string.Join(string.Empty, ARR_chChecks);
            }
        }

        /// <summary>
        /// Returns a user-facing error message, or null when the name is acceptable, so callers
        /// test the result against null.
        /// </summary>
        public static string CheckFileOrFolderName(string strName, string strNameLabel = "File or folder")
        {
            const string SER_strIdealIllegalFileNameChars = "\\/:*?\"<>|";

            if (string.IsNullOrWhiteSpace(strName))
            {
                return string.Format("{0} name cannot be empty.", strNameLabel ?? string.Empty);
            }

            if (strName.IndexOfAny(SER_strIdealIllegalFileNameChars.ToCharArray()) >= 0)
            {
                return string.Format("{0} name cannot contain any of the following characters:  ", strNameLabel ?? string.Empty)
                        + string.Join(" ", SER_strIdealIllegalFileNameChars.ToCharArray());
            }

            return null;
        }

        public static string EnsureFileName(string strFileName, string strContentType = null, string strDefFileExt = null, Uri RefUri = null)
        {
            // With no explicit name, the last segment of the URI's local path is used, unless
            // IChDataURI.IsDataURI reports the URI as a data URI.
            if (string.IsNullOrEmpty(strFileName) && RefUri != null && !IChDataURI.IsDataURI(RefUri) && !string.IsNullOrEmpty(RefUri.LocalPath))
            {
                // Converts URL slashes to backslashes and drops trailing ones so GetLastPathItem
                // picks the final segment, e.g. "/files/report.pdf/" gives "report.pdf".
                strFileName = RefUri.LocalPath.Replace('/', '\\').TrimEnd('\\');
                strFileName = GetLastPathItem(strFileName);
            }

            CleanupFileName(ref strFileName);

            if (string.IsNullOrEmpty(strFileName))
            {
                // A name that ends up empty after cleanup is replaced by a timestamp such as
                // "2024-01-31-142500" plus the extension MimeTypeHelper chooses from the content
                // type and default.
                strFileName = DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + MimeTypeHelper.GetDefaultFileNameExt(strContentType, strDefFileExt);
            }

            return strFileName;
        }

        public static string TryGetUniqueFileName(string strAbsFolderPath, string strBaseFileName, string strFileNameExt)
        {
            // strFileNameExt is expected to include its dot; the result is only the file name, not
            // the full path.
            ArgumentException.ThrowIfNullOrEmpty(strBaseFileName, nameof(strBaseFileName));

            strAbsFolderPath = Path.Combine(strAbsFolderPath, strBaseFileName);

            if (!File.Exists(strAbsFolderPath + strFileNameExt))
            {
                return strBaseFileName + strFileNameExt;
            }

            string strInsertion = string.Empty;

            // Probes "name (1).ext", "name (2).ext" and so on, stopping at the first that does not
            // exist, with at most 99 attempts.
            for (int iTry = 1; iTry < 100; iTry++)
            {
                strInsertion = $" ({iTry})";
                if (!File.Exists(strAbsFolderPath + strInsertion + strFileNameExt))
                {
                    break;
                }
            }

            return strBaseFileName + strInsertion + strFileNameExt;
        }

        public static void EnsureFolderPath(string strPath)
        {
            try
            {
                // CreateDirectory creates all missing parents and is a no-op for an existing
                // folder; errors are ignored, so callers must not assume the folder exists
                // afterwards.
                Directory.CreateDirectory(strPath);
            }
            catch { }
        }

        public static void Truncate(this Stream TargetStream)
        {
            // Flushing first makes Position and Length reflect everything written before the
            // stream is cut.
            TargetStream.Flush();

            if (TargetStream.Position < TargetStream.Length)
            {
                // Drops any bytes left after the current position, e.g. writing 10 bytes over a
                // 50-byte file leaves 40 stale bytes unless they are cut here.
                TargetStream.SetLength(TargetStream.Position);
            }
        }

        public static void Truncate(this StreamWriter TargetWriter)
        {
            // The writer buffers text, so it must flush before the base stream's position covers
            // all written characters.
            TargetWriter.Flush();
            Truncate(TargetWriter.BaseStream);
        }

        public static void SaveTextToFile(string strDestAbsFilePath, string strText)
        {
            // File.OpenWrite overwrites in place without shortening an existing file, which is why
            // the Truncate call below is needed.
            using (Stream TargetStream = File.OpenWrite(strDestAbsFilePath))
            using (StreamWriter TargetWriter = new StreamWriter(TargetStream, Encoding.UTF8))
            {
                TargetWriter.Write(strText);

                TargetWriter.Truncate();
            }
        }

        public static string LoadTextFromFile(string strAbsFilePath)
        {
            using (Stream TargetStream = File.OpenRead(strAbsFilePath))
            using (StreamReader TargetReader = new StreamReader(TargetStream, Encoding.UTF8))
            {
                return TargetReader.ReadToEnd();
            }
        }

        public static bool IsFileEmpty(string strAbsFilePath)
        {
            try
            {
                using (Stream TargetStream = File.OpenRead(strAbsFilePath))
                using (StreamReader TargetReader = new StreamReader(TargetStream))
                {
                    int iNext;

                    while ((iNext = TargetReader.Read()) >= 0)
                    {
                        // Only spaces, carriage returns and line feeds count as empty; a tab or
                        // any other character makes the file non-empty.
                        if (iNext != ' ' && iNext != '\r' && iNext != '\n')
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsFolderEmpty(string strFolderPath, bool bLookForFilesOnly)
        {
            try
            {
                // Enumerates recursively and stops at the first qualifying entry, so large trees
                // are not fully scanned when content is found early.
                foreach (string strSubPath in Directory.EnumerateFileSystemEntries(strFolderPath, "*.*", SearchOption.AllDirectories))
                {
                    if (File.Exists(strSubPath))
                    {
                        return false;
                    }
                    else if (!bLookForFilesOnly && Directory.Exists(strSubPath))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string CreateTempFile(string strBaseFileName = null, string strFileExt = null)
        {
            if (string.IsNullOrEmpty(strBaseFileName))
            {
                // With no base name, a timestamp plus the optional extension is used, e.g.
                // "2024-01-31-142500.tmp".
                strBaseFileName = $"{DateTime.Now.ToString("yyyy-MM-dd-HHmmss")}{strFileExt ?? string.Empty}";
            }

            // Uses the WinRT storage API and blocks on each async step with Wait, so the calling
            // thread is held until the file exists.
            var wrtTempFolder = StorageFolder.GetFolderFromPathAsync(GetTempFolderPath());
            wrtTempFolder.AsTask().Wait();
            // GenerateUniqueName makes WinRT alter the name on collision, so the returned path may
            // differ from the requested name.
            var wrtTempFile = wrtTempFolder.GetResults().CreateFileAsync(strBaseFileName, CreationCollisionOption.GenerateUniqueName);
            wrtTempFile.AsTask().Wait();

            return wrtTempFile.GetResults().Path;
        }

        public static void DeleteFile(string strAbsFilePath, bool bSilent = true)
        {
            try
            {
                // Null or empty paths are ignored.
                if (!string.IsNullOrEmpty(strAbsFilePath))
                {
                    File.Delete(strAbsFilePath);
                }
            }
            catch
            {
                // Failures are swallowed by default; callers that need to react must pass bSilent
                // as false to receive the original exception.
                if (!bSilent)
                {
                    throw;
                }
            }
        }

        public static void RenameFileIfExists(string strAbsFilePathFrom, string strAbsFilePathTo)
        {
            if (File.Exists(strAbsFilePathFrom))
            {
                // A missing source is a silent no-op; File.Move still throws if the destination
                // already exists.
                File.Move(strAbsFilePathFrom, strAbsFilePathTo);
            }
        }

        public static string GetFileSizeAsString(this ulong ulSize)
        {
            // Picks a format and divisor together, e.g. 1536 bytes gives "{0:n2} KB" and 1024,
            // formatted as "1.50 KB"; n2 uses the current culture's separators.
            string strWFormat = GetFileSizeDisplayFormat(ulSize, out double dSizeTitle);
            return string.Format(strWFormat, ulSize / dSizeTitle);
        }

        public static string GetFileSizeDisplayFormat(ulong ulSize, out double dBaseSize, string strSizeNames = null)
        {
            // Optional comma-separated unit names indexed 0 to 3 for bytes, KB, MB and GB; they
            // are used verbatim, so include any leading space, and missing entries fall back to
            // the English defaults.
            string[] ARR_strSizeNames = strSizeNames?.Split(',');
            if (ulSize >= SizeOfKB)
            {
                if (ulSize >= SizeOfMB)
                {
                    if (ulSize >= SizeOfGB)
                    {
                        dBaseSize = SizeOfGB;
                        return "{0:n2}" + GetStringAt(ARR_strSizeNames, 3, " GB");
                    }

                    dBaseSize = SizeOfMB;
                    return "{0:n2}" + GetStringAt(ARR_strSizeNames, 2, " MB");
                }

                dBaseSize = SizeOfKB;
                return "{0:n2}" + GetStringAt(ARR_strSizeNames, 1, " KB");
            }

            // Below 1 KB the divisor is 1 and the format has no decimals, e.g. 512 gives "512
            // Bytes".
            dBaseSize = 1;
            return "{0}" + GetStringAt(ARR_strSizeNames, 0, " Bytes");
        }

        public static string GetStringAt(string[] ARR_strSource, int iIndex, string strDefault)
        {
            // Null arrays and out-of-range indexes both give the default, so callers can pass a
            // partial name list.
            return ARR_strSource == null || ARR_strSource.Length <= iIndex ? strDefault : ARR_strSource[iIndex];
        }

        // Replaces the characters that are banned in Windows file names, based on:
        // https://docs.microsoft.com/en-us/windows/win32/fileio/naming-a-file
        public static string ToLocalFileSystemName(string strOriginalName, string strInvalidCharReplacements = "＼／：★？＂＜＞｜")
        {
            // The array is created only on the first banned character, so names with nothing to
            // replace return the original string instance.
            char[] ARR_chChars = null;

            for (int iChIndex = 0; iChIndex < strOriginalName.Length; iChIndex++)
            {
                int iFound = -1;

                // Each reserved character maps to a fixed index into the replacement string: index
                // 0 for a backslash through 8 for a pipe.
                switch (strOriginalName[iChIndex])
                {
                    case '\\':
                        iFound = 0;
                        break;
                    case '/':
                        iFound = 1;
                        break;
                    case ':':
                        iFound = 2;
                        break;
                    case '*':
                        iFound = 3;
                        break;
                    case '?':
                        iFound = 4;
                        break;
                    case '"':
                        iFound = 5;
                        break;
                    case '<':
                        iFound = 6;
                        break;
                    case '>':
                        iFound = 7;
                        break;
                    case '|':
                        iFound = 8;
                        break;
                }

                if (iFound >= 0)
                {
                    if (ARR_chChars == null)
                    {
                        ARR_chChars = strOriginalName.ToCharArray();
                    }

                    // A replacement string shorter than the index falls back to an underscore,
                    // e.g. an empty replacement string turns every banned character into '_'.
                    ARR_chChars[iChIndex] = (iFound < strInvalidCharReplacements.Length) ? strInvalidCharReplacements[iFound] : '_';
                }
            }

            return ARR_chChars != null ? new string(ARR_chChars) : strOriginalName;
        }

        public static long ToUnixPosixTime(DateTimeOffset? SourceDateTime)
        {
            // Null maps to 0 and dates before the Unix epoch are clamped to 0, so the result is
            // never negative.
            long lUnixPosixTime = SourceDateTime != null ? ((DateTimeOffset)SourceDateTime).ToUnixTimeSeconds() : 0;
            return (lUnixPosixTime >= 0L) ? lUnixPosixTime : 0;
        }

        // Ref: https://stackoverflow.com/questions/1454855/unicode-big-endian-or-little-endian
        public static void DetectUnicode16(Stream SourceStream, out bool? bIsBigEndian)
        {
            int iReads;
            byte[] ARR_BytesInspect = new byte[256];

            // The stream must be seekable, since the position is rewound before and after
            // inspection.
            SourceStream.Position = 0;
            iReads = SourceStream.Read(ARR_BytesInspect, 0, 2);
            bIsBigEndian = null;

            // Streams shorter than two bytes stay undetected and are rewound.
            if (iReads < 2)
            {
                SourceStream.Position = 0;
                return;
            }

            // A byte-order mark decides the answer immediately; in these two cases the stream is
            // left just past the mark rather than rewound.
            if (ARR_BytesInspect[0] == 0xfe && ARR_BytesInspect[1] == 0xff)
            {
                bIsBigEndian = true;
                return;
            }

            if (ARR_BytesInspect[0] == 0xff && ARR_BytesInspect[1] == 0xfe)
            {
                bIsBigEndian = false;
                return;
            }

            int iBigEndianChecking = 0;
            int iLittleEndianChecking = 0;

            SourceStream.Position = 0;
            iReads = SourceStream.Read(ARR_BytesInspect, 0, ARR_BytesInspect.Length);
            SourceStream.Position = 0;

            // Without a BOM, up to 256 bytes are inspected in 2-byte pairs, dropping any odd
            // trailing byte so pairs stay aligned.
            iReads -= iReads % 2;
            for (int iIndex = 0; iIndex < iReads; iIndex += 2)
            {
                byte byFirst = ARR_BytesInspect[iIndex];
                byte byNext = ARR_BytesInspect[iIndex + 1];

                // ASCII-range text has a zero high byte, so "00 41" counts as big-endian and "41
                // 00" as little-endian; pairs that are both zero or both non-zero count for
                // neither.
                if (byFirst == 0 && byNext != 0)
                {
                    iBigEndianChecking++;
                }
                else if (byFirst != 0 && byNext == 0)
                {
                    iLittleEndianChecking++;
                }
            }

            // A verdict is only given when evidence is one-sided, e.g. 3 big-endian and 0
            // little-endian pairs gives true, while any mix leaves the result null.
            if (iBigEndianChecking > iLittleEndianChecking && iLittleEndianChecking == 0)
            {
                bIsBigEndian = true;
            }

            if (iBigEndianChecking < iLittleEndianChecking && iBigEndianChecking == 0)
            {
                bIsBigEndian = false;
            }
        }

        public static string[] PickAnyLocalFiles(string strTitle, bool bMultiselect, string strDefaultDirectory = null)
        {
            var dlgOpenFile = new Microsoft.Win32.OpenFileDialog();
            dlgOpenFile.Title = strTitle;
            // Shows every file type and returns full paths; null means the user cancelled or
            // picked nothing.
            dlgOpenFile.Filter = "All types (*.*)|*.*";
            dlgOpenFile.Multiselect = bMultiselect;

            // A missing or nonexistent start folder falls back to the user's Downloads folder.
            if (string.IsNullOrEmpty(strDefaultDirectory) || !Directory.Exists(strDefaultDirectory))
            {
                dlgOpenFile.DefaultDirectory = UserDataPaths.GetDefault().Downloads;
            }
            else
            {
                dlgOpenFile.DefaultDirectory = strDefaultDirectory;
            }

            if (dlgOpenFile.ShowDialog() != true || dlgOpenFile.FileNames.Length <= 0)
            {
                return null;
            }

            return dlgOpenFile.FileNames;
        }

        public static string PickAnySingleLocalFile(string strTitle, string strDefaultDirectory = null)
        {
            string[] ARR_strPaths = PickAnyLocalFiles(strTitle, false, strDefaultDirectory);
            // Multiselect is off, so a non-null result holds exactly the first chosen path.
            return (ARR_strPaths != null) ? ARR_strPaths[0] : null;
        }

        public static string GetDefaultDownloadsPath()
        {
            return UserDataPaths.GetDefault().Downloads;
        }

        public static void OpenContainingFolderInFileExplorer(string strAbsPath)
        {
            // The parent path comes from RemoveLastPathItem; a zero pointer means parsing failed,
            // and then nothing is opened.
            SHParseDisplayName(RemoveLastPathItem(strAbsPath), IntPtr.Zero, out nint ptrFolder, 0, out _);

            if (ptrFolder == IntPtr.Zero) { return; }

            SHParseDisplayName(strAbsPath, IntPtr.Zero, out nint ptrFile, 0, out _);
            IntPtr[] aptrFull;

            // If the file itself cannot be resolved, the folder still opens but with no item
            // selected.
            if (ptrFile == IntPtr.Zero)
            {
                aptrFull = Array.Empty<IntPtr>();
            }
            else
            {
                aptrFull = [ptrFile];
            }

            SHOpenFolderAndSelectItems(ptrFolder, (uint)aptrFull.Length, aptrFull, 0);

            // Both item ID lists were allocated by the shell with the COM task allocator and must
            // be freed here once Explorer has been asked to open.
            Marshal.FreeCoTaskMem(ptrFolder);
            if (ptrFile != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(ptrFile);
            }
        }


        /// <summary>
        /// Empty means no app-specific subfolder; set through SetTempFolderName and read by
        /// GetTempFolderPath.
        /// </summary>
        private static string m_strTempFolderName = string.Empty;
    }

    /// <summary>
    /// Generic list algorithms that work on any IList through a caller-supplied comparison.
    /// </summary>
    internal static class SortHelper
    {
        // Ref: https://en.wikipedia.org/wiki/Binary_search_algorithm
        // Reversed: https://stackoverflow.com/questions/29044611/find-index-of-lower-and-upper-bound-for-given-value
        // Item is the found element or the negative of the insertion point (~index).
        public static int BinarySearch<TItem, TSearch>(this IList<TItem> SourceList, TSearch ItemToFind,
                Func<TItem, TSearch, int> CompareFunc, int iStartIndex = 0, int iLastIndex = -1)
        {
            ArgumentNullException.ThrowIfNull(SourceList, nameof(SourceList));
            ArgumentNullException.ThrowIfNull(CompareFunc, nameof(CompareFunc));

            int iLowIndex = iStartIndex;
            int iHighIndex = iLastIndex;

            // A negative or out-of-range last index means search to the end of the list;
            // iStartIndex is used as given.
            if (iHighIndex < 0 || iHighIndex >= SourceList.Count)
            {
                iHighIndex = SourceList.Count - 1;
            }

            while (iLowIndex <= iHighIndex)
            {
                int iMiddle = iLowIndex + (iHighIndex - iLowIndex) / 2;
                // CompareFunc must return positive when the list item ranks above the target,
                // negative when below, zero on a match.
                int iResult = CompareFunc(SourceList[iMiddle], ItemToFind);

                if (iResult > 0) // "Greater than" for ascending order normally
                {
                    iHighIndex = iMiddle - 1;
                }
                else if (iResult < 0) // "Less than"
                {
                    iLowIndex = iMiddle + 1;
                }
                else // Found exact
                {
                    return iMiddle;
                }
            }

            // The complement encodes the insertion point as a negative number, e.g. searching 4 in
            // [1,3,5] ends with low index 2 and returns ~2 = -3.
            return ~iLowIndex;
        }

        // Ref: https://en.wikipedia.org/wiki/Insertion_sort
        public static void Sort<TItem>(this IList<TItem> SourceList, Func<TItem, TItem, int> CompareFunc)
        {
            // Insertion sort that binary-searches the already sorted prefix [0, iSorted-1], e.g.
            // [3,1,2] becomes [1,3,2] and then [1,2,3].
            for (int iSorted = 1; iSorted < SourceList.Count; iSorted++)
            {
                TItem ItemToFind = SourceList[iSorted];
                int iFoundIndex = BinarySearch(SourceList, ItemToFind, CompareFunc, 0, iSorted - 1);
                if (iFoundIndex < 0) // The insertion point
                {
                    iFoundIndex = ~iFoundIndex;
                }

                if (iFoundIndex != iSorted)
                {
                    // Removing before inserting keeps indexes valid, since the target index is
                    // always at or below iSorted.
                    SourceList.RemoveAt(iSorted);
                    SourceList.Insert(iFoundIndex, ItemToFind);
                }
            }
        }

        public static void ShuffleItems<T>(IList<T> ItemList)
        {
            T Temp;
            int j;
            int k;
            int iSamples;
            Random rndPicker = new Random();

            // Performs only Count*2/3 random pair swaps, e.g. 10 items get 6 swaps, so some items
            // may stay in place; lists of one item get none.
            iSamples = ItemList.Count * 2 / 3;
            for (int i = iSamples; i > 0; i--)
            {
                // Each call builds a new Random, and a pair with j equal to k is skipped without a
                // swap.
                j = rndPicker.Next(0, ItemList.Count);
                k = rndPicker.Next(0, ItemList.Count);

                if (j != k)
                {
                    Temp = ItemList[j];
                    ItemList[j] = ItemList[k];
                    ItemList[k] = Temp;
                }
            }
        }

        // Ref: https://stackoverflow.com/questions/2430307/how-to-flatten-tree-via-linq
        public static IEnumerable<TItem> Traverse<TItem>(this IEnumerable<TItem> Items, Func<TItem, IEnumerable<TItem>> SubItemsSelector)
        {
            // Lazy depth-first pre-order walk: each item is yielded before its descendants, and a
            // null child collection is treated as a leaf.
            foreach (var item in Items)
            {
                yield return item;
                var children = SubItemsSelector.Invoke(item);
                if (children != null)
                {
                    // Recursion nests one iterator per tree level, so very deep trees cost a chain
                    // of nested enumerators for each item yielded.
                    foreach (var child in Traverse(children, SubItemsSelector))
                    {
                        yield return child;
                    }
                }
            }
        }
    }

    /// <summary>
    /// String-to-value converters that return a caller-given default instead of throwing on bad
    /// input.
    /// </summary>
    public static class StringToValueHelper
    {
        // ref: https://stackoverflow.com/questions/8029435/convert-string-to-int
        public static int ToInt(this string strSource, int iDefault)
        {
            if (!string.IsNullOrEmpty(strSource))
            {
                // Tries an integer in the current culture first, then a double in the current and
                // then invariant culture.
                if (int.TryParse(strSource, out int ivTest))
                {
                    return ivTest;
                }

                if (double.TryParse(strSource, out double ivDoubleTest) || double.TryParse(strSource, NumberStyles.Float, CultureInfo.InvariantCulture, out ivDoubleTest))
                {
                    return (int)ivDoubleTest;  // Throws out the fraction
                }
            }

            return iDefault;
        }

        /// <summary>
        /// Same parsing order as ToInt but for 64-bit values, e.g. "12.9" gives 12 and "-2.5" gives
        /// -2.
        /// </summary>
        public static long ToInt64(this string strSource, long lDefault)
        {
            if (!string.IsNullOrEmpty(strSource))
            {
                if (long.TryParse(strSource, out long lvTest))
                {
                    return lvTest;
                }

                if (double.TryParse(strSource, out double lvDoubleTest) || double.TryParse(strSource, NumberStyles.Float, CultureInfo.InvariantCulture, out lvDoubleTest))
                {
                    return (long)lvDoubleTest;  // Throws out the fraction
                }
            }

            return lDefault;
        }

        public static string ToIntString(this bool bSource)
        {
            // Produces "1" or "0", matching what ToBool accepts back.
            return (!bSource ? 0 : 1).ToString();
        }

        public static string ToIntString(this Enum enSource)
        {
            // Unboxing to int works only for enums whose underlying type is int; others throw
            // InvalidCastException.
            return ((int)(object)enSource).ToString();
        }

        public static double ToDouble(this string strSource, double dDefault)
        {
            // The invariant culture is tried only when the current culture cannot parse the text.
            if (!string.IsNullOrEmpty(strSource) && (double.TryParse(strSource, out double dvTest) || double.TryParse(strSource, NumberStyles.Float, CultureInfo.InvariantCulture, out dvTest)))
            {
                return dvTest;
            }

            return dDefault;
        }

        // Ref: https://github.com/mono/mono/blob/master/mcs/class/corlib/System/Boolean.cs
        public static bool ToBool(this string strSource, bool bDefault)
        {
            if (!string.IsNullOrEmpty(strSource))
            {
                // bool.TryParse accepts "true" or "false" in any letter case; other text goes on
                // to the integer check, so "2" gives true, "0" false and "yes" the default.
                if (bool.TryParse(strSource, out bool bvTest))
                {
                    return bvTest;
                }

                if (int.TryParse(strSource, out int iDoubleTest))
                {
                    return (iDoubleTest != 0); // Non zero is considered "true"
                }
            }

            return bDefault;
        }

        public static double[] ToDoubleArray(string strCSV, int iMaxCount = -1)
        {
            // Splits on commas, so numbers with a comma decimal separator cannot be listed here.
            string[] arrDoubles = string.IsNullOrEmpty(strCSV) ? null : strCSV.Split(',');
            if (arrDoubles != null && arrDoubles.Length > 0)
            {
                // A positive iMaxCount caps the result, e.g. "1,2,3,4,5" with 4 gives four values;
                // entries that fail to parse become 0, so "1,x,3" gives [1,0,3].
                iMaxCount = iMaxCount > 0 ? Math.Min(iMaxCount, arrDoubles.Length) : arrDoubles.Length;

                double[] arrOut = new double[iMaxCount];
                for (int iIndex = 0; iIndex < iMaxCount; iIndex++)
                {
                    arrOut[iIndex] = arrDoubles[iIndex].ToDouble(0);
                }

                return arrOut;
            }

            return null;
        }

        public static Thickness? ToThickness(this string strCSV)
        {
            // At most four values are read, in left, top, right, bottom order; an empty or null
            // string yields null instead of a zero thickness.
            double[] arrInput = ToDoubleArray(strCSV, 4);
            if (arrInput == null)
            {
                return null;
            }

            Thickness thDefault = new Thickness();
            if (arrInput.Length >= 4)
            {
                thDefault.Left = arrInput[0];
                thDefault.Top = arrInput[1];
                thDefault.Right = arrInput[2];
                thDefault.Bottom = arrInput[3];
                return thDefault;
            }
            else // Completing the 4 sides with clock-wise priority unless extra is on the left side
            {
                double dTryUp;

                switch (arrInput.Length)
                {
                    case 1:
                        // A single value applies to all four sides, e.g. "5" gives 5 on every
                        // side.
                        dTryUp = thDefault.Right = thDefault.Bottom = arrInput[0];
                        thDefault.Left = thDefault.Top = dTryUp;
                        break;
                    case 2:
                        // Two values mean horizontal then vertical, e.g. "5,10" gives Left and
                        // Right 5, Top and Bottom 10.
                        dTryUp = thDefault.Right = arrInput[0];
                        thDefault.Left = dTryUp;
                        dTryUp = thDefault.Bottom = arrInput[1];
                        thDefault.Top = dTryUp;
                        break;
                    case 3:
                        // Three values mean left, vertical, right, e.g. "1,2,3" gives Left 1, Top
                        // and Bottom 2, Right 3.
                        thDefault.Left = arrInput[0];
                        dTryUp = thDefault.Bottom = arrInput[1];
                        thDefault.Top = dTryUp;
                        thDefault.Right = arrInput[2];
                        break;
                }
            }

            return thDefault;
        }
    }
}
