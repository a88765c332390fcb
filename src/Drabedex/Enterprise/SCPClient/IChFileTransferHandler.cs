/*
 * Runs one file transfer and passes its progress on to a list of UI items. The constructor gets
 * the status object from the overridable CreateInstance and registers DoUpdateTransferStatus as
 * its callback, so every state change the status reports goes to the shared
 * IChFileTransferStatusUpdater. RunAsync needs a dispatcher from an earlier SetUpdateUIDispatcher
 * call. It binds the updater to that dispatcher and the item list, awaits the caller's transfer
 * delegate, then stops the updater, closes the local stream and shows any error left over. The UI
 * callbacks are optional delegates and are skipped when they are not set.
 */
using System.Windows;
using System.Windows.Threading;

namespace ValvoVia.Terminal
{
    public abstract class IChFileTransferHandler
    {
        protected IChFileTransferStatus m_FileTransferStatus;

        public IChFileTransferHandler()
        {
            // CreateInstance is virtual and is called from the base constructor, so an override
            // runs before the derived constructor body and must not depend on state set there.
            m_FileTransferStatus = CreateInstance();
            m_FileTransferStatus.SetCallbackFunctions(DoUpdateTransferStatus);
        }

        protected virtual IChFileTransferStatus CreateInstance()
        {
            return new IChFileTransferStatus();
        }

        public abstract bool CanTransferData { get; }

        public bool IsAborted
        {
            get => m_FileTransferStatus.IsAborted;
        }

        public string ErrorMsg
        {
            get
            {
                // The status error comes first; the client error is only read when the status has
                // none, e.g. status "" and client "x" gives "x".
                if (!string.IsNullOrEmpty(m_FileTransferStatus.ErrorMsg)) { return m_FileTransferStatus.ErrorMsg; }
                return GetClientErrorMsg();
            }
        }
        protected virtual string GetClientErrorMsg() { return string.Empty; }


        /// <summary>
        /// The status callback and the periodic timer both use this updater. RunAsync binds it to
        /// the dispatcher and item list, and its final stop call unbinds it.
        /// </summary>
        protected IChFileTransferStatusUpdater m_TransferStatusUpdater = new IChFileTransferStatusUpdater();


        #region パブリック メソッド

        public virtual void Cleanup()
        {
            m_FileTransferStatus.CloseLocalFileStream();
        }

        public virtual void AbortByUser()
        {
            m_FileTransferStatus.Abort(true);
        }

        public virtual double GetTransferSpeed()
        {
            return m_FileTransferStatus.GetTransferSpeed();
        }

        protected void DispatchToUI(Action ActionToDispatch)
        {
            // The action is queued asynchronously on the UI thread; when no dispatcher is set, the
            // action is dropped.
            m_UpdateUIDispatcher?.InvokeAsync(ActionToDispatch);
        }

        #endregion

        #region UI操作

        private Action<string, MessageBoxImage>? m_FUNC_ShowMsgBox = null;
        private void ShowMsgBox(string strMsg, MessageBoxImage enIcon = MessageBoxImage.Error)
        {
            m_FUNC_ShowMsgBox?.Invoke(strMsg, enIcon);
        }

        private void ShowMsgBox_ERROR(Exception exError)
        {
            ShowMsgBox(Win32Helper.GetErrorMessage(exError));
        }

        private Action<object>? m_FUNC_EnsureItemVisible = null;
        private void EnsureItemVisible(object objItem)
        {
            m_FUNC_EnsureItemVisible?.Invoke(objItem);
        }

        #endregion

        #region 状況更新

        public void UpdateTransferProgress()
        {
            // Timer ticks that arrive after the status reports completion change nothing here.
            if (m_FileTransferStatus.IsTransferCompleted) { return; }

            m_TransferStatusUpdater.UpdateTransferStatus(m_FileTransferStatus);
        }

        private void DoUpdateTransferStatus(IChFileTransferStatusBase StatusSource)
        {
            // Init and InProgress update the matching item and then start the timer; Start does
            // nothing if the timer is already running. Cleanup stops the timer before it updates,
            // and any other state updates once.
            switch (StatusSource.CurrentState)
            {
                case IChFileTransferStatusBase.EnumState.InProgress:
                case IChFileTransferStatusBase.EnumState.Init:
                    {
                        var ItemToUpdate = m_TransferStatusUpdater.UpdateTransferStatus(StatusSource);
                        // Only on Init is the matched item scrolled into view, so this happens
                        // once per item and not on every progress step.
                        if ((ItemToUpdate is not null) && (StatusSource.CurrentState == IChFileTransferStatusBase.EnumState.Init))
                        {
                            DispatchToUI(() => EnsureItemVisible(ItemToUpdate));
                        }
                    }
                    TransferStatusUpdater_START();
                    break;

                case IChFileTransferStatusBase.EnumState.Cleanup:
                    // The periodic ticks end here, before the final updates are written for the
                    // Cleanup state.
                    TransferStatusUpdater_STOP();
                    m_TransferStatusUpdater.UpdateTransferStatus(StatusSource);
                    m_TransferStatusUpdater.UpdateTransferStatus(StatusSource);
                    break;

                default:
                    m_TransferStatusUpdater.UpdateTransferStatus(StatusSource);
                    break;
            }
        }

        private void TransferStatusUpdater_START()
        {
            m_TransferStatusUpdater.Start();
        }

        private void TransferStatusUpdater_STOP(bool bClearSource = false)
        {
            m_TransferStatusUpdater.Stop();
            // When bClearSource is set, EnsureCompleted is called with CanTransferData, and if it
            // returns true one last update is pushed. Init() with no arguments then clears the
            // dispatcher, handler, list and cached item, so later callbacks find nothing to
            // update.
            if (bClearSource)
            {
                if (m_FileTransferStatus.EnsureCompleted(CanTransferData))
                {
                    m_TransferStatusUpdater.UpdateTransferStatus(m_FileTransferStatus);
                }
                m_TransferStatusUpdater.Init();
            }
        }

        #endregion

        #region ファイル転送

        private Dispatcher? m_UpdateUIDispatcher = null;

        public void SetUpdateUIDispatcher(
            Dispatcher? UpdateUIDispatcher,
            Action<object>? EnsureItemVisibleFunc,
            Action<string, MessageBoxImage>? ShowMsgBoxFunc)
        {
            m_UpdateUIDispatcher = UpdateUIDispatcher;
            m_FUNC_EnsureItemVisible = EnsureItemVisibleFunc;
            m_FUNC_ShowMsgBox = ShowMsgBoxFunc;
        }

        public void SetSafeLocalNameCharMap(string strInvalidCharReplacements)
        {
            m_FileTransferStatus.SetSafeLocalNameCharMap(strInvalidCharReplacements);
        }

        public async Task<bool> RunAsync(System.Collections.IList FileTransferItemList, Func<Task<bool>> DoFileTransferAsyncFunc)
        {
            bool bRet = true;
            try
            {
                // This throws when SetUpdateUIDispatcher was not given a non-null dispatcher; the
                // catch below turns that into a false result.
                ArgumentNullException.ThrowIfNull(m_UpdateUIDispatcher, nameof(m_UpdateUIDispatcher));
                m_TransferStatusUpdater.Init(m_UpdateUIDispatcher, this, FileTransferItemList);

                bRet = await DoFileTransferAsyncFunc();
            }
            catch (Exception ex)
            {
                bRet = false;
                // An exception with an empty message is not shown, but it still makes the result
                // false.
                if (!string.IsNullOrEmpty(ex.Message)) { ShowMsgBox_ERROR(ex); }
            }

            // This runs after success and failure alike: it stops the updater, clears it and
            // closes the local file stream.
            TransferStatusUpdater_STOP(bClearSource: true);
            Cleanup();

            // After a successful run, a remaining error message is shown only when CanTransferData
            // is true and the user did not abort.
            if (bRet && CanTransferData && !IsAborted && !string.IsNullOrEmpty(ErrorMsg))
            {
                ShowMsgBox(ErrorMsg);
            }

            return bRet;
        }
        #endregion
    }
}
