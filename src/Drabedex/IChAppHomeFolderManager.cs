using ValvoVia;
using ValvoVia.Terminal.Session;
using Drabedex.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;

namespace Drabedex
{
    /// <summary>
    /// The application's home folder: where the address book, profiles, keys and settings are kept.
    /// </summary>
    internal class IChAppHomeFolderManager : IChHomeFolderManager
    {
        public const string DefaultHomeFolderName = "Drabedex";
        private const string _CONST_strFileName_GlobalSettings = "GlobalSettings.xml";

        // The chosen home folder is remembered across runs next to the licence key (HKCU).
        private const string _CONST_strRootRegKeyPath = @"Software\Telsaza Networks\Drabedex";
        private const string _CONST_strRegValueName_HomeFolder = @"HomeFolder";

        private const string _CONST_strFileName_DefaultDockingLayout = "DockingLayout.xml";
        private const string _CONST_strFileName_LineSenderSettings = "LineSender.xml";
        private const string _CONST_strFileName_SessionDataCaptureSettings = "SessionDataCapture.xml";
        private const string _CONST_strFileName_CommonFolders = "CommonFolders.xml";
        private const string _CONST_strFileName_RecentSessions = "RecentSessions.xml";

        private const string _CONST_strXmlNodeName_CommonFolders = "DrabedexCommonFolders";
        private const string _CONST_strXmlNodeName_Download = "Download";
        private const string _CONST_strXmlNodeName_RecentSessions = "DrabedexRecentSessions";
        private const string _CONST_strXmlNodeName_Session = "Session";
        private const int _CONST_iMaxRecentSessions = 20;

        // Names Windows keeps for devices: a file of that name cannot be made in any folder.
        private static readonly string[] _CONST_ARR_strReservedFileNames =
        [
            "con", "prn", "aux", "nul",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
        ];

        // Settings read from the home folder's own settings files, kept until ClearCachedSettings.
        private string m_strCachedCommonFolderPath_DOWNLOAD = null;

        /// <summary>The sessions last opened (the remote URL box's list).</summary>
        public ObservableCollection<IChSessionUrlItem> RecentSessionList { get; } = [];

        public string FILEPATH_DefaultDockingLayout { get { return GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_DefaultDockingLayout); } }

        /// <summary>The home folder remembered from the last run (the default folder on the first run), or the given one.</summary>
        public IChAppHomeFolderManager(string strHomeFolder = null)
        {
            base.SetHomeFolder(GetAbsFolderPath(strHomeFolder ?? LoadHomeFolderSetting()));
        }

        /// <summary>Absolute path of a home folder setting: an empty one is the default folder in Documents, a relative one is taken from Documents.</summary>
        public static string GetAbsFolderPath(string strHomeFolder)
        {
            string strDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.GetFullPath(Path.Combine(strDocuments, string.IsNullOrWhiteSpace(strHomeFolder) ? DefaultHomeFolderName : strHomeFolder.Trim()));
        }

        /// <summary>A home folder path in the form in which two paths of the same folder compare equal.</summary>
        public static string NormalizeHomeFolderPath(string strHomeFolder)
        {
            return GetAbsFolderPath(strHomeFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static string GetAbsFilePath_GlobalSettings(string strHomeFolder)
        {
            IChHomeFolderManager HomeFolderManager = new IChHomeFolderManager();
            HomeFolderManager.SetHomeFolder(GetAbsFolderPath(strHomeFolder));
            return HomeFolderManager.GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_GlobalSettings);
        }

        #region Home folder --------------------------------------------------

        /// <summary>Switches to another home folder (a setting as the settings window keeps it: empty for the default
        /// folder) and remembers it for the next run.
        /// </summary>
        public override void SetHomeFolder(string strHomeFolder)
        {
            SaveHomeFolderSetting(strHomeFolder);
            ClearCachedSettings();
            base.SetHomeFolder(GetAbsFolderPath(strHomeFolder));
            RefreshRecentSessionList();
        }

        private static string LoadHomeFolderSetting()
        {
            try
            {
                using (RegistryKey objRegSubKey = Registry.CurrentUser.OpenSubKey(_CONST_strRootRegKeyPath))
                {
                    return AppWin32Registry.GetRegValueAsString(objRegSubKey, _CONST_strRegValueName_HomeFolder) ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty; // no registry: the default folder
            }
        }

        private static void SaveHomeFolderSetting(string strHomeFolder)
        {
            try
            {
                using (RegistryKey objRegSubKey = Registry.CurrentUser.CreateSubKey(_CONST_strRootRegKeyPath))
                {
                    AppWin32Registry.SetRegValueAsString(objRegSubKey, _CONST_strRegValueName_HomeFolder, strHomeFolder ?? string.Empty);
                }
            }
            catch
            {
                // not remembered: the next run starts in the folder remembered before
            }
        }

        #endregion

        #region Settings files -----------------------------------------------

        public string GetAbsFilePath_LineSenderSettings()
        {
            return GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_LineSenderSettings);
        }

        public string GetAbsFilePath_SessionDataCaptureSettings()
        {
            return GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_SessionDataCaptureSettings);
        }

        /// <summary>The local folder that downloads go to: the one last chosen, else the user's Downloads folder.</summary>
        public string GetCommonFolderPath_DOWNLOAD()
        {
            if (m_strCachedCommonFolderPath_DOWNLOAD == null)
            {
                string strFolderPath = null;
                try
                {
                    XDocument XmlDoc = XmlHelper.LoadXmlFromFile(GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_CommonFolders), true);
                    strFolderPath = (string)XmlDoc.Root?.Element(_CONST_strXmlNodeName_Download)?.Attribute("Path");
                }
                catch (Exception)
                {
                }
                m_strCachedCommonFolderPath_DOWNLOAD = string.IsNullOrEmpty(strFolderPath) ? SharedUtil.GetDefaultDownloadsPath() : strFolderPath;
            }

            return m_strCachedCommonFolderPath_DOWNLOAD;
        }

        public void SaveCommonFolderPath_DOWNLOAD(string strAbsFolderPath)
        {
            if (string.IsNullOrEmpty(strAbsFolderPath) || strAbsFolderPath == m_strCachedCommonFolderPath_DOWNLOAD)
                return;

            m_strCachedCommonFolderPath_DOWNLOAD = strAbsFolderPath;
            try
            {
                string strAbsFilePath = GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_CommonFolders);
                XDocument XmlDoc = XmlHelper.LoadXmlFromFile(strAbsFilePath, true);
                XmlDoc.GetXmlNode(true, _CONST_strXmlNodeName_CommonFolders, _CONST_strXmlNodeName_Download).SetAttributeValue("Path", strAbsFolderPath);
                XmlHelper.SaveXmlToFile(XmlDoc, strAbsFilePath);
            }
            catch (Exception)
            {
                // the folder is kept for this run only
            }
        }

        /// <summary>Forgets the settings read from the home folder, so that the next use reads them again.</summary>
        public void ClearCachedSettings()
        {
            m_strCachedCommonFolderPath_DOWNLOAD = null;
        }

        /// <summary>Reads the recent-session list (Settings/RecentSessions.xml, newest first).</summary>
        public void RefreshRecentSessionList()
        {
            RecentSessionList.Clear();
            string strAbsFilePath = GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_RecentSessions);
            if (!File.Exists(strAbsFilePath))
                return;

            try
            {
                XmlHelper.ReadXmlFromFile(strAbsFilePath, _CONST_strXmlNodeName_RecentSessions, OnReadXmlElement_RecentSessions);
            }
            catch (Exception)
            {
                // a damaged list is shown as far as it could be read
            }
        }

        /// <summary>Puts a session URL first in the recent-session list (once, at most 20 kept) and saves the list.</summary>
        public void AddRecentSession(string strUrl)
        {
            if (string.IsNullOrEmpty(strUrl))
                return;

            foreach (IChSessionUrlItem Item in RecentSessionList.Where(item => item.Url == strUrl).ToList())
                RecentSessionList.Remove(Item);
            RecentSessionList.Insert(0, new IChSessionUrlItem(strUrl));
            while (RecentSessionList.Count > _CONST_iMaxRecentSessions)
                RecentSessionList.RemoveAt(RecentSessionList.Count - 1);

            string strAbsFilePath = GetAbsFilePath(EnumHomeFolder.Settings, _CONST_strFileName_RecentSessions);
            XmlHelper.SaveXmlToFile(new XDocument(new XElement(_CONST_strXmlNodeName_RecentSessions,
                RecentSessionList.Select(item => new XElement(_CONST_strXmlNodeName_Session, new XAttribute("Url", item.Url))))), strAbsFilePath);
        }

        private bool OnReadXmlElement_RecentSessions(string strCurrentElementPath, XmlReader XmlSource, object objReadArgs)
        {
            if (strCurrentElementPath == _CONST_strXmlNodeName_Session && !string.IsNullOrEmpty(XmlSource["Url"]))
                RecentSessionList.Add(new IChSessionUrlItem(XmlSource["Url"]));
            return true;
        }

        #endregion

        #region File lists ---------------------------------------------------

        public static bool IsReservedFileName(string strFileName)
        {
            string strName = SharedUtil.AlterFileNameExt((strFileName ?? string.Empty).Trim(), null);
            return Array.IndexOf(_CONST_ARR_strReservedFileNames, strName.ToLowerInvariant()) >= 0;
        }

        // A list of file names kept in the order that the file lists and trees show (natural, by name then extension).
        public static void SortedList_INSERT(IList<string> LIST_FileNames, string strFileName)
        {
            int iIndex = SortHelper.BinarySearch(LIST_FileNames, strFileName, StringUtil.NaturalFileNameComparer);
            if (iIndex < 0)
                LIST_FileNames.Insert(~iIndex, strFileName);
        }

        public static void SortedList_DELETE(IList<string> LIST_FileNames, string strFileName)
        {
            int iIndex = SortHelper.BinarySearch(LIST_FileNames, strFileName, StringUtil.NaturalFileNameComparer);
            if (iIndex >= 0)
                LIST_FileNames.RemoveAt(iIndex);
        }

        public static void SortedList_REPLACE(IList<string> LIST_FileNames, string strOldFileName, string strNewFileName)
        {
            SortedList_DELETE(LIST_FileNames, strOldFileName);
            SortedList_INSERT(LIST_FileNames, strNewFileName);
        }

        // Fills the list with the names (without strFileExt) of the sub-folder's files that end in strFileExt.
        private void GetFiles(EnumHomeFolder enHomeFolder, string strFileExt, IList<string> LIST_FileNames)
        {
            LIST_FileNames.Clear();
            foreach (string strAbsFilePath in Directory.EnumerateFiles(GetAbsFolderPath(enHomeFolder)))
            {
                string strFileName = Path.GetFileName(strAbsFilePath);
                if (strFileName.Length > strFileExt.Length && strFileName.EndsWith(strFileExt, StringComparison.OrdinalIgnoreCase))
                    SortedList_INSERT(LIST_FileNames, strFileName.Substring(0, strFileName.Length - strFileExt.Length));
            }
        }

        public void GetFiles_ConfigurationProfile(IList<string> LIST_FileNames) => GetFiles(EnumHomeFolder.ConfigurationProfiles, ".inx", LIST_FileNames);
        public void GetFiles_KeyMap(IList<string> LIST_FileNames) => GetFiles(EnumHomeFolder.KeyMap, ".inx", LIST_FileNames);
        public void GetFiles_ColorMap(IList<string> LIST_FileNames) => GetFiles(EnumHomeFolder.ColorMap, ".inx", LIST_FileNames);
        public void GetFiles_Macro(IList<string> LIST_FileNames) => GetFiles(EnumHomeFolder.Macros, ".txt", LIST_FileNames);
        public void GetFiles_BeepSound(IList<string> LIST_FileNames) => GetFiles(EnumHomeFolder.BeepSounds, ".wav", LIST_FileNames);

        /// <summary>The private keys (SSH/Keys; their ".pub" sidecars left out), by their file names.</summary>
        public void GetFiles_SSHAuthKey(IList<string> LIST_FileNames)
        {
            LIST_FileNames.Clear();
            GetFiles_SSHAuthKey((strFileName, LIST_names) => { SortedList_INSERT(LIST_names, strFileName); return true; }, LIST_FileNames);
        }

        /// <summary>Hands each private key's file name to OnFileName until it returns false.</summary>
        public void GetFiles_SSHAuthKey<T>(Func<string, T, bool> OnFileName, T objState)
        {
            foreach (string strAbsFilePath in Directory.EnumerateFiles(GetAbsFolderPath(EnumHomeFolder.SSHAuthKeys)))
            {
                string strFileName = Path.GetFileName(strAbsFilePath);
                if (strFileName.EndsWith(".pub", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!OnFileName(strFileName, objState))
                    break;
            }
        }

        #endregion

        #region File tasks (IChFileTask_*) -----------------------------------

        // Relative paths come joined with '\' (IChFileTreeItem.FullNamePath) or '/' (URL paths); the file tasks hand
        // them to Path functions and SharedUtil's path helpers, which split at the platform's separator.
        internal static string ToLocalPath(string strRelPath)
        {
            return (strRelPath ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Creates an empty file in a folder of the sub-folder (a unique name is made from the one given);
        /// returns the new file's name with its extension, or null if it was not made.</summary>
        public async Task<string> CreateFileAsync(EnumHomeFolder enHomeFolder, string strRelFolderPath, string strNewNameWithExt, Grid LayoutRootGrid)
        {
            IChFileTask_CREATE FileTask = new(this, enHomeFolder, ToLocalPath(strRelFolderPath), strNewNameWithExt, false, LayoutRootGrid);
            return await FileTask.RunAsync() ? FileTask.NewNameWithExt : null;
        }

        /// <summary>Creates a folder (a unique name is made from the one given); returns its name, or null.</summary>
        public async Task<string> CreateFolderAsync(EnumHomeFolder enHomeFolder, string strRelFolderPath, string strNewName, Grid LayoutRootGrid)
        {
            IChFileTask_CREATE FileTask = new(this, enHomeFolder, ToLocalPath(strRelFolderPath), strNewName, true, LayoutRootGrid);
            return await FileTask.RunAsync() ? FileTask.NewNameWithExt : null;
        }

        /// <summary>Renames a file (keeping its extension and its sidecar along) or a folder to the name given;
        /// returns the new name with its extension, or null.</summary>
        public Task<string> RenameAsync(EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, string strNewNameWithoutExt, Grid LayoutRootGrid)
        {
            return DoRenameAsync(new IChFileTask_RENAME(this, enHomeFolder, ToLocalPath(strRelTargetPathWithExt), bIsFolder, strNewNameWithoutExt, LayoutRootGrid));
        }

        /// <summary>Asks for the new name (under strNewNameQueryLabel), then renames as above.</summary>
        public Task<string> RenameAsync(EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, Grid LayoutRootGrid, string strNewNameQueryLabel)
        {
            return DoRenameAsync(new IChFileTask_RENAME(this, enHomeFolder, ToLocalPath(strRelTargetPathWithExt), bIsFolder, null, LayoutRootGrid, strNewNameQueryLabel));
        }

        private static async Task<string> DoRenameAsync(IChFileTask_RENAME FileTask)
        {
            if (!await FileTask.EnsureNewNameAsync())
                return null;
            return await FileTask.RunAsync() ? FileTask.NewNameWithExt : null;
        }

        /// <summary>Copies a file (with its sidecar) under a unique name next to it; returns the copy's name, or null.</summary>
        public async Task<string> CloneAsync(EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, Grid LayoutRootGrid)
        {
            IChFileTask_CLONE FileTask = new(this, enHomeFolder, ToLocalPath(strRelTargetPathWithExt), bIsFolder, LayoutRootGrid);
            return await FileTask.RunAsync() ? FileTask.NewNameWithExt : null;
        }

        /// <summary>Deletes a file (with its sidecar) or a folder with all in it, after asking whether to delete
        /// strConfirmDisplayName (not asked when empty); true when deleted.</summary>
        public Task<bool> DeleteAsync(EnumHomeFolder enHomeFolder, string strRelTargetPathWithExt, bool bIsFolder, Grid LayoutRootGrid, string strConfirmDisplayName)
        {
            return new IChFileTask_DELETE(this, enHomeFolder, ToLocalPath(strRelTargetPathWithExt), bIsFolder, LayoutRootGrid).RunAsync(strConfirmDisplayName);
        }

        #endregion
    }
}
