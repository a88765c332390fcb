/*
 * Runs file operations inside one home folder as task objects that share a common run wrapper.
 * IChFileTaskBase holds the manager, folder, relative target path and host grid. Its RunAsync
 * shows a progress ring around the subclass's DoRunAsync and turns any exception into an inline
 * error box and a false result. The clone task copies a file beside itself under a unique name,
 * together with the companion key file for address book entries and SSH keys. The create task
 * makes a new file or folder under a relative folder. Both expose the final name through
 * NewNameWithExt after RunAsync completes.
 */
using ValvoVia;
using ValvoVia.Controls;
using ValvoVia.Terminal.Session;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Windows.Storage;


namespace Drabedex
{



    internal abstract class IChFileTaskBase
    {
        private IChAppHomeFolderManager m_HomeFolderManager;
        private IChHomeFolderManager.EnumHomeFolder m_enHomeFolder;
        private string m_strRelTargetPath;
        private bool m_bIsFolder;
        private Grid m_CTRL_LayoutRootGrid;

        protected IChAppHomeFolderManager HomeFolderManager
        {
            get => m_HomeFolderManager;
        }
        protected IChHomeFolderManager.EnumHomeFolder HomeFolder
        {
            get => m_enHomeFolder;
        }
        protected string RelTargetPath // it may contain a file name with extension if IsFolder == false
        {
            get => m_strRelTargetPath;
        }
        protected bool IsFolder
        {
            get => m_bIsFolder;
        }
        protected Grid LayoutRootGrid
        {
            get => m_CTRL_LayoutRootGrid;
        }
        public IChFileTaskBase(IChAppHomeFolderManager HomeFolderManager, IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strRelTargetPath, bool bIsFolder,
            Grid LayoutRootGrid)
        {
            m_HomeFolderManager = HomeFolderManager;
            m_enHomeFolder = enHomeFolder;
            m_strRelTargetPath = strRelTargetPath;
            m_bIsFolder = bIsFolder;
            m_CTRL_LayoutRootGrid = LayoutRootGrid;
        }
        /// <summary>
        /// Absolute root of this task's home folder; relative target paths are combined onto it.
        /// </summary>
        protected string GetAbsRootFolderPath()
        {
            return m_HomeFolderManager.GetAbsFolderPath(m_enHomeFolder);
        }

        //
        // Common UI helpers
        //
        protected void ShowMsgBox_ERROR(string strMsg)
        {
            ChInlineMsgBox.ShowAfloat_ERROR(m_CTRL_LayoutRootGrid, strMsg, null, null);
        }
        /// <summary>
        /// Public so callers can prompt through the same grid; the result is the button the user
        /// pressed.
        /// </summary>
        public Task<MessageBoxResult> ShowMsgBoxAsync(string strMessage, string? strTitle = null,
            MessageBoxImage enIcon = MessageBoxImage.Information, MessageBoxButton enButtonSet = MessageBoxButton.OK)
        {
            return ChInlineMsgBox.ShowAsync(m_CTRL_LayoutRootGrid, strMessage, strTitle, enIcon, enButtonSet);
        }
        protected void ShowProgress(bool bShow)
        {
            UIHelper.ShowProgressRing(m_CTRL_LayoutRootGrid, bShow, null);
        }

        /// <summary>
        /// The default body reports success without doing any work; subclasses override it with the
        /// real operation.
        /// </summary>
        protected virtual Task<bool> DoRunAsync()
        {
            return Task.FromResult(true);
        }
        /// <summary>
        /// Entry point for callers instead of DoRunAsync. Because the exception is caught rather
        /// than rethrown, the progress ring is hidden on both the success and failure paths before
        /// any error box is shown.
        /// </summary>
        public async Task<bool> RunAsync()
        {
            ShowProgress(true);
            string strErrorMsg = string.Empty;
            bool bResult = false;
            try
            {
                bResult = await DoRunAsync();
            }
            catch (Exception ex)
            {
                // The message is kept here and shown only after the progress ring is removed.
                strErrorMsg = Win32Helper.GetErrorMessage(ex);
                bResult = false;
            }
            ShowProgress(false);
            if (!string.IsNullOrEmpty(strErrorMsg))
            {
                ShowMsgBox_ERROR(strErrorMsg);
            }
            return bResult;
        }
    }



    internal class IChFileTask_CLONE : IChFileTaskBase
    {

        /// <summary>
        /// Name only, not a path, of the created copy; it stays empty until DoRunAsync copies a
        /// file.
        /// </summary>
        private string m_strNewNameWithExt;
        public string NewNameWithExt => m_strNewNameWithExt;

        public IChFileTask_CLONE(IChAppHomeFolderManager HomeFolderManager, IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder,
            Grid LayoutRootGrid)
            : base(HomeFolderManager, enHomeFolder, strRelTargetPathWithExt, bIsFolder, LayoutRootGrid)
        {
            m_strNewNameWithExt = string.Empty;
        }

        private Task<bool> CloneFolderAsync(string strAbsTargetPath)
        {
            {
                return Task.FromResult(false);
            }
        }
        protected override async Task<bool> DoRunAsync()
        {
            // For a file, RelTargetPath includes the name and extension, so removing its last item
            // gives the folder that the copy is placed in.
            string strAbsTargetPath = Path.Combine(GetAbsRootFolderPath(), RelTargetPath);
            string strAbsFolderPath = SharedUtil.RemoveLastPathItem(strAbsTargetPath);

            if (IsFolder)
            {
                return await CloneFolderAsync(strAbsTargetPath);
            }

            StorageFile sourceFile = await StorageFile.GetFileFromPathAsync(strAbsTargetPath);
            StorageFolder destFolder = await StorageFolder.GetFolderFromPathAsync(strAbsFolderPath);
            // Copying into the same folder under the source's own name forces a collision.
            // GenerateUniqueName then lets the system pick a free name, which is what gets
            // recorded.
            StorageFile destFile = await sourceFile.CopyAsync(destFolder, sourceFile.Name, NameCollisionOption.GenerateUniqueName);
            m_strNewNameWithExt = destFile.Name;

            // also copy public key if it's ssh auth key
            if (!this.IsFolder)
            {
                string strSourcePubKey = string.Empty;
                string strDestPubKey = string.Empty;
                // Address book entries keep their keys in a sibling file with the same base name
                // and a .txt extension. SSH keys keep the public key under the key's full name
                // plus .pub; for example, a clone named k2 gets its public key copied as k2.pub.
                if (HomeFolder == IChHomeFolderManager.EnumHomeFolder.AddressBook)
                {
                    // address book entry --- copy security keys in there too
                    strSourcePubKey = SharedUtil.AlterFileNameExt(strAbsTargetPath, ".txt");                    
                    strDestPubKey = SharedUtil.AlterFileNameExt(m_strNewNameWithExt, ".txt");
                }
                else if (HomeFolder == IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys)
                {
                    strSourcePubKey = strAbsTargetPath + ".pub";
                    strDestPubKey = m_strNewNameWithExt + ".pub";
                }
                if (!string.IsNullOrEmpty(strSourcePubKey))
                {
                    try
                    {
                        // The companion copy uses FailIfExists, and any failure, including a
                        // missing source, is swallowed, so the clone itself still reports success.
                        sourceFile = await StorageFile.GetFileFromPathAsync(strSourcePubKey);
                        destFile = await sourceFile.CopyAsync(destFolder, strDestPubKey, NameCollisionOption.FailIfExists);
                    }
                    catch { }
                }
                strDestPubKey = null;
            }
            return true;
        }
    }


    internal class IChFileTask_CREATE : IChFileTaskBase
    {

        private string m_strNewNameWithExt;
        public string NewNameWithExt => m_strNewNameWithExt;

        public IChFileTask_CREATE(IChAppHomeFolderManager HomeFolderManager, IChHomeFolderManager.EnumHomeFolder enHomeFolder,
            string strRelTargetFolderPath, string strNewNameWithExt, bool bIsFolder, Grid LayoutRootGrid)
            : base(HomeFolderManager, enHomeFolder, strRelTargetFolderPath, bIsFolder, LayoutRootGrid)
        {
            m_strNewNameWithExt = strNewNameWithExt;
        }
        /// <summary>
        /// Here RelTargetPath names the parent folder, not the item. The requested name is passed
        /// in and then replaced by the name the system actually gave the new item. For example,
        /// asking for New.inx when that name is already taken reads back the generated name, so
        /// NewNameWithExt matches what exists on disk.
        /// </summary>
        protected override async Task<bool> DoRunAsync()
        {
            StorageFolder rootFolder = await StorageFolder.GetFolderFromPathAsync(Path.Combine(GetAbsRootFolderPath(), RelTargetPath));
            if (IsFolder)
            {
                StorageFolder newFolder = await rootFolder.CreateFolderAsync(m_strNewNameWithExt, CreationCollisionOption.GenerateUniqueName);
                m_strNewNameWithExt = newFolder.Name;
            }
            else
            {
                StorageFile newFile = await rootFolder.CreateFileAsync(m_strNewNameWithExt, CreationCollisionOption.GenerateUniqueName);
                m_strNewNameWithExt = newFile.Name;
            }
            return true;
        }
    }
}
