/*
 * Finds the item in a bound list that matches a status snapshot and refreshes it. It also runs a
 * one-second timer that asks the handler, on the UI dispatcher, to refresh progress. Init binds
 * the dispatcher, handler and list and clears the cached target; calling it with no arguments
 * unbinds them all. The last matched item is cached, so repeated updates for the same file or
 * folder skip the list scan.
 */
using System.Windows.Threading;

namespace ValvoVia.Terminal
{
    public class IChFileTransferStatusUpdater
    {
        private System.Collections.IList? m_LIST_UpdateTargetItems = null;
        private IChFileTransferItem? m_ITEM_UpdateTarget = null;
        private IChFileTransferHandler? m_FileTransferHandler = null;
        private Dispatcher? m_UpdateUIDispatcher = null;

        public void Init(
            Dispatcher? UpdateUIDispatcher = null,
            IChFileTransferHandler? FileTransferHandler = null,
            System.Collections.IList? UpdateTargetItems = null)
        {
            m_FileTransferHandler = FileTransferHandler;
            m_UpdateUIDispatcher = UpdateUIDispatcher;
            m_LIST_UpdateTargetItems = UpdateTargetItems;
            // The cached match is cleared so that an item from an earlier list is not reused.
            m_ITEM_UpdateTarget = null;
        }

        private System.Threading.Timer? m_TIMER_StatusUpdate = null;

        public void Start()
        {
            // Calling Start again while the timer runs keeps the existing timer. The first tick
            // comes after 1000 ms, then one every 1000 ms.
            if (null == m_TIMER_StatusUpdate)
            {
                m_TIMER_StatusUpdate = new(StatusUpdateTimer_OnTimer, state: null, 1000, 1000);
            }
        }

        private void StatusUpdateTimer_OnTimer(object? objState)
        {
            // This runs on a thread-pool thread and queues the refresh on the dispatcher; after
            // Init() with no arguments the dispatcher is null and the tick does nothing.
            m_UpdateUIDispatcher?.InvokeAsync(UpdateTransferStatus);
        }
        private void UpdateTransferStatus()
        {
            m_FileTransferHandler?.UpdateTransferProgress();
        }

        public void Stop()
        {
            var timer = m_TIMER_StatusUpdate;
            if (timer is null) { return; }

            // The field is cleared before disposal, so a later Start creates a new timer.
            // Exceptions from Dispose are ignored.
            m_TIMER_StatusUpdate = null;
            try
            {
                timer.Dispose();
            }
            catch { }
        }

        private IChFileTransferItem? GetUpdateTargetItem(IChFileTransferStatusBase StatusSource)
        {
            string strLocalFolderPath = StatusSource.LocalAbsRootFolderPath;
            // For the cached item, a folder matches when its LocalAbsPath equals the status root
            // folder, and a file matches on the file path. A matched file that is already
            // TransferOk returns null so it is not updated again.
            if (m_ITEM_UpdateTarget is not null)
            {
                if (m_ITEM_UpdateTarget.IsFolder)
                {
                    if (m_ITEM_UpdateTarget.LocalAbsPath == strLocalFolderPath) { return m_ITEM_UpdateTarget; }
                }
                else if (m_ITEM_UpdateTarget.LocalAbsPath == StatusSource.LocalAbsFilePath)
                {
                    if (m_ITEM_UpdateTarget.StateSymbol == IChFileTransferItem.EnumStateSymbol.TransferOk)
                    {
                        return null;
                    }
                    return m_ITEM_UpdateTarget;
                }
            }
            var UpdateTargetItems = m_LIST_UpdateTargetItems;
            if (UpdateTargetItems is not null)
            {
                for (int i = 0; i < UpdateTargetItems.Count; i++)
                {
                    var UpdateTargetItem = (IChFileTransferItem?)UpdateTargetItems[i];
                    if (UpdateTargetItem is null) { continue; }

                    // With no local file path in the status, the scan takes the first unfinished
                    // item. A TransferError item ends the search with null, and TransferOk items
                    // are skipped; e.g. [Ok, Ok, File] picks the third.
                    if (string.IsNullOrEmpty(StatusSource.LocalAbsFilePath))
                    {
                        if (UpdateTargetItem.StateSymbol == IChFileTransferItem.EnumStateSymbol.TransferError)
                        {
                            return null;
                        }
                        else if (UpdateTargetItem.StateSymbol != IChFileTransferItem.EnumStateSymbol.TransferOk)
                        {
                            m_ITEM_UpdateTarget = UpdateTargetItem;
                            return UpdateTargetItem;
                        }
                        continue;
                    }

                    // Otherwise folders are matched by the root folder path and files by the file
                    // path. A matching file that is already TransferOk is cached, but null is
                    // returned.
                    if (UpdateTargetItem.IsFolder)
                    {
                        if (UpdateTargetItem.LocalAbsPath != strLocalFolderPath) { continue; }
                    }
                    else
                    {
                        if (UpdateTargetItem.LocalAbsPath != StatusSource.LocalAbsFilePath) { continue; }
                        if (UpdateTargetItem.StateSymbol == IChFileTransferItem.EnumStateSymbol.TransferOk)
                        {
                            m_ITEM_UpdateTarget = UpdateTargetItem;
                            return null;
                        }
                    }
                    m_ITEM_UpdateTarget = UpdateTargetItem;
                    return UpdateTargetItem;
                }
            }

            // When nothing matches, the cache is cleared so the next call scans the list again.
            m_ITEM_UpdateTarget = null;
            return null;
        }

        public IChFileTransferItem? UpdateTransferStatus(IChFileTransferStatusBase StatusSource)
        {
            var TargetItem = GetUpdateTargetItem(StatusSource);
            // The speed comes from the handler and is 0 when no handler is bound. The matched item
            // is returned so the handler can scroll it into view on Init.
            TargetItem?.UpdateTransferStatus(StatusSource, m_FileTransferHandler?.GetTransferSpeed() ?? 0);
            return TargetItem;
        }
    }
}
