using ValvoVia.Sockets.WinPTY;
using Microsoft.Win32;
using System;
using System.Web;

namespace ValvoVia.Terminal.Session.SessionToken
{
    /// <summary>
    /// Session token parameters for connecting to local console applications using pseudo console
    /// </summary>
    public class IChSessionTokenProperties_WinPTY : IChNotifyPropertyChanged
    {
        private string m_strExePath = string.Empty;
        /// <summary>
        /// Path of the main executable file of the target application to run
        /// </summary>
        public string ExePath
        {
            get => m_strExePath;
            set => SetValue(ref m_strExePath, value);
        }

        private string m_strCmdLineArgs = string.Empty;
        /// <summary>
        /// Command-line arguments to pass to the application
        /// </summary>
        public string CmdLineArgs
        {
            get => m_strCmdLineArgs;
            set => SetValue(ref m_strCmdLineArgs, value);
        }

        private string m_strStartInFolderPath = string.Empty;
        /// <summary>
        /// The current working directory of the target application
        /// </summary>
        public string StartInFolderPath
        {
            get => m_strStartInFolderPath;
            set => SetValue(ref m_strStartInFolderPath, value);
        }

        /// <summary>
        /// Set WinPTY connection parameters to the default values
        /// </summary>
        public void Reset()
        {
            ExePath = string.Empty;
            CmdLineArgs = string.Empty;
            StartInFolderPath = string.Empty;
        }

        /// <summary>
        /// Decode Base64URL encoded strings and then parse them into parameters
        /// </summary>
        /// <param name="strExePath">Absolute path of application</param>
        /// <param name="strEncodedSettings">Base64URL encoded strings</param>
        public void DecodeSettings(string strExePath, string strEncodedSettings)
        {
            Reset();

            IChWinPTY.DecodeUrlQuery(strEncodedSettings, out string strCmdLineArgs, out string strStartInFolderPath, true);
            ExePath = strExePath ?? string.Empty;
            CmdLineArgs = strCmdLineArgs;
            StartInFolderPath = strStartInFolderPath;
        }

        /// <summary>
        /// Open a file dialog window to select a new application
        /// </summary>
        public void SelectNewExePath()
        {
            if (SelectExeFileName(ExePath, out string strExeFileName))
            {
                ExePath = strExeFileName;
            }
        }

        /// <summary>
        /// Open a file dialog window to select a new application
        /// </summary>
        /// <param name="strInitPath">Initial path to display within the dialog</param>
        /// <param name="strAbsFilePath">Selected file name</param>
        /// <returns>True if user selected the file, otherwise False</returns>
        public static bool SelectExeFileName(string? strInitPath, out string strAbsFilePath)
        {
            OpenFileDialog dlgOpenFile = new OpenFileDialog()
            {
                Multiselect = false
            };

            if (string.IsNullOrEmpty(strInitPath))
            {
                strInitPath = Environment.GetEnvironmentVariable("COMSPEC") ?? string.Empty;   // = %comspec%
            }
            dlgOpenFile.InitialDirectory = SharedUtil.RemoveLastPathItem(strInitPath);    // e.g. "C:\Windows\System32"
            dlgOpenFile.FileName = SharedUtil.GetLastPathItem(strInitPath);
            dlgOpenFile.Filter = "All types (*.*)|*.*|Executable files (*.exe)|*.exe";
            dlgOpenFile.FilterIndex = 2;
            if (dlgOpenFile.ShowDialog() == true)
            {
                strAbsFilePath = dlgOpenFile.FileName;
                return true;
            }
            else
            {
                strAbsFilePath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Open a folder dialog window to select the working directory of the application
        /// </summary>
        public void SelectNewStartInFolderPath()
        {
            if (SelectFolderPath(StartInFolderPath, out string strSelectedFolder))
            {
                StartInFolderPath = strSelectedFolder;
            }
        }

        /// <summary>
        /// Open a folder dialog window to select a folder path
        /// </summary>
        /// <param name="strInitPath">Initial path to display within the dialog</param>
        /// <param name="strAbsFolderPath">Returning the obtained folder path</param>
        /// <returns>True if user selected the path, otherwise False</returns>
        public static bool SelectFolderPath(string? strInitPath, out string strAbsFolderPath)
        {
            OpenFolderDialog dlgOpenFolder = new OpenFolderDialog()
            {
                Multiselect = false
            };

            if (string.IsNullOrEmpty(strInitPath))
            {
                strInitPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            dlgOpenFolder.InitialDirectory = strInitPath;
            if (dlgOpenFolder.ShowDialog() == true)
            {
                strAbsFolderPath = dlgOpenFolder.FolderName;
                return true;
            }
            else
            {
                strAbsFolderPath = string.Empty;
                return false;
            }
        }
    }
}
