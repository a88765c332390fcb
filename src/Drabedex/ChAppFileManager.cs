/*
 * Deletes or renames a file or folder under one of the app's home folders through the
 * Windows.Storage API, then applies the same change to a sidecar file when the home folder keeps
 * one: AddressBook entries have a ".txt" sidecar and SSHAuthKeys entries have a ".pub" sidecar.
 * Both tasks derive from IChFileTaskBase, which supplies the target path, folder flag, home
 * folder, root path and layout grid, and each overrides DoRunAsync with its file work. A rename
 * uses the name given to the constructor, or else the one EnsureNewNameAsync asks the user for, so
 * that call must come before running when no name was passed.
 */
using ValvoVia;
using ValvoVia.Sockets.SSH2;
using ValvoVia.Terminal.Session;
using Microsoft.Win32;
using System;
using System.IO;

namespace Drabedex
{
    /// <summary>
    /// Deletes the target permanently and, for files only, makes a best-effort deletion of its
    /// sidecar.
    /// </summary>
    internal class IChFileTask_DELETE : IChFileTaskBase
    {
        public IChFileTask_DELETE(IChAppHomeFolderManager HomeFolderManager, IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, System.Windows.Controls.Grid LayoutRootGrid) : base(HomeFolderManager, enHomeFolder, strRelTargetPathWithExt, bIsFolder, LayoutRootGrid)
        {
        }

        /// <summary>
        /// Deleting the main target is not guarded, so a missing item or a refused deletion throws
        /// out of this method; only the sidecar step swallows errors.
        /// </summary>
        protected override async System.Threading.Tasks.Task<bool> DoRunAsync()
        {
            string strAbsTargetPath = System.IO.Path.Combine(GetAbsRootFolderPath(), RelTargetPath);
            if (base.IsFolder)
            {
                var HANDLE_folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(strAbsTargetPath);
                // PermanentDelete skips the Recycle Bin, so the folder and its contents cannot be
                // restored from there.
                await HANDLE_folder.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
            }
            else
            {
                var HANDLE_file = await Windows.Storage.StorageFile.GetFileFromPathAsync(strAbsTargetPath);
                await HANDLE_file.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);

                // Clean SIDECAR file if exists
                switch (base.HomeFolder)
                {
                    // The AddressBook sidecar path is the target path passed through
                    // AlterFileNameExt with ".txt".
                    case IChHomeFolderManager.EnumHomeFolder.AddressBook:
                        strAbsTargetPath = SharedUtil.AlterFileNameExt(strAbsTargetPath, ".txt");
                        break;

                    // The key's sidecar is its full name plus ".pub", e.g. "id_rsa" gives
                    // "id_rsa.pub".
                    case IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys:
                        strAbsTargetPath += ".pub";
                        break;

                    default:
                        // An empty path marks home folders that have no sidecar, so the block
                        // below is skipped.
                        strAbsTargetPath = string.Empty;
                        break;
                }
                if (!string.IsNullOrEmpty(strAbsTargetPath))
                {
                    // A missing or undeletable sidecar is ignored, so the task still returns true
                    // once the main file is gone.
                    try
                    {
                        HANDLE_file = await Windows.Storage.StorageFile.GetFileFromPathAsync(strAbsTargetPath);
                        await HANDLE_file.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A null or empty display name skips confirmation; otherwise any answer but OK returns
        /// false before any file is touched.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RunAsync(string strConfirmDeleteDisplayName)
        {
            if (!string.IsNullOrEmpty(strConfirmDeleteDisplayName))
            {
                // Ask for confirmation
                string strTargetFileName = string.Format("Are you sure you want to delete '{0}'?", strConfirmDeleteDisplayName);
                if (await ShowMsgBoxAsync(strTargetFileName, null, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK)
                    return false;
            }

            return await RunAsync();
        }
    }

    /// <summary>
    /// Renames the target, keeping a file's extension except for SSH keys, and renames the sidecar
    /// to match the name that was actually assigned.
    /// </summary>
    internal class IChFileTask_RENAME : IChFileTaskBase
    {
        /// <summary>
        /// The bare new name, from the constructor or from EnsureNewNameAsync.
        /// </summary>
        string m_strNewNameWithoutExt_INITIAL;
        /// <summary>
        /// The name the storage API reports after the rename, with its extension; empty until
        /// DoRunAsync has run.
        /// </summary>
        string m_strNewNameWithExt_FINAL;
        string m_strNewNameQueryLabel;

        public string NewNameWithExt
        {
            get
            {
                return m_strNewNameWithExt_FINAL;
            }
        }

        public IChFileTask_RENAME(IChAppHomeFolderManager HomeFolderManager, IChHomeFolderManager.EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, string strNewNameWithoutExt, System.Windows.Controls.Grid LayoutRootGrid, string strNewNameQueryLabel = null) : base(HomeFolderManager, enHomeFolder, strRelTargetPathWithExt, bIsFolder, LayoutRootGrid)
        {
            m_strNewNameWithoutExt_INITIAL = strNewNameWithoutExt;
            m_strNewNameWithExt_FINAL = string.Empty;

            m_strNewNameQueryLabel = string.IsNullOrEmpty(strNewNameQueryLabel) ? "New name" : strNewNameQueryLabel;
        }

        // WHEN: strNewNameWithoutExt
        // 가) Is non-empty, Simply return true,
        // 나) Is empty, Ask user for the new name and store the passed value then return true

        public async System.Threading.Tasks.Task<bool> EnsureNewNameAsync()
        {
            // A name given up front needs no prompt.
            if (!string.IsNullOrEmpty(m_strNewNameWithoutExt_INITIAL))
                return true;

            // The input box is prefilled with the current name, without extension for files, so
            // the user edits it in place.
            ValvoVia.Controls.ChInlineUserInputBox CTRL_InlineUserInputBox = new();
            string strOriginalName = SharedUtil.GetLastPathItem(RelTargetPath);
            if (!IsFolder)
                strOriginalName = SharedUtil.AlterFileNameExt(strOriginalName, null);
            CTRL_InlineUserInputBox.AddInput_TEXT("CTRL_NewName", m_strNewNameQueryLabel, strOriginalName);

            if (await CTRL_InlineUserInputBox.ShowAsync(LayoutRootGrid, null))
            {
                string strNewName = CTRL_InlineUserInputBox.GetUserInputAs<string>("CTRL_NewName") ?? string.Empty;
                // Cancelling, clearing the box or leaving the name unchanged all return false.
                if ((!string.IsNullOrEmpty(strNewName)) && (strNewName != strOriginalName))
                {
                    m_strNewNameWithoutExt_INITIAL = strNewName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the name the item really ended up with. When old and new names match ignoring
        /// case, e.g. "key" to "Key", GenerateUniqueName is used; any other name uses FailIfExists,
        /// so an existing item with that name makes the rename throw.
        /// </summary>
        async System.Threading.Tasks.Task<string> RenameAsync(string strAbsRootFolderPath, string strRelTargetPathWithExt, string strNewNameWithExt)
        {
            string strAbsTargetPath = System.IO.Path.Combine(strAbsRootFolderPath, strRelTargetPathWithExt);
            Windows.Storage.NameCollisionOption enNameCollision = Windows.Storage.NameCollisionOption.FailIfExists;
            if (string.Compare(SharedUtil.GetLastPathItem(strRelTargetPathWithExt), strNewNameWithExt, StringComparison.OrdinalIgnoreCase) == 0)
                enNameCollision = Windows.Storage.NameCollisionOption.GenerateUniqueName;

            string strNewName;
            if (base.IsFolder)
            {
                var HANDLE_folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(strAbsTargetPath);
                await HANDLE_folder.RenameAsync(strNewNameWithExt, enNameCollision);
                strNewName = HANDLE_folder.Name;
            }
            else
            {
                var HANDLE_file = await Windows.Storage.StorageFile.GetFileFromPathAsync(strAbsTargetPath);
                await HANDLE_file.RenameAsync(strNewNameWithExt, enNameCollision);
                strNewName = HANDLE_file.Name;
            }

            return strNewName;
        }

        /// <summary>
        /// A failure renaming the main target propagates; only the sidecar rename is best-effort.
        /// </summary>
        protected override async System.Threading.Tasks.Task<bool> DoRunAsync()
        {
            string strAbsRootFolderPath = GetAbsRootFolderPath();

            // Rename target
            string strNewName = m_strNewNameWithoutExt_INITIAL;
            string strCurrExt = string.Empty;
            // For files outside SSHAuthKeys the current extension is appended to the new name; SSH
            // key names are used exactly as typed.
            if (!base.IsFolder && HomeFolder != IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys)
                strCurrExt = SharedUtil.GetFileNameExt(RelTargetPath);
            m_strNewNameWithExt_FINAL = await RenameAsync(strAbsRootFolderPath, RelTargetPath, (strNewName + strCurrExt));


            // Rename SIDECAR file if exists
            if (!IsFolder)
            {
                string strSidecarToRename = string.Empty;

                // The sidecar name is built from the final name returned above, not the requested
                // one, so the two files stay paired even if the storage API changed the name.
                strNewName = m_strNewNameWithExt_FINAL;
                strCurrExt = string.Empty;

                switch (HomeFolder)
                {
                    case IChHomeFolderManager.EnumHomeFolder.AddressBook:
                        // The new sidecar name is the final main name passed through
                        // AlterFileNameExt with no extension, then ".txt" is appended.
                        strNewName = SharedUtil.AlterFileNameExt(m_strNewNameWithExt_FINAL, null);
                        strCurrExt = ".txt";
                        strSidecarToRename = SharedUtil.AlterFileNameExt(this.RelTargetPath, strCurrExt);
                        break;

                    case IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys:
                        // E.g. renaming "id_rsa" to "id_work" renames "id_rsa.pub" to
                        // "id_work.pub".
                        strCurrExt = ".pub";
                        strSidecarToRename = RelTargetPath + strCurrExt;
                        break;
                }

                if (!string.IsNullOrEmpty(strSidecarToRename))
                {
                    try
                    {
                        // Sidecar errors are swallowed, so a missing sidecar does not fail the
                        // rename.
                        await RenameAsync(strAbsRootFolderPath, strSidecarToRename, (strNewName + strCurrExt));
                    }
                    catch
                    {
                    }
                }
            }

            return true;
        }
    }
}
