using ValvoVia;
using ValvoVia.Terminal.Session;
using System;
using System.IO;

namespace Drabedex
{
    /// <summary>
    /// The application's home folder: where the address book, profiles, keys and settings are kept.
    /// </summary>
    internal class IChAppHomeFolderManager : IChHomeFolderManager
    {
        public const string DefaultHomeFolderName = "Drabedex";
        private const string _CONST_strFileName_GlobalSettings = "GlobalSettings.xml";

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
    }
}
