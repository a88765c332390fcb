/*
 * Tracks the status of one file transfer: name, size, modified time, bytes moved, completion flag,
 * error text, abort flag and a coarse state. Subclasses override DoUpdate, which runs whenever
 * SetState changes the state. ErrorMsg is first-write-wins: EnsureErrorMsg and Abort only fill it
 * while it is empty. EnsureCompleted is the single point that marks completion and moves the state
 * to Cleanup.
 */
using System;
using System.IO;

using ValvoVia.Sockets;

namespace ValvoVia.Terminal
{
    public class IChFileTransferStatusBase
    {
        public enum EnumState
        {
            Inactive,
            Init,
            InProgress,
            Cleanup,
        }

        const string _CONST_strFileTransferError = "File transfer error.";
        const string _CONST_strFileTransferAbortedByUser = "File transfer aborted by user.";
        const string _CONST_strFileTransferChannelClosed = "File transfer channel closed.";

        public virtual string CurrentRemoteItemPath
        {
            get => string.Empty;
        }

        public string LocalAbsRootFolderPath { get; set; } = string.Empty;
        public string LocalAbsFilePath { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTimeOffset? FileModifiedTime { get; set; }
        public long TransferredBytes { get; set; }

        public bool IsTransferCompleted { get; set; }
        public string ErrorMsg { get; set; } = string.Empty;

        public bool IsAborted { get; private set; }

        public EnumState CurrentState { get; protected set; }

        public virtual void Reset(string? strFileName = null, long iFileSize = 0)
        {
            FileName = strFileName ?? string.Empty;
            FileSize = iFileSize;
            // The modified time is cleared only when no file name is given; with a name it keeps
            // its previous value.
            if (string.IsNullOrEmpty(strFileName)) FileModifiedTime = null;
            TransferredBytes = 0;
            IsTransferCompleted = false;
            ErrorMsg = string.Empty;
            // State is assigned directly, so DoUpdate is not called here as it is through
            // SetState.
            CurrentState = EnumState.Inactive;
        }

        public void SetState(EnumState enNewState)
        {
            CurrentState = enNewState;
            DoUpdate();
        }

        public virtual void DoUpdate()
        {
        }

        /// <summary>
        /// An existing message is never replaced; a null or empty argument falls back to the
        /// generic error text.
        /// </summary>
        public string EnsureErrorMsg(string? strErrorMsg = _CONST_strFileTransferError)
        {
            if (string.IsNullOrEmpty(ErrorMsg))
            {
                ErrorMsg = string.IsNullOrEmpty(strErrorMsg) ? _CONST_strFileTransferError : strErrorMsg;
            }

            return ErrorMsg;
        }

        /// <summary>
        /// IsAborted is set in every case, but the user-abort text is stored only when no earlier
        /// message exists.
        /// </summary>
        public virtual void Abort(bool bAbortByUser)
        {
            IsAborted = true;
            if (bAbortByUser)
            {
                if (string.IsNullOrEmpty(ErrorMsg))
                {
                    ErrorMsg = _CONST_strFileTransferAbortedByUser;
                }
            }
        }

        /// <summary>
        /// Returns true only on the first call that finds the transfer incomplete; later calls
        /// change nothing. If ErrorMsg is still empty, true stores the generic error text and false
        /// the channel-closed text.
        /// </summary>
        public bool EnsureCompleted(bool bCanTransferData)
        {
            if (!IsTransferCompleted)
            {
                EnsureErrorMsg(bCanTransferData ? null : _CONST_strFileTransferChannelClosed);
                IsTransferCompleted = true;
                SetState(EnumState.Cleanup);
                return true;
            }

            return false;
        }
    }
}
