/*
 * Tracks one SCP transfer as it walks a remote folder tree, for both downloads and uploads.
 * EnterFolder and ExitFolder keep a stack of folder names. Remote ('/'-joined) and local
 * (backslash-joined, character-mapped) paths are built from that stack. For each file,
 * Init_DOWNLOAD or Init_UPLOAD opens a local FileStream for writing or reading. EndUpdate closes
 * that stream, checks the byte count and marks the item complete. DoUpdate forwards status to the
 * callback set by SetCallbackFunctions, and GetTransferSpeed estimates throughput from the bytes
 * added through AddToTotalTransferredBytes.
 */
namespace ValvoVia.Terminal
{
    public class IChFileTransferStatus : IChFileTransferStatusBase
    {
        /// <summary>
        /// The open local file. Init_DOWNLOAD and Init_UPLOAD close any previous stream before
        /// assigning a new one.
        /// </summary>
        private System.IO.Stream? m_STREAM_LocalFile = null;
        public System.IO.Stream? LocalFileStream
        {
            get => m_STREAM_LocalFile;
        }

        /// <summary>
        /// Bytes counted in the current speed window. ResetTransferredBytes zeroes it, and so does
        /// GetTransferSpeed after a pause of 5 seconds or more.
        /// </summary>
        protected long m_iTotalTransferredBytes = 0;

        /// <summary>
        /// One entry per EnterFolder call with a non-empty name that ExitFolder has not yet popped;
        /// index 0 is the outermost folder.
        /// </summary>
        private List<string> m_LIST_FolderPath = [];
        public override string CurrentRemoteItemPath
        {
            get
            {
                // For example, folders ["a","b"] with FileName "x.txt" give "a/b/x.txt". With no
                // folder or no file name, only the folder path is returned, which may be empty.
                string strRemotePath = RemoteFolderPath;
                if (!string.IsNullOrEmpty(strRemotePath) && !string.IsNullOrEmpty(FileName))
                {
                    strRemotePath = SharedUtil.EnsureLastPathSeparatorChar(strRemotePath, '/') + FileName;
                }
                return strRemotePath;
            }
        }
        public string RemoteFolderPath
        {
            get
            {
                // Joins with '/', so ["a","b"] gives "a/b"; an empty stack gives an empty string.
                if (m_LIST_FolderPath.Count > 0)
                {
                    string strFolderPath = m_LIST_FolderPath[0];
                    for (int i = 1; i < m_LIST_FolderPath.Count; i++)
                    {
                        strFolderPath = $"{strFolderPath}/{m_LIST_FolderPath[i]}";
                    }
                    return strFolderPath;
                }
                return string.Empty;
            }
        }
        public string LocalFolderPath
        {
            get
            {
                if (m_LIST_FolderPath.Count > 0)
                {
                    // Same join as RemoteFolderPath, but with a backslash, and each name goes
                    // through the character map set by SetSafeLocalNameCharMap.
                    string strFolderPath = GetSafeLocalName(m_LIST_FolderPath[0]);
                    for (int i = 1; i < m_LIST_FolderPath.Count; i++)
                    {
                        strFolderPath = $"{strFolderPath}\\{GetSafeLocalName(m_LIST_FolderPath[i])}";
                    }
                    return strFolderPath;
                }
                return string.Empty;
            }
        }
        private string m_strInvalidCharReplacements = string.Empty;

        public void SetSafeLocalNameCharMap(string strInvalidCharReplacements)
        {
            m_strInvalidCharReplacements = strInvalidCharReplacements;
        }

        private string GetSafeLocalName(string strFileOrFolderName)
        {
            return SharedUtil.ToLocalFileSystemName(strFileOrFolderName, m_strInvalidCharReplacements);
        }

        #region ダウンロード

        /// <summary>
        /// Clears the per-file fields and pushes the folder. For the outermost folder only,
        /// LocalAbsRootFolderPath becomes the root combined with the raw, unmapped name. An empty
        /// name pushes nothing but still resets the fields and calls InitUpdate. Returns the new
        /// depth.
        /// </summary>
        public int EnterFolder(string strFolderName, string strLocalAbsRootFolderPath)
        {
            FileName = string.Empty;
            FileSize = TransferredBytes = 0;
            IsTransferCompleted = false;

            if (!string.IsNullOrEmpty(strFolderName))
            {
                m_LIST_FolderPath.Add(strFolderName);
                if (m_LIST_FolderPath.Count == 1 && !string.IsNullOrEmpty(strLocalAbsRootFolderPath))
                {
                    LocalAbsRootFolderPath = Path.Combine(strLocalAbsRootFolderPath, strFolderName);
                }
            }
            InitUpdate();
            return m_LIST_FolderPath.Count;
        }

        public void ExitFolder(bool bIsTransferChannelActive)
        {
            // If the item is not complete and the channel is inactive, nothing is popped and the
            // stack stays as it is.
            if (!IsTransferCompleted && !bIsTransferChannelActive) { return; }

            FileName = string.Empty;
            FileSize = TransferredBytes = 0;
            EndUpdate(bIsTransferChannelActive);

            if (m_LIST_FolderPath.Count > 0)
            {
                m_LIST_FolderPath.RemoveAt(m_LIST_FolderPath.Count - 1);
                // Leaving the outermost folder also clears the root path.
                if (m_LIST_FolderPath.Count <= 0)
                {
                    LocalAbsRootFolderPath = string.Empty;
                }
            }
        }

        public void Init_DOWNLOAD(IChFileTransferItem RemoteFileItem, string strLocalFolderAbsPath)
        {
            Init_DOWNLOAD(
                RemoteFileItem.Name,
                RemoteFileItem.Size,
                strLocalFolderAbsPath);
            // The remote timestamp is stored here; CloseLocalFileStream later applies it as the
            // written file's last write time.
            FileModifiedTime = RemoteFileItem.Timestamp;
        }

        public void Init_DOWNLOAD(string strFileName, long iFileSize, string strLocalFolderAbsPath)
        {
            CloseLocalFileStream();
            Reset(strFileName, iFileSize);
            // LocalAbsFilePath keeps the raw name, while the stream opens on the mapped name, so
            // the two differ whenever the map changes a character.
            LocalAbsFilePath = Path.Combine(strLocalFolderAbsPath, FileName);
            strFileName = Path.Combine(strLocalFolderAbsPath, GetSafeLocalName(FileName));
            // OpenOrCreate keeps any existing content. On close, writable streams go through
            // SharedUtil.Truncate before Dispose.
            m_STREAM_LocalFile = new FileStream(strFileName, FileMode.OpenOrCreate, FileAccess.Write);
        }

        #endregion

        #region アップロード

        public void Init_UPLOAD(string strLocalAbsFilePath)
        {
            CloseLocalFileStream();
            // Name is the last path item. Size starts at 0 and is set from the stream length once
            // the file is open.
            Reset(SharedUtil.GetLastPathItem(strLocalAbsFilePath), 0);
            LocalAbsFilePath = strLocalAbsFilePath;
            FileModifiedTime = File.GetLastWriteTimeUtc(strLocalAbsFilePath);
            m_STREAM_LocalFile = new FileStream(strLocalAbsFilePath, FileMode.Open, FileAccess.Read);
            FileSize = m_STREAM_LocalFile.Length;
        }

        #endregion

        #region 入出力ストリームの管理

        public void CloseLocalFileStream()
        {
            // The field is cleared before disposing, so a repeated call or an exception during
            // closing leaves no stale stream behind.
            var strmFile = m_STREAM_LocalFile;
            m_STREAM_LocalFile = null;
            if (strmFile != null)
            {
                // Only writable (download) streams are truncated and timestamped; read streams are
                // just disposed.
                if (strmFile.CanWrite)
                {
                    try
                    {
                        string strPath = (strmFile as FileStream)?.Name ?? string.Empty;

                        SharedUtil.Truncate(strmFile);
                        strmFile.Dispose();

                        // The timestamp is set after Dispose; a failure here is ignored, while a
                        // failure in Truncate or Dispose is passed to EnsureErrorMsg.
                        if (FileModifiedTime is not null && !string.IsNullOrEmpty(strPath))
                        { try { File.SetLastWriteTimeUtc(strPath, FileModifiedTime.Value.UtcDateTime); } catch { } }
                    }
                    catch (Exception ex) { EnsureErrorMsg(ex.Message); }
                }
                else
                {
                    strmFile.Dispose();
                }
            }
        }

        #endregion

        #region 状態変更

        public override void Reset(string? strFileName = null, long iFileSize = 0)
        {
            // LocalAbsFilePath is cleared only when no name is given, but the byte and speed
            // counters are reset every time.
            if (string.IsNullOrEmpty(strFileName)) { LocalAbsFilePath = string.Empty; }
            ResetTransferredBytes();
            base.Reset(strFileName, iFileSize);
        }

        public void ResetTransferredBytes()
        {
            TransferredBytes = 0;
            m_iTotalTransferredBytes = 0;
            // A MaxValue start keeps GetTransferSpeed at 0 until AddToTotalTransferredBytes opens
            // a new window.
            m_DT_BytesTransferStarted = DateTimeOffset.MaxValue;
            m_DT_BytesTransferLast = DateTimeOffset.MinValue;
        }

        public void ResetFileStream()
        {
            // Rewinds the open stream and clears all counters, so the transfer restarts from byte
            // 0.
            m_STREAM_LocalFile?.Seek(0, SeekOrigin.Begin);
            ResetTransferredBytes();
        }

        #endregion

        #region 状態の通知

        /// <summary>
        /// The default does nothing, so DoUpdate can be called before SetCallbackFunctions.
        /// </summary>
        protected Action<IChFileTransferStatusBase> m_FUNC_UpdateTransferStatus = UpdateTransferStatus_IGNORE;

        public void SetCallbackFunctions(
            Action<IChFileTransferStatusBase> UpdateTransferStatusFunc)
        {
            m_FUNC_UpdateTransferStatus = UpdateTransferStatusFunc;
        }

        private static void UpdateTransferStatus_IGNORE(IChFileTransferStatusBase StatusSource) { }

        public void InitUpdate()
        {
            SetState(EnumState.Init);
        }

        public void EndUpdate(bool bIsTransferChannelActive)
        {
            CloseLocalFileStream();
            // The stream is always closed. Completion and the Cleanup state are set only if the
            // channel is active or the transfer was aborted.
            if (bIsTransferChannelActive || IsAborted)
            {
                // For example, FileSize 1000 with 800 bytes transferred records this error, yet
                // the item is still marked complete.
                if (!IsAborted && !string.IsNullOrEmpty(FileName) && TransferredBytes < FileSize)
                {
                    EnsureErrorMsg("File size is smaller than expected.");
                }
                IsTransferCompleted = true;
                SetState(EnumState.Cleanup);
            }
        }

        public override void DoUpdate()
        {
            m_FUNC_UpdateTransferStatus(this);
        }

        #endregion

        #region 転送速度計測

        public void AddToTotalTransferredBytes(long iBytes)
        {
            // The first bytes after a reset start the timing window.
            if (0 == m_iTotalTransferredBytes)
            {
                m_DT_BytesTransferStarted = DateTimeOffset.Now;
            }
            m_iTotalTransferredBytes += iBytes;
        }

        public void SetTransferSpeedToZero()
        {
            // Because the counted total is usually nonzero here, the window stays closed and speed
            // reads 0 until ResetTransferredBytes runs and more bytes arrive.
            m_DT_BytesTransferStarted = DateTimeOffset.MaxValue;
        }

        private DateTimeOffset m_DT_BytesTransferStarted = DateTimeOffset.MaxValue;
        private DateTimeOffset m_DT_BytesTransferLast = DateTimeOffset.MinValue;

        /// <summary>
        /// Returns bytes per second. The window restarts whenever 5 seconds or more pass between
        /// calls, which includes the first call after a reset because the last-call time starts at
        /// MinValue. Speed is reported only once 262144 bytes are counted; for example, 524288
        /// bytes over 2 seconds gives 262144.
        /// </summary>
        public double GetTransferSpeed()
        {
            double dSpeed = 0;
            var dtNow = DateTimeOffset.Now;

            if (dtNow > m_DT_BytesTransferStarted)
            {
                if ((dtNow - m_DT_BytesTransferLast).TotalSeconds >= 5)
                {
                    m_iTotalTransferredBytes = 0;
                    m_DT_BytesTransferStarted = dtNow;
                }
                else if (m_iTotalTransferredBytes >= 262144)
                {
                    dSpeed = m_iTotalTransferredBytes / (dtNow - m_DT_BytesTransferStarted).TotalSeconds;
                }
            }
            m_DT_BytesTransferLast = dtNow;
            return dSpeed;
        }

        #endregion
    }
}
