/*
 * Keeps one absolute home folder path and exposes a path per enum member through the DIRPATH
 * properties, each computed by GetAbsFolderPath. SetHomeFolder stores a new path and raises
 * HomeFolderChanged only when the value differs, so subscribers can re-read the properties in the
 * handler.
 */
using System;

namespace ValvoVia.Terminal.Session
{
    public partial class IChHomeFolderManager
    {
        public enum EnumHomeFolder
        {
            AddressBook,
            SessionTokenNotes,
            ConfigurationProfiles,
            SSH, SSHAuthKeys,
            ColorMap,
            KeyMap,
            BeepSounds,
            Settings,
            Macros,
            Watchbird,
            LayoutFreezer
        }

        public const string HomeFolderDisplayName = "Home";
        public const string NewFolderName = "New folder";

        /* file open/save dialog */
        public const string FileDialogFilter_PlainText = "Plain text file|*.txt";
        public const string FileDialogDefaultExt_PlainText = ".txt";

        /// <summary>
        /// Empty until SetHomeFolder is called, so DIRPATH_HomeFolder returns an empty string
        /// before then.
        /// </summary>
        protected string m_strAbsHomeFolderPath = string.Empty;

        public event EventHandler HomeFolderChanged;

        public string DIRPATH_HomeFolder { get { return m_strAbsHomeFolderPath; } }
        /// <summary>
        /// Computed on every read, so the result follows the current home path rather than a value
        /// cached earlier.
        /// </summary>
        public string DIRPATH_AddressBook { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.AddressBook); } }
        public string DIRPATH_ConfigurationProfiles { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.ConfigurationProfiles); } }
        public string DIRPATH_SSH { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.SSH); } }
        public string DIRPATH_SSHAuthKeys { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.SSHAuthKeys); } }
        public string DIRPATH_ColorMap { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.ColorMap); } }
        public string DIRPATH_KeyMap { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.KeyMap); } }
        public string DIRPATH_BeepSounds { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.BeepSounds); } }
        public string DIRPATH_Settings { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.Settings); } }
        public string DIRPATH_Macros { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.Macros); } }
        public string DIRPATH_Watchbird { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.Watchbird); } }
        public string DIRPATH_LayoutFreezer { get { return GetAbsFolderPath(IChHomeFolderManager.EnumHomeFolder.LayoutFreezer); } }

        /// <summary>Constructor.
        /// </summary>
        public IChHomeFolderManager() { }

        /// <summary>Notify subscriber event handler that home directory has set.
        /// </summary>
        protected void NotifyHomeFolderChanged()
        {
            // With no subscribers the null-conditional call does nothing; handlers run
            // synchronously on the caller's thread before SetHomeFolder returns.
            HomeFolderChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Change absolute path of this class.
        /// </summary>
        /// <param name="strNewAbsPath">New folder path to change to.</param>
        public virtual void SetHomeFolder(string strNewAbsPath)
        {
            // Ordinal, case-sensitive string equality, so setting "C:\Home" and then "c:\home"
            // counts as a change and raises the event, while setting the same string twice raises
            // it once.
            if (strNewAbsPath == m_strAbsHomeFolderPath) return;

            // Assigned before notifying so handlers that read the DIRPATH properties already get
            // paths under the new folder.
            m_strAbsHomeFolderPath = strNewAbsPath;
            NotifyHomeFolderChanged();
        }
    }
}
