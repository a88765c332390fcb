/*
 * A bindable row model for one entry in a transfer list. It holds the entry's name, paths, size,
 * type flags and timestamp, plus the progress texts the view shows during a transfer. Setters go
 * through SetValue and also raise change notifications for the computed properties that depend on
 * them, e.g. setting Size notifies FormattedSize as well. UpdateTransferStatus takes a status
 * snapshot and a speed in bytes per second. Under a per-item lock it works out every display field
 * first and then assigns them together.
 */
using System.Windows;

namespace ValvoVia.Terminal
{
    public class IChFileTransferItem : IChNotifyPropertyChanged
    {
        public IChFileTransferItem(
            string strName,
            EnumFileType enFileType)
        {
            Name = strName;
            RealPath = string.Empty;
            FileType = enFileType;
        }

        public IChFileTransferItem() : this(string.Empty, EnumFileType.Unknown) { }


        /// <summary>
        /// Folders sort before files, and the result is -1 or 1 when the kinds differ. Two folders
        /// are compared with NaturalStringComparer and two files with NaturalFileNameComparer. The
        /// signature fits Comparison&lt;IChFileTransferItem&gt;.
        /// </summary>
        public static int CompareNameAsc(IChFileTransferItem Item_1, IChFileTransferItem Item_2)
        {
            if (Item_1.IsFolder)
            {
                if (!Item_2.IsFolder) { return -1; }
                return StringUtil.NaturalStringComparer(Item_1.Name, Item_2.Name);
            }

            if (Item_2.IsFolder) { return 1; }
            return StringUtil.NaturalFileNameComparer(Item_1.Name, Item_2.Name);
        }

        protected string GetFileExt()
        {
            if (!IsFolder && !string.IsNullOrEmpty(Name))
            {
                int iDotPos = Name.LastIndexOf('.');
                // The dot must come after the first character, so ".bashrc" and a name without a
                // dot give no extension. "a.tar.gz" gives "gz", and "a." gives "".
                if (iDotPos > 0) { return Name.Substring(iDotPos + 1); }
            }
            return string.Empty;
        }


        #region 表示用

        public string Name { get; set; }

        protected string m_strRealPath = string.Empty;

        protected string m_strDisplayName = string.Empty;

        public string DisplayName
        {
            get
            {
                // An explicitly set DisplayName wins. When it is empty, the name is built from
                // Name and RealPath, e.g. Name "link" with RealPath "/x" gives "link ⇢ /x".
                // Setting it back to empty restores the built name.
                if (string.IsNullOrEmpty(m_strDisplayName))
                {
                    string strName = Name ?? string.Empty;
                    if (!string.IsNullOrEmpty(RealPath)) { strName = $"{strName} ⇢ {RealPath}"; }
                    return strName;
                }
                return m_strDisplayName;
            }
            set => SetValue(ref m_strDisplayName, value);
        }

        public string RealPath
        {
            get => m_strRealPath;
            set
            {
                // DisplayName is notified because the built name includes RealPath.
                if (SetValue(ref m_strRealPath, value))
                {
                    NotifyPropertyChanged(nameof(DisplayName));
                }
            }
        }

        protected string m_strLocalAbsPath = string.Empty;

        public string LocalAbsPath
        {
            get => m_strLocalAbsPath;
            set
            {
                if (SetValue(ref m_strLocalAbsPath, value))
                {
                    NotifyPropertyChanged(nameof(ParentLocalFolderPath));
                }
            }
        }
        public string ParentLocalFolderPath
        {
            get
            {
                string? strPath = SharedUtil.RemoveLastPathItem(m_strLocalAbsPath);
                // A non-empty parent that contains no backslash gets one appended, e.g. "C:"
                // becomes "C:\". Any other result, including null or empty, is returned unchanged.
                if (!string.IsNullOrEmpty(strPath) && strPath.IndexOf('\\') < 0)
                {
                    return strPath + '\\';
                }
                else
                {
                    return strPath;
                }
            }
        }

        protected long m_iSize = 0;

        public long Size
        {
            get => m_iSize;
            set
            {
                if (SetValue(ref m_iSize, value))
                {
                    NotifyPropertyChanged(nameof(FormattedSize));
                }
            }
        }

        public string FormattedSize
        {
            get
            {
                // Size text appears only when the File flag is set. DoUpdateTransferStatus adds
                // that flag to a folder while one of its files is transferring, so that file's
                // size shows on the folder row.
                if (!m_enFileType.HasFlag(EnumFileType.File)) { return string.Empty; }
                return SharedUtil.GetFileSizeAsString((ulong)m_iSize);
            }
        }

        /// <summary>
        /// The values are bit flags and combine; a folder that is transferring a file carries
        /// Folder|File, which is 3. Symlink is a separate bit.
        /// </summary>
        [Flags]
        public enum EnumFileType : byte
        {
            Unknown = 0,
            File = 1,
            Folder = 2,
            Symlink = 128,
        }
        protected EnumFileType m_enFileType = EnumFileType.Unknown;

        public EnumFileType FileType
        {
            get => m_enFileType;
            set
            {
                if (SetValue(ref m_enFileType, value))
                {
                    NotifyPropertyChanged(nameof(FileTypeIcon));
                    NotifyPropertyChanged(nameof(FileTypeIconVisibility));
                }
            }
        }

        public string FileTypeIcon
        {
            get
            {
                // An icon appears only when the Folder flag is set, with one glyph when File is
                // also set and another otherwise. Any entry without Folder gets empty text, which
                // makes FileTypeIconVisibility collapse the icon.
                if (m_enFileType.HasFlag(EnumFileType.Folder))
                {
                    if (m_enFileType.HasFlag(EnumFileType.File))
                    {
                        return "\uE7C3";
                    }
                    else
                    {
                        return "\uF12B";
                    }
                }
                return string.Empty;
            }
        }

        public Visibility FileTypeIconVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(FileTypeIcon)) { return Visibility.Visible; }
                return Visibility.Collapsed;
            }
        }

        protected DateTimeOffset m_DTO_Timestamp = DateTimeOffset.MinValue;

        public DateTimeOffset Timestamp
        {
            get => m_DTO_Timestamp;
            set
            {
                if (SetValue(ref m_DTO_Timestamp, value))
                {
                    NotifyPropertyChanged(nameof(ModifiedDate));
                }
            }
        }

        public string ModifiedDate
        {
            // The timestamp is converted to local time and formatted with the current culture's
            // general short date and time pattern.
            get => m_DTO_Timestamp.ToLocalTime().ToString("g");
        }

        public bool IsFolder
        {
            get => (m_enFileType.HasFlag(EnumFileType.Folder));
        }

        #endregion

        #region 転送状況表示

        public enum EnumStateSymbol
        {
            File,
            Folder,
            TransferFileInProgress,
            TransferFolderInProgress,
            TransferOk,
            TransferError,
        };
        protected EnumStateSymbol m_enStateSymbol = EnumStateSymbol.File;

        public EnumStateSymbol StateSymbol
        {
            get => m_enStateSymbol;
            set
            {
                if (SetValue(ref m_enStateSymbol, value))
                {
                    NotifyPropertyChanged(nameof(StateSymbolText));
                }
            }
        }

        public string StateSymbolText
        {
            get
            {
                // Only three states have a glyph; File, Folder and TransferFileInProgress show
                // empty text.
                switch (m_enStateSymbol)
                {
                    case EnumStateSymbol.TransferFolderInProgress: return "\uE8F7";
                    case EnumStateSymbol.TransferOk: return "\uEC61";
                    case EnumStateSymbol.TransferError: return "\uE783";
                    default: return string.Empty;
                }
            }
        }

        protected string m_strTransferredSizeText = string.Empty;

        public string TransferredSizeText
        {
            get => m_strTransferredSizeText;
            set
            {
                if (SetValue(ref m_strTransferredSizeText, value))
                {
                    NotifyPropertyChanged(nameof(TransferProgressVisibility));
                }
            }
        }

        protected string m_strTransferSpeedText = string.Empty;

        public string TransferSpeedText
        {
            get => m_strTransferSpeedText;
            set => SetValue(ref m_strTransferSpeedText, value);
        }

        protected string m_strTimeLeftText = string.Empty;

        public string TimeLeftText
        {
            get => m_strTimeLeftText;
            set => SetValue(ref m_strTimeLeftText, value);
        }

        protected double m_dTransferProgress = 0;

        public double TransferProgress
        {
            get => m_dTransferProgress;
            set => SetValue(ref m_dTransferProgress, value);
        }

        public Visibility TransferProgressVisibility
        {
            get
            {
                // The progress area shows while the item waits for the server or once
                // transferred-size text is set.
                if (!m_bIsWaitingForServer && string.IsNullOrEmpty(m_strTransferredSizeText)) { return Visibility.Collapsed; }
                return Visibility.Visible;
            }
        }

        protected bool m_bIsWaitingForServer = false;

        public bool IsWaitingForServer
        {
            get => m_bIsWaitingForServer;
            set
            {
                if (SetValue(ref m_bIsWaitingForServer, value))
                {
                    NotifyPropertyChanged(nameof(TransferProgressVisibility));
                }
            }
        }

        protected string m_strMessage = string.Empty;

        public string Message
        {
            get => m_strMessage;
            set => SetValue(ref m_strMessage, value);
        }

        /// <summary>
        /// This resets the symbol to File or Folder according to IsFolder.
        /// </summary>
        public void ResetStateSymbol()
        {
            StateSymbol = IsFolder ? EnumStateSymbol.Folder : EnumStateSymbol.File;
        }

        public void ResetTransferStatus()
        {
            // StateSymbol, FileType and Size are left as they are; only the per-transfer texts,
            // progress and waiting flag are cleared.
            DisplayName = string.Empty;
            TransferredSizeText = string.Empty;
            TransferSpeedText = string.Empty;
            TimeLeftText = string.Empty;
            Message = string.Empty;
            TransferProgress = 0;
            IsWaitingForServer = false;
        }

        #endregion

        #region スレッド セーフ
        /// <summary>
        /// This lock serializes UpdateTransferStatus calls on this one item.
        /// </summary>
        private readonly Lock m_AccessLock = new();

        public void UpdateTransferStatus(IChFileTransferStatusBase StatusSource, double dTransferSpeed)
        {
            lock (m_AccessLock)
            {
                DoUpdateTransferStatus(StatusSource, dTransferSpeed);
            }
        }

        public void DoUpdateTransferStatus(IChFileTransferStatusBase StatusSource, double dTransferSpeed)
        {
            string strTransferredSize = string.Empty;
            string strTransferSpeed = string.Empty;
            string strTimeLeft = string.Empty;
            // The default is 100 once any byte has moved and 0 otherwise. The branches below
            // replace it with a real percentage only when the size is known and has not yet been
            // reached.
            double dProgress = (StatusSource.TransferredBytes > 0) ? 100 : 0;
            bool bIsWaitingForServer = false;
            EnumStateSymbol enStateSymbol = EnumStateSymbol.TransferFileInProgress;

            if (IsFolder)
            {
                // A folder row shows the current remote path, the File flag and that file's size
                // while a named file is transferring without error. Otherwise it goes back to a
                // plain folder with size 0.
                if (string.IsNullOrEmpty(StatusSource.FileName) || StatusSource.IsTransferCompleted || !string.IsNullOrEmpty(StatusSource.ErrorMsg))
                {
                    DisplayName = string.Empty;
                    FileType &= ~EnumFileType.File;
                    Size = 0;
                    enStateSymbol = EnumStateSymbol.Folder;
                }
                else
                {
                    DisplayName = StatusSource.CurrentRemoteItemPath;
                    FileType |= EnumFileType.File;
                    Size = StatusSource.FileSize;
                    enStateSymbol = EnumStateSymbol.TransferFolderInProgress;
                }
            }

            // An error takes priority over completion and state. The display name prefers the
            // remote path, then the file name, and otherwise stays unchanged.
            if (!string.IsNullOrEmpty(StatusSource.ErrorMsg))
            {
                string strRemotePath = StatusSource.CurrentRemoteItemPath;
                if (string.IsNullOrEmpty(strRemotePath))
                {
                    if (!string.IsNullOrEmpty(StatusSource.FileName)) { DisplayName = StatusSource.FileName; }
                }
                else
                {
                    DisplayName = strRemotePath;
                }
                Message = StatusSource.ErrorMsg;
                enStateSymbol = EnumStateSymbol.TransferError;
            }
            else if (StatusSource.IsTransferCompleted)
            {
                enStateSymbol = EnumStateSymbol.TransferOk;
                // A completed file with fewer bytes than its size shows a partial percentage, e.g.
                // 500 of 1000 bytes gives 50.
                if (!IsFolder && StatusSource.FileSize > StatusSource.TransferredBytes)
                {
                    dProgress = StatusSource.TransferredBytes * 100.0 / StatusSource.FileSize;
                }
            }
            else
            {
                switch (StatusSource.CurrentState)
                {
                    case IChFileTransferStatusBase.EnumState.InProgress:
                        strTimeLeft = "--:--:--";
                        // Example: FileSize 1000, TransferredBytes 250 and speed 100 give progress
                        // 25 and the text "... (25%)". The remaining 750/100 = 7.5 rounds up to 8
                        // seconds, shown as "00:00:08". The time is shown only when it is above
                        // zero and under one day; otherwise it stays "--:--:--".
                        if (StatusSource.FileSize > 0 && StatusSource.FileSize > StatusSource.TransferredBytes)
                        {
                            dProgress = StatusSource.TransferredBytes * 100.0 / StatusSource.FileSize;
                            strTransferredSize = SharedUtil.GetFileSizeAsString((ulong)StatusSource.TransferredBytes) + $" ({(int)dProgress}%)";
                            if (dTransferSpeed > 0)
                            {
                                TimeSpan tsTimeLeft = TimeSpan.FromSeconds(Math.Ceiling((StatusSource.FileSize - StatusSource.TransferredBytes) / dTransferSpeed));
                                if (tsTimeLeft.TotalSeconds > 0 && tsTimeLeft.TotalDays < 1)
                                {
                                    strTimeLeft = tsTimeLeft.ToString(@"hh\:mm\:ss");
                                }
                            }
                        }
                        else
                        {
                            // When the size is unknown or has already been exceeded, only the byte
                            // count is shown and progress stays at 100 or 0.
                            strTransferredSize = SharedUtil.GetFileSizeAsString((ulong)StatusSource.TransferredBytes);
                        }
                        if (dTransferSpeed > 0)
                        {
                            strTransferSpeed = SharedUtil.GetFileSizeAsString((ulong)dTransferSpeed) + "/Sec";
                        }
                        break;

                    case IChFileTransferStatusBase.EnumState.Init:
                        strTransferredSize = "Initializing...";
                        bIsWaitingForServer = true;
                        break;

                    case IChFileTransferStatusBase.EnumState.Cleanup:
                        strTransferredSize = "Finalizing...";
                        bIsWaitingForServer = true;
                        break;
                }
            }

            // The fields are assigned last, so each setter raises its notification only when its
            // value changes. Progress is rounded to one decimal, e.g. 33.333 becomes 33.3.
            TransferProgress = Math.Round(dProgress, 1);
            StateSymbol = enStateSymbol;
            TransferredSizeText = strTransferredSize;
            TransferSpeedText = strTransferSpeed;
            TimeLeftText = strTimeLeft;
            IsWaitingForServer = bIsWaitingForServer;
        }

        #endregion
    }
}
