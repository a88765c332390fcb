using System;
using System.IO;

namespace ValvoVia.Terminal.Session
{
    public partial class IChHomeFolderManager
    {
        // Sub-folder of the home folder, and the file-name extension its files carry.
        private static (string strFolderName, string strFileExt) GetFolderInfo(EnumHomeFolder enHomeFolder)
        {
            switch (enHomeFolder)
            {
                case EnumHomeFolder.AddressBook: return ("AddressBook", ".tkn");
                case EnumHomeFolder.SessionTokenNotes: return ("AddressBook", ".txt");
                case EnumHomeFolder.ConfigurationProfiles: return ("ConfigurationProfiles", ".inx");
                case EnumHomeFolder.SSH: return ("SSH", null);
                case EnumHomeFolder.SSHAuthKeys: return (Path.Combine("SSH", "Keys"), null);
                case EnumHomeFolder.ColorMap: return ("ColorMaps", ".inx");
                case EnumHomeFolder.KeyMap: return ("KeyMaps", ".inx");
                case EnumHomeFolder.BeepSounds: return ("Sounds", null);
                case EnumHomeFolder.Settings: return ("Settings", null);
                case EnumHomeFolder.Macros: return ("Macros", null);
                case EnumHomeFolder.Watchbird: return ("Watchbird", null);
                case EnumHomeFolder.LayoutFreezer: return ("Layouts", null);
            }

            throw new ArgumentOutOfRangeException(nameof(enHomeFolder));
        }

        /// <summary>Absolute path of a sub-folder of the home folder; the folder is created if it does not exist.
        /// </summary>
        public string GetAbsFolderPath(EnumHomeFolder enHomeFolder)
        {
            string strAbsFolderPath = Path.Combine(m_strAbsHomeFolderPath, GetFolderInfo(enHomeFolder).strFolderName);
            if (!string.IsNullOrEmpty(m_strAbsHomeFolderPath))
                Directory.CreateDirectory(strAbsFolderPath);

            return strAbsFolderPath;
        }

        /// <summary>Absolute path of a file in a sub-folder of the home folder. The relative path may use '/' or '\' and
        /// may leave out the extension that the sub-folder's files carry (.tkn, .txt, .inx).
        /// </summary>
        public string GetAbsFilePath(EnumHomeFolder enHomeFolder, string strRelFilePath)
        {
            string strFileExt = GetFolderInfo(enHomeFolder).strFileExt;
            strRelFilePath = (strRelFilePath ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (enHomeFolder == EnumHomeFolder.SessionTokenNotes && strRelFilePath.EndsWith(GetFolderInfo(EnumHomeFolder.AddressBook).strFileExt, StringComparison.OrdinalIgnoreCase))
                strRelFilePath = SharedUtil.AlterFileNameExt(strRelFilePath, strFileExt);
            else if (strFileExt != null && !strRelFilePath.EndsWith(strFileExt, StringComparison.OrdinalIgnoreCase))
                strRelFilePath += strFileExt;

            return Path.Combine(GetAbsFolderPath(enHomeFolder), strRelFilePath);
        }

        /// <summary>The known-hosts list (OpenSSH's known_hosts format) in the SSH sub-folder.
        /// </summary>
        public string FILEPATH_SSHKnownHosts { get { return GetAbsFilePath(EnumHomeFolder.SSH, "known_hosts"); } }
    }
}
