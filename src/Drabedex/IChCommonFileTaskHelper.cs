/*
 * Routes File menu commands for one home folder to dialogs and keeps the caller's view of its
 * files in step. ProcessFileMenu queues each supported command onto the UI dispatcher of the
 * layout root grid. The rename, clone, delete and new handlers await the app-wide home folder
 * manager, then edit the shared sorted name list in place and push the new current name back
 * through the setter delegate. The current file name is not stored here: every read goes through
 * the getter delegate, so it reflects whatever the caller has selected at that moment.
 */
using ValvoVia;
using ValvoVia.Terminal.Session;
using Drabedex.Controls;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;


namespace Drabedex
{
    //
    // File menu task helper --- New, Rename, Delete, Clone
    //
    internal class IChCommonFileTaskHelper
    {

        /// <summary>
        /// Grid that hosts the dialogs and message boxes; handlers are queued on its dispatcher.
        /// </summary>
        private readonly Grid m_GRID_LayoutRoot;
        /// <summary>
        /// Caller-owned sorted list of extension-less names; the handlers edit it in place rather
        /// than reloading the folder.
        /// </summary>
        private readonly IList<string> m_LIST_FileNames;
        private readonly IChHomeFolderManager.EnumHomeFolder m_enHomeFolder;
        /// <summary>
        /// Getter for the current selection; true asks for the name with its extension and false
        /// without it. Manager calls get the form with the extension, and list edits get the form
        /// without it.
        /// </summary>
        private readonly Func<bool, string> m_FUNC_GetFileName;
        /// <summary>
        /// Setter called after a successful task; an empty string clears the selection after a
        /// delete.
        /// </summary>
        private readonly Action<string> m_FUNC_SetFileName;

        public IChCommonFileTaskHelper(Grid LayoutRootGrid, IList<string> FileNameList,
            IChHomeFolderManager.EnumHomeFolder enHomeFolder, Func<bool, string> GetFileNameFunc, Action<string> SetFileNameFunc)
        {
            m_GRID_LayoutRoot = LayoutRootGrid;
            m_LIST_FileNames = FileNameList;
            m_enHomeFolder = enHomeFolder;
            m_FUNC_GetFileName = GetFileNameFunc;
            m_FUNC_SetFileName = SetFileNameFunc;
        }

        private string GetFileName(bool bWithFileExt)
        {
            return m_FUNC_GetFileName(bWithFileExt);
        }
        private void SetFileName(string strRelFilePathWithoutExt)
        {
            m_FUNC_SetFileName(strRelFilePathWithoutExt);
        }

        /// <summary>
        /// A null command is ignored. NewFolder, Notes and any unlisted command do nothing here.
        /// Edit runs the caller's callback, because the caller chooses which window type to open.
        /// </summary>
        public void ProcessFileMenu(EnumCommonCommand? enCommonCommand, Action OnEditFileMenuCallback)
        {
            if (!enCommonCommand.HasValue)
            {
                return;
            }
            switch (enCommonCommand.Value)
            {
                case EnumCommonCommand.NewFolder:
                    break;
                case EnumCommonCommand.Edit:
                    UIHelper.DispatchToUI(m_GRID_LayoutRoot, OnEditFileMenuCallback);
                    break;
                case EnumCommonCommand.Rename:
                    UIHelper.DispatchToUI(m_GRID_LayoutRoot, ProcessFileMenu_RENAME);
                    break;
                case EnumCommonCommand.Clone:
                    UIHelper.DispatchToUI(m_GRID_LayoutRoot, ProcessFileMenu_CLONE);
                    break;
                case EnumCommonCommand.Delete:
                    UIHelper.DispatchToUI(m_GRID_LayoutRoot, ProcessFileMenu_DELETE);
                    break;
                case EnumCommonCommand.New:
                    UIHelper.DispatchToUI(m_GRID_LayoutRoot, ProcessFileMenu_NEW);
                    break;
                case EnumCommonCommand.Notes:
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// Opens the chosen RadWindow only when a file is selected and returns silently otherwise;
        /// any exception from showing it goes to ShowErrorCallback instead of propagating.
        /// </summary>
        public void ProcessFileMenu_EDIT<TWindow>(Action<Exception> ShowErrorCallback, Action<TWindow>? OnInitCallback = null, Action<TWindow, bool?>? OnCloseCallback = null) where TWindow : Telerik.Windows.Controls.RadWindow
        {
            try
            {
                if (string.IsNullOrEmpty(GetFileName(false)))
                {
                    return;
                }
                AppUIHelper.ShowWindow<TWindow>(m_GRID_LayoutRoot, OnInitCallback, OnCloseCallback);
            }
            catch (Exception ex)
            {
                ShowErrorCallback(ex);
            }
        }

        private async void ProcessFileMenu_RENAME()
        {
            // GetFileName(false) in the list update below must still return the old name, so
            // SetFileName has to come after SortedList_REPLACE. An empty result means nothing was
            // renamed and the list is left alone.
            string strNewFileName = await App.HomeFolderManager.RenameAsync(m_enHomeFolder, GetFileName(true), false, m_GRID_LayoutRoot, GetNewFileNameLabel());
            if (!string.IsNullOrEmpty(strNewFileName))
            {
                // Passes null as the extension so the stored name matches the extension-less form
                // that the list and SetFileName use.
                strNewFileName = SharedUtil.AlterFileNameExt(strNewFileName, null);
                IChAppHomeFolderManager.SortedList_REPLACE(m_LIST_FileNames, GetFileName(false), strNewFileName);
                SetFileName(strNewFileName);
            }
        }
        /// <summary>
        /// After a successful clone, the copy is inserted, selected and then offered for rename
        /// right away through UpdateFileName.
        /// </summary>
        private async void ProcessFileMenu_CLONE()
        {
            string strNewFileName = await App.HomeFolderManager.CloneAsync(m_enHomeFolder, GetFileName(true), false, m_GRID_LayoutRoot);
            if (!string.IsNullOrEmpty(strNewFileName))
            {
                UpdateFileName(strNewFileName, true);
            }
        }
        private async void ProcessFileMenu_DELETE()
        {
            // Captured before the await so that the manager call and the list removal both use the
            // name that was selected when Delete was chosen.
            string strFileName = GetFileName(false);
            bool bSuccess = await App.HomeFolderManager.DeleteAsync(m_enHomeFolder, GetFileName(true), false, m_GRID_LayoutRoot, strFileName);
            if (bSuccess)
            {
                IChAppHomeFolderManager.SortedList_DELETE(m_LIST_FileNames, strFileName);
                SetFileName(string.Empty);
            }
        }
        /// <summary>
        /// Creates a default-named file at the folder root, given as an empty relative path. The
        /// returned name is then inserted, selected and opened for rename.
        /// </summary>
        private async void ProcessFileMenu_NEW()
        {
            string strNewFileName = await App.HomeFolderManager.CreateFileAsync(m_enHomeFolder, string.Empty, GetNewFileNameWithExt(), m_GRID_LayoutRoot);
            if (!string.IsNullOrEmpty(strNewFileName))
            {
                UpdateFileName(strNewFileName, true);
            }
        }
        /// <summary>
        /// Shared tail of Clone and New: strip the extension, insert the name into the sorted list
        /// and select it. With bRename set, a rename of the now-selected file is queued; it is
        /// dispatched rather than awaited, so it runs after this method returns.
        /// </summary>
        private void UpdateFileName(string strNewFileNameWithExt, bool bRename)
        {
            strNewFileNameWithExt = SharedUtil.AlterFileNameExt(strNewFileNameWithExt, null);
            IChAppHomeFolderManager.SortedList_INSERT(m_LIST_FileNames, strNewFileNameWithExt);
            SetFileName(strNewFileNameWithExt);
            if (bRename)
            {
                UIHelper.DispatchToUI(m_GRID_LayoutRoot, ProcessFileMenu_RENAME);
            }
        }
        /// <summary>
        /// Prompt text for the rename dialog; Watchbird and any other folder fall back to the
        /// generic label.
        /// </summary>
        private string GetNewFileNameLabel()
        {
            switch (m_enHomeFolder)
            {
                case IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles:
                    return "New configuration profile name";
                case IChHomeFolderManager.EnumHomeFolder.ColorMap:
                    return "New color scheme name";
                case IChHomeFolderManager.EnumHomeFolder.KeyMap:
                    return "New keyboard mapping name";
                case IChHomeFolderManager.EnumHomeFolder.Macros:
                    return "New macro file name";
                default:
                    return "New name";
            }
        }
        /// <summary>
        /// Default name for New: Macros gets a .txt file and the other four listed folders get an
        /// .inx file. Any other folder throws ArgumentException.
        /// </summary>
        private string GetNewFileNameWithExt()
        {
            switch (m_enHomeFolder)
            {
                case IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles:
                    return "New.inx";
                case IChHomeFolderManager.EnumHomeFolder.ColorMap:
                    return "New.inx";
                case IChHomeFolderManager.EnumHomeFolder.KeyMap:
                    return "New.inx";
                case IChHomeFolderManager.EnumHomeFolder.Watchbird:
                    return "New.inx";
                case IChHomeFolderManager.EnumHomeFolder.Macros:
                    return "New.txt";
                default:
                    throw new ArgumentException();
            }
        }
    }
}
